namespace Pelreto.BackupExpert.TaskManagement
{
    /// <summary>
    /// The possible values for a task run log entry
    /// </summary>
    internal enum TaskRunLogEntryType : byte
    {
        _INVALID = 0,


        /// <summary>
        /// Values rise from Verbose (1) to Error (4); _COUNT is 5.
        /// </summary>
        Verbose = 1,


        Info = 2,


        Warning = 3,


        Error = 4,


        _COUNT
    }
}
