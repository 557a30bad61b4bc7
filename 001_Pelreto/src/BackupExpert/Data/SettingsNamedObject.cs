/*
 * Defines the base for named settings records. Each record carries a kind, name, description,
 * internal id, revision number, UTC creation and change times, and a set of slash-delimited group
 * paths. Fields are readonly, so an edit produces a new instance. The copying constructors keep
 * the id and creation time, raise Version by one and refresh UtcLastChanged, while Duplicate
 * clones through reflection to get a fresh id. IdManager hands out ids with interlocked operations
 * and can be moved past ids loaded from a stream. Save writes exactly the field order the stream
 * constructor reads, and every constructor ends by validating kind, lengths and groups.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;


namespace Pelreto.BackupExpert.Data
{
  /// <summary>
  /// Save writes these values as int and the stream constructor casts them back, so their numeric
  /// order is part of the stored format. BaseAssertValid accepts only SettingsRoot through
  /// BackupTaskTimingInterval.
  /// </summary>
  internal enum SettingsNamedObjectType
  {
    None = 0,
    SettingsRoot,
    BackupSource,
    BackupSourcePath,
    BackupTaskSource,
    BackupTaskAction,
    BackupTaskTarget,
    PreDefList,
    TargetFtpConnection,
    TargetEmailAccount,
    TargetAwsS3Bucket,
    TargetAzureStorage,
    TargetSftpServer,
    BackupTask,
    BackupTaskTiming,
    BackupTaskTimingInterval,
    TallyClick,
    TallySources,
    TallyTasks,
    TallyFreq,
    Rectangle,
    XlsxLayout,
    XlsxLayoutCol,
  }

  internal abstract class SettingsNamedObject
  {
    #region IdManager
    /// <summary>
    /// Issues increasing internal ids that are safe to request from several threads, since every
    /// read and update goes through Interlocked.
    /// </summary>
    internal sealed class IdManager
    {
      internal const ulong MinInternalId = 1024;

      /// <summary>
      /// Starts at MinInternalId and is incremented before use, so the first id returned is 1025
      /// and every issued id stays above the minimum that BaseAssertValid demands.
      /// </summary>
      long lastInternalId = (long)MinInternalId;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal ulong GetNextInternalId()
      {
        return (ulong)Interlocked.Increment(ref lastInternalId);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal ulong GetCurrentInternalId()
      {
        return (ulong)Interlocked.Read(ref lastInternalId);
      }

      /// <summary>
      /// Raises the counter so later ids come after _lastInternalId, for example after loading
      /// records whose ids were issued earlier. It never lowers the counter: a value at or below
      /// the current one changes nothing.
      /// </summary>
      internal void SetLastInternalId(ulong _lastInternalId)
      {
        ShipAssert.TestCode(_lastInternalId >= MinInternalId, "AADH");
        var current = GetCurrentInternalId();
        if (_lastInternalId > current)
        {
          // Adding the difference rather than storing the value keeps any increments made by other
          // threads in the meantime. The counter may end above _lastInternalId, which the
          // following check allows.
          var diff = (long)(_lastInternalId - current);
          current = (ulong)Interlocked.Add(ref lastInternalId, diff);
          ShipAssert.TestCode(current >= _lastInternalId, "AAQE");
        }
      }
    }
    #endregion

    /// <summary>
    /// These handles let Duplicate overwrite readonly fields on a clone, which ordinary assignment
    /// outside a constructor cannot do.
    /// </summary>
    static readonly FieldInfo fldInternalId = typeof(SettingsNamedObject).GetField(nameof(InternalId), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    static readonly FieldInfo fldVersion = typeof(SettingsNamedObject).GetField(nameof(Version), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    static readonly FieldInfo fldUtcCreated = typeof(SettingsNamedObject).GetField(nameof(UtcCreated), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    static readonly FieldInfo fldUtcLastChanged = typeof(SettingsNamedObject).GetField(nameof(UtcLastChanged), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    static readonly FieldInfo fldName = typeof(SettingsNamedObject).GetField(nameof(Name), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    static readonly FieldInfo fldTaskUid = typeof(BackupTask).GetField(nameof(BackupTask.TaskUid), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Version number of the stream layout written by Save, distinct from the per-instance Version
    /// field that counts revisions.
    /// </summary>
    const ushort minVersion = 0x100;
    const ushort maxVersion = 0x100;
    internal const int MaxLen_Name = 256;
    internal const int MaxLen_Description = 1024;

    /// <summary>
    /// The one-element set holding only the root group "/", used whenever supplied or stored groups
    /// are missing, too few or invalid.
    /// </summary>
    protected static readonly RoArr<string> DefaultGroups = new RoArr<string>(new[] { "/" });

    internal readonly SettingsNamedObjectType Type;
    internal readonly string Name;
    internal readonly string Description;
    internal readonly ulong InternalId;
    /// <summary>
    /// Revision counter: 0 for a new or duplicated object, plus one for each copy made through the
    /// copying constructors.
    /// </summary>
    internal readonly ulong Version;
    internal readonly DateTime UtcCreated;
    internal readonly DateTime UtcLastChanged;
    internal readonly RoArr<string> Groups;

    /// <summary>
    /// Creates a brand-new record: it takes the next id from idManager, starts at revision 0 with
    /// both timestamps equal, and normalises the groups through FixGroups.
    /// </summary>
    protected SettingsNamedObject(IdManager idManager, SettingsNamedObjectType _type, string _name, string _description, RoArr<string> _groups)
    {
      Type = _type;
      Name = _name;
      Description = _description;
      InternalId = idManager.GetNextInternalId();
      Version = 0;
      UtcCreated = UtcLastChanged = DateTime.UtcNow;
      Groups = FixGroups(_groups);
      BaseAssertValid();
    }

    /// <summary>
    /// Makes the next revision of _original. Id, creation time and groups carry over, Version goes
    /// up by one and UtcLastChanged becomes now.
    /// </summary>
    protected SettingsNamedObject(SettingsNamedObject _original)
    {
      Type = _original.Type;
      Name = _original.Name;
      Description = _original.Description;
      InternalId = _original.InternalId;
      // checked makes a Version at ulong.MaxValue throw OverflowException instead of wrapping to
      // 0.
      Version = checked(_original.Version + 1);
      UtcCreated = _original.UtcCreated;
      UtcLastChanged = DateTime.UtcNow;
      Groups = _original.Groups;
      BaseAssertValid();
    }

    /// <summary>
    /// Reads the header in this order: layout version, kind, name, description, id, revision, two
    /// timestamps, two zero ulongs, the group list and two more zero ulongs. It must stay in step
    /// with Save.
    /// </summary>
    protected SettingsNamedObject(Stream stream, StreamUtil streamUtil, FilePos pos)
    {
      var version = streamUtil.ReadUShort(stream);
      // The header must lie in minVersion..maxVersion; Save writes maxVersion.
      ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "SettingsNamedObject: Unsupported version.", pos);
      Type = (SettingsNamedObjectType)streamUtil.ReadInt(stream);
      Name = streamUtil.ReadString(stream);
      Description = streamUtil.ReadString(stream);
      InternalId = streamUtil.ReadULong(stream);
      Version = streamUtil.ReadULong(stream);
      UtcCreated = streamUtil.ReadDateTime(stream);
      UtcLastChanged = streamUtil.ReadDateTime(stream);
      // These reserved slots must read back as zero; Save always writes zeros here.
      var unusedZeroU1 = streamUtil.ReadULong(stream);
      var unusedZeroU2 = streamUtil.ReadULong(stream);
      ShipAssert.TestCode(unusedZeroU1 == 0 && unusedZeroU2 == 0, "AAQD");
      Groups = ReadAndFixGroups(stream, streamUtil);
      var unusedZeroU5 = streamUtil.ReadULong(stream);
      var unusedZeroU6 = streamUtil.ReadULong(stream);
      ShipAssert.TestCode(unusedZeroU5 == 0 && unusedZeroU6 == 0, "ACBQ");
      // Util.EmptyStringIfTooLong is applied with the same limits that BaseAssertValid then
      // checks.
      Util.EmptyStringIfTooLong(ref Name, MaxLen_Name);
      Util.EmptyStringIfTooLong(ref Description, MaxLen_Description);
      BaseAssertValid();
    }

    /// <summary>
    /// Runs the revision constructor first, so the id is kept and Version rises, then replaces
    /// name, description and groups. Validation therefore runs once inside that constructor and
    /// again here.
    /// </summary>
    protected SettingsNamedObject(SettingsNamedObject _original, string _name, string _description, RoArr<string> _groups) : this(_original)
    {
      Name = _name;
      Description = _description;
      Groups = FixGroups(_groups);
      BaseAssertValid();
    }

    /// <summary>
    /// Derived constructors call this after assigning their own fields. The base constructors only
    /// run BaseAssertValid, because derived fields are still unset while they execute.
    /// </summary>
    protected void DoAssertValid()
    {
      BaseAssertValid();
      AssertValid();
    }

    void BaseAssertValid()
    {
      ShipAssert.TestCode(
        Type > SettingsNamedObjectType.None && Type <= SettingsNamedObjectType.BackupTaskTimingInterval &&
        Name != null && Description != null && Name.Length <= MaxLen_Name && Description.Length <= MaxLen_Description &&
        InternalId >= IdManager.MinInternalId && Util.IsIdValid(Name, 0), "AADG");
      // Ties each kind to the runtime class that must carry it, so a stored kind cannot end up on
      // the wrong subclass.
      switch (Type)
      {
        case SettingsNamedObjectType.SettingsRoot:
          ShipAssert.TestCode(this is Settings, "AAQC");
          break;
        case SettingsNamedObjectType.BackupSource:
          ShipAssert.TestCode(this is BackupSource, "AAQB");
          break;
        case SettingsNamedObjectType.BackupSourcePath:
          ShipAssert.TestCode(this is SourcePath, "AAQA");
          break;
        case SettingsNamedObjectType.BackupTaskSource:
          ShipAssert.TestCode(this is BackupTask.Source, "AAPZ");
          break;
        case SettingsNamedObjectType.BackupTaskAction:
          ShipAssert.TestCode(this is TaskAction, "AAPY");
          break;
        case SettingsNamedObjectType.BackupTaskTarget:
          ShipAssert.TestCode(this is TaskTarget, "AAPX");
          break;
        case SettingsNamedObjectType.PreDefList:
          ShipAssert.TestCode(this is PreDefList, "AAPW");
          break;
        case SettingsNamedObjectType.TargetFtpConnection:
          ShipAssert.TestCode(this is FtpConnection, "AAPV");
          break;
        case SettingsNamedObjectType.TargetEmailAccount:
          ShipAssert.TestCode(this is EmailAccount, "AAPU");
          break;
        case SettingsNamedObjectType.TargetAwsS3Bucket:
          ShipAssert.TestCode(this is AwsS3Bucket, "AAPT");
          break;
        case SettingsNamedObjectType.TargetAzureStorage:
          ShipAssert.TestCode(this is AzureStorage, "AAPS");
          break;
        case SettingsNamedObjectType.TargetSftpServer:
          ShipAssert.TestCode(this is SftpServer, "AAPR");
          break;
        case SettingsNamedObjectType.BackupTask:
          ShipAssert.TestCode(this is BackupTask, "AAPQ");
          break;
        case SettingsNamedObjectType.BackupTaskTiming:
          ShipAssert.TestCode(this is Timing , "AAPP");
          break;
        case SettingsNamedObjectType.BackupTaskTimingInterval:
          ShipAssert.TestCode(this is Timing.Interval, "AAPO");
          break;
        default:
          throw new CodeException("AAPL");
      }
      // The group rules: at least one group, each starting and ending with '/', no two slashes in
      // a row, only letters and '_' anywhere, digits, '-' and '.' not directly after a slash, and
      // "/" among them. For example "/a.b/" passes, while "/Work/2x/" fails at '2' and "//" fails
      // on the double slash.
      ShipAssert.TestCode(Groups.SafeLength > 0, "ACBP");
      var root = false;
      for (int i = 0; i < Groups.Length; i++)
      {
        var g = Groups[i];
        ShipAssert.TestCode(g.StartsWith('/') && g.EndsWith('/'), "AAOA");
        if (g.Equals("/", StringComparison.Ordinal)) root = true;
        var slash = false;
        for (int j = 0; j < g.Length; j++)
        {
          var c = g[j];
          if (c == '/')
          {
            ShipAssert.TestCode(!slash, "AANZ");
            slash = true;
          }
          else
          {
            ShipAssert.TestCode((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
              (c >= '0' && c <= '9' && !slash) || (c == '-' && !slash) || (c == '.' && !slash) || c == '_', "AANY");
            slash = false;
          }
        }
      }
      ShipAssert.TestCode(root, "ACBO");
    }

    /// <summary>
    /// A stored count of zero or less yields DefaultGroups without reading any strings, which
    /// matches what Save writes for sets of one or no group.
    /// </summary>
    static RoArr<string> ReadAndFixGroups(Stream stream, StreamUtil streamUtil)
    {
      var numGroups = streamUtil.ReadInt(stream);
      if (numGroups <= 0) return DefaultGroups;
      var groups = new string[numGroups];
      for (int g = 0; g < numGroups; g++)
      {
        groups[g] = streamUtil.ReadString(stream);
      }
      return FixGroups(new RoArr<string>(groups));
    }

    /// <summary>
    /// Applies the same rules as BaseAssertValid, but falls back to DefaultGroups instead of
    /// failing. For example {"/", "/Work/"} is kept, {"/Work/"} alone has length 1 and {"/a/",
    /// "/b/"} lacks the root, so both become DefaultGroups.
    /// </summary>
    static RoArr<string> FixGroups(RoArr<string> groups)
    {
      if (groups.SafeLength <= 1) return DefaultGroups;
      var root = false;
      for (int i = 0; i < groups.Length; i++)
      {
        var g = groups[i];
        if (!g.StartsWith('/') || !g.EndsWith('/')) return DefaultGroups;
        if (g.Equals("/", StringComparison.Ordinal)) root = true;
        var slash = false;
        for (int j = 0; j < g.Length; j++)
        {
          var c = g[j];
          if (c == '/')
          {
            if (slash) return DefaultGroups;
            slash = true;
          }
          else
          {
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                (c >= '0' && c <= '9' && !slash) || (c == '-' && !slash) || (c == '.' && !slash) || c == '_')
            {
              slash = false;
            }
            else
            {
              return DefaultGroups;
            }
          }
        }
      }
      return root ? groups : DefaultGroups;
    }

    /// <summary>
    /// Order matters: the same groups in another order count as different.
    /// </summary>
    protected bool EqualsGroups(RoArr<string> _groups)
    {
      if ((Groups.IsNull && !_groups.IsNull) || (!Groups.IsNull && _groups.IsNull) || Groups.SafeLength != _groups.SafeLength) return false;
      if (!Groups.IsNull)
      {
        for (int i = 0; i < Groups.Length; i++)
        {
          if (!string.Equals(Groups[i], _groups[i], StringComparison.Ordinal)) return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Creates an independent copy that is treated as a new record: fresh id, revision 0, both
    /// timestamps now, and newName if one is given, otherwise the original name. A BackupTask also
    /// gets a new TaskUid.
    /// </summary>
    internal virtual SettingsNamedObject Duplicate(IdManager idManager, string newName)
    {
      // MemberwiseClone copies fields shallowly, so the clone shares referenced objects such as
      // Groups with the source.
      var result = (SettingsNamedObject)MemberwiseClone();
      var now = DateTime.UtcNow;
      fldInternalId.SetValue(result, idManager.GetNextInternalId());
      fldVersion.SetValue(result, 0UL);
      fldUtcCreated.SetValue(result, now);
      fldUtcLastChanged.SetValue(result, now);
      if (newName != null) fldName.SetValue(result, newName);
      if (typeof(BackupTask).IsAssignableFrom(result.GetType())) fldTaskUid.SetValue(result, BackupTask.Uid.NewUid());
      ShipAssert.TestCode(InternalId != result.InternalId, "AAPJ");
      result.DoAssertValid();
      return result;
    }

    /// <summary>
    /// Compares identity and content but ignores Version and UtcLastChanged. Two revisions with the
    /// same name, description and groups therefore compare equal.
    /// </summary>
    protected bool EqualsBase(SettingsNamedObject other)
    {
      if (ReferenceEquals(this, other)) return true;
      const StringComparison ssc = StringComparison.Ordinal;
      return other != null &&
             (Type == other.Type && InternalId == other.InternalId && UtcCreated == other.UtcCreated &&
              Groups.SafeLength == other.Groups.SafeLength && string.Equals(Name, other.Name, ssc) &&
              string.Equals(Description, other.Description, ssc) && EqualsGroups(other.Groups));
    }

    /// <summary>
    /// Derived classes call this first and append their own section, matching how their stream
    /// constructors call the base stream constructor.
    /// </summary>
    internal virtual void Save(Stream stream, StreamUtil streamUtil)
    {
      streamUtil.WriteUShort(stream, maxVersion);
      streamUtil.WriteInt(stream, (int)Type);
      streamUtil.WriteString(stream, Name);
      streamUtil.WriteString(stream, Description);
      streamUtil.WriteULong(stream, InternalId);
      streamUtil.WriteULong(stream, Version);
      streamUtil.WriteDateTime(stream, UtcCreated);
      streamUtil.WriteDateTime(stream, UtcLastChanged);
      streamUtil.WriteULong(stream, 0);
      streamUtil.WriteULong(stream, 0);
      // A set of zero or one group is stored as count 0. On loading it comes back as
      // DefaultGroups, which FixGroups already substituted for such sets.
      if (Groups.SafeLength <= 1)
      {
        streamUtil.WriteInt(stream, 0);
      }
      else
      {
        streamUtil.WriteInt(stream, Groups.Length);
        for (int g = 0; g < Groups.Length; g++)
        {
          streamUtil.WriteString(stream, Groups[g]);
        }
      }
      streamUtil.WriteULong(stream, 0);
      streamUtil.WriteULong(stream, 0);
    }

    /// <summary>
    /// Checks the fields of the derived class; it is reached through DoAssertValid.
    /// </summary>
    protected abstract void AssertValid();
  }
}
