/*
 * Retries a file-system action after it fails, sleeping a fixed pause between tries and charging
 * each pause to two budgets: one per file and one for the whole job. RunCode takes the timer from
 * a FlowController, and without one it runs the action just once. After each failure it rethrows
 * if either budget is used up, if ShouldExceptionBeReThrown rules the error out, or if
 * Util.DoesInterpretedExceptionHaveToBeReThrown says so; otherwise it waits and tries again.
 * Callers sharing a timer reset the per-file budget with ResetFile and both budgets with
 * ResetTotal, since RunCode never resets them.
 */
using System;
using System.Threading;
using Pelreto.Shared.ErrorHandling;
using System.IO;
using System.Runtime.CompilerServices;


namespace Pelreto.Shared.FileSystem
{
    internal sealed class IoRetryTimer
    {
        /// <summary>
        /// Guards both counters so that callers on different threads using one timer read and add
        /// to consistent values.
        /// </summary>
        private readonly object objSync;
        private readonly ulong msRetryFile;
        private readonly ulong msRetryTotal;
        /// <summary>
        /// Milliseconds slept since the last ResetFile or ResetTotal; only pauses count, not the
        /// time the action itself takes.
        /// </summary>
        private ulong msCurrentFile;
        /// <summary>
        /// Milliseconds slept since the last ResetTotal.
        /// </summary>
        private ulong msCurrentTotal;

        internal IoRetryTimer(ulong _msRetryFile, ulong _msRetryTotal)
        {
            // A per-file limit above the total limit could never be reached, so such a pair is
            // rejected.
            ShipAssert.TestCode((_msRetryTotal >= _msRetryFile), "AAKA");
            objSync = new object();
            msRetryFile = _msRetryFile;
            msRetryTotal = _msRetryTotal;
            msCurrentFile = 0;
            msCurrentTotal = 0;
        }

