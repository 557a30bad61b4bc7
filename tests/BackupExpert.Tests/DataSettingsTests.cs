using System;
using System.IO;
using System.Security.Cryptography;
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.Nmssl;
using Pelreto.BackupExpert.SettingsProviders;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using Xunit;
using static Pelreto.BackupExpert.Data.Timing;

namespace Pelreto.BackupExpert.Tests
{
  /// <summary>
  /// The data model, its settings file, export and import, schedules, the licence check and the
  /// program's arguments.
  /// </summary>
  public class DataSettingsTests
  {
    //~ settings

    internal static Settings BuildSettings()
    {
      var settings = new Settings();
      var ids = settings.UniqueIdManager;

      var path = new SourcePath(ids, @"C:\Data", "*.docx", true, true, false, false);
      var source = new BackupSource(ids, "Documents", "my documents", false, true, false, new BackupFlags(), new BackupFlags(), new RoArr<SourcePath>(new[] { path }));
      settings = settings.AddSource(source);
      settings = settings.AddList(new PreDefList(ids, "Names", "", new RoArr<string>(new[] { "a", "b" })));
      settings = settings.AddFtpConnection(new FtpConnection(ids, "Ftp1", "", "ftp.example.com", 21, "user", "pwd", false, true, true, false, true));
      settings = settings.AddAwsS3Bucket(new AwsS3Bucket(ids, "S3a", "", "key", "secret", "eu-west-1", "bucket", true));
      settings = settings.AddAzureStorage(new AzureStorage(ids, "Az1", "", "account", "keyname", "keyvalue", "share", false, true));
      settings = settings.AddSftpServer(new SftpServer(ids, "Sftp1", "", "sftp.example.com", 22, "user", "pwd", false, true, false));
      settings = settings.AddEmailAccount(new EmailAccount(ids, "Mail1", "", EmailAccount.AccountType.SMTP, EmailAccount.Oauth2Host.Other,
        "smtp.example.com", 587, "user", "user@example.com", "User", "pwd", "", "", true));

      var taskSource = new BackupTask.Source(ids, source.InternalId, null, "docs");
      var simpleSource = new BackupTask.Source(ids, 0, new BackupSource(ids, false, false, false, new BackupFlags(), new BackupFlags(),
        new RoArr<SourcePath>(new[] { new SourcePath(ids, @"D:\Photos", "", true, true, false, false) })), "photos");
      var action = new TaskAction(ids, TaskAction.ActType.Exe, TaskAction.DtChoice.Current, TaskAction.PreChoice.IfRunning_Skip,
        TaskAction.PostChoice.WaitTillDone, TaskAction.PostUnit.Minute, TimeSpan.FromMinutes(5), 0, "cmd.exe", "/c echo", "", "", "");
      var target = new TaskTarget(ids, TargetType.FileSystem, @"E:\Backup", "", "", "", 0,
        false, false, false, false, false, false, false, false, false,
        OverwritePolicy.DoNotOverwrite, false, false,
        EncStream.Encryption.AES256, EncStream.Hashing.SHA2_256, null, null, null, new BackupFlags(), new BackupFlags());
      var timing = new Timing(ids, new RoArr<Interval>(new[]
      {
        new Interval(ids, DaySelection.DaysOfWeek, Unit.Hour, Unit.Minute, false, TimeSpan.FromHours(9), TimeSpan.FromHours(2), TimeSpan.FromMinutes(30), new[] { 1, 3, 5 }),
        new Interval(ids, DaySelection.Everyday, Unit.Hour, Unit.Hour, true, TimeSpan.FromHours(22), TimeSpan.Zero, TimeSpan.Zero, new int[0]),
      }));
      var notif = new BackupTask.Notification(BackupTask.NotificationFlags.AllTheTime, BackupTask.NotificationFlags.Never, BackupTask.NotificationFlags.Never,
        0, "", "", "", "");
      var task = new BackupTask(ids, "Daily", "daily backup", TaskAction.DtChoice.Current, BackupTask.Default_RetryFile, BackupTask.Default_RetryTotal,
        3, true, true, false, true, timing, notif, notif, new RoArr<string>(new[] { "/" }),
        new RoArr<BackupTask.Source>(new[] { taskSource, simpleSource }), new RoArr<TaskAction>(new[] { action }), new RoArr<TaskAction>(new TaskAction[0]),
        new RoArr<TaskTarget>(new[] { target }));
      return settings.AddTask(task);
    }

