/*
 * Keeps, per task id, the time pair of the last check and of the last run in two dictionaries,
 * plus a flag that says whether either changed since the state last matched its stream. The
 * setters, Reset and FilterOutUnusedEntries raise the flag, while Load and Save clear it. Load and
 * Save share one layout: an int count followed by (ulong id, pair) entries, first for checks and
 * then for runs, so the two methods must stay in step. FilterOutUnusedEntries drops entries whose
 * id no longer resolves to a BackupTask in the given settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;

namespace Pelreto.BackupExpert.TaskManagement;

internal sealed class TaskManagerState
{
    /// <summary>
    /// Keyed by task id, with the pair for when that task was last checked; lastRun below uses the
    /// same keying for its last run.
    /// </summary>
    private readonly Dictionary<ulong, DateTimePair> lastCheck = new(211);

    private readonly Dictionary<ulong, DateTimePair> lastRun = new(211);

    /// <summary>
    /// Raised by any change through the setters, Reset or filtering, and cleared only by Load and
    /// Save.
    /// </summary>
    private bool isDirty;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryGetLastCheck(ulong taskId, out DateTimePair value)
    {
        return lastCheck.TryGetValue(taskId, out value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryGetLastRun(ulong taskId, out DateTimePair value)
    {
        return lastRun.TryGetValue(taskId, out value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void SetLastCheck(ulong taskId, DateTimePair value)
    {
        lastCheck[taskId] = value;
        isDirty = true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void SetLastRun(ulong taskId, DateTimePair value)
    {
        lastRun[taskId] = value;
        isDirty = true;
    }

    internal bool IsDirty
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return isDirty; }
    }

    /// <summary>
    /// The volatile read lets a thread other than the writer see a fresh value, which the plain
    /// IsDirty getter does not guarantee.
    /// </summary>
    internal bool IsDirtyVolatile
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return Volatile.Read(ref isDirty); }
    }

    internal void Reset()
    {
        // The count is taken before clearing so that resetting an already empty state leaves the
        // flag as it was; the |= never clears a flag that is already set.
        int entryCount = (lastCheck.Count + lastRun.Count);
        lastCheck.Clear();
        lastRun.Clear();
        isDirty |= (entryCount > 0);
    }

    internal void Load(Stream stream, StreamUtil streamUtil)
    {
        // Reset may raise the flag, but the end of Load clears it again because the content now
        // matches the stream.
        Reset();

        // Reads the check section; a repeated id overwrites the earlier entry. If a read throws
        // partway, the state is left partly filled.
        int count = streamUtil.ReadInt(stream);
        for (int idx = 0; idx < count; idx++)
        {
            ulong taskId = streamUtil.ReadULong(stream);
            lastCheck[taskId] = new(stream, streamUtil);
        }

        count = streamUtil.ReadInt(stream);
        for (int idx = 0; idx < count; idx++)
        {
            ulong taskId = streamUtil.ReadULong(stream);
            lastRun[taskId] = new(stream, streamUtil);
        }

        isDirty = false;
    }

    internal void Save(Stream stream, StreamUtil streamUtil)
    {
        // Tallies the entries actually written so they can be checked against the count written up
        // front; a mismatch makes the assert fail.
        int count = 0;
        streamUtil.WriteInt(stream, lastCheck.Count);
        foreach (var kvp in lastCheck)
        {
            streamUtil.WriteULong(stream, kvp.Key);
            kvp.Value.Save(stream, streamUtil);
            count = checked(count + 1);
        }
        ShipAssert.TestCode(count == lastCheck.Count, "AAGO");

        count = 0;
        streamUtil.WriteInt(stream, lastRun.Count);
        foreach (var kvp in lastRun)
        {
            streamUtil.WriteULong(stream, kvp.Key);
            kvp.Value.Save(stream, streamUtil);
            count = checked(count + 1);
        }
        ShipAssert.TestCode(count == lastRun.Count, "AAGM");

        isDirty = false;
    }

    internal void FilterOutUnusedEntries(Settings settings)
    {
        // Returns early when there is nothing to filter, so no settings lookups are done.
        if ((lastCheck.Count <= 0) && (lastRun.Count <= 0))
        {
            return;
        }

        // These lists are created only on the first stale id, so they stay null when nothing is
        // removed; that is why the loops below use SafeCount.
        List<ulong> listRemCheck = null;
        List<ulong> listRemRun = null;

        foreach (var taskId in lastCheck.Keys)
        {
            if (settings.TryGetObjectById<BackupTask>(taskId) is null)
            {
                (listRemCheck ??= new(16)).Add(taskId);
            }
        }

        foreach (var taskId in lastRun.Keys)
        {
            if (settings.TryGetObjectById<BackupTask>(taskId) is null)
            {
                (listRemRun ??= new(16)).Add(taskId);
            }
        }

        // Removal happens only after both enumerations, because removing from a Dictionary while
        // enumerating its keys would invalidate the enumerator.
        for (int idx = 0; idx < listRemCheck.SafeCount(); idx++)
        {
            lastCheck.Remove(listRemCheck[idx]);
        }

        for (int idx = 0; idx < listRemRun.SafeCount(); idx++)
        {
            lastRun.Remove(listRemRun[idx]);
        }

        isDirty |= ((listRemCheck.SafeCount() > 0) || (listRemRun.SafeCount() > 0));
    }
}
