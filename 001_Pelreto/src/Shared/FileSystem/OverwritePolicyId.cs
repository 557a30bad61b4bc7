namespace Pelreto.Shared.FileSystem
{
    /// <summary>
    /// The policies for overwriting existing source/target entries
    /// </summary>
    internal enum OverwritePolicyId : short
    {
        /// <summary>
        /// Do not overwrite the entry
        /// </summary>
        DoNotOverwrite = 0,

        Overwrite_Older_Wr = 1,

        Overwrite_Older_All,

        Overwrite_All_Wr,

        Overwrite_All_All,

        /// <summary>
        /// Inclusive bounds. The implicit values run 2 to 4, so _MAXIMUM must follow the last
        /// policy.
        /// </summary>
        _MINIMUM = 0,
        _MAXIMUM = 4,

        /// <summary>
        /// 1 to 4 covers every overwriting policy and excludes DoNotOverwrite.
        /// </summary>
        _MIN_OVER_ANY_ANY = 1,
        _MAX_OVER_ANY_ANY = 4,
    }
}
