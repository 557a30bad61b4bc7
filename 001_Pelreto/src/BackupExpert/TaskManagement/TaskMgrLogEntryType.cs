namespace Pelreto.BackupExpert.TaskManagement
{
    /// <summary>
    /// The possible values for a task manager log entry
    /// </summary>
    internal enum TaskMgrLogEntryType : byte
    {
        _INVALID = 0,


        TaskManager = 1,


        TaskStart = 2,

        TaskPause = 3,

        TaskResume = 4,

        TaskStop = 5,

        TaskComplete = 6,


        Error = 7,


        /// <summary>
        /// _COUNT is 8. On a byte base no value may exceed 255.
        /// </summary>
        _COUNT
    }
}
