/*
 * HRESULT codes are named as int values so results from COM or native calls can be compared and
 * reported by name. An HRESULT is a failure when bit 31 is set, which makes failure codes negative
 * as int. The low 16 bits carry the code and bits 16 to 26 the facility. The general E_ codes use
 * facility 0 or 7 (Win32), and the VSS codes use facility 4. Any int can be cast to this enum,
 * including unlisted codes, which then print as numbers.
 */
namespace Pelreto.Shared.ErrorHandling
{
    /// <summary>
    /// HReturn values, as defined in WinError.h
    /// </summary>
    internal enum HResults
    {
        /// <summary>
        /// S_OK and S_FALSE both have bit 31 clear, so a severity test counts both as success; only
        /// an equality check tells them apart.
        /// </summary>
        S_OK = 0,

        S_FALSE = 0x00000001, // 1

        /// <summary>
        /// unchecked is required because hexadecimal literals above 0x7FFFFFFF are uint, and the
        /// constant conversion to int would otherwise fail to compile. The trailing decimal is the
        /// same bits read as signed.
        /// </summary>
        E_UNEXPECTED = unchecked((int)0x8000FFFF), // -2147418113

        /// <summary>
        /// Facility 0 codes sit in one run, 0x4001 to 0x4005: this one, E_NOINTERFACE, E_POINTER,
        /// E_ABORT and E_FAIL.
        /// </summary>
        E_NOTIMPL = unchecked((int)0x80004001), // -2147467263

        /// <summary>
        /// Facility 7 carries a Win32 error code in the low word, so this is Win32 error 14 wrapped
        /// as an HRESULT.
        /// </summary>
        E_OUTOFMEMORY = unchecked((int)0x8007000E), // -2147024882

        /// <summary>
        /// Likewise wraps Win32 error 0x57 (87) in facility 7.
        /// </summary>
        E_INVALIDARG = unchecked((int)0x80070057), // -2147024809

        E_NOINTERFACE = unchecked((int)0x80004002), // -2147467262

        E_POINTER = unchecked((int)0x80004003), // -2147467261

        /// <summary>
        /// E_HANDLE and E_ACCESSDENIED wrap Win32 errors 6 and 5 the same way.
        /// </summary>
        E_HANDLE = unchecked((int)0x80070006), // -2147024890

        E_ABORT = unchecked((int)0x80004004), // -2147467260

        E_FAIL = unchecked((int)0x80004005), // -2147467259

        E_ACCESSDENIED = unchecked((int)0x80070005), // -2147024891



