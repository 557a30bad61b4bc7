/*
 * Defines small types used by the task manager. A log entry is either built new from a task and
 * details, or parsed back from a stored log line. Parsing checks the line's hash, reads a
 * one-letter type code at offset 0 and a timestamp from offset 2, then replaces each task uid
 * marker in the details with that task's name. FormatDetails substitutes "{0}" with a uid marker
 * in print mode and with the task's name otherwise. Also defined here are a run result, a
 * thread/run pair, a thread-safe progress counter, a UTC/local time pair that can be saved to a
 * stream, and a wrapper that disposes its object unless it is detached.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;
using Pelreto.BackupExpert.Data;

namespace Pelreto.BackupExpert.TaskManagement;

internal struct TaskMgrLogEntry
{
    internal const string LogHashOpen = "<@@";
    internal const string LogHashClose = "@@>";

    /// <summary>
    /// Within the details, a task is written as LogTaskOpen, then the uid string, then
    /// LogTaskClose.
    /// </summary>
    internal const string LogTaskOpen = "<##";
    internal const string LogTaskClose = "##>";

    internal readonly TaskMgrLogEntryType Type;
    internal readonly BackupTask  Task;
    internal readonly DateTime    UtcTime;
    internal readonly string      Details;

    internal TaskMgrLogEntry(TaskMgrLogEntryType _type, BackupTask _task, string _details)
    {
        Type    = _type;
        Task    = _task;
        // Details are escaped when the entry is created, and the time stamped is the moment of
        // construction.
        Details = TaskManager.EscapeLogLine(_details);
        UtcTime = DateTime.UtcNow;
    }

    internal TaskMgrLogEntry(Settings settings, string strLine, FilePos pos)
    {
        //Hash
        int endHash = TaskManager.CheckLogLineHash(strLine, LogHashOpen, LogHashClose);
        // The header is fixed: type letter at 0, a space at 1, timestamp from 2 and details from
        // 26. The value from CheckLogLineHash is used as the end of the details, so anything under
        // 26 is rejected.
        int offsDetails = 26;
        if (endHash < offsDetails)
        {
            throw new ContentException(BakExApplication.GetLocStr("Log_errInvalidEntryHash"), pos);
        }

        //Time
        DateTime timeStamp = TaskManager.ParseLogLineTimeStamp(strLine, 2);
        // A MinValue result is treated as a timestamp that failed to parse.
        if (timeStamp.Equals(DateTime.MinValue))
        {
            throw new ContentException(BakExApplication.GetLocStr("Log_errInvalidEntryTimestamp"), pos);
        }

        //Type
        TaskMgrLogEntryType type = TaskMgrLogEntryType._INVALID;
        // The type letter counts only when a space follows it; otherwise the type stays _INVALID
        // and the check below throws.
        if (strLine[1] == ' ')
        {
            type = strLine[0] switch
                   {
                       'M' => TaskMgrLogEntryType.TaskManager,
                       'B' => TaskMgrLogEntryType.TaskStart,
                       'P' => TaskMgrLogEntryType.TaskPause,
                       'R' => TaskMgrLogEntryType.TaskResume,
                       'S' => TaskMgrLogEntryType.TaskStop,
                       'C' => TaskMgrLogEntryType.TaskComplete,
                       'E' => TaskMgrLogEntryType.Error,
                       _ => TaskMgrLogEntryType._INVALID
                   };
        }
        if (type == TaskMgrLogEntryType._INVALID)
        {
            throw new ContentException(BakExApplication.GetLocStr("Log_errInvalidEntryType"), pos);
        }

        //Task
        int startTaskPos = offsDetails;
        // Starts at -1 so that the first search begins at index 0.
        int       offsTaskStr = -1;
        BackupTask task       = null;
        string     details    = strLine.Substring(startTaskPos, endHash - startTaskPos);
        while (true)
        {
            offsTaskStr = details.IndexOf(LogTaskOpen, offsTaskStr + 1);
            int endTaskPos = details.IndexOf(LogTaskClose, offsTaskStr + 1);
            // A marker is accepted only when the closer sits exactly LengthAsString characters
            // after the opener, so the span holds exactly one uid. Without settings, no
            // replacement is done.
            if ((settings is not null)
                    && (offsTaskStr >= 0)
                    && (endTaskPos == (offsTaskStr + LogTaskOpen.Length + BackupTask.Uid.LengthAsString))
               )
            {
                var uidTask = new BackupTask.Uid(details, offsTaskStr + LogTaskOpen.Length);
                // Each replaced marker overwrites task, so the entry keeps the task from the last
                // marker found. An unknown uid sets task to null and puts the localized warning in
                // the text.
                task = settings.TasksByUid.TryGetValue(uidTask, null);

                string text = task?.Name ?? null;
                if (text is null)
                {
                    text = BakExApplication.GetLocStr("Log_warnTaskIdNotFound");
                }

                var strBefore = details.Substring(0, offsTaskStr);
                var strAfter  = details.Substring(endTaskPos + LogTaskClose.Length);
                details = string.Concat(strBefore, text, strAfter);
                continue;
            }

            // Reached when the pair found was not replaced, either because the spacing was wrong
            // or there were no settings to resolve it. An opener with a later closer is then an
            // error, while no opener ends the loop.
            if ((offsTaskStr >= 0) && (endTaskPos >= 0))
            {
                throw new ContentException(BakExApplication.GetLocStr("Log_errInvalidEntryTaskId"), pos);
            }
            break;
        }

        //Fill
        Type    = type;
        Task    = task;
        Details = details;
        UtcTime = timeStamp;
    }

    internal void FormatDetails(StringBuilder strb, bool isPrintMode)
    {
        string id = null;
        if (isPrintMode && (Task is not null))
        {
            // Print mode writes the uid marker form, the same form the parsing constructor
            // resolves back to a name.
            id = string.Concat(LogTaskOpen, Task.TaskUid.ToString(), LogTaskClose);
        }
        else
        {
            id = Task?.Name ?? "</>";
        }
        // Details holds the task's place as "{0}"; any other brace (in a path or an exception
        // message) is kept as written.
        strb.Append(Details.Replace("{0}", id));
    }
}

internal struct TaskMgrResult
{
    internal readonly bool Success;
    internal readonly TaskRunStatus Status;
    internal readonly string Details;

    internal TaskMgrResult(bool _success, TaskRunStatus _status, string _details)
    {
        Success = _success;
        Status = _status;
        Details = _details;
    }
}

internal struct TaskPair
{
    internal readonly System.Threading.Thread Thread;
    internal readonly TaskRun TaskRun;

    internal TaskPair(System.Threading.Thread _thread, TaskRun _taskRun)
    {
        ShipAssert.TestCode((_thread is not null) && (_taskRun is not null), "AAGP");
        Thread = _thread;
        TaskRun = _taskRun;
    }

    /// <summary>
    /// The constructor asserts that both fields are non-null, so this is true only for a default
    /// TaskPair.
    /// </summary>
    internal bool IsNull
    {
        get { return (Thread is null) && (TaskRun is null); }
    }
}

internal sealed class TaskProgress
{
    /// <summary>
    /// When true, progress is counted in bytes; when false, it is counted in files.
    /// </summary>
    internal readonly bool Accurate;

    private long countItemsTotal = 0;
    private long countItemsProcessed = 0;

    internal TaskProgress(bool _accurate)
    {
        Accurate = _accurate;
    }

    /// <summary>
    /// In accurate mode a deleted file adds 4096 units of progress, and otherwise 1.
    /// </summary>
    internal long BytesPerDelete
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return Accurate ? 4096 : 1; }
    }

    internal long Total
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return System.Threading.Interlocked.Read(ref countItemsTotal); }
    }

    internal long Processed
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return System.Threading.Interlocked.Read(ref countItemsProcessed); }
    }

    /// <summary>
    /// Returns -1 for negative counts, 0 when either count is zero, and caps the result at 1. For
    /// example, 250 processed of 1000 gives 0.25.
    /// </summary>
    internal double RelativeProcessed
    {
        get
        {
            double    dt = (double)System.Threading.Interlocked.Read(ref countItemsTotal);
            double    dp = (double)System.Threading.Interlocked.Read(ref countItemsProcessed);
            if ((dt < 0.0) || (dp < 0.0))
            {
                return -1.0;
            }
            if ((dt == 0.0) || (dp == 0.0))
            {
                return 0.0;
            }
            if (dp > dt)
            {
                return 1.0;
            }
            return (dp / dt);
        }
    }

    /// <summary>
    /// Returns the new value. Interlocked.Add wraps around on overflow, so a result that is
    /// negative or smaller than the amount added means it wrapped; for example, MaxValue minus 5
    /// plus 10 goes negative. In that case the counter is reset to 0 and an exception is thrown.
    /// </summary>
    private static long GuardedAdd(ref long countBytes, long newBytes)
    {
        ShipAssert.TestCode(newBytes >= 0, "AATI");

        long retVal = System.Threading.Interlocked.Add(ref countBytes, newBytes);
        if ((retVal < 0) || (retVal < newBytes))
        {
            System.Threading.Interlocked.Exchange(ref countBytes, 0);
            throw new CodeException("AATH");
        }

        return retVal;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal long AddToTotal(long newBytes)
    {
        return GuardedAdd(ref countItemsTotal, newBytes);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal long AddToProcessed(long newBytes)
    {
        return GuardedAdd(ref countItemsProcessed, newBytes);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void AddProcessedFile()
    {
        // In accurate mode files add nothing here, because their bytes arrive through
        // AddProcessedBytes.
        if (!Accurate)
        {
            AddToProcessed(1);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void AddDeletedFile()
    {
        AddToProcessed(Accurate ? BytesPerDelete : 1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void AddProcessedBytes(long newBytes)
    {
        if (Accurate)
        {
            AddToProcessed(newBytes);
        }
    }

    internal void Reset()
    {
        // The two exchanges are not atomic together, so a reader in between may see a zero total,
        // which makes RelativeProcessed return 0.
        System.Threading.Interlocked.Exchange(ref countItemsTotal, 0);
        System.Threading.Interlocked.Exchange(ref countItemsProcessed, 0);
    }
}

internal struct DateTimePair
{
    internal readonly DateTime Utc;
    internal readonly DateTime Loc;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal DateTimePair(DateTime _utc, DateTime _loc)
    {
        Utc = DateTime.SpecifyKind(_utc, DateTimeKind.Utc);
        Loc = DateTime.SpecifyKind(_loc, DateTimeKind.Local);
    }

    internal DateTimePair(Stream stream, StreamUtil streamUtil)
    {
        // Unlike the other constructor, this one keeps the Kind as ReadDateTime returns it.
        Utc = streamUtil.ReadDateTime(stream);
        Loc = streamUtil.ReadDateTime(stream);
    }

    internal bool IsDefault
    {
        get
        {
            // True only when both halves are the zero DateTime, whatever their Kind.
            return (DateTime.SpecifyKind(Utc, DateTimeKind.Unspecified).Equals(default)
                    && DateTime.SpecifyKind(Loc, DateTimeKind.Unspecified).Equals(default)
                   );
        }
    }

    internal static DateTimePair Now
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return FromUtc(DateTime.UtcNow); }
    }

    internal void Save(Stream stream, StreamUtil streamUtil)
    {
        streamUtil.WriteDateTime(stream, Utc);
        streamUtil.WriteDateTime(stream, Loc);
    }

    internal DateTimePair Add(TimeSpan tsDelta)
    {
        // Shifts both halves by the same span instead of recomputing the local half from UTC.
        return new DateTimePair(Utc.Add(tsDelta), Loc.Add(tsDelta));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static DateTimePair FromUtc(DateTime _utc)
    {
        // The local half comes from ToLocalTime, so it follows the machine's current time zone
        // rules.
        return new DateTimePair(DateTime.SpecifyKind(_utc, DateTimeKind.Utc), DateTime.SpecifyKind(_utc.ToLocalTime(), DateTimeKind.Local));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static DateTimePair FromLoc(DateTime _loc)
    {
        // ToUniversalTime treats an Unspecified input as local time.
        return new DateTimePair(DateTime.SpecifyKind(_loc.ToUniversalTime(), DateTimeKind.Utc), DateTime.SpecifyKind(_loc, DateTimeKind.Local));
    }
}

/// <summary>
/// Owns the wrapped object until Detach hands it to the caller.
/// </summary>
internal class DisposableWrapper<T> : IDisposable
where T : class, IDisposable
{
    private T _value;

    internal DisposableWrapper(T tValue)
    {
        _value = tValue;
    }

    internal T Value
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return _value; }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal T Detach()
    {
        var t = _value;
        // Clearing the field means a later Dispose no longer reaches the returned object.
        _value = null;
        return t;
    }

    public void Dispose()
    {
        Pelreto.Shared.Util.SafeDispose(ref this._value);
    }
}
