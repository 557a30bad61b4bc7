namespace Pelreto.BackupExpert
{
    /// <summary>
    /// The theme identifiers
    /// </summary>
    internal enum BakExThemeId
    {
        _INVALID = 0,
        /// <summary>
        /// Valid themes run from _MINIMUM (2) up to _COUNT (4), exclusive; no member has value 1.
        /// </summary>
        _MINIMUM = 2,

        FixedBlackOnWhite = 2,

        FixedWhiteOnBlack = 3,

        _COUNT
    }
}
