namespace Pelreto.BackupExpert.TaskManagement
{
    /// <summary>
    /// The values for a task running state
    /// </summary>
    internal enum TaskRunStatus : byte
    {
        _INVALID = 0,


        NotRunning = 1,

        Running = 2,

        Paused = 3,

        Pausing = 4,

        Stopping = 5,


        /// <summary>
        /// _COUNT is 6, one past Stopping; the byte base caps values at 255.
        /// </summary>
        _COUNT
    }
}
