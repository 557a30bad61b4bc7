namespace Pelreto.BackupExpert.Nmssl
{
    /// <summary>
    /// The possible product group values
    /// </summary>
    internal enum NmsslProductGroupId
    {
        _INVALID = 0,

        /// <summary>
        /// Groups sit in bits 8 and up: BakEx_Server is 4 &lt;&lt; 8 = 1024.
        /// </summary>
        BakEx_COMBINATION = 1 << 8,

        BakEx_Mobile = 2 << 8,

        BakEx_Desktop = 3 << 8,

        BakEx_Server = 4 << 8
    }
}
