namespace Pelreto.BackupExpert.Data
{
    /// <summary>
    /// The possible values for a backup target type
    /// </summary>
    internal enum TargetType
    {
        _INVALID = 0,


        FileSystem = 1,

        Ftp = 2,

        AwsS3Bucket = 3,

        AzureStorage = 4,

        SftpServer = 5,

        Email = 6,

        JustDelete = 7,

        /// <summary>
        /// _COUNT is 8, one past JustDelete; keep it last.
        /// </summary>
        _COUNT
    }
}
