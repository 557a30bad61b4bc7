using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.TaskManagement;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;
using Xunit;

namespace Pelreto.BackupExpert.Tests
{
  /// <summary>
  /// The backup engine's pure parts: task manager log lines, the run log's lines, the timing state,
  /// progress counts, FTP addresses and the encrypted upload stream. A task run itself needs Windows
  /// paths for its sources and is followed through the code, not run here.
  /// </summary>
  public class TaskManagerTests
  {
    //~ task manager log lines

    /// <summary>
    /// Writes one entry through the task manager's own writer into memory and returns the line.
    /// </summary>
    static string WriteLogLine(TaskMgrLogEntry entry)
    {
      FieldInfo fiLog= typeof(TaskManager).GetField("swLog", BindingFlags.NonPublic | BindingFlags.Static);
      var ms= new MemoryStream();
      var sw= new StreamWriter(ms, new UTF8Encoding(false));
      fiLog.SetValue(null, sw);
      try
      {
        TaskManager.AddLogEntryToTheCurrentFile(entry);
        sw.Flush();
      }
      finally
      {
        fiLog.SetValue(null, null);
      }
      string text= Encoding.UTF8.GetString(ms.ToArray());
      // Ordinal checks: the culture test writes under other cultures.
      Assert.EndsWith(Environment.NewLine, text, StringComparison.Ordinal);
      text= text.Substring(0, text.Length - Environment.NewLine.Length);
      // One entry is one physical line, whatever its details hold.
      Assert.DoesNotContain('\n', text);
      Assert.DoesNotContain('\r', text);
      return text;
    }

    [Fact]
    public void LogLine_WrittenAndParsedBack_KeepsBracesBackslashAndLineBreaks()
    {
      string details= "Copy of {C:\\Data\\a{1}.txt} failed:\r\nAccess denied\n} {0}";
      var entry= new TaskMgrLogEntry(TaskMgrLogEntryType.Error, null, details);

      string line= WriteLogLine(entry);
      Assert.StartsWith("E ", line);

      var parsed= new TaskMgrLogEntry(null, line, FilePos.None);
      Assert.Equal(TaskMgrLogEntryType.Error, parsed.Type);
      Assert.Null(parsed.Task);
      Assert.Equal(entry.UtcTime.Ticks / TimeSpan.TicksPerMillisecond, parsed.UtcTime.Ticks / TimeSpan.TicksPerMillisecond);
      Assert.Equal(DateTimeKind.Utc, parsed.UtcTime.Kind);
      // The task's place "{0}" is filled with the no-task mark; every other character comes back.
      Assert.Equal(details.Replace("{0}", "</>"), TaskManager.UnescapeLogLine(parsed.Details, true));
    }

    [Fact]
    public void LogLine_OfAStartedTask_NamesTheTaskWhenReadBackWithTheSettings()
    {
      Settings settings= DataSettingsTests.BuildSettings();
      BackupTask task= settings.Tasks[0];
      string line= WriteLogLine(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskStart, task, Properties.Resources.ResourceManager.GetString("TaskMgr_msgStarted")));

      // As the application log page reads it: the uid marker becomes the task's name.
      var strb= new StringBuilder();
      new TaskMgrLogEntry(settings, line, FilePos.None).FormatDetails(strb, false);
      Assert.Contains("\"Daily\"", strb.ToString());
    }

    [Fact]
    public void LogLine_WithAlteredText_IsRefusedByItsHash()
    {
      string line= WriteLogLine(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskManager, null, "Task manager started"));
      Assert.True(TaskManager.CheckLogLineHash(line, TaskMgrLogEntry.LogHashOpen, TaskMgrLogEntry.LogHashClose) > 0);