    static void AssertSameSettings(Settings expected, Settings actual)
    {
      Assert.Equal(expected.InternalId, actual.InternalId);
      Assert.Equal(expected.ShowHelpLink, actual.ShowHelpLink);
      Assert.Equal(expected.EncryptedByBakEx, actual.EncryptedByBakEx);
      Assert.Equal(expected.PersonalDataEncryption, actual.PersonalDataEncryption);
      Assert.Equal(expected.TaskMgrLogKeep, actual.TaskMgrLogKeep);
      Assert.Equal(expected.UtcFirstRun, actual.UtcFirstRun);
      Assert.Equal(expected.Sources.Length, actual.Sources.Length);
      for (int i = 0; i < expected.Sources.Length; i++) Assert.True(expected.Sources[i].Equals(actual.Sources[i]));
      Assert.Equal(expected.Tasks.Length, actual.Tasks.Length);
      for (int i = 0; i < expected.Tasks.Length; i++) Assert.True(expected.Tasks[i].Equals(actual.Tasks[i]));
      Assert.True(expected.Lists[0].Equals(actual.Lists[0]));
      Assert.True(expected.FtpConnections[0].Equals(actual.FtpConnections[0]));
      Assert.True(expected.AwsS3Buckets[0].Equals(actual.AwsS3Buckets[0]));
      Assert.True(expected.AzureStorages[0].Equals(actual.AzureStorages[0]));
      Assert.True(expected.SftpServers[0].Equals(actual.SftpServers[0]));
      Assert.True(expected.EmailAccounts[0].Equals(actual.EmailAccounts[0]));
      Assert.Equal(expected.MaximumInternalId, actual.MaximumInternalId);
    }

    [Fact]
    public void SettingsSavedAndReadBackEqual()
    {
      var settings = BuildSettings();
      // A description of the longest allowed length is kept on load.
      settings = settings.AddList(new PreDefList(settings.UniqueIdManager, "Long", new string('d', SettingsNamedObject.MaxLen_Description), new RoArr<string>(new[] { "c" })));
      var su = new StreamUtil();
      var ms = new MemoryStream();
      settings.Save(ms, su);
      ms.Position = 0;

      var loaded = new Settings(ms, su, FilePos.None);

      Assert.Equal(ms.Length, ms.Position);
      AssertSameSettings(settings, loaded);
      Assert.True(settings.Lists[1].Equals(loaded.Lists[1]));
      Assert.Equal(2, loaded.Tasks[0].Timing.Intervals.Length);
      Assert.True(loaded.TasksByUid.ContainsKey(settings.Tasks[0].TaskUid));
    }

    [Fact]
    public void DuplicatedTaskGetsOwnIntervalIds()
    {
      var settings = BuildSettings();
      var task = settings.Tasks[0];

      var copy = (BackupTask)task.Duplicate(settings.UniqueIdManager, "Daily2");
      settings = settings.AddTask(copy);

      Assert.NotEqual(task.Timing.Intervals[0].InternalId, copy.Timing.Intervals[0].InternalId);
      Assert.Same(copy.Timing.Intervals[1], settings.TryGetObjectById<Interval>(copy.Timing.Intervals[1].InternalId));
    }

    [Fact]
    public void UnchangedScheduleKeepsTheTask()
    {
      // The task editor builds a new Timing on every save, around the intervals it kept.
      var settings = BuildSettings();
      var task = settings.Tasks[0];
      BackupTask Save(Timing timing) => task.SetData(task.Name, task.Description, task.DateAndTime, task.MsKeepTryingFile, task.MsKeepTryingTotal,
        task.MaxFailCount, task.Enabled, task.InJumpList, task.DeleteAfterBackup, task.AccurateProgress, timing, task.NotifOnStart, task.NotifOnFinish,
        task.Groups, task.Sources, task.ActionsBefore, task.ActionsAfter, task.Targets);
      var changed = new Interval(settings.UniqueIdManager, DaySelection.Everyday, Unit.Hour, Unit.Hour, false, TimeSpan.FromHours(3), TimeSpan.Zero, TimeSpan.Zero, new int[0]);

      Assert.Same(task, Save(new Timing(settings.UniqueIdManager, task.Timing.Intervals)));
      Assert.NotSame(task, Save(new Timing(settings.UniqueIdManager, task.Timing.Intervals.Replace(1, changed))));
    }

