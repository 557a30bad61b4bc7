/*
 * The base product level sits in bits 8 to 10 (Free 0x200 to Ultimate 0x700), and each custom
 * variant adds 5 << 4, e.g. Pro_Custom is 0x550, and masking it with 0xF00 returns Pro.
 * MAXIMUM_PLUS_ONE is 0x751, one past Ultimate_Custom.
 */
using System;

namespace Pelreto.BackupExpert.Nmssl
{
    [Flags]
    internal enum NmsslProductLevelId
    {
        /// <summary>
        /// Invalid product level identifier
        /// </summary>
        _INVALID = 0,


        COMBINATION = 1 << 8,


        #region BakEx levels

        Free = 2 << 8,

        Free_Custom = Free | (5 << 4),


        Home = 3 << 8,

        Home_Custom = Home | (5 << 4),


        Light = 4 << 8,

        Light_Custom = Light | (5 << 4),


        Pro = 5 << 8,

        Pro_Custom = Pro | (5 << 4),


        Enterprise = 6 << 8,

        Enterprise_Custom = Enterprise | (5 << 4),


        Ultimate = 7 << 8,

        Ultimate_Custom = Ultimate | (5 << 4),

        #endregion

        /// <summary>
        /// Minimum value excluding INVALID
        /// </summary>
        MINIMUM = 1 << 8,

        /// <summary>
        /// Maximum non-existent value
        /// </summary>
        MAXIMUM_PLUS_ONE = (7 << 8) + (5 << 4) + 1
    }
}