      string altered= line.Replace("started", "stopped");
      Assert.Equal(-1, TaskManager.CheckLogLineHash(altered, TaskMgrLogEntry.LogHashOpen, TaskMgrLogEntry.LogHashClose));
    }

    [Fact]
    public void LogLine_WrittenUnderAnotherCulture_ParsesToTheSameTime()
    {
      CultureInfo cultureOld= CultureInfo.CurrentCulture;
      try
      {
        // Thai uses the Buddhist calendar, Finnish a '.' between hours and minutes.
        foreach (string name in new[] { "th-TH", "fi-FI" })
        {
          CultureInfo.CurrentCulture= new CultureInfo(name);
          var entry= new TaskMgrLogEntry(TaskMgrLogEntryType.TaskManager, null, "stamp");
          string line= WriteLogLine(entry);
          DateTime dt= TaskManager.ParseLogLineTimeStamp(line, 2);
          Assert.Equal(entry.UtcTime.Ticks / TimeSpan.TicksPerMillisecond, dt.Ticks / TimeSpan.TicksPerMillisecond);
        }
      }
      finally
      {
        CultureInfo.CurrentCulture= cultureOld;
      }
    }

    //~ timing state

    [Fact]
    public void TaskManagerState_SavedAndLoaded_GivesTheSameTimes()
    {
      var state= new TaskManagerState();
      var check= DateTimePair.FromUtc(new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc));
      var run1= DateTimePair.FromUtc(new DateTime(2026, 11, 30, 22, 0, 0, DateTimeKind.Utc));
      var run2= DateTimePair.FromLoc(new DateTime(2026, 6, 15, 9, 0, 0, DateTimeKind.Local));
      state.SetLastCheck(7UL, check);
      state.SetLastRun(7UL, run1);
      state.SetLastRun(ulong.MaxValue, run2);
      Assert.True(state.IsDirty);

      var ms= new MemoryStream();
      state.Save(ms, new StreamUtil());
      Assert.False(state.IsDirty);

      var loaded= new TaskManagerState();
      loaded.SetLastCheck(99UL, check);
      ms.Position= 0;
      loaded.Load(ms, new StreamUtil());

      Assert.Equal(ms.Length, ms.Position);
      Assert.False(loaded.IsDirty);
      Assert.False(loaded.TryGetLastCheck(99UL, out _));
      Assert.True(loaded.TryGetLastCheck(7UL, out DateTimePair check2));
      Assert.Equal(check.Utc, check2.Utc);
      Assert.Equal(check.Loc, check2.Loc);
      Assert.True(loaded.TryGetLastRun(7UL, out DateTimePair run1b));
      Assert.Equal(run1.Utc, run1b.Utc);
      Assert.True(loaded.TryGetLastRun(ulong.MaxValue, out DateTimePair run2b));
      Assert.Equal(run2.Utc, run2b.Utc);
      Assert.Equal(run2.Loc, run2b.Loc);
      Assert.False(loaded.TryGetLastCheck(ulong.MaxValue, out _));
    }

    //~ progress

    [Fact]
    public void TaskProgress_CountsFilesOrBytesByMode()
    {
      var byFiles= new TaskProgress(false);
      byFiles.AddToTotal(4);
      byFiles.AddProcessedFile();
      byFiles.AddProcessedBytes(1000);
      byFiles.AddDeletedFile();
      Assert.Equal(2, byFiles.Processed);
      Assert.Equal(0.5, byFiles.RelativeProcessed);

      var byBytes= new TaskProgress(true);
      byBytes.AddToTotal(10000);
      byBytes.AddProcessedFile();
      byBytes.AddProcessedBytes(1000);
      byBytes.AddDeletedFile();
      Assert.Equal(1000 + 4096, byBytes.Processed);
      byBytes.AddProcessedBytes(10000);
      Assert.Equal(1.0, byBytes.RelativeProcessed);
    }

    [Fact]
    public void TaskProgress_Overflow_ThrowsAndResetsTheCounter()
    {
      var progress= new TaskProgress(true);
      progress.AddToTotal(long.MaxValue - 1);
      Assert.Throws<CodeException>(() => progress.AddToTotal(2));
      Assert.Equal(0, progress.Total);
      Assert.Equal(3, progress.AddToTotal(3));
    }

    //~ FTP addresses

    [Fact]
    public void FtpBuildUri_EscapesSpacesPlusAndNonAscii()
    {
      Uri uri= FtpConnection.BuildUri("ftp.example.com", 2121, "/bak/my folder\\Zürich ä/c++ notes.txt", false, true, true);

      Assert.Equal("ftp", uri.Scheme);
      Assert.Equal(2121, uri.Port);
      Assert.DoesNotContain(" ", uri.AbsoluteUri);
      Assert.DoesNotContain("+", uri.AbsoluteUri);
      Assert.Equal("/bak/my folder/Zürich ä/c++ notes.txt", Uri.UnescapeDataString(uri.AbsolutePath));
    }

    [Fact]
    public void FtpBuildUri_WebServerAddressBecomesFtp()
    {
      Uri uri= FtpConnection.BuildUri("https://ftp.example.com", 21, null, true, false, false);
      Assert.Equal("ftp://ftp.example.com/", uri.AbsoluteUri);
    }

    //~ encrypted upload stream

    [Fact]
    public void EncReader_GivesTheBytesTheEncryptedTargetWriterWrites()
    {
      var rnd= new Random(4);
      byte[] plain= new byte[200003];
      rnd.NextBytes(plain);
      byte[] key= new byte[32], iv= new byte[16];
      rnd.NextBytes(key);
      rnd.NextBytes(iv);

      // What a target writer gets: the plain length, then the content, through an EncStream.
      var msWritten= new MemoryStream();
      using (EncStream enc= EncStream.CreateNew(null, EncStream.Encryption.AES256, EncStream.Hashing.SHA2_256, msWritten, FilePos.None, true, key, iv))
      {
        new StreamUtil().WriteLong(enc, plain.Length);
        enc.Write(plain, 0, plain.Length);
      }

      var msRead= new MemoryStream();
      using (var src= new MemoryStream(plain))
      using (var reader= new EncReader(null, src, EncStream.Encryption.AES256, EncStream.Hashing.SHA2_256, key, iv, false, true))
      {
        Assert.Equal(msWritten.Length, reader.Length);
        byte[] buff= new byte[7000];
        int read;
        while ((read= reader.Read(buff, 0, buff.Length)) > 0)
          msRead.Write(buff, 0, read);
        Assert.Equal(plain.Length, reader.BaseStreamPosition);
      }

      Assert.Equal(msWritten.ToArray(), msRead.ToArray());

      // And it reads back to the length and the content.
      msRead.Position= 0;
      using (EncStream dec= EncStream.OpenForRead(null, msRead, true, key, iv))
      {
        Assert.Equal(plain.Length, new StreamUtil().ReadLong(dec));
        byte[] back= new byte[plain.Length];
        int got= 0;
        while (got < back.Length)
        {
          int n= dec.Read(back, got, back.Length - got);
          Assert.True(n > 0);
          got+= n;
        }
        Assert.Equal(plain, back);
      }
    }
  }
}
