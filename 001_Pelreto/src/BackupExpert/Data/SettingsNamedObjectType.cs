/*
 * Gives each kind of named settings object a fixed number from 1 to 15. _COUNT is 16, so an array
 * indexed by these values needs sixteen slots, with slot 0 standing for _INVALID.
 */
namespace Pelreto.BackupExpert.Data
{
    /// <summary>
    /// The possible values for a settings named object
    /// </summary>
    internal enum SettingsNamedObjectType
    {
        _INVALID = 0,


        SettingsRoot = 1,


        BackupSource = 2,

        BackupSourcePath = 3,


        BackupTask = 4,
        
        BackupTaskSource = 5,

        BackupTaskAction = 6,

        BackupTaskTarget = 7,

        BackupTaskTiming = 8,
        
        BackupTaskTimingInterval = 9,


        PreDefList = 10,


        TargetFtpConnection = 11,


        TargetAwsS3Bucket = 12,


        TargetAzureStorage = 13,


        TargetSftpServer = 14,


        TargetEmailAccount = 15,


        _COUNT
    }
}
