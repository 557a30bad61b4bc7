using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.FileSystem;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Pelreto.BackupExpert.TaskManagement
{
    /// <summary>
    /// The log of one task run: one file per run, "task-yyyy-MM-dd-HH-mm-ss-&lt;log file id&gt;.log"
    /// in the task run log folder. Each line has the shape of a task manager log line (level
    /// letter, UTC stamp, escaped details, hash), so the same checks read it back.
    /// </summary>
    internal sealed class TaskRunLog
    {
        #region Members

        private readonly object syncLog = new object();
        private readonly StringBuilder strbLog = new StringBuilder(512);
        private volatile StreamWriter swLog;
        private long errorCount;
        private long warningCount;
        private uint logCounter;

        #endregion
        #region Properties

        /// <summary>
        /// True while the run's log file is open.
        /// </summary>
        internal bool IsEnabled => swLog != null;

        /// <summary>
        /// Errors added so far.
        /// </summary>
        internal long ErrorCount => Interlocked.Read(ref errorCount);

        /// <summary>
        /// Warnings added so far.
        /// </summary>
        internal long WarningCount => Interlocked.Read(ref warningCount);

        #endregion
        #region Methods

        /// <summary>
        /// Opens the file for the run of the task. A log folder that cannot be had throws the
        /// UserException of GetTasksRunLogFolderInfo.
        /// </summary>
        internal void Start(Data.Settings settings, BackupTask bakTask)
        {
            PelretoFolderInfo dfiLog = BakExApplication.GetTasksRunLogFolderInfo(settings, true);
            string strFileName = "task-" + DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture) + "-" + bakTask.GetLogFileId() + ".log";
            Stream fs = new FileStream(PathUtils.Windows.SafeConcat(dfiLog.FullPath, strFileName), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            try
            {
                fs.Seek(0L, SeekOrigin.End);
                lock (syncLog)
                {
                    StreamWriter swOld = swLog;
                    Util.VerySafeDispose(ref swOld);
                    swLog = new StreamWriter(fs, Encoding.UTF8, 16384, false);
                    fs = null;
                }
            }
            finally
            {
                if (fs != null)
                    Util.VerySafeDispose(ref fs);
            }
        }

        /// <summary>
        /// Closes the file; later entries are only counted.
        /// </summary>
        internal void Stop()
        {
            lock (syncLog)
            {
                StreamWriter swTmp = swLog;
                swLog = null;
                Util.VerySafeDispose(ref swTmp);
            }
        }

        /// <summary>
        /// Writes the buffered entries through to the file.
        /// </summary>
        internal void Flush()
        {
            lock (syncLog)
            {
                swLog?.Flush();
            }
        }

        internal void AddInfo(string strDetails)
        {
            AddEntry(TaskRunLogEntryType.Info, strDetails);
        }

        internal void AddError(string strDetails)
        {
            Interlocked.Increment(ref errorCount);
            AddEntry(TaskRunLogEntryType.Error, strDetails);
        }

        internal void AddResInfo(string resKey)
        {
            AddInfo(BakExApplication.GetLocStr(resKey));
        }

        internal void AddResError(string resKey)
        {
            AddError(BakExApplication.GetLocStr(resKey));
        }

        internal void AddResWarning(string resKey)
        {
            Interlocked.Increment(ref warningCount);
            AddEntry(TaskRunLogEntryType.Warning, BakExApplication.GetLocStr(resKey));
        }

        /// <summary>
        /// Builds one line: "&lt;V|I|W|E&gt; yyyy-MM-dd HH:mm:ss.fff details&lt;@@hash@@&gt;".
        /// </summary>
        internal static void FormatLine(StringBuilder strb, TaskRunLogEntryType type, DateTime utcTime, string strDetails)
        {
            if (type == TaskRunLogEntryType.Verbose)
                strb.Append("V ");
            else if (type == TaskRunLogEntryType.Info)
                strb.Append("I ");
            else if (type == TaskRunLogEntryType.Warning)
                strb.Append("W ");
            else if (type == TaskRunLogEntryType.Error)
                strb.Append("E ");
            else
                throw new Pelreto.Shared.ErrorHandling.CodeException("AATV");

            strb.Append(utcTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            strb.Append(' ');
            strb.Append(TaskManager.EscapeLogLine(strDetails));

            ulong ulHash = Util.CalculateStringHash(strb);
            strb.Append(TaskMgrLogEntry.LogHashOpen);
            strb.Append(ulHash.ToString("x", CultureInfo.InvariantCulture));
            strb.Append(TaskMgrLogEntry.LogHashClose);
        }

        private void AddEntry(TaskRunLogEntryType type, string strDetails)
        {
            lock (syncLog)
            {
                StreamWriter swLoc = swLog;
                if (swLoc == null)
                    return;

                StringBuilder strb = strbLog;
                strb.Clear();
                FormatLine(strb, type, DateTime.UtcNow, strDetails);
                swLoc.WriteLine(strb.ToString());

                // Errors are written through at once; the rest every 16 entries.
                if (type == TaskRunLogEntryType.Error || (++logCounter & 15U) == 0)
                    swLoc.Flush();
            }
        }

        #endregion
    }
}
