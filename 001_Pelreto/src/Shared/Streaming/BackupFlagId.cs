using System;

namespace Pelreto.Shared.Streaming
{
    /// <summary>
    /// Bit-masked backup descriptors
    /// </summary>
    [Flags]
    internal enum BackupFlagId : ulong
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        #region File/Folder attributes

        /// <summary>
        /// <see cref = "System.IO.FileAttributes.ReadOnly"/>
        /// </summary>
        Attr_ReadOnly = 1ul << 00,

        /// <summary>
        /// <see cref = "System.IO.FileAttributes.Hidden"/>
        /// </summary>
        Attr_Hidden = 1ul << 01,

        /// <summary>
        /// <see cref = "System.IO.FileAttributes.System"/>
        /// </summary>
        Attr_System = 1ul << 02,

        /// <summary>
        /// <see cref = "System.IO.FileAttributes.Archive"/>
        /// </summary>
        Attr_Archive = 1ul << 05,

        /// <summary>
        /// <see cref = "System.IO.FileAttributes.Compressed"/>
        /// </summary>
        Attr_Compressed = 1ul << 11,

        /// <summary>
        /// <see cref = "System.IO.FileAttributes.NotContentIndexed"/>
        /// </summary>
        Attr_NotContentIndexed = 1ul << 13,

        /// <summary>
        /// <see cref = "System.IO.FileAttributes.Encrypted"/>
        /// </summary>
        Attr_Encrypted = 1ul << 14,


        /// <summary>
        /// The attribute bits use the same positions as System.IO.FileAttributes. Classic is
        /// 1+2+4+32+8192 = 0x2027, and adding Compressed (0x800) and Encrypted (0x4000) gives
        /// 0x6827.
        /// </summary>
        Attr_MaskClassic = Attr_ReadOnly | Attr_Hidden | Attr_System | Attr_Archive | Attr_NotContentIndexed,

        Attr_MaskAll = Attr_MaskClassic | Attr_Compressed | Attr_Encrypted,

        #endregion

        #region File/Folder rights

        /// <summary>
        /// Rights take bits 40 to 43, so Rights_MaskAll is 0xF &lt;&lt; 40.
        /// </summary>
        Rights_Audit = 1ul << 40,

        Rights_Access = 1ul << 41,

        Rights_Owner = 1ul << 42,

        Rights_Group = 1ul << 43,


        Rights_MaskAll = Rights_Audit | Rights_Access | Rights_Owner | Rights_Group,

        #endregion

        #region File/Folder creation, last access, last write timestamps

        /// <summary>
        /// <see cref = "System.IO.FileSystemInfo.CreationTimeUtc"/>
        /// </summary>
        Times_Created = 1ul << 48,

        /// <summary>
        /// <see cref = "System.IO.FileSystemInfo.LastAccessTimeUtc"/>
        /// </summary>
        Times_Accessed = 1ul << 49,

        /// <summary>
        /// <see cref = "System.IO.FileSystemInfo.LastWriteTimeUtc"/>
        /// </summary>
        Times_Written = 1ul << 50,


        /// <summary>
        /// Timestamps take bits 48 to 50, so this mask is 7 &lt;&lt; 48.
        /// </summary>
        Times_MaskAll = Times_Created | Times_Accessed | Times_Written,

        #endregion

        #region Entry types

        /// <summary>
        /// It's a file
        /// </summary>
        Types_File = 1ul << 56,

        /// <summary>
        /// It's a folder
        /// </summary>
        Types_Folder = 1ul << 57,


        /// <summary>
        /// Neither type bit is in All_PropsAuto; only the file and folder combinations add one.
        /// </summary>
        Types_MaskAll = Types_File | Types_Folder,

        /// <summary>
        /// The entry-type bits, masked out where only the kept properties are compared.
        /// </summary>
        ExcludeSubTypes = Types_MaskAll,

        #endregion

        #region Additional flags

        /// <summary>
        /// Bits 58 to 61 make up the top-byte value 0x3C in All_PropsAuto. Bits 62 and 63 hold no
        /// flag.
        /// </summary>
        UseBakFileFormat = 1ul << 58,

        FileContents = 1ul << 59,

        EmptyWhenMissing = 1ul << 60,

        RawEncData = 1ul << 61,

        #endregion

        #region Combinations

        /// <summary>
        /// Adding Types_File (bit 56) or Types_Folder (bit 57) to this turns the top byte from 0x3C
        /// into 0x3D or 0x3E.
        /// </summary>
        All_PropsAuto = Attr_MaskAll | Rights_MaskAll | Times_MaskAll | UseBakFileFormat | FileContents | EmptyWhenMissing | RawEncData, // (0x3C07_0F00_0000_6827)

        All_PropsFile = All_PropsAuto | Types_File, // (0x3D07_0F00_0000_6827)

        All_PropsFolder = All_PropsAuto | Types_Folder, // (0x3E07_0F00_0000_6827)

        #endregion
    }
}