        /// <summary>
        /// True once either counter reaches its limit; with a per-file limit of 0 it is true from
        /// the start, so the first failure is rethrown without any retry.
        /// </summary>
        private bool HasExpiredAny
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                lock (objSync)
                    return (!(msCurrentFile < msRetryFile) || !(msCurrentTotal < msRetryTotal));
            }
        }

        private void WaitAndAddTime(uint ms)
        {
            // Thread.Sleep takes an int, so larger waits are rejected before the cast.
            ShipAssert.TestCode(ms <= int.MaxValue, "AAJZ");
            // A zero wait neither sleeps nor adds time, so it never moves the counters toward
            // their limits.
            if (ms > 0u)
            {
                // Sleeping outside the lock keeps other users of the same timer from blocking on
                // this pause.
                Thread.Sleep((int)ms);
                lock (objSync)
                {
                    // checked makes an overflowing ulong counter throw instead of wrapping back to
                    // a small value.
                    msCurrentFile = checked(msCurrentFile + ms);
                    msCurrentTotal = checked(msCurrentTotal + ms);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void ResetFile()
        {
            lock (objSync)
                msCurrentFile = 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void ResetTotal()
        {
            lock (objSync)
            {
                // Starting a new total budget also starts a new per-file budget.
                msCurrentFile = 0;
                msCurrentTotal = 0;
            }
        }


        internal static void RunCode(FlowController flowCtrl, bool isWriting, bool isWin32Special, uint msWaitBetweenTries, Action actionToKeepTrying)
        {
            IoRetryTimer ioTimer = (flowCtrl != null) ? flowCtrl.IoRetryTimer : null;
            // With no FlowController or no timer on it, the action gets a single attempt and any
            // exception goes straight to the caller.
            if (ioTimer == null)
            {
                flowCtrl?.CheckFlow();
                actionToKeepTrying();
                return;
            }

            // With msRetryFile 1000 and a 50 ms wait, the counter reads 50·(n-1) after the nth
            // failure, so the 21st failure finds 1000 and is rethrown: 21 attempts and 20 pauses.
            for ( ; ; )
            {
                flowCtrl?.CheckFlow();
                try
                {
                    actionToKeepTrying();
                    return;
                }
                catch (Exception exc)
                {
                    // The rethrow checks below may replace exc, so the original is kept to decide
                    // how to throw.
                    Exception origExc = exc;
                    bool shouldRethrow;
                    if (ioTimer.HasExpiredAny)
                        shouldRethrow = true;
                    else if (ShouldExceptionBeReThrown(ref exc, isWriting, isWin32Special))
                        shouldRethrow = true;
                    else if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                        shouldRethrow = true;
                    else
                        shouldRethrow = false;
                    // throw; keeps the original stack trace when the exception is unchanged; a
                    // replacement, such as the inner exception of an abort, needs its own throw.
                    if (shouldRethrow)
                        if (object.ReferenceEquals(exc, origExc))
                            throw;
                        else
                            throw exc;
                }
                // The FlowController is checked again here, so it acts before each pause as well
                // as before each attempt.
                flowCtrl?.CheckFlow();
                ioTimer.WaitAndAddTime(msWaitBetweenTries);
            }
        }

        /// <summary>
        /// Returns true when the failure must reach the caller now and false when it may be
        /// retried, and may replace ex. Only IOExceptions with a Win32-range HResult that is on
        /// none of the lists are retryable; every other exception type is rethrown.
        /// </summary>
        private static bool ShouldExceptionBeReThrown(ref Exception ex, bool isWriting, bool isWin32Special)
        {
            if (ex is PelretoIoRetryAbortException)
            {
                // An abort is unwrapped so the caller sees its inner cause, or the abort itself
                // when there is none.
                ex = (ex.InnerException ?? ex);
                return true;
            }
            else if (ex is IOException)
            {
                // The signed HResult is reinterpreted as unsigned so the range test compares raw
                // bit patterns.
                uint hr = unchecked((uint)((IOException)ex).HResult);

                // Codes outside 0x8007xxxx, the HRESULT range that carries Win32 error codes, are
                // rethrown at once.
                if (hr < 0x80070000 || hr > 0x8007FFFF)
                    return true;
                else if (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is DriveNotFoundException)
                    return true;
                else if (WellKnownHR.IsAnyOf(hr, WellKnownHR.ERROR_PARTIAL_COPY, WellKnownHR.ERROR_NETWORK_ACCESS_DENIED, WellKnownHR.ERROR_COULD_NOT_RESIZE_LOG, WellKnownHR.ERROR_BUFFER_OVERFLOW, WellKnownHR.ERROR_STACK_OVERFLOW, WellKnownHR.ERROR_NOT_EMPTY, WellKnownHR.ERROR_INVALID_FILENAME))
                    return true;
                else if (WellKnownHR.IsAnyOf(hr, WellKnownHR.ERROR_FILE_EXISTS, WellKnownHR.ERROR_ALREADY_EXISTS, WellKnownHR.ERROR_ENCRYPTED_FILE_NOT_SUPPORTED, WellKnownHR.ERROR_INVALID_ENCRYPTED_FILE, WellKnownHR.ERROR_UNKNOWN_REVISION, WellKnownHR.ERROR_DIRECTORY_NOT_SUPPORTED, WellKnownHR.ERROR_DS_RANGE_CONSTRAINT, WellKnownHR.ERROR_DS_ATT_ALREADY_EXISTS, WellKnownHR.ERROR_DS_CONSTRAINT_VIOLATION, WellKnownHR.ERROR_DS_ONE_DA_MODE, WellKnownHR.ERROR_DS_CANT_MOD_OBJ_CLASS, WellKnownHR.CERT_E_CHAINING, WellKnownHR.ERROR_FILE_TOO_LARGE, WellKnownHR.ERROR_TLW_WITH_WSCHILD, WellKnownHR.ERROR_LINE_TOO_LONG, WellKnownHR.ERROR_FILE_INDEX_NOT_FOUND, WellKnownHR.ERROR_DIRECTORY, WellKnownHR.ERROR_MAPPED_ALIGNMENT, WellKnownHR.ERROR_CONVERT_TO_LARGE, WellKnownHR.ERROR_MORE_ERRORS, WellKnownHR.ERROR_DS_NO_ATTRIBUTE_OR_VALUE, WellKnownHR.ERROR_AUTHENTICATION_FIREWALL_FAILED, WellKnownHR.ERROR_JOB_DEPENDENCY_FAILURE, WellKnownHR.ERROR_APP_HANG, WellKnownHR.ERROR_CLIPBOARD_NOT_OPEN, WellKnownHR.ERROR_ACTIVATION_COUNT_EXCEEDED, WellKnownHR.ERROR_ALLOWED_TO_DEBUG_AVAILABLE, WellKnownHR.ERROR_ENTRY_IS_LONER, WellKnownHR.ERROR_ENCOUNTERED_WRITE_IN_PROGRESS, WellKnownHR.ERROR_BACKUP_CONTROLLER, WellKnownHR.ERROR_FILE_MARKED_FOR_DELETION, WellKnownHR.ERROR_PLATFORM_MISMATCH, WellKnownHR.ERROR_NO_DETAILS, WellKnownHR.ERROR_NEEDS_UPGRADE, WellKnownHR.ERROR_TAG_NOT_PRESENT, WellKnownHR.ERROR_CANNOT_OPEN_KEY, WellKnownHR.CERT_E_EXPIRED, WellKnownHR.ERROR_SAME_DRIVE, WellKnownHR.ERROR_DISK_FULL, WellKnownHR.ERROR_PARTITION_FAILURE, WellKnownHR.ERROR_NOT_CONNECTED, WellKnownHR.ERROR_NOT_LOCKED, WellKnownHR.ERROR_NOT_SAME_OBJECT, WellKnownHR.ERROR_DYNAMIC_CODE_BLOCKED, WellKnownHR.ERROR_NOT_LOCKED_OR_VALUE_OUT_OF_BOUNDS, WellKnownHR.ERROR_HOT_SWAP_FORBIDDEN_MODE, WellKnownHR.ERROR_INVALID_NETNAME, WellKnownHR.NTE_TEMPORARY_PROFILE, WellKnownHR.ERROR_REQUEST_ABORTED, WellKnownHR.ERROR_BUFFER_TOO_SMALL, WellKnownHR.ERROR_EAS_NOT_SUPPORTED, WellKnownHR.ERROR_INVALID_ORDINAL, WellKnownHR.ERROR_DATA_CHECKSUM_ERROR))
                    return true;
                else if (isWriting)
                {
                    if (WellKnownHR.IsAnyOf(hr, WellKnownHR.ERROR_SHARING_VIOLATION, WellKnownHR.ERROR_REQUEST_REFUSED, WellKnownHR.ERROR_SWAPERROR, WellKnownHR.ERROR_INVALID_ADDRESS, WellKnownHR.ERROR_COMMITMENT_MINIMUM, WellKnownHR.ERROR_RETRY, WellKnownHR.ERROR_TOO_MANY_DESCRIPTORS, WellKnownHR.ERROR_FIRMWARE_SLOT_INVALID, WellKnownHR.ERROR_FIRMWARE_IMAGE_INVALID, WellKnownHR.ERROR_FIRMWARE_UPDATED, WellKnownHR.ERROR_CONTINUE, WellKnownHR.ERROR_DIRECT_ACCESS_HANDLE, WellKnownHR.CERT_E_PURPOSE, WellKnownHR.TRUST_E_KEYUSAGE, WellKnownHR.ERROR_DUPLICATE_SERVICE_NAME, WellKnownHR.TRUST_E_COUNTER_SIGNER, WellKnownHR.ERROR_UNABLE_TO_UNLOAD_MEDIA, WellKnownHR.ERROR_NO_SIGNAL_SENT, WellKnownHR.ERROR_TOO_MANY_NAMES, WellKnownHR.CERT_E_VALIDITYPERIODNESTING, WellKnownHR.ERROR_CLASSNAME_TOO_LONG, WellKnownHR.ERROR_NOT_READY, WellKnownHR.ERROR_PIPE_BUSY, WellKnownHR.ERROR_BROKEN_PIPE, WellKnownHR.ERROR_HANDLE_DISK_FULL, WellKnownHR.CERT_E_EXTENSION, WellKnownHR.ERROR_WRONG_DISK, WellKnownHR.ERROR_ELEMENT_NOT_FOUND, WellKnownHR.ERROR_ACTIVATION_DENIED, WellKnownHR.FILTER_E_UNKNOWN_FORMAT, WellKnownHR.NTE_NOT_FOUND, WellKnownHR.ERROR_NOT_CONTAINER, WellKnownHR.ERROR_DATA_ERROR) == true)
                        return true;
                }
                else
                {
                    if (WellKnownHR.IsAnyOf(hr, WellKnownHR.ERROR_CONTINUE, WellKnownHR.CERT_E_PURPOSE, WellKnownHR.TRUST_E_KEYUSAGE, WellKnownHR.ERROR_DUPLICATE_SERVICE_NAME, WellKnownHR.TRUST_E_COUNTER_SIGNER, WellKnownHR.ERROR_UNABLE_TO_UNLOAD_MEDIA, WellKnownHR.ERROR_NO_SIGNAL_SENT, WellKnownHR.ERROR_TOO_MANY_NAMES, WellKnownHR.CERT_E_VALIDITYPERIODNESTING, WellKnownHR.ERROR_CLASSNAME_TOO_LONG, WellKnownHR.ERROR_HANDLE_DISK_FULL, WellKnownHR.CERT_E_EXTENSION, WellKnownHR.ERROR_WRONG_DISK, WellKnownHR.FILTER_E_UNKNOWN_FORMAT, WellKnownHR.NTE_NOT_FOUND, WellKnownHR.ERROR_NOT_CONTAINER, WellKnownHR.ERROR_DATA_ERROR) == true)
                        return true;
                    // These three codes are rethrown in a read only when isWin32Special is set; in
                    // a write they are retried.
                    if (WellKnownHR.IsAnyOf(hr, WellKnownHR.ERROR_INCORRECT_SIZE, WellKnownHR.ERROR_LARGE_TABLE_PARAMETER, WellKnownHR.ERROR_SCOPE_NOT_FOUND) == true)
                        return isWin32Special;
                }
                // Any other Win32 IO error is retryable here, still subject to the time limits and
                // the Util check in RunCode.
                return false;
            }
            else
                return true;
        }
    }
}
