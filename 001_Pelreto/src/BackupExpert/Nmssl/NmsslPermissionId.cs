/*
 * License permissions are packed into a 64-bit flag set: source kinds in bits 0 to 9, target kinds
 * in bits 17 to 26 and task features in bits 34 to 38. Each target flag sits 17 bits above its
 * source flag, e.g. Src_Ftp is bit 2 and Trg_Ftp bit 19. The shifts use 1ul because bits past 31
 * need a 64-bit operand.
 */
using System;

namespace Pelreto.BackupExpert.Nmssl
{

    /// <summary>
    /// The possible license permission values
    /// </summary>
    [Flags]
    internal enum NmsslPermissionId : ulong
    {
        #region No permissions

        NO_PERMISSIONS = 0,

        #endregion

        #region Source permissions

        Src_LocalFiles = 1ul << 00,

        Src_Network = 1ul << 01,

        Src_Ftp = 1ul << 02,

        Src_Sftp = 1ul << 03,

        Src_AwsS3 = 1ul << 04,

        Src_Azure = 1ul << 05,

        Src_Email = 1ul << 06,

        Src_Volume_Any = 1ul << 07,

        Src_Drive_Physical = 1ul << 08,

        Src_BakFileFormat = 1ul << 09,

        #endregion

        #region Target permissions

        Trg_LocalFiles = 1ul << 17,

        Trg_Network = 1ul << 18,

        Trg_Ftp = 1ul << 19,

        Trg_Sftp = 1ul << 20,

        Trg_AwsS3 = 1ul << 21,

        Trg_Azure = 1ul << 22,

        Trg_Email = 1ul << 23,

        Trg_Volume_Any = 1ul << 24,

        Trg_Drive_Physical = 1ul << 25,

        Trg_BakFileFormat = 1ul << 26,

        #endregion

        #region Task permissions

        HasAqs = 1ul << 34,

        HasService = 1ul << 35,

        HasComplexSources = 1ul << 36,

        HasTiming = 1ul << 37,

        HasEncryption = 1ul << 38,
        
        #endregion

        #region Combinations

        /// <summary>
        /// Sets bits 0 to 51, which covers every named permission. The exclusive mask is its
        /// complement, bits 52 to 63.
        /// </summary>
        MASK_ALL_DEFAULT_INCLUSIVE = (1ul << 52) - 1, // (0xF_FFFF_FFFF_FFFF)

        MASK_ALL_DEFAULT_EXCLUSIVE = ~MASK_ALL_DEFAULT_INCLUSIVE,

        #endregion
    }
}