        //<winerror.h from VSS SDK>
        VSS_E_BAD_STATE = unchecked((int)0x80042301), // -2147212543
        /// <summary>
        /// VSS failure codes share the upper word 0x8004 (failure, facility 4) and run upward from
        /// 0x2301 in the low word.
        /// </summary>
        VSS_E_UNEXPECTED = unchecked((int)0x80042302), // -2147212542
        VSS_E_PROVIDER_ALREADY_REGISTERED = unchecked((int)0x80042303), // -2147212541
        VSS_E_PROVIDER_NOT_REGISTERED = unchecked((int)0x80042304), // -2147212540
        VSS_E_PROVIDER_VETO = unchecked((int)0x80042306), // -2147212538
        VSS_E_PROVIDER_IN_USE = unchecked((int)0x80042307), // -2147212537
        VSS_E_OBJECT_NOT_FOUND = unchecked((int)0x80042308), // -2147212536
        /// <summary>
        /// The three VSS_S_ codes have bit 31 clear, so they are successes and positive as int; a
        /// severity test does not treat them as failures.
        /// </summary>
        VSS_S_ASYNC_PENDING = unchecked((int)0x00042309), //  271113
        VSS_S_ASYNC_FINISHED = unchecked((int)0x0004230A), //  271114
        VSS_S_ASYNC_CANCELLED = unchecked((int)0x0004230B), //  271115
        VSS_E_VOLUME_NOT_SUPPORTED = unchecked((int)0x8004230C), // -2147212532
        VSS_E_VOLUME_NOT_SUPPORTED_BY_PROVIDER = unchecked((int)0x8004230E), // -2147212530
        /// <summary>
        /// Members are not in numeric order here: 0x8004230D follows 0x8004230E.
        /// </summary>
        VSS_E_OBJECT_ALREADY_EXISTS = unchecked((int)0x8004230D), // -2147212531
        VSS_E_UNEXPECTED_PROVIDER_ERROR = unchecked((int)0x8004230F), // -2147212529
        VSS_E_CORRUPT_XML_DOCUMENT = unchecked((int)0x80042310), // -2147212528
        VSS_E_INVALID_XML_DOCUMENT = unchecked((int)0x80042311), // -2147212527
        VSS_E_MAXIMUM_NUMBER_OF_VOLUMES_REACHED = unchecked((int)0x80042312), // -2147212526
        VSS_E_FLUSH_WRITES_TIMEOUT = unchecked((int)0x80042313), // -2147212525
        VSS_E_HOLD_WRITES_TIMEOUT = unchecked((int)0x80042314), // -2147212524
        VSS_E_UNEXPECTED_WRITER_ERROR = unchecked((int)0x80042315), // -2147212523
        VSS_E_SNAPSHOT_SET_IN_PROGRESS = unchecked((int)0x80042316), // -2147212522
        VSS_E_MAXIMUM_NUMBER_OF_SNAPSHOTS_REACHED = unchecked((int)0x80042317), // -2147212521
        VSS_E_WRITER_INFRASTRUCTURE = unchecked((int)0x80042318), // -2147212520
        VSS_E_WRITER_NOT_RESPONDING = unchecked((int)0x80042319), // -2147212519
        VSS_E_WRITER_ALREADY_SUBSCRIBED = unchecked((int)0x8004231A), // -2147212518
        VSS_E_UNSUPPORTED_CONTEXT = unchecked((int)0x8004231B), // -2147212517
        VSS_E_VOLUME_IN_USE = unchecked((int)0x8004231D), // -2147212515
        VSS_E_MAXIMUM_DIFFAREA_ASSOCIATIONS_REACHED = unchecked((int)0x8004231E), // -2147212514
        VSS_E_INSUFFICIENT_STORAGE = unchecked((int)0x8004231F), // -2147212513
        VSS_E_NO_SNAPSHOTS_IMPORTED = unchecked((int)0x80042320), // -2147212512
        /// <summary>
        /// This success code and the failure code on the next line differ only in bit 31:
        /// 0x00042321 against 0x80042321.
        /// </summary>
        VSS_S_SOME_SNAPSHOTS_NOT_IMPORTED = unchecked((int)0x00042321), // 271137
        VSS_E_SOME_SNAPSHOTS_NOT_IMPORTED = unchecked((int)0x80042321), // -2147212511
        VSS_E_MAXIMUM_NUMBER_OF_REMOTE_MACHINES_REACHED = unchecked((int)0x80042322), // -2147212510
        VSS_E_REMOTE_SERVER_UNAVAILABLE = unchecked((int)0x80042323), // -2147212509
        VSS_E_REMOTE_SERVER_UNSUPPORTED = unchecked((int)0x80042324), // -2147212508
        VSS_E_REVERT_IN_PROGRESS = unchecked((int)0x80042325), // -2147212507
        VSS_E_REVERT_VOLUME_LOST = unchecked((int)0x80042326), // -2147212506
        VSS_E_REBOOT_REQUIRED = unchecked((int)0x80042327), // -2147212505
        VSS_E_TRANSACTION_FREEZE_TIMEOUT = unchecked((int)0x80042328), // -2147212504
        VSS_E_TRANSACTION_THAW_TIMEOUT = unchecked((int)0x80042329), // -2147212503
        VSS_E_VOLUME_NOT_LOCAL = unchecked((int)0x8004232D), // -2147212499
        VSS_E_CLUSTER_TIMEOUT = unchecked((int)0x8004232E), // -2147212498
        /// <summary>
        /// 0x800423F0 to 0x800423FF form a separate block of VSS codes, followed by 0x80042400
        /// onward.
        /// </summary>
        VSS_E_WRITERERROR_INCONSISTENTSNAPSHOT = unchecked((int)0x800423F0), // -2147212304
        VSS_E_WRITERERROR_OUTOFRESOURCES = unchecked((int)0x800423F1), // -2147212303
        VSS_E_WRITERERROR_TIMEOUT = unchecked((int)0x800423F2), // -2147212302
        VSS_E_WRITERERROR_RETRYABLE = unchecked((int)0x800423F3), // -2147212301
        VSS_E_WRITERERROR_NONRETRYABLE = unchecked((int)0x800423F4), // -2147212300
        VSS_E_WRITERERROR_RECOVERY_FAILED = unchecked((int)0x800423F5), // -2147212299
        VSS_E_BREAK_REVERT_ID_FAILED = unchecked((int)0x800423F6), // -2147212298
        VSS_E_LEGACY_PROVIDER = unchecked((int)0x800423F7), // -2147212297
        VSS_E_MISSING_DISK = unchecked((int)0x800423F8), // -2147212296
        VSS_E_MISSING_HIDDEN_VOLUME = unchecked((int)0x800423F9), // -2147212295
        VSS_E_MISSING_VOLUME = unchecked((int)0x800423FA), // -2147212294
        VSS_E_AUTORECOVERY_FAILED = unchecked((int)0x800423FB), // -2147212293
        VSS_E_DYNAMIC_DISK_ERROR = unchecked((int)0x800423FC), // -2147212292
        VSS_E_NONTRANSPORTABLE_BCD = unchecked((int)0x800423FD), // -2147212291
        VSS_E_CANNOT_REVERT_DISKID = unchecked((int)0x800423FE), // -2147212290
        VSS_E_RESYNC_IN_PROGRESS = unchecked((int)0x800423FF), // -2147212289
        VSS_E_CLUSTER_ERROR = unchecked((int)0x80042400), // -2147212288
        /// <summary>
        /// From here the list goes back to lower values, 0x8004232A to 0x8004232F and 0x80042336,
        /// which fall between earlier entries; still, no two members share a value.
        /// </summary>
        VSS_E_UNSELECTED_VOLUME = unchecked((int)0x8004232A), // -2147212502