    //~ export and import, as DlgSettingsExport and DlgSettingsImport do them

    static byte[] Export(Settings settings, string password)
    {
      var ms = new MemoryStream();
      using (var encStream = EncStream.CreateNew(null, EncStream.Encryption.AES256, EncStream.Hashing.SHA2_256, ms, password,
        EncSalting.GetSalt(SettingsProvider.ExternalSettingsSalt1), EncSalting.GetSalt(SettingsProvider.ExternalSettingsSalt2),
        EncSalting.GetSalt(SettingsProvider.ExternalSettingsSalt3), EncSalting.GetSalt(SettingsProvider.ExternalSettingsSalt4)))
      {
        settings.SetEncryptedByBakEx(false).Save(encStream, new StreamUtil());
      }
      return ms.ToArray();
    }

    static Settings Import(byte[] file, string password)
    {
      using (var encStream = EncStream.OpenForRead(null, new MemoryStream(file), password,
        EncSalting.GetSalt(SettingsProvider.ExternalSettingsSalt1), EncSalting.GetSalt(SettingsProvider.ExternalSettingsSalt2),
        EncSalting.GetSalt(SettingsProvider.ExternalSettingsSalt3), EncSalting.GetSalt(SettingsProvider.ExternalSettingsSalt4)))
      {
        return new Settings(encStream, new StreamUtil(), new FilePos("export.bakex-settings"));
      }
    }

    [Fact]
    public void ExportedSettingsImportEqual()
    {
      var settings = BuildSettings();

      var imported = Import(Export(settings, "Export-Pwd1"), "Export-Pwd1");

      AssertSameSettings(settings, imported);
    }

    [Fact]
    public void ImportWithWrongPasswordRefused()
    {
      var file = Export(BuildSettings(), "Export-Pwd1");

      var ex = Record.Exception(() => Import(file, "Export-Pwd2"));

      // A wrong key fails the decryption or the stream's signature check, which the import
      // dialog shows to the user; anything else would be a fault of the reader.
      Assert.True(ex is CryptographicException || ex is EndOfStreamException || ex is UserException, ex?.ToString());
    }

    //~ schedules

    static readonly DateTime monday = new DateTime(2026, 12, 14);

    static Interval NewInterval(DaySelection days, TimeSpan start, TimeSpan duration, TimeSpan repeat, params int[] dayList)
    {
      return new Interval(new SettingsNamedObject.IdManager(), days, Unit.Hour, Unit.Minute, false, start, duration, repeat, dayList);
    }

    [Fact]
    public void EverydayStartsOnceAtItsTime()
    {
      var interval = NewInterval(DaySelection.Everyday, TimeSpan.FromHours(10), TimeSpan.Zero, TimeSpan.Zero);
      var at10 = monday.AddHours(10);

      Assert.Equal(at10, interval.GetNextAlignedStart(DateTime.MinValue, at10.AddMinutes(-1), at10));
      Assert.Null(interval.GetNextAlignedStart(DateTime.MinValue, at10, at10.AddMinutes(1)));
      Assert.Null(interval.GetNextAlignedStart(at10, at10.AddMinutes(-1), at10));
    }

    [Fact]
    public void DaysOfWeekStartOnlyOnThoseDays()
    {
      var interval = NewInterval(DaySelection.DaysOfWeek, TimeSpan.FromHours(8), TimeSpan.Zero, TimeSpan.Zero, (int)DayOfWeek.Monday);
      var mon8 = monday.AddHours(8);
      var tue8 = mon8.AddDays(1);

      Assert.Equal(mon8, interval.GetNextAlignedStart(DateTime.MinValue, mon8.AddMinutes(-1), mon8));
      Assert.Null(interval.GetNextAlignedStart(DateTime.MinValue, tue8.AddMinutes(-1), tue8));
    }

    [Fact]
    public void DaysOfMonthStartOnlyOnThoseDays()
    {
      var interval = NewInterval(DaySelection.DaysOfMonth, new TimeSpan(6, 30, 0), TimeSpan.Zero, TimeSpan.Zero, 1, 15);
      var dec15 = new DateTime(2026, 12, 15, 6, 30, 0);
      var dec16 = dec15.AddDays(1);

      Assert.Equal(dec15, interval.GetNextAlignedStart(DateTime.MinValue, dec15.AddMinutes(-1), dec15));
      Assert.Null(interval.GetNextAlignedStart(DateTime.MinValue, dec16.AddMinutes(-1), dec16));
    }

