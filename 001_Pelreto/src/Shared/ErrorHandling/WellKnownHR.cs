namespace Pelreto.Shared.ErrorHandling
{
    /// <summary>
    /// HRESULTs that IoRetryTimer tells apart. ERROR_* are Win32 errors as HRESULT_FROM_WIN32
    /// (0x8007xxxx, the form IOException.HResult carries); the other facilities keep their own
    /// HRESULT. Values are those of the Windows SDK (winerror.h).
    /// </summary>
    internal static class WellKnownHR
    {
        /// <summary>
        /// True when hr equals one of the values.
        /// </summary>
        internal static bool IsAnyOf(uint hr, params uint[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == hr)
                    return true;
            }
            return false;
        }

        #region Win32 errors (HRESULT_FROM_WIN32)

        internal const uint ERROR_NOT_READY = 0x80070015; // 21
        internal const uint ERROR_SHARING_VIOLATION = 0x80070020; // 32
        internal const uint ERROR_WRONG_DISK = 0x80070022; // 34
        internal const uint ERROR_HANDLE_DISK_FULL = 0x80070027; // 39
        internal const uint ERROR_NETWORK_ACCESS_DENIED = 0x80070041; // 65
        internal const uint ERROR_TOO_MANY_NAMES = 0x80070044; // 68
        internal const uint ERROR_FILE_EXISTS = 0x80070050; // 80
        internal const uint ERROR_BROKEN_PIPE = 0x8007006D; // 109
        internal const uint ERROR_BUFFER_OVERFLOW = 0x8007006F; // 111
        internal const uint ERROR_DISK_FULL = 0x80070070; // 112
        internal const uint ERROR_DIRECT_ACCESS_HANDLE = 0x80070082; // 130
        internal const uint ERROR_SAME_DRIVE = 0x8007008F; // 143
        internal const uint ERROR_NOT_LOCKED = 0x8007009E; // 158
        internal const uint ERROR_INVALID_ORDINAL = 0x800700B6; // 182
        internal const uint ERROR_ALREADY_EXISTS = 0x800700B7; // 183
        internal const uint ERROR_NO_SIGNAL_SENT = 0x800700CD; // 205
        internal const uint ERROR_FILE_TOO_LARGE = 0x800700DF; // 223
        internal const uint ERROR_PIPE_BUSY = 0x800700E7; // 231
        internal const uint ERROR_DIRECTORY = 0x8007010B; // 267
        internal const uint ERROR_EAS_NOT_SUPPORTED = 0x8007011A; // 282
        internal const uint ERROR_PARTIAL_COPY = 0x8007012B; // 299
        internal const uint ERROR_SCOPE_NOT_FOUND = 0x8007013E; // 318
        internal const uint ERROR_DATA_CHECKSUM_ERROR = 0x80070143; // 323
        internal const uint ERROR_TOO_MANY_DESCRIPTORS = 0x8007014B; // 331
        internal const uint ERROR_DIRECTORY_NOT_SUPPORTED = 0x80070150; // 336
        internal const uint ERROR_INVALID_ADDRESS = 0x800701E7; // 487
        internal const uint ERROR_ENCRYPTED_FILE_NOT_SUPPORTED = 0x800701E9; // 489
        internal const uint ERROR_BACKUP_CONTROLLER = 0x8007024A; // 586
        internal const uint ERROR_CONVERT_TO_LARGE = 0x80070258; // 600
        internal const uint ERROR_COMMITMENT_MINIMUM = 0x8007027B; // 635
        internal const uint ERROR_FIRMWARE_UPDATED = 0x800702D8; // 728
        internal const uint ERROR_SWAPERROR = 0x800703E7; // 999
        internal const uint ERROR_STACK_OVERFLOW = 0x800703E9; // 1001
        internal const uint ERROR_DUPLICATE_SERVICE_NAME = 0x80070436; // 1078
        internal const uint ERROR_PARTITION_FAILURE = 0x80070451; // 1105
        internal const uint ERROR_UNABLE_TO_UNLOAD_MEDIA = 0x80070455; // 1109
        internal const uint ERROR_MAPPED_ALIGNMENT = 0x8007046C; // 1132
        internal const uint ERROR_ELEMENT_NOT_FOUND = 0x80070490; // 1168
        internal const uint ERROR_NOT_CONTAINER = 0x800704B7; // 1207
        internal const uint ERROR_INVALID_NETNAME = 0x800704BE; // 1214
        internal const uint ERROR_REQUEST_ABORTED = 0x800704D3; // 1235
        internal const uint ERROR_RETRY = 0x800704D5; // 1237
        internal const uint ERROR_CONTINUE = 0x800704DE; // 1246
        internal const uint ERROR_APP_HANG = 0x80070512; // 1298
        internal const uint ERROR_UNKNOWN_REVISION = 0x80070519; // 1305
        internal const uint ERROR_TLW_WITH_WSCHILD = 0x8007057E; // 1406
        internal const uint ERROR_CLIPBOARD_NOT_OPEN = 0x8007058A; // 1418
        internal const uint ERROR_INCORRECT_SIZE = 0x800705B6; // 1462
        internal const uint ERROR_DYNAMIC_CODE_BLOCKED = 0x80070677; // 1655
        internal const uint ERROR_NOT_SAME_OBJECT = 0x80070678; // 1656
        internal const uint ERROR_AUTHENTICATION_FIREWALL_FAILED = 0x8007078F; // 1935
        internal const uint ERROR_TAG_NOT_PRESENT = 0x800707DD; // 2013
        internal const uint ERROR_NOT_CONNECTED = 0x800708CA; // 2250
        internal const uint ERROR_NOT_EMPTY = 0x800710D3; // 4307
        internal const uint ERROR_REQUEST_REFUSED = 0x800710E0; // 4320
        internal const uint ERROR_COULD_NOT_RESIZE_LOG = 0x800719E5; // 6629
        internal const uint ERROR_ACTIVATION_COUNT_EXCEEDED = 0x80071B93; // 7059
        internal const uint ERROR_DS_NO_ATTRIBUTE_OR_VALUE = 0x8007200A; // 8202
        internal const uint ERROR_DS_CANT_MOD_OBJ_CLASS = 0x80072017; // 8215
        internal const uint ERROR_DS_CONSTRAINT_VIOLATION = 0x8007202F; // 8239
        internal const uint ERROR_DS_ATT_ALREADY_EXISTS = 0x8007207E; // 8318
        internal const uint ERROR_DS_RANGE_CONSTRAINT = 0x80072082; // 8322
        #endregion

        #region Other facilities

        internal const uint NTE_NOT_FOUND = 0x80090011;
        internal const uint NTE_TEMPORARY_PROFILE = 0x80090024;
        internal const uint TRUST_E_COUNTER_SIGNER = 0x80096003;
        internal const uint CERT_E_EXPIRED = 0x800B0101;
        internal const uint CERT_E_VALIDITYPERIODNESTING = 0x800B0102;
        internal const uint CERT_E_PURPOSE = 0x800B0106;
        internal const uint CERT_E_CHAINING = 0x800B010A;
        #endregion

        #region Names not in the Windows SDK
        // These names stand in the checks but name no SDK error, so their value is unknown. 0 is
        // never the HRESULT of a failure, so they match nothing.

        internal const uint CERT_E_EXTENSION = 0;
        internal const uint ERROR_ACTIVATION_DENIED = 0;
        internal const uint ERROR_ALLOWED_TO_DEBUG_AVAILABLE = 0;
        internal const uint ERROR_BUFFER_TOO_SMALL = 0;
        internal const uint ERROR_CANNOT_OPEN_KEY = 0;
        internal const uint ERROR_CLASSNAME_TOO_LONG = 0;
        internal const uint ERROR_DATA_ERROR = 0;
        internal const uint ERROR_DS_ONE_DA_MODE = 0;
        internal const uint ERROR_ENCOUNTERED_WRITE_IN_PROGRESS = 0;
        internal const uint ERROR_ENTRY_IS_LONER = 0;
        internal const uint ERROR_FILE_INDEX_NOT_FOUND = 0;
        internal const uint ERROR_FILE_MARKED_FOR_DELETION = 0;
        internal const uint ERROR_FIRMWARE_IMAGE_INVALID = 0;
        internal const uint ERROR_FIRMWARE_SLOT_INVALID = 0;
        internal const uint ERROR_HOT_SWAP_FORBIDDEN_MODE = 0;
        internal const uint ERROR_INVALID_ENCRYPTED_FILE = 0;
        internal const uint ERROR_INVALID_FILENAME = 0;
        internal const uint ERROR_JOB_DEPENDENCY_FAILURE = 0;
        internal const uint ERROR_LARGE_TABLE_PARAMETER = 0;
        internal const uint ERROR_LINE_TOO_LONG = 0;
        internal const uint ERROR_MORE_ERRORS = 0;
        internal const uint ERROR_NEEDS_UPGRADE = 0;
        internal const uint ERROR_NOT_LOCKED_OR_VALUE_OUT_OF_BOUNDS = 0;
        internal const uint ERROR_NO_DETAILS = 0;
        internal const uint ERROR_PLATFORM_MISMATCH = 0;
        internal const uint FILTER_E_UNKNOWN_FORMAT = 0;
        internal const uint TRUST_E_KEYUSAGE = 0;
        #endregion
    }
}