        VSS_E_SNAPSHOT_NOT_IN_SET = unchecked((int)0x8004232B), // -2147212501
        VSS_E_NESTED_VOLUME_LIMIT = unchecked((int)0x8004232C), // -2147212500
        VSS_E_NOT_SUPPORTED = unchecked((int)0x8004232F), // -2147212497
        VSS_E_WRITERERROR_PARTIAL_FAILURE = unchecked((int)0x80042336), // -2147212490
        VSS_E_ASRERROR_DISK_ASSIGNMENT_FAILED = unchecked((int)0x80042401), // -2147212287
        VSS_E_ASRERROR_DISK_RECREATION_FAILED = unchecked((int)0x80042402), // -2147212286
        VSS_E_ASRERROR_NO_ARCPATH = unchecked((int)0x80042403), // -2147212285
        VSS_E_ASRERROR_MISSING_DYNDISK = unchecked((int)0x80042404), // -2147212284
        VSS_E_ASRERROR_SHARED_CRIDISK = unchecked((int)0x80042405), // -2147212283
        VSS_E_ASRERROR_DATADISK_RDISK0 = unchecked((int)0x80042406), // -2147212282
        VSS_E_ASRERROR_RDISK0_TOOSMALL = unchecked((int)0x80042407), // -2147212281
        VSS_E_ASRERROR_CRITICAL_DISKS_TOO_SMALL = unchecked((int)0x80042408), // -2147212280
        VSS_E_WRITER_STATUS_NOT_AVAILABLE = unchecked((int)0x80042409), // -2147212279
        VSS_E_ASRERROR_DYNAMIC_VHD_NOT_SUPPORTED = unchecked((int)0x8004240A), // -2147212278
        /// <summary>
        /// Nothing between 0x8004240A and 0x80042411 is named, so such codes cast to this enum but
        /// print as numbers.
        /// </summary>
        VSS_E_CRITICAL_VOLUME_ON_INVALID_DISK = unchecked((int)0x80042411), // -2147212271
        VSS_E_ASRERROR_RDISK_FOR_SYSTEM_DISK_NOT_FOUND = unchecked((int)0x80042412), // -2147212270
        VSS_E_ASRERROR_NO_PHYSICAL_DISK_AVAILABLE = unchecked((int)0x80042413), // -2147212269
        VSS_E_ASRERROR_FIXED_PHYSICAL_DISK_AVAILABLE_AFTER_DISK_EXCLUSION = unchecked((int)0x80042414), // -2147212268
        VSS_E_ASRERROR_CRITICAL_DISK_CANNOT_BE_EXCLUDED = unchecked((int)0x80042415), // -2147212267
        VSS_E_ASRERROR_SYSTEM_PARTITION_HIDDEN = unchecked((int)0x80042416), // -2147212266
        /// <summary>
        /// 0x80042417 is the highest VSS code named.
        /// </summary>
        VSS_E_FSS_TIMEOUT = unchecked((int)0x80042417), // -2147212265
                                                        //</winerror.h from VSS SDK>
    }
}
