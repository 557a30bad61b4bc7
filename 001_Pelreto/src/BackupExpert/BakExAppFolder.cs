namespace Pelreto.BackupExpert
{
    /// <summary>
    /// The predefined app folders
    /// </summary>
    internal enum BakExAppFolder
    {
        _INVALID = 0,

        BackupTemp,

        BakExAppLog,

        TasksRunLog,

        /// <summary>
        /// _COUNT is 4, one past TasksRunLog; keep it last.
        /// </summary>
        _COUNT
    }
}