    [Fact]
    public void DaysOfYearCountFebruary29InEveryYear()
    {
      // 61 is March 1 in every year, also in 2027, where it is the 60th day.
      var interval = NewInterval(DaySelection.DaysOfYear, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, 61);
      var mar1 = new DateTime(2027, 3, 1);
      var feb28 = new DateTime(2027, 2, 28);

      Assert.Equal(mar1, interval.GetNextAlignedStart(DateTime.MinValue, mar1.AddMinutes(-1), mar1));
      Assert.Null(interval.GetNextAlignedStart(DateTime.MinValue, feb28.AddMinutes(-1), feb28));
    }

    [Fact]
    public void RepeatStartsInsideTheDurationOnly()
    {
      // 09:00 for 2 hours every 30 minutes: 09:00, 09:30, 10:00, 10:30.
      var interval = NewInterval(DaySelection.Everyday, TimeSpan.FromHours(9), TimeSpan.FromHours(2), TimeSpan.FromMinutes(30));
      var at1030 = monday.AddHours(10.5);
      var at11 = monday.AddHours(11);

      Assert.Equal(at1030, interval.GetNextAlignedStart(DateTime.MinValue, at1030.AddMinutes(-1), at1030.AddMinutes(1)));
      Assert.Null(interval.GetNextAlignedStart(DateTime.MinValue, at11.AddMinutes(-1), at11.AddMinutes(1)));
      Assert.Null(interval.GetNextAlignedStart(monday.AddHours(10.2), monday.AddHours(10.1), monday.AddHours(10.25)));
    }

    [Fact]
    public void WindowRunsPastMidnight()
    {
      // Mondays 23:00 for 3 hours every hour: Monday 23:00, Tuesday 00:00 and 01:00.
      var interval = NewInterval(DaySelection.DaysOfWeek, TimeSpan.FromHours(23), TimeSpan.FromHours(3), TimeSpan.FromHours(1), (int)DayOfWeek.Monday);
      var tue1 = monday.AddDays(1).AddHours(1);
      var tue2 = monday.AddDays(1).AddHours(2);

      Assert.Equal(tue1, interval.GetNextAlignedStart(DateTime.MinValue, tue1.AddMinutes(-1), tue1));
      Assert.Null(interval.GetNextAlignedStart(DateTime.MinValue, tue2.AddMinutes(-1), tue2));
    }

    //~ licence

    [Fact]
    public void UnsignedLicenceFileRefused()
    {
      var file = new byte[4096];
      new Random(7).NextBytes(file);
      file[0] = 0; file[1] = 1; // the file version, 256
      using (var rsa = RSA.Create(2048))
      {
        var lic = NmsslLicenseLoader.LoadLicense(rsa, new MemoryStream(), new StreamUtil(), new MemoryStream(file), @"C:\nmssl\lic-0123456789abcdef.nmssl", false);

        Assert.False(lic.IsValid);
      }
    }

    [Fact]
    public void NoLicenceIsNotOk()
    {
      // As BakExLicensing loads them: the placeholder public key does not import, and the
      // licence folder holds no file; that must end as no valid licence, not as an exception.
      var licenses = NmsslLicenseLoader.LoadLicenses(new PelretoFolderInfo(@"C:\Program Files\BackupExpert\nmssl"));
      var current = new NmsslLicense(DateTime.UtcNow, BakExAppBuild.AssemblyVersion, licenses);

      Assert.Equal(0, licenses.Length);
      Assert.False(current.IsValid && current.IsUsable(DateTime.UtcNow, BakExAppBuild.AssemblyVersion));
    }

    //~ arguments

    [Fact]
    public void AppArgsReadStartTaskAndStartMinimized()
    {
      var uid = BackupTask.Uid.NewUid().ToString();

      var args = new AppArgs("/startTask:" + uid + " /startMinimized");

      Assert.True(args.StartMinimized);
      Assert.Equal(1, args.StartTasks.SafeLength);
      Assert.Equal(uid, new BackupTask.Uid(args.StartTasks[0], 0).ToString());
      Assert.True(args.UnknownArgs.IsNull);
    }
  }
}
