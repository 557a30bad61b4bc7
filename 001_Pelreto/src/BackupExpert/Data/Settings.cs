/*
 * Holds the whole backup configuration as an immutable object: global flags, paths, log retention
 * and first-run time, plus read-only arrays of sources, tasks, predefined lists, and storage and
 * account objects. A Settings comes from one of three places: the empty first-run constructor, the
 * stream constructor, or a change method. The stream constructor reads fields in the same order
 * Save writes them. Each change method returns either the same instance, when nothing changes, or
 * a new Settings built from the private copy constructor with one part replaced. Whenever a
 * collection is replaced, BuildRoDic walks every top-level and nested named object. It rebuilds
 * the id lookup, the case-insensitive name lookup and the highest id, and reports that id to
 * UniqueIdManager.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;
using Pelreto.Shared.Context;

namespace Pelreto.BackupExpert.Data
{
    /// <summary>
    /// The root itself is a SettingsNamedObject and is added to its own id and name lookups. Its
    /// state lives in readonly fields, so any change produces another instance, and callers must
    /// keep the returned object.
    /// </summary>
    internal sealed class Settings : SettingsNamedObject
    {
        /// <summary>
        /// The stream constructor accepts format versions 256 through 259 inclusive. Save always
        /// writes 259, which is the only version in this range that stores UtcFirstRun.
        /// </summary>
        private const ushort minVersion = 256;
        private const ushort maxVersion = 259;

        /// <summary>
        /// Maximum string lengths for the four text settings. AssertValid and the basic-data
        /// constructor reject longer values. The stream constructor instead passes stored values
        /// through Util.EmptyStringIfTooLong with these same limits.
        /// </summary>
        internal const int MaxLen_AppCulture = 32;
        internal const int MaxLen_TempFolderPath = 4096;
        internal const int MaxLen_TaskMgrLogPath = 4096;
        internal const int MaxLen_TaskRunLogPath = 4096;
        /// <summary>
        /// The first-run constructor turns this into TimeSpan.FromDays(2) for both the task manager
        /// log and the task run log.
        /// </summary>
        internal const uint defaultLogKeepDays = 2;

        internal readonly bool VerboseErrorInfo;
        internal readonly bool ShowHelpLink;


        /// <summary>
        /// AssertValid requires EncryptedByBakEx whenever RememberPassword is set.
        /// SetEncryptedByBakEx(false) therefore also clears RememberPassword, and
        /// SetRememberPassword(true) asserts that EncryptedByBakEx is already on.
        /// </summary>
        internal readonly bool EncryptedByTheOs;
        internal readonly bool EncryptedByBakEx;
        internal readonly bool RememberPassword;

        internal readonly bool MoveToSysTrayOnClose;

        /// <summary>
        /// For each of the two schemes, the temp-data flag may only be set together with the
        /// matching personal-data flag. The personal-data flag on its own is allowed.
        /// </summary>
        internal readonly bool EncryptByTheOsPersData;
        internal readonly bool EncryptByTheOsTempData;

        internal readonly bool EncryptByBakExPersData;
        internal readonly bool EncryptByBakExTempData;

        internal readonly bool LogDetailedErrorInfo;

        /// <summary>
        /// When loading, a stored value whose low byte is 0, or 4 and above, falls back to AES256.
        /// Save writes only the low byte of this value.
        /// </summary>
        internal readonly EncRndStream.Encryption PersonalDataEncryption;

        internal readonly string AppCulture;
        internal readonly string TempFolderPath;
        internal readonly string TaskMgrLogPath;
        internal readonly string TaskRunLogPath;
        /// <summary>
        /// Both durations are stored and restored as written, with no range check in this class. A
        /// first run sets each to two days.
        /// </summary>
        internal readonly TimeSpan TaskMgrLogKeep;
        internal readonly TimeSpan TaskRunLogKeep;
        /// <summary>
        /// This is the current UTC time for a first run and for streams older than version 259. The
        /// basic-data constructor carries it over from the original, so no change method alters it.
        /// </summary>
        internal readonly DateTime UtcFirstRun;

        /// <summary>
        /// Top-level collections, each required by AssertValid to be non-null. The change methods
        /// never edit these arrays in place. They build a new array and a new Settings around it.
        /// </summary>
        internal readonly RoArr<BackupSource> Sources;
        internal readonly RoArr<BackupTask> Tasks;
        internal readonly RoArr<PreDefList> Lists;
        internal readonly RoArr<FtpConnection> FtpConnections;
        internal readonly RoArr<AwsS3Bucket> AwsS3Buckets;
        internal readonly RoArr<AzureStorage> AzureStorages;
        internal readonly RoArr<SftpServer> SftpServers;
        internal readonly RoArr<EmailAccount> EmailAccounts;

        /// <summary>
        /// Maps each task's TaskUid to its task, compared with BackupTask.UidComparer. Only the
        /// first-run, stream and task-replacing constructors rebuild it, because it depends on
        /// Tasks alone.
        /// </summary>
        internal readonly RoDic<BackupTask.Uid, BackupTask> TasksByUid;

        /// <summary>
        /// Lookups built by the instance BuildRoDic from the root and from every top-level and
        /// nested named object. An object with a null or empty Name appears only in the id lookup,
        /// and name keys compare with OrdinalIgnoreCase.
        /// </summary>
        internal readonly RoDic<ulong, SettingsNamedObject> AllObjectsById;
        internal readonly RoDic<string, SettingsNamedObject> AllObjectsByName;
        /// <summary>
        /// The largest InternalId among all objects placed in AllObjectsById. The root is always
        /// included, so its own id is a lower bound.
        /// </summary>
        internal readonly ulong MaximumInternalId;


        /// <summary>
        /// BuildRoDic calls SetLastInternalId on this manager every time the lookups are rebuilt.
        /// It must therefore be assigned before BuildRoDic runs in any constructor.
        /// </summary>
        internal readonly SettingsNamedObject.IdManager UniqueIdManager;


        internal readonly bool WereAllIdsRemapped;

        /// <summary>
        /// Every change constructor chains here first and then overwrites only the fields it
        /// alters. Values such as the lookups stay those of the original until the chaining
        /// constructor rebuilds them.
        /// </summary>
        private Settings(Settings _original)
            : base(_original)
        {
            this.VerboseErrorInfo = _original.VerboseErrorInfo;
            this.ShowHelpLink = _original.ShowHelpLink;

            this.EncryptedByTheOs = _original.EncryptedByTheOs;
            this.EncryptedByBakEx = _original.EncryptedByBakEx;
            this.RememberPassword = _original.RememberPassword;

            this.MoveToSysTrayOnClose = _original.MoveToSysTrayOnClose;

            this.EncryptByTheOsPersData = _original.EncryptByTheOsPersData;
            this.EncryptByTheOsTempData = _original.EncryptByTheOsTempData;

            this.EncryptByBakExPersData = _original.EncryptByBakExPersData;
            this.EncryptByBakExTempData = _original.EncryptByBakExTempData;

            this.LogDetailedErrorInfo = _original.LogDetailedErrorInfo;

            this.PersonalDataEncryption = _original.PersonalDataEncryption;

            this.AppCulture = _original.AppCulture;
            this.TempFolderPath = _original.TempFolderPath;
            this.TaskMgrLogPath = _original.TaskMgrLogPath;
            this.TaskRunLogPath = _original.TaskRunLogPath;
            this.TaskMgrLogKeep = _original.TaskMgrLogKeep;
            this.TaskRunLogKeep = _original.TaskRunLogKeep;
            this.UtcFirstRun = _original.UtcFirstRun;

            this.Sources = _original.Sources;
            this.Tasks = _original.Tasks;
            this.Lists = _original.Lists;
            this.FtpConnections = _original.FtpConnections;
            this.AwsS3Buckets = _original.AwsS3Buckets;
            this.AzureStorages = _original.AzureStorages;
            this.SftpServers = _original.SftpServers;
            this.EmailAccounts = _original.EmailAccounts;

            this.TasksByUid = _original.TasksByUid;
            this.AllObjectsById = _original.AllObjectsById;
            this.AllObjectsByName = _original.AllObjectsByName;
            this.MaximumInternalId = _original.MaximumInternalId;
            this.UniqueIdManager = _original.UniqueIdManager;

            // This check runs on the values taken from the original, before any chaining
            // constructor assigns new ones.
            DoAssertValid();
        }

        /// <summary>
        /// The settings of a first run: empty collections, logs kept for the default number of
        /// days, AES256 for personal data, no encryption of the settings file.
        /// </summary>
        internal Settings()
            : base(new SettingsNamedObject.IdManager(), SettingsNamedObjectType.SettingsRoot, string.Empty, string.Empty, DefaultGroups)
        {
            this.ShowHelpLink = true;
            this.PersonalDataEncryption = EncRndStream.Encryption.AES256;
            this.TaskMgrLogKeep = TimeSpan.FromDays(Settings.defaultLogKeepDays);
            this.TaskRunLogKeep = TimeSpan.FromDays(Settings.defaultLogKeepDays);
            this.UtcFirstRun = DateTime.UtcNow;

            this.Sources = new RoArr<BackupSource>(new BackupSource[0]);
            this.Tasks = new RoArr<BackupTask>(new BackupTask[0]);
            this.Lists = new RoArr<PreDefList>(new PreDefList[0]);
            this.FtpConnections = new RoArr<FtpConnection>(new FtpConnection[0]);
            this.AwsS3Buckets = new RoArr<AwsS3Bucket>(new AwsS3Bucket[0]);
            this.AzureStorages = new RoArr<AzureStorage>(new AzureStorage[0]);
            this.SftpServers = new RoArr<SftpServer>(new SftpServer[0]);
            this.EmailAccounts = new RoArr<EmailAccount>(new EmailAccount[0]);

            // Assigned before the BuildRoDic call below, because BuildRoDic calls
            // SetLastInternalId on it.
            this.UniqueIdManager = new SettingsNamedObject.IdManager();
            // Tasks is empty at this point, so TasksByUid starts empty. The id lookup receives
            // only the root object, and MaximumInternalId becomes the root's own id.
            this.TasksByUid = Settings.BuildRoDic(this.Tasks);
            this.AllObjectsById = BuildRoDic(out this.AllObjectsByName, out this.MaximumInternalId);

            DoAssertValid();
        }

        /// <summary>
        /// The rules the basic-data constructor enforces, plus the collections every constructor
        /// sets.
        /// </summary>
        protected override void AssertValid()
        {
            // RememberPassword set while EncryptedByBakEx is clear fails the check. The other
            // three combinations of the two flags pass.
            ShipAssert.TestCode(this.EncryptedByBakEx || !this.RememberPassword, "AADF");
            // Limits are inclusive: a 32-character AppCulture or a 4096-character path passes, and
            // one more character fails.
            ShipAssert.TestCode(
                this.AppCulture.SafeLength() <= Settings.MaxLen_AppCulture &&
                this.TempFolderPath.SafeLength() <= Settings.MaxLen_TempFolderPath &&
                this.TaskMgrLogPath.SafeLength() <= Settings.MaxLen_TaskMgrLogPath &&
                this.TaskRunLogPath.SafeLength() <= Settings.MaxLen_TaskRunLogPath, "AADE");
            // The pair EncryptByTheOsTempData = true with EncryptByTheOsPersData = false fails,
            // while PersData true with TempData false passes. The same holds for the BakEx pair.
            ShipAssert.TestCode((!this.EncryptByTheOsTempData || this.EncryptByTheOsPersData) &&
                (!this.EncryptByBakExTempData || this.EncryptByBakExPersData), "ABQG");
            // Only the eight top-level arrays are tested here. Their elements and nested objects
            // are not inspected by this check.
            ShipAssert.TestCode(!this.Sources.IsNull && !this.Tasks.IsNull && !this.Lists.IsNull &&
                !this.FtpConnections.IsNull && !this.AwsS3Buckets.IsNull && !this.AzureStorages.IsNull &&
                !this.SftpServers.IsNull && !this.EmailAccounts.IsNull, "AADD");
        }

        /// <summary>
        /// Reads the base object first, then this class's fields in exactly the order Save writes
        /// them. This includes the zero-valued markers, so any change to one side must be mirrored
        /// in the other.
        /// </summary>
        internal Settings(Stream stream, StreamUtil streamUtil, FilePos pos)
            : base(stream, streamUtil, pos)
        {
            ushort version = streamUtil.ReadUShort(stream);
            // A version outside 256..259 stops the load through ShipAssert.TestContent, which also
            // receives the stream position pos.
            ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "Settings: Unsupported version.", pos);

            this.VerboseErrorInfo = streamUtil.ReadBool(stream);
            this.ShowHelpLink = streamUtil.ReadBool(stream);

            this.EncryptedByTheOs = streamUtil.ReadBool(stream);
            this.EncryptedByBakEx = streamUtil.ReadBool(stream);
            this.RememberPassword = streamUtil.ReadBool(stream);

            this.MoveToSysTrayOnClose = streamUtil.ReadBool(stream);

            this.EncryptByTheOsPersData = streamUtil.ReadBool(stream);
            this.EncryptByTheOsTempData = streamUtil.ReadBool(stream);

            this.EncryptByBakExPersData = streamUtil.ReadBool(stream);
            this.EncryptByBakExTempData = streamUtil.ReadBool(stream);

            this.LogDetailedErrorInfo = streamUtil.ReadBool(stream);

            // The conversion is checked, so a stored value that does not fit the enum's underlying
            // type throws OverflowException instead of wrapping.
            this.PersonalDataEncryption = checked((EncRndStream.Encryption)streamUtil.ReadUShort(stream));

            this.AppCulture = streamUtil.ReadString(stream);
            this.TempFolderPath = streamUtil.ReadString(stream);
            this.TaskMgrLogPath = streamUtil.ReadString(stream);
            this.TaskRunLogPath = streamUtil.ReadString(stream);
            this.TaskMgrLogKeep = streamUtil.ReadTimeSpan(stream);
            this.TaskRunLogKeep = streamUtil.ReadTimeSpan(stream);
            // Streams of version 256 to 258 hold no first-run time, so they get the current UTC
            // time. That value is written out on the next Save as version 259.
            if (version >= 259U)
            {
                this.UtcFirstRun = streamUtil.ReadDateTime(stream);
            }
            else
            {
                this.UtcFirstRun = DateTime.UtcNow;
            }

            // The low byte decides the fallback. For example, a stored 0 or 7 becomes AES256,
            // while a stored 2 is kept as read.
            if ((byte)this.PersonalDataEncryption == 0 ||
                (byte)this.PersonalDataEncryption >= 4)
            {
                this.PersonalDataEncryption = EncRndStream.Encryption.AES256;
            }
            // Combines the read or defaulted time with the current UTC time through
            // Util.MinDtSameKind before the collections are read.
            this.UtcFirstRun = Util.MinDtSameKind(this.UtcFirstRun, DateTime.UtcNow);


            // Two 64-bit values that Save always writes as zero. Any nonzero value fails the load
            // through ShipAssert.TestCode.
            ulong id = streamUtil.ReadULong(stream);
            ulong _traceId2 = streamUtil.ReadULong(stream);
            ShipAssert.TestCode(id == 0UL && _traceId2 == 0UL, "AAPI");

            // Each collection is a 32-bit count followed by that many element records. A negative
            // count makes the array allocation throw OverflowException. Each element constructor
            // reads from the same stream in turn, so it must consume exactly its own record.
            BackupSource[] backupSources = new BackupSource[streamUtil.ReadInt(stream)];
            for (int i = 0; i < backupSources.Length; i = checked(i + 1))
            {
                backupSources[i] = new BackupSource(stream, streamUtil, pos);
            }
            this.Sources = new RoArr<BackupSource>(backupSources);

            // Tasks follow Sources directly, with no marker between them, matching the order Save
            // uses.
            BackupTask[] backupTasks = new BackupTask[streamUtil.ReadInt(stream)];
            for (int i = 0; i < backupTasks.Length; i = checked(i + 1))
            {
                backupTasks[i] = new BackupTask(stream, streamUtil, pos);
            }
            this.Tasks = new RoArr<BackupTask>(backupTasks);

            // A second pair of zero markers sits between Tasks and Lists. It is checked the same
            // way as the first pair.
            ulong _traceId3 = streamUtil.ReadULong(stream);
            ulong _traceId4 = streamUtil.ReadULong(stream);
            ShipAssert.TestCode(_traceId3 == 0UL && _traceId4 == 0UL, "AAPH");
            // The remaining six collections are read in the fixed order lists, FTP, S3, Azure,
            // SFTP and email, the same order Save writes them.
            PreDefList[] preDefLists = new PreDefList[streamUtil.ReadInt(stream)];
            for (int i = 0; i < preDefLists.Length; i = checked(i + 1))
            {
                preDefLists[i] = new PreDefList(stream, streamUtil, pos);
            }
            this.Lists = new RoArr<PreDefList>(preDefLists);

            FtpConnection[] ftpConnections = new FtpConnection[streamUtil.ReadInt(stream)];
            for (int i = 0; i < ftpConnections.Length; i = checked(i + 1))
            {
                ftpConnections[i] = new FtpConnection(stream, streamUtil, pos);
            }
            this.FtpConnections = new RoArr<FtpConnection>(ftpConnections);

            AwsS3Bucket[] awsS3Buckets = new AwsS3Bucket[streamUtil.ReadInt(stream)];
            for (int i = 0; i < awsS3Buckets.Length; i = checked(i + 1))
            {
                awsS3Buckets[i] = new AwsS3Bucket(stream, streamUtil, pos);
            }
            this.AwsS3Buckets = new RoArr<AwsS3Bucket>(awsS3Buckets);

            AzureStorage[] azureStorages = new AzureStorage[streamUtil.ReadInt(stream)];
            for (int i = 0; i < azureStorages.Length; i = checked(i + 1))
            {
                azureStorages[i] = new AzureStorage(stream, streamUtil, pos);
            }
            this.AzureStorages = new RoArr<AzureStorage>(azureStorages);

            SftpServer[] sftpServers = new SftpServer[streamUtil.ReadInt(stream)];
            for (int i = 0; i < sftpServers.Length; i = checked(i + 1))
            {
                sftpServers[i] = new SftpServer(stream, streamUtil, pos);
            }
            this.SftpServers = new RoArr<SftpServer>(sftpServers);

            EmailAccount[] emailAccounts = new EmailAccount[streamUtil.ReadInt(stream)];
            for (int i = 0; i < emailAccounts.Length; i = checked(i + 1))
            {
                emailAccounts[i] = new EmailAccount(stream, streamUtil, pos);
            }
            this.EmailAccounts = new RoArr<EmailAccount>(emailAccounts);


            // Three trailing zero markers close the record. Save writes exactly three zeros here.
            ulong _traceId5 = streamUtil.ReadULong(stream);
            ulong _traceId6 = streamUtil.ReadULong(stream);
            ulong _traceId7 = streamUtil.ReadULong(stream);
            ShipAssert.TestCode(_traceId5 == 0UL && _traceId6 == 0UL && _traceId7 == 0UL, "AAPG");

            // Created before BuildRoDic below, which reports the highest id to it.
            this.UniqueIdManager = new SettingsNamedObject.IdManager();

            // Build lists
            this.TasksByUid = Settings.BuildRoDic(this.Tasks);
            // Runs only after every collection array has been read, because BuildRoDic walks all
            // of them along with their nested objects.
            this.AllObjectsById = BuildRoDic(out this.AllObjectsByName, out this.MaximumInternalId);

            // Assigning readonly fields by ref is allowed inside a constructor. These calls use
            // the same maxima that AssertValid tests, so an over-long stored string does not fail
            // the final check.
            Util.EmptyStringIfTooLong(ref this.AppCulture, Settings.MaxLen_AppCulture);
            Util.EmptyStringIfTooLong(ref this.TempFolderPath, Settings.MaxLen_TempFolderPath);
            Util.EmptyStringIfTooLong(ref this.TaskMgrLogPath, Settings.MaxLen_TaskMgrLogPath);
            Util.EmptyStringIfTooLong(ref this.TaskRunLogPath, Settings.MaxLen_TaskRunLogPath);


            // Checks the loaded values, including the cross-field rules between the password and
            // encryption flags. A stream that breaks them stops the load here.
            DoAssertValid();
        }

        /// <summary>
        /// The chained copy constructor validated only the original's values. The three rules are
        /// therefore tested again here on the new arguments before they are assigned. The
        /// collections and lookups stay as copied.
        /// </summary>
        private Settings(Settings _original,
            bool _verboseErrorInfo, bool _showHelpLink,
            bool _encryptedByTheOs, bool _encryptedByBakEx, bool _rememberPassword,
            bool _moveToSysTrayOnClose,
            bool _encryptByTheOsPersData, bool _encryptByTheOsTempData,
            bool _encryptByBakExPersData, bool _encryptByBakExTempData,
            bool _logDetailedErrorInfo,
            EncRndStream.Encryption _personalDataEncryption,
            string _appCulture, string _tempFolderPath, string _taskMgrLogPath,
            string _taskRunLogPath, TimeSpan _taskMgrLogKeep, TimeSpan _taskRunLogKeep)
            : this(_original)
        {
            ShipAssert.TestCode(_encryptedByBakEx || !_rememberPassword, "AADF");
            ShipAssert.TestCode(
                _appCulture.SafeLength() <= Settings.MaxLen_AppCulture &&
                _tempFolderPath.SafeLength() <= Settings.MaxLen_TempFolderPath &&
                _taskMgrLogPath.SafeLength() <= Settings.MaxLen_TaskMgrLogPath &&
                _taskRunLogPath.SafeLength() <= Settings.MaxLen_TaskRunLogPath, "AADE");
            ShipAssert.TestCode((!_encryptByTheOsTempData || _encryptByTheOsPersData) &&
                (!_encryptByBakExTempData || _encryptByBakExPersData), "ABQG");

            this.VerboseErrorInfo = _verboseErrorInfo;
            this.ShowHelpLink = _showHelpLink;

            this.EncryptedByTheOs = _encryptedByTheOs;
            this.EncryptedByBakEx = _encryptedByBakEx;
            this.RememberPassword = _rememberPassword;

            this.MoveToSysTrayOnClose = _moveToSysTrayOnClose;

            this.EncryptByTheOsPersData = _encryptByTheOsPersData;
            this.EncryptByTheOsTempData = _encryptByTheOsTempData;

            this.EncryptByBakExPersData = _encryptByBakExPersData;
            this.EncryptByBakExTempData = _encryptByBakExTempData;

            this.LogDetailedErrorInfo = _logDetailedErrorInfo;

            this.PersonalDataEncryption = _personalDataEncryption;

            this.AppCulture = _appCulture;
            this.TempFolderPath = _tempFolderPath;
            this.TaskMgrLogPath = _taskMgrLogPath;
            this.TaskRunLogPath = _taskRunLogPath;
            this.TaskMgrLogKeep = _taskMgrLogKeep;
            this.TaskRunLogKeep = _taskRunLogKeep;

            // UtcFirstRun is not among the parameters, so the new instance keeps the original's
            // first-run time.
            this.UtcFirstRun = _original.UtcFirstRun;
        }

        /// <summary>
        /// Sources and their paths feed the id and name lookups, so those are rebuilt. TasksByUid
        /// stays as copied because only Tasks affects it.
        /// </summary>
        private Settings(Settings _original, IList<BackupSource> _sources)
            : this(_original)
        {
            this.Sources = new RoArr<BackupSource>(_sources);
            this.AllObjectsById = BuildRoDic(out this.AllObjectsByName, out this.MaximumInternalId);

            DoAssertValid();
        }

        /// <summary>
        /// Replacing Tasks is the one case that rebuilds both the uid lookup and the id and name
        /// lookups. Task children such as actions, targets, embedded sources and timings are also
        /// indexed.
        /// </summary>
        private Settings(Settings _original, IList<BackupTask> _tasks)
            : this(_original)
        {
            this.Tasks = new RoArr<BackupTask>(_tasks);
            this.TasksByUid = Settings.BuildRoDic(this.Tasks);
            this.AllObjectsById = BuildRoDic(out this.AllObjectsByName, out this.MaximumInternalId);
            DoAssertValid();
        }

        /// <summary>
        /// Lists, like each collection below, feeds only the id and name lookups. So only those are
        /// rebuilt, and MaximumInternalId is recomputed.
        /// </summary>
        private Settings(Settings _original, IList<PreDefList> _preDefLists)
            : this(_original)
        {
            this.Lists = new RoArr<PreDefList>(_preDefLists);
            this.AllObjectsById = BuildRoDic(out this.AllObjectsByName, out this.MaximumInternalId);

            DoAssertValid();
        }

        /// <summary>
        /// Same pattern as for Lists: new array, rebuilt id and name lookups, then the validity
        /// check.
        /// </summary>
        private Settings(Settings _original, IList<FtpConnection> _ftpConnections)
            : this(_original)
        {
            this.FtpConnections = new RoArr<FtpConnection>(_ftpConnections);
            this.AllObjectsById = BuildRoDic(out this.AllObjectsByName, out this.MaximumInternalId);

            DoAssertValid();
        }

        private Settings(Settings _original, IList<AwsS3Bucket> _s3Buckets)
            : this(_original)
        {
            this.AwsS3Buckets = new RoArr<AwsS3Bucket>(_s3Buckets);
            this.AllObjectsById = BuildRoDic(out this.AllObjectsByName, out this.MaximumInternalId);

            DoAssertValid();
        }

        private Settings(Settings _original, IList<AzureStorage> _azureStorages)
            : this(_original)
        {
            this.AzureStorages = new RoArr<AzureStorage>(_azureStorages);
            this.AllObjectsById = BuildRoDic(out this.AllObjectsByName, out this.MaximumInternalId);

            DoAssertValid();
        }

        private Settings(Settings _original, IList<SftpServer> _sftpServer)
            : this(_original)
        {
            this.SftpServers = new RoArr<SftpServer>(_sftpServer);
            this.AllObjectsById = BuildRoDic(out this.AllObjectsByName, out this.MaximumInternalId);

            DoAssertValid();
        }

        private Settings(Settings _original, IList<EmailAccount> _emailAccounts)
            : this(_original)
        {
            this.EmailAccounts = new RoArr<EmailAccount>(_emailAccounts);
            this.AllObjectsById = BuildRoDic(out this.AllObjectsByName, out this.MaximumInternalId);

            DoAssertValid();
        }

        /// <summary>
        /// Computes the changed array with ChangeArray in the constructor initializer and passes it
        /// to the whole-collection constructor. Lookups are therefore rebuilt and validated exactly
        /// as for SetAllSources. A failing ChangeArray throws before any new instance exists.
        /// </summary>
        private Settings(Settings _original, BackupSource _source, int _index, bool _delete, bool _insert)
            : this(_original, ChangeArray(_original.Sources, _source, _index, _delete, _insert))
        {
        }

        /// <summary>
        /// The changed task array goes through the task-replacing constructor, so TasksByUid is
        /// rebuilt along with the other lookups.
        /// </summary>
        private Settings(Settings _original, BackupTask _task, int _index, bool _delete, bool _insert)
            : this(_original, ChangeArray(_original.Tasks, _task, _index, _delete, _insert))
        {
        }

        private Settings(Settings _original, PreDefList _preDefList, int _index, bool _delete, bool _insert)
            : this(_original, ChangeArray(_original.Lists, _preDefList, _index, _delete, _insert))
        {
        }

        private Settings(Settings _original, FtpConnection _ftpConnection, int _index, bool _delete, bool _insert)
            : this(_original, ChangeArray(_original.FtpConnections, _ftpConnection, _index, _delete, _insert))
        {
        }

        private Settings(Settings _original, AwsS3Bucket _s3Bucket, int _index, bool _delete, bool _insert)
            : this(_original, ChangeArray(_original.AwsS3Buckets, _s3Bucket, _index, _delete, _insert))
        {
        }

        private Settings(Settings _original, AzureStorage _azureStorage, int _index, bool _delete, bool _insert)
            : this(_original, ChangeArray(_original.AzureStorages, _azureStorage, _index, _delete, _insert))
        {
        }

        private Settings(Settings _original, SftpServer _sftpServer, int _index, bool _delete, bool _insert)
            : this(_original, ChangeArray(_original.SftpServers, _sftpServer, _index, _delete, _insert))
        {
        }

        private Settings(Settings _original, EmailAccount _emailAccount, int _index, bool _delete, bool _insert)
            : this(_original, ChangeArray(_original.EmailAccounts, _emailAccount, _index, _delete, _insert))
        {
        }

        /// <summary>
        /// Single entry point for per-element edits. _delete takes priority over _insert, and
        /// _objNew is ignored when deleting. For an array of length 3: delete index 3 throws, index
        /// -1 appends, and index 1 inserts or replaces at position 1. Index 3 appends in both
        /// modes, and index 4 throws.
        /// </summary>
        private static RoArr<T> ChangeArray<T>(RoArr<T> _array, T _objNew, int _index, bool _delete, bool _insert)
        {
            if (_delete)
            {
                // Deletion only accepts an existing position, so deleting from an empty array
                // always throws.
                if (_index >= 0 && _index < _array.Length)
                {
                    return _array.Remove(_index);
                }
                throw new CodeException("AACV");
            }

            // -1 means "append" whatever _insert says, which is how every Add method reaches this
            // branch.
            if (_index == -1)
            {
                return _array.Append(_objNew);
            }
            if (_index >= 0 && _index < _array.Length)
            {
                if (_insert)
                {
                    return _array.Insert(_index, _objNew);
                }
                return _array.Replace(_index, _objNew);
            }
            // An index equal to the current length appends in both modes. ReplaceXByIndex with
            // such an index therefore grows the collection by one.
            if (_index == _array.Length)
            {
                return _array.Append(_objNew);
            }
            throw new CodeException("AACU");
        }

#pragma warning disable CA1502
        /// <summary>
        /// Writes the base object and then the fields in the exact order the stream constructor
        /// reads them, including the zero markers it asserts.
        /// </summary>
        internal override void Save(Stream stream, StreamUtil streamUtil)
        {
            base.Save(stream, streamUtil);

            // Always the newest version, so UtcFirstRun below is written unconditionally and a
            // reload takes the version 259 branch.
            streamUtil.WriteUShort(stream, 259);
            streamUtil.WriteBool(stream, this.VerboseErrorInfo);
            streamUtil.WriteBool(stream, this.ShowHelpLink);

            streamUtil.WriteBool(stream, this.EncryptedByTheOs);
            streamUtil.WriteBool(stream, this.EncryptedByBakEx);
            streamUtil.WriteBool(stream, this.RememberPassword);

            streamUtil.WriteBool(stream, this.MoveToSysTrayOnClose);

            streamUtil.WriteBool(stream, this.EncryptByTheOsPersData);
            streamUtil.WriteBool(stream, this.EncryptByTheOsTempData);

            streamUtil.WriteBool(stream, this.EncryptByBakExPersData);
            streamUtil.WriteBool(stream, this.EncryptByBakExTempData);

            streamUtil.WriteBool(stream, this.LogDetailedErrorInfo);

            // Only the low byte of the encryption value is written, widened to a 16-bit value.
            streamUtil.WriteUShort(stream, (byte)this.PersonalDataEncryption);

            streamUtil.WriteString(stream, this.AppCulture);
            streamUtil.WriteString(stream, this.TempFolderPath);
            streamUtil.WriteString(stream, this.TaskMgrLogPath);
            streamUtil.WriteString(stream, this.TaskRunLogPath);
            streamUtil.WriteTimeSpan(stream, this.TaskMgrLogKeep);
            streamUtil.WriteTimeSpan(stream, this.TaskRunLogKeep);
            streamUtil.WriteDateTime(stream, this.UtcFirstRun);

            // Two zero markers after the scalar fields. The reader asserts both are zero.
            streamUtil.WriteULong(stream, 0UL);
            streamUtil.WriteULong(stream, 0UL);
            // Each collection is its count followed by each element's own Save output, in array
            // order.
            streamUtil.WriteInt(stream, this.Sources.Length);
            for (int i = 0, iCount = this.Sources.Length; i < iCount; i = checked(i + 1))
            {
                this.Sources[i].Save(stream, streamUtil);
            }

            streamUtil.WriteInt(stream, this.Tasks.Length);
            for (int i = 0, iCount = this.Tasks.Length; i < iCount; i = checked(i + 1))
            {
                this.Tasks[i].Save(stream, streamUtil);
            }

            // Zero markers between Tasks and Lists, matching the pair the reader checks at that
            // point.
            streamUtil.WriteULong(stream, 0UL);
            streamUtil.WriteULong(stream, 0UL);
            streamUtil.WriteInt(stream, this.Lists.Length);
            for (int i = 0, iCount = this.Lists.Length; i < iCount; i = checked(i + 1))
            {
                this.Lists[i].Save(stream, streamUtil);
            }

            streamUtil.WriteInt(stream, this.FtpConnections.Length);
            for (int i = 0, iCount = this.FtpConnections.Length; i < iCount; i = checked(i + 1))
            {
                this.FtpConnections[i].Save(stream, streamUtil);
            }

            streamUtil.WriteInt(stream, this.AwsS3Buckets.Length);
            for (int i = 0, iCount = this.AwsS3Buckets.Length; i < iCount; i = checked(i + 1))
            {
                this.AwsS3Buckets[i].Save(stream, streamUtil);
            }

            streamUtil.WriteInt(stream, this.AzureStorages.Length);
            for (int i = 0, iCount = this.AzureStorages.Length; i < iCount; i = checked(i + 1))
            {
                this.AzureStorages[i].Save(stream, streamUtil);
            }

            streamUtil.WriteInt(stream, this.SftpServers.Length);
            for (int i = 0, iCount = this.SftpServers.Length; i < iCount; i = checked(i + 1))
            {
                this.SftpServers[i].Save(stream, streamUtil);
            }

            streamUtil.WriteInt(stream, this.EmailAccounts.Length);
            for (int i = 0, iCount = this.EmailAccounts.Length; i < iCount; i = checked(i + 1))
            {
                this.EmailAccounts[i].Save(stream, streamUtil);
            }


            // Three trailing zero markers, matching the final check in the stream constructor.
            streamUtil.WriteULong(stream, 0UL);
            streamUtil.WriteULong(stream, 0UL);
            streamUtil.WriteULong(stream, 0UL);
        }

        /// <summary>
        /// Pairs each task with its TaskUid in array order and builds the lookup with
        /// BackupTask.UidComparer. An empty array gives an empty lookup.
        /// </summary>
        private static RoDic<BackupTask.Uid, BackupTask> BuildRoDic(RoArr<BackupTask> array)
        {
            KeyValuePair<BackupTask.Uid, BackupTask>[] elements = new KeyValuePair<BackupTask.Uid, BackupTask>[array.Length];
            for (int i = 0, iCount = array.Length; i < iCount; i = checked(i + 1))
            {
                elements[i] = new KeyValuePair<BackupTask.Uid, BackupTask>(array[i].TaskUid, array[i]);
            }

            return new RoDic<BackupTask.Uid, BackupTask>(new BackupTask.UidComparer(), elements);
        }

        /// <summary>
        /// Walks the root and all named objects it can reach, collecting id and name pairs. It
        /// returns the id lookup and outputs the name lookup and the highest id. It reads every
        /// collection field, so callers must assign all of them first. It also updates
        /// UniqueIdManager as a side effect.
        /// </summary>
        private RoDic<ulong, SettingsNamedObject> BuildRoDic(
            out RoDic<string, SettingsNamedObject> dicByName,
            out ulong maxInternalId)
        {
            // This is only the initial list capacity; the lists still grow if more objects are
            // added. For example, 2 sources, 1 task and 3 lists give 2*5 + 1*7 + 3 = 20. The
            // checked arithmetic throws OverflowException instead of wrapping.
            int numOfObjects = checked(this.Sources.Length * 5 + this.Tasks.Length * 7 +
                this.Lists.Length + this.FtpConnections.Length + this.AwsS3Buckets.Length +
                this.AzureStorages.Length + this.SftpServers.Length + this.EmailAccounts.Length);

            List<KeyValuePair<ulong, SettingsNamedObject>> lstById =
                new List<KeyValuePair<ulong, SettingsNamedObject>>(numOfObjects);
            List<KeyValuePair<string, SettingsNamedObject>> lstByName =
                new List<KeyValuePair<string, SettingsNamedObject>>(numOfObjects);

            // Every object goes into the id list, but only objects with a non-empty Name go into
            // the name list.
            void Local_AddToLists(SettingsNamedObject _obj)
            {
                lstById.Add(new KeyValuePair<ulong, SettingsNamedObject>(_obj.InternalId, _obj));

                if (!string.IsNullOrEmpty(_obj.Name))
                {
                    lstByName.Add(new KeyValuePair<string, SettingsNamedObject>(_obj.Name, _obj));
                }
            }

            // The six flat collections are added first, then the root, then Sources with their
            // paths, then Tasks with their children. Lookup contents do not depend on this order,
            // only the order pairs are handed to RoDic.
            for (int i = 0, iCount = this.Lists.Length; i < iCount; i = checked(i + 1))
            {
                Local_AddToLists(this.Lists[i]);
            }
            for (int i = 0, iCount = this.FtpConnections.Length; i < iCount; i = checked(i + 1))
            {
                Local_AddToLists(this.FtpConnections[i]);
            }
            for (int i = 0, iCount = this.AwsS3Buckets.Length; i < iCount; i = checked(i + 1))
            {
                Local_AddToLists(this.AwsS3Buckets[i]);
            }
            for (int i = 0, iCount = this.AzureStorages.Length; i < iCount; i = checked(i + 1))
            {
                Local_AddToLists(this.AzureStorages[i]);
            }
            for (int i = 0, iCount = this.SftpServers.Length; i < iCount; i = checked(i + 1))
            {
                Local_AddToLists(this.SftpServers[i]);
            }
            for (int i = 0, iCount = this.EmailAccounts.Length; i < iCount; i = checked(i + 1))
            {
                Local_AddToLists(this.EmailAccounts[i]);
            }

            // The root object itself is indexed, so TryGetObjectById with the root's own id
            // returns this Settings.
            Local_AddToLists(this);

            // Each top-level source is added together with each entry in its Paths.
            for (int i = 0, iCount = this.Sources.Length; i < iCount; i = checked(i + 1))
            {
                BackupSource source = this.Sources[i];
                Local_AddToLists(source);

                for (int j = 0, jCount = source.Paths.Length; j < jCount; j = checked(j + 1))
                {
                    Local_AddToLists(source.Paths[j]);
                }
            }

            // Each task contributes itself, its before and after actions, its targets, the
            // BkSource of each embedded source and its timing with intervals.
            for (int i = 0, iCount = this.Tasks.Length; i < iCount; i = checked(i + 1))
            {
                BackupTask task = this.Tasks[i];
                Local_AddToLists(task);

                for (int j = 0, jCount = task.ActionsBefore.Length; j < jCount; j = checked(j + 1))
                {
                    Local_AddToLists(task.ActionsBefore[j]);
                }
                for (int j = 0, jCount = task.ActionsAfter.Length; j < jCount; j = checked(j + 1))
                {
                    Local_AddToLists(task.ActionsAfter[j]);
                }
                for (int j = 0, jCount = task.Targets.Length; j < jCount; j = checked(j + 1))
                {
                    Local_AddToLists(task.Targets[j]);
                }
                // Only the BkSource inside each embedded source entry is added, not the entry
                // itself. An entry whose BkSource is null adds nothing.
                for (int j = 0, jCount = task.Sources.Length; j < jCount; j = checked(j + 1))
                {
                    BackupSource bkSource = task.Sources[j].BkSource;
                    if (bkSource != null) Local_AddToLists(bkSource);
                }
                // Timing may be null, in which case neither it nor any intervals are added.
                if (task.Timing != null)
                {
                    Local_AddToLists(task.Timing);
                    for (int j = 0, jCount = task.Timing.Intervals.Length; j < jCount; j = checked(j + 1))
                    {
                        Local_AddToLists(task.Timing.Intervals[j]);
                    }
                }
            }


            // Starts at zero and keeps the largest key. For example, ids 3, 9 and 5 give 9.
            ulong maxId = 0UL;
            for (int i = 0, iCount = lstById.Count; i < iCount; i = checked(i + 1))
            {
                maxId = Math.Max(maxId, lstById[i].Key);
            }
            maxInternalId = maxId;

            // Informs the manager of the highest id currently in use, each time the lookups are
            // rebuilt.
            this.UniqueIdManager.SetLastInternalId(maxInternalId);

            // Names compare with OrdinalIgnoreCase, so "Daily" and "DAILY" are the same key.
            dicByName = new RoDic<string, SettingsNamedObject>(
                StringComparer.OrdinalIgnoreCase, lstByName);
            return new RoDic<ulong, SettingsNamedObject>(lstById);
        }
#pragma warning restore CA1502

        /// <summary>
        /// Returns the same instance when the flag already matches. Otherwise it builds a new
        /// Settings with only this flag changed.
        /// </summary>
        internal Settings SetEncryptedByTheOs(bool _encryptedByTheOs)
        {
            if (this.EncryptedByTheOs == _encryptedByTheOs)
            {
                return this;
            }
            return new Settings(this, this.VerboseErrorInfo, this.ShowHelpLink, _encryptedByTheOs,
                this.EncryptedByBakEx, this.RememberPassword,
                this.MoveToSysTrayOnClose,
                this.EncryptByTheOsPersData, this.EncryptByTheOsTempData,
                this.EncryptByBakExPersData, this.EncryptByBakExTempData,
                this.LogDetailedErrorInfo,
                this.PersonalDataEncryption, this.AppCulture, this.TempFolderPath,
                this.TaskMgrLogPath, this.TaskRunLogPath,
                this.TaskMgrLogKeep, this.TaskRunLogKeep);
        }

        /// <summary>
        /// Turning the flag off also clears RememberPassword to keep the AssertValid rule. For
        /// example, EncryptedByBakEx = true with RememberPassword = true, set to false, gives false
        /// for both. Turning it on leaves RememberPassword as it was.
        /// </summary>
        internal Settings SetEncryptedByBakEx(bool _encryptedByBakEx)
        {
            if (this.EncryptedByBakEx == _encryptedByBakEx)
            {
                return this;
            }
            return new Settings(this, this.VerboseErrorInfo, this.ShowHelpLink, this.EncryptedByTheOs,
                _encryptedByBakEx, this.RememberPassword && _encryptedByBakEx,
                this.MoveToSysTrayOnClose,
                this.EncryptByTheOsPersData, this.EncryptByTheOsTempData,
                this.EncryptByBakExPersData, this.EncryptByBakExTempData,
                this.LogDetailedErrorInfo,
                this.PersonalDataEncryption, this.AppCulture, this.TempFolderPath,
                this.TaskMgrLogPath, this.TaskRunLogPath,
                this.TaskMgrLogKeep, this.TaskRunLogKeep);
        }

        internal Settings SetRememberPassword(bool _rememberPassword)
        {
            // Asserts before the equality check, so requesting true without EncryptedByBakEx fails
            // even though nothing would change. Requesting false is always accepted.
            ShipAssert.TestCode(!_rememberPassword || this.EncryptedByBakEx, "AACT");

            if (this.RememberPassword == _rememberPassword)
            {
                return this;
            }
            return new Settings(this, this.VerboseErrorInfo, this.ShowHelpLink, this.EncryptedByTheOs,
                this.EncryptedByBakEx, _rememberPassword, this.MoveToSysTrayOnClose,
                this.EncryptByTheOsPersData, this.EncryptByTheOsTempData,
                this.EncryptByBakExPersData, this.EncryptByBakExTempData,
                this.LogDetailedErrorInfo,
                this.PersonalDataEncryption, this.AppCulture, this.TempFolderPath,
                this.TaskMgrLogPath, this.TaskRunLogPath,
                this.TaskMgrLogKeep, this.TaskRunLogKeep);
        }

        internal Settings SetBasicData(
            bool _verboseErrorInfo, bool _showHelpLink,
            bool _encryptedByTheOs, bool _encryptedByBakEx, bool _rememberPassword,
            bool _moveToSysTrayOnClose,
            bool _encryptByTheOsPersData, bool _encryptByTheOsTempData,
            bool _encryptByBakExPersData, bool _encryptByBakExTempData,
            bool _logDetailedErrorInfo,
            EncRndStream.Encryption _personalDataEncryption,
            string _appCulture, string _tempFolderPath, string _taskMgrLogPath,
            string _taskRunLogPath, TimeSpan _taskMgrLogKeep, TimeSpan _taskRunLogKeep)
        {
            // All eighteen values must match for the same instance to be returned. Strings compare
            // ordinally, so a case-only change in a path still produces a new Settings. When a new
            // one is built, the private constructor tests the three rules on the new values.
            if (Util.EqualsBool(this.VerboseErrorInfo, _verboseErrorInfo) &&
                Util.EqualsBool(this.ShowHelpLink, _showHelpLink) &&
                Util.EqualsBool(this.EncryptedByTheOs, _encryptedByTheOs) &&
                Util.EqualsBool(this.EncryptedByBakEx, _encryptedByBakEx) &&
                Util.EqualsBool(this.RememberPassword, _rememberPassword) &&
                Util.EqualsBool(this.MoveToSysTrayOnClose, _moveToSysTrayOnClose) &&
                Util.EqualsBool(this.EncryptByTheOsPersData, _encryptByTheOsPersData) &&
                Util.EqualsBool(this.EncryptByTheOsTempData, _encryptByTheOsTempData) &&
                Util.EqualsBool(this.EncryptByBakExPersData, _encryptByBakExPersData) &&
                Util.EqualsBool(this.EncryptByBakExTempData, _encryptByBakExTempData) &&
                Util.EqualsBool(this.LogDetailedErrorInfo, _logDetailedErrorInfo) &&
                string.Equals(this.AppCulture, _appCulture, StringComparison.Ordinal) &&
                string.Equals(this.TempFolderPath, _tempFolderPath, StringComparison.Ordinal) &&
                string.Equals(this.TaskMgrLogPath, _taskMgrLogPath, StringComparison.Ordinal) &&
                string.Equals(this.TaskRunLogPath, _taskRunLogPath, StringComparison.Ordinal) &&
                this.PersonalDataEncryption == _personalDataEncryption &&
                this.TaskMgrLogKeep == _taskMgrLogKeep &&
                this.TaskRunLogKeep == _taskRunLogKeep)
            {
                return this;
            }
            return new Settings(this, _verboseErrorInfo, _showHelpLink,
                _encryptedByTheOs, _encryptedByBakEx, _rememberPassword, _moveToSysTrayOnClose,
                _encryptByTheOsPersData, _encryptByTheOsTempData,
                _encryptByBakExPersData, _encryptByBakExTempData,
                _logDetailedErrorInfo,
                _personalDataEncryption, _appCulture, _tempFolderPath,
                _taskMgrLogPath, _taskRunLogPath, _taskMgrLogKeep, _taskRunLogKeep);
        }

        /// <summary>
        /// Always builds a new Settings, even when the list holds the same objects. The id and name
        /// lookups are rebuilt in every case.
        /// </summary>
        internal Settings SetAllSources(IList<BackupSource> sources)
        {
            return new Settings(this, sources);
        }

        /// <summary>
        /// The new tasks also rebuild TasksByUid.
        /// </summary>
        internal Settings SetAllTasks(IList<BackupTask> tasks)
        {
            return new Settings(this, tasks);
        }

        internal Settings SetAllLists(IList<PreDefList> lists)
        {
            return new Settings(this, lists);
        }

        internal Settings SetAllFtpConnections(IList<FtpConnection> ftps)
        {
            return new Settings(this, ftps);
        }

        internal Settings SetAllAwsS3Buckets(IList<AwsS3Bucket> buckets)
        {
            return new Settings(this, buckets);
        }

        internal Settings SetAllAzureStorages(IList<AzureStorage> storages)
        {
            return new Settings(this, storages);
        }

        internal Settings SetAllSftpServers(IList<SftpServer> servers)
        {
            return new Settings(this, servers);
        }

        internal Settings SetAllEmailAccounts(IList<EmailAccount> emails)
        {
            return new Settings(this, emails);
        }

        /// <summary>
        /// -1 routes to the append branch of ChangeArray, so the object always goes to the end.
        /// </summary>
        internal Settings AddSource(BackupSource source)
        {
            return new Settings(this, source, -1, false, false);
        }

        internal Settings AddTask(BackupTask task)
        {
            return new Settings(this, task, -1, false, false);
        }

        internal Settings AddList(PreDefList list)
        {
            return new Settings(this, list, -1, false, false);
        }

        internal Settings AddFtpConnection(FtpConnection ftpConn)
        {
            return new Settings(this, ftpConn, -1, false, false);
        }

        internal Settings AddAwsS3Bucket(AwsS3Bucket bucket)
        {
            return new Settings(this, bucket, -1, false, false);
        }

        internal Settings AddAzureStorage(AzureStorage storage)
        {
            return new Settings(this, storage, -1, false, false);
        }

        internal Settings AddSftpServer(SftpServer server)
        {
            return new Settings(this, server, -1, false, false);
        }

        internal Settings AddEmailAccount(EmailAccount emailAcc)
        {
            return new Settings(this, emailAcc, -1, false, false);
        }

        /// <summary>
        /// idx from 0 to Length-1 inserts before the element at idx, and idx equal to Length
        /// appends. idx of -1 also appends, and any other value throws CodeException.
        /// </summary>
        internal Settings InsertSource(BackupSource source, int idx)
        {
            return new Settings(this, source, idx, false, true);
        }

        internal Settings InsertTask(BackupTask task, int idx)
        {
            return new Settings(this, task, idx, false, true);
        }

        internal Settings InsertList(PreDefList list, int idx)
        {
            return new Settings(this, list, idx, false, true);
        }

        internal Settings InsertFtpConnection(FtpConnection ftpConn, int idx)
        {
            return new Settings(this, ftpConn, idx, false, true);
        }

        internal Settings InsertAwsS3Bucket(AwsS3Bucket bucket, int idx)
        {
            return new Settings(this, bucket, idx, false, true);
        }

        internal Settings InsertAzureStorage(AzureStorage storage, int idx)
        {
            return new Settings(this, storage, idx, false, true);
        }

        internal Settings InsertSftpServer(SftpServer server, int idx)
        {
            return new Settings(this, server, idx, false, true);
        }

        internal Settings InsertEmailAccount(EmailAccount emailAcc, int idx)
        {
            return new Settings(this, emailAcc, idx, false, true);
        }

        /// <summary>
        /// index from 0 to Length-1 replaces that element, while Length or -1 appends instead of
        /// replacing. Any other value throws CodeException.
        /// </summary>
        internal Settings ReplaceSourceByIndex(BackupSource source, int index)
        {
            return new Settings(this, source, index, false, false);
        }

        internal Settings ReplaceTaskByIndex(BackupTask task, int index)
        {
            return new Settings(this, task, index, false, false);
        }

        internal Settings ReplaceListByIndex(PreDefList list, int index)
        {
            return new Settings(this, list, index, false, false);
        }

        internal Settings ReplaceFtpConnectionByIndex(FtpConnection ftpConn, int index)
        {
            return new Settings(this, ftpConn, index, false, false);
        }

        internal Settings ReplaceAwsS3BucketByIndex(AwsS3Bucket bucket, int index)
        {
            return new Settings(this, bucket, index, false, false);
        }

        internal Settings ReplaceAzureStorageByIndex(AzureStorage storage, int index)
        {
            return new Settings(this, storage, index, false, false);
        }

        internal Settings ReplaceSftpServerByIndex(SftpServer server, int index)
        {
            return new Settings(this, server, index, false, false);
        }

        internal Settings ReplaceEmailAccountByIndex(EmailAccount emailAcc, int index)
        {
            return new Settings(this, emailAcc, index, false, false);
        }

        /// <summary>
        /// The null is cast only to pick the overload for this collection and is ignored by
        /// ChangeArray. An index outside 0 to Length-1 throws CodeException.
        /// </summary>
        internal Settings DeleteSourceByIndex(int index)
        {
            return new Settings(this, (BackupSource)null, index, true, false);
        }

        internal Settings DeleteTaskByIndex(int index)
        {
            return new Settings(this, (BackupTask)null, index, true, false);
        }

        internal Settings DeleteListByIndex(int index)
        {
            return new Settings(this, (PreDefList)null, index, true, false);
        }

        internal Settings DeleteFtpConnectionByIndex(int index)
        {
            return new Settings(this, (FtpConnection)null, index, true, false);
        }

        internal Settings DeleteAwsS3BucketByIndex(int index)
        {
            return new Settings(this, (AwsS3Bucket)null, index, true, false);
        }

        internal Settings DeleteAzureStorageByIndex(int index)
        {
            return new Settings(this, (AzureStorage)null, index, true, false);
        }

        internal Settings DeleteSftpServerByIndex(int index)
        {
            return new Settings(this, (SftpServer)null, index, true, false);
        }

        internal Settings DeleteEmailAccountByIndex(int index)
        {
            return new Settings(this, (EmailAccount)null, index, true, false);
        }

        /// <summary>
        /// Searches only the top-level Sources by InternalId. A source referenced only inside a
        /// task is not found, and a missing id throws CodeException.
        /// </summary>
        internal Settings ReplaceSourceById(BackupSource source, ulong id)
        {
            int index = GetIndexOfSourceById(id);

            if (index < 0)
            {
                throw new CodeException("AACS");
            }

            return new Settings(this, source, index, false, false);
        }

        /// <summary>
        /// Searches only the top-level Tasks array by InternalId. The replaced task goes through
        /// the task-replacing constructor, so TasksByUid is rebuilt.
        /// </summary>
        internal Settings ReplaceTaskById(BackupTask task, ulong id)
        {
            int index = GetIndexOfTaskById(id);

            if (index < 0)
            {
                throw new CodeException("AACR");
            }

            return new Settings(this, task, index, false, false);
        }

        internal Settings ReplaceListById(PreDefList list, ulong id)
        {
            int index = GetIndexOfListById(id);

            if (index < 0)
            {
                throw new CodeException("AACQ");
            }

            return new Settings(this, list, index, false, false);
        }

        internal Settings ReplaceFtpConnectionById(FtpConnection ftpConn, ulong id)
        {
            int index = GetIndexOfFtpConnectionById(id);

            if (index < 0)
            {
                throw new CodeException("AACP");
            }

            return new Settings(this, ftpConn, index, false, false);
        }

        internal Settings ReplaceAwsS3BucketById(AwsS3Bucket bucket, ulong id)
        {
            int index = GetIndexOfAwsS3BucketById(id);

            if (index < 0)
            {
                throw new CodeException("AAPF");
            }

            return new Settings(this, bucket, index, false, false);
        }

        internal Settings ReplaceAzureStorageById(AzureStorage storage, ulong id)
        {
            int index = GetIndexOfAzureStorageById(id);

            if (index < 0)
            {
                throw new CodeException("AAPE");
            }

            return new Settings(this, storage, index, false, false);
        }

        internal Settings ReplaceSftpServerById(SftpServer server, ulong id)
        {
            int index = GetIndexOfSftpServerById(id);

            if (index < 0)
            {
                throw new CodeException("AAPD");
            }

            return new Settings(this, server, index, false, false);
        }

        internal Settings ReplaceEmailAccountById(EmailAccount emailAcc, ulong id)
        {
            int index = GetIndexOfEmailAccountById(id);

            if (index < 0)
            {
                throw new CodeException("AACO");
            }

            return new Settings(this, emailAcc, index, false, false);
        }

        /// <summary>
        /// Finds the first top-level source with this id and removes it. A missing id throws before
        /// any new instance is built.
        /// </summary>
        internal Settings DeleteSourceById(ulong id)
        {
            int index = GetIndexOfSourceById(id);

            if (index < 0)
            {
                throw new CodeException("AACN");
            }

            return new Settings(this, (BackupSource)null, index, true, false);
        }

        /// <summary>
        /// A missing id throws CodeException. Otherwise the task at the found index is removed and
        /// all lookups, including TasksByUid, are rebuilt.
        /// </summary>
        internal Settings DeleteTaskById(ulong id)
        {
            int index = GetIndexOfTaskById(id);

            if (index < 0)
            {
                throw new CodeException("AACM");
            }

            return new Settings(this, (BackupTask)null, index, true, false);
        }

        internal Settings DeleteListById(ulong id)
        {
            int index = GetIndexOfListById(id);

            if (index < 0)
            {
                throw new CodeException("AACL");
            }

            return new Settings(this, (PreDefList)null, index, true, false);
        }

        internal Settings DeleteFtpConnectionById(ulong id)
        {
            int index = GetIndexOfFtpConnectionById(id);

            if (index < 0)
            {
                throw new CodeException("AACK");
            }

            return new Settings(this, (FtpConnection)null, index, true, false);
        }

        internal Settings DeleteAwsS3BucketById(ulong id)
        {
            int index = GetIndexOfAwsS3BucketById(id);

            if (index < 0)
            {
                throw new CodeException("AAPC");
            }

            return new Settings(this, (AwsS3Bucket)null, index, true, false);
        }

        internal Settings DeleteAzureStorageById(ulong id)
        {
            int index = GetIndexOfAzureStorageById(id);

            if (index < 0)
            {
                throw new CodeException("AAPB");
            }

            return new Settings(this, (AzureStorage)null, index, true, false);
        }

        internal Settings DeleteSftpServerById(ulong id)
        {
            int index = GetIndexOfSftpServerById(id);

            if (index < 0)
            {
                throw new CodeException("AAPA");
            }

            return new Settings(this, (SftpServer)null, index, true, false);
        }

        internal Settings DeleteEmailAccountById(ulong id)
        {
            int index = GetIndexOfEmailAccountById(id);

            if (index < 0)
            {
                throw new CodeException("AACJ");
            }

            return new Settings(this, (EmailAccount)null, index, true, false);
        }

        /// <summary>
        /// Linear search over the top-level array that returns the first matching index, or -1.
        /// Each of these GetIndexOf methods follows the same pattern for its own collection.
        /// </summary>
        internal int GetIndexOfSourceById(ulong id)
        {
            for (int i = 0; i < this.Sources.Length; i = checked(i + 1))
            {
                if (this.Sources[i].InternalId == id)
                {
                    return i;
                }
            }
            return -1;
        }

        internal int GetIndexOfTaskById(ulong id)
        {
            for (int i = 0; i < this.Tasks.Length; i = checked(i + 1))
            {
                if (this.Tasks[i].InternalId == id)
                {
                    return i;
                }
            }
            return -1;
        }

        internal int GetIndexOfListById(ulong id)
        {
            for (int i = 0; i < this.Lists.Length; i = checked(i + 1))
            {
                if (this.Lists[i].InternalId == id)
                {
                    return i;
                }
            }
            return -1;
        }

        internal int GetIndexOfFtpConnectionById(ulong id)
        {
            for (int i = 0; i < this.FtpConnections.Length; i = checked(i + 1))
            {
                if (this.FtpConnections[i].InternalId == id)
                {
                    return i;
                }
            }
            return -1;
        }

        internal int GetIndexOfAwsS3BucketById(ulong id)
        {
            for (int i = 0; i < this.AwsS3Buckets.Length; i = checked(i + 1))
            {
                if (this.AwsS3Buckets[i].InternalId == id)
                {
                    return i;
                }
            }
            return -1;
        }

        internal int GetIndexOfAzureStorageById(ulong id)
        {
            for (int i = 0; i < this.AzureStorages.Length; i = checked(i + 1))
            {
                if (this.AzureStorages[i].InternalId == id)
                {
                    return i;
                }
            }
            return -1;
        }

        internal int GetIndexOfSftpServerById(ulong id)
        {
            for (int i = 0; i < this.SftpServers.Length; i = checked(i + 1))
            {
                if (this.SftpServers[i].InternalId == id)
                {
                    return i;
                }
            }
            return -1;
        }

        internal int GetIndexOfEmailAccountById(ulong id)
        {
            for (int i = 0; i < this.EmailAccounts.Length; i = checked(i + 1))
            {
                if (this.EmailAccounts[i].InternalId == id)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Counts each top-level source that uses the list, and each task at most once. The outputs
        /// give the InternalId of the first matching source and the first matching task, with 0
        /// meaning none was found. For example, two sources plus one task with two embedded sources
        /// using the list give 3.
        /// </summary>
        internal int GetListUseCountByName(string listName, out ulong firstSource, out ulong firstTask)
        {
            firstSource = 0UL;
            firstTask = 0UL;
            int numOfUsages = 0;

            for (int i = 0, iCount = this.Sources.Length; i < iCount; i = checked(i + 1))
            {
                BackupSource source = this.Sources[i];
                if (source.IsListUsed(listName))
                {
                    if (firstSource == 0UL)
                    {
                        firstSource = source.InternalId;
                    }
                    numOfUsages = checked(numOfUsages + 1);
                }
            }

            for (int i = 0, iCount = this.Tasks.Length; i < iCount; i = checked(i + 1))
            {
                BackupTask task = this.Tasks[i];
                for (int j = 0, jCount = task.Sources.Length; j < jCount; j = checked(j + 1))
                {
                    BackupSource bkSource = task.Sources[j].BkSource;
                    if (bkSource != null && bkSource.IsListUsed(listName))
                    {
                        if (firstTask == 0UL)
                        {
                            firstTask = task.InternalId;
                        }
                        numOfUsages = checked(numOfUsages + 1);
                        // Stops at the first embedded source using the list, so a task counts once
                        // however many of its sources use it.
                        break;
                    }
                }
            }

            return numOfUsages;
        }

        /// <summary>
        /// Counts the tasks whose IsDbObjectUsed reports the id and returns the first such task's
        /// InternalId. With no matches the count and the output are both 0.
        /// </summary>
        internal int GetDbObjectUseCount(ulong internalId, out ulong firstTask)
        {
            firstTask = 0UL;
            int numOfUsages = 0;

            for (int i = 0, iCount = this.Tasks.Length; i < iCount; i = checked(i + 1))
            {
                if (this.Tasks[i].IsDbObjectUsed(internalId))
                {
                    if (firstTask == 0UL)
                    {
                        firstTask = this.Tasks[i].InternalId;
                    }
                    numOfUsages = checked(numOfUsages + 1);
                }
            }

            return numOfUsages;
        }

        /// <summary>
        /// Looks the id up among all indexed objects, including nested ones and the root. It
        /// returns null when the id is absent or when the object is not of type T. For example,
        /// asking for an AwsS3Bucket with an FtpConnection's id gives null.
        /// </summary>
        internal T TryGetObjectById<T>(ulong id)
            where T : SettingsNamedObject
        {
            SettingsNamedObject obj = null;
            if (!AllObjectsById.TryGetValue(id, out obj))
            {
                obj = null;
            }
            return obj as T;
        }

        /// <summary>
        /// The lookup ignores case, and objects with an empty name are not in it. A wrong type
        /// yields null, just as a missing name does.
        /// </summary>
        internal T TryGetObjectByName<T>(string name)
            where T : SettingsNamedObject
        {
            SettingsNamedObject obj = null;
            if (!AllObjectsByName.TryGetValue(name, out obj))
            {
                obj = null;
            }
            return obj as T;
        }

        /// <summary>
        /// Returns true only when an object of type T was found under the id, with res holding it.
        /// Otherwise it returns false and res is null.
        /// </summary>
        internal bool TryGetObjectById<T>(ulong id, out T res)
            where T : SettingsNamedObject
        {
            res = TryGetObjectById<T>(id);
            return res != null;
        }

        /// <summary>
        /// Same as the id version, but uses the case-insensitive name lookup.
        /// </summary>
        internal bool TryGetObjectByName<T>(string name, out T res)
            where T : SettingsNamedObject
        {
            res = TryGetObjectByName<T>(name);
            return res != null;
        }
    }
}
