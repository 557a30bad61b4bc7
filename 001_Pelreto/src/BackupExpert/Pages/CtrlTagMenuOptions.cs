/*
 * Chooses which browse-button and tag menu entries a control offers, one bit each: browsing in
 * bits 0 and 1, tags in bits 2 to 7 and 10 to 16.
 */
using System;

namespace Pelreto.BackupExpert.Pages
{
    /// <summary>
    /// The options from which tags and browse button menu items will be available
    /// </summary>
    [Flags]
    internal enum CtrlTagMenuOptions
    {
        #region Browse button menu options that can be specified

        None = 0,

        BrowseFile = 1 << 00,

        BrowseFolder = 1 << 01,

        #endregion

        #region Tag menu options that can be specified

        Tags_Main = 1 << 02,

        Tags_Escape = 1 << 03,

        Tags_LocalTime = 1 << 04,

        Tags_UtcTime = 1 << 05,

        Tags_WindowsFolders = 1 << 06,

        Tags_WinMetroFolders = 1 << 07,

        Tags_RootOfVolumes = 1 << 10,

        Tags_LogicalVolumes = 1 << 11,

        Tags_LogicalVolumesEx = 1 << 12,

        Tags_PhysicalVolumes = 1 << 13,

        Tags_VscOfVolumes = 1 << 14,

        Tags_PhysicalDrives = 1 << 15,

        Tags_FileExtenstions = 1 << 16,

        #endregion

        #region Combinations

        /// <summary>
        /// (1 &lt;&lt; 17) - 1 is 0x1FFFF, bits 0 to 16, so it also sets bits 8 and 9, which no
        /// named option uses.
        /// </summary>
        AllOptions = (1 << 17) - 1,


        /// <summary>
        /// Subtraction clears the bit only because AllOptions already has it set: 0x1FFFF - 1 is
        /// 0x1FFFE, and removing both browse bits gives 0x1FFFC.
        /// </summary>
        AllOptions_NoFile = AllOptions - BrowseFile,

        AllOptions_NoFolder = AllOptions - BrowseFolder,

        AllOptions_NoBrowsing = AllOptions - (BrowseFile | BrowseFolder)

        #endregion
    }
}
