/*
 * Describes one source entry of a backup: a folder path, a file pattern and four flags, built on
 * the named-object base with an empty name and description and the root group. Edits go through
 * SetData, which returns the same instance when nothing changed and otherwise a new revision. Save
 * appends a versioned section after the base header, and the stream constructor reads it back in
 * the same order. BuildFullPath joins folder and pattern into one path string. IsListUsed scans
 * both strings for a reference to a named list.
 */
using System;
using System.IO;
using System.Text;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using static Pelreto.Shared.WildPath;


namespace Pelreto.BackupExpert.Data
{
  internal sealed class SourcePath : SettingsNamedObject
  {
    const ushort minVersion = 0x100;
    const ushort maxVersion = 0x100;
    internal const int MaxLen_FolderPath = 4096;
    internal const int MaxLen_FilePattern = 4096;

    internal readonly string FolderPath;
    internal readonly string FilePattern;
    internal readonly bool Subfolders;
    internal readonly bool Enabled;
    internal readonly bool Subtractive;
    internal readonly bool Transactional;

    /// <summary>
    /// Name, description and groups are fixed to empty, empty and the root group, so a SourcePath
    /// is identified by its id rather than by a name.
    /// </summary>
    internal SourcePath(IdManager idManager, string _folderPath, string _filePattern, bool _subfolders, bool _enabled, bool _subtractive, bool _transactional) :
      base(idManager, SettingsNamedObjectType.BackupSourcePath, string.Empty, string.Empty, DefaultGroups)
    {
      FolderPath = _folderPath;
      FilePattern = _filePattern;
      Subfolders = _subfolders;
      Enabled = _enabled;
      Subtractive = _subtractive;
      Transactional = _transactional;
      DoAssertValid();
    }

    SourcePath(SourcePath _original) : base(_original)
    {
      FolderPath = _original.FolderPath;
      FilePattern = _original.FilePattern;
      Subfolders = _original.Subfolders;
      Enabled = _original.Enabled;
      Subtractive = _original.Subtractive;
      Transactional = _original.Transactional;
      DoAssertValid();
    }

    /// <summary>
    /// After the base header, reads this class's own section: layout version, folder path, pattern,
    /// four flags in field order and two reserved zero ulongs, the layout Save writes.
    /// </summary>
    internal SourcePath(Stream stream, StreamUtil streamUtil, FilePos pos) : base(stream, streamUtil, pos)
    {
      var version = streamUtil.ReadUShort(stream);
      ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "SourcePath: Unsupported version.", pos);
      FolderPath = streamUtil.ReadString(stream);
      FilePattern = streamUtil.ReadString(stream);
      Subfolders = streamUtil.ReadBool(stream);
      Enabled = streamUtil.ReadBool(stream);
      Subtractive = streamUtil.ReadBool(stream);
      Transactional = streamUtil.ReadBool(stream);
      var unusedZeroU9 = streamUtil.ReadULong(stream);
      var unusedZeroUA = streamUtil.ReadULong(stream);
      ShipAssert.TestCode(unusedZeroU9 == 0 && unusedZeroUA == 0, "AAQK");
      // Length limits are applied before DoAssertValid, which rejects an empty FolderPath.
      Util.EmptyStringIfTooLong(ref FolderPath, MaxLen_FolderPath);
      Util.EmptyStringIfTooLong(ref FilePattern, MaxLen_FilePattern);
      DoAssertValid();
    }

    SourcePath(SourcePath _original, string _folderPath, string _filePattern, bool _subfolders, bool _enabled, bool _subtractive, bool _transactional) :
      base(_original)
    {
      FolderPath = _folderPath;
      FilePattern = _filePattern;
      Subfolders = _subfolders;
      Enabled = _enabled;
      Subtractive = _subtractive;
      Transactional = _transactional;
      DoAssertValid();
    }

    /// <summary>
    /// Callers must keep the returned value, because a change yields a new instance with Version
    /// one higher while this instance stays unchanged.
    /// </summary>
    internal SourcePath SetData(string _folderPath, string _filePattern, bool _subfolders, bool _enabled, bool _subtractive, bool _transactional)
    {
      if (Subfolders == _subfolders && Enabled == _enabled && Subtractive == _subtractive && Transactional == _transactional && string.Equals(FolderPath, _folderPath, StringComparison.Ordinal) && string.Equals(FilePattern, _filePattern, StringComparison.Ordinal))
      {
        return this;
      }
      return new SourcePath(this, _folderPath, _filePattern, _subfolders, _enabled, _subtractive, _transactional);
    }

    /// <summary>
    /// FolderPath must be non-empty; FilePattern may be empty but not null.
    /// </summary>
    protected override void AssertValid()
    {
      ShipAssert.TestCode(!string.IsNullOrEmpty(FolderPath) && FilePattern != null && FolderPath.Length <= MaxLen_FolderPath && FilePattern.Length <= MaxLen_FilePattern, "AADI");
    }

    /// <summary>
    /// Flags and strings are compared on top of EqualsBase, so, as there, revision number and
    /// change time do not matter.
    /// </summary>
    internal bool Equals(SourcePath other)
    {
      if (ReferenceEquals(this, other)) return true;
      return EqualsBase(other) &&
             string.Equals(FolderPath, other.FolderPath, StringComparison.Ordinal) && string.Equals(FilePattern, other.FilePattern, StringComparison.Ordinal) &&
             Util.EqualsBool(Subfolders, other.Subfolders) && Util.EqualsBool(Enabled, other.Enabled) && Util.EqualsBool(Subtractive, other.Subtractive) && Util.EqualsBool(Transactional, other.Transactional);
    }

    /// <summary>
    /// The order of writes here must match the order of reads in the stream constructor.
    /// </summary>
    internal override void Save(Stream stream, StreamUtil streamUtil)
    {
      base.Save(stream, streamUtil);
      streamUtil.WriteUShort(stream, maxVersion);
      streamUtil.WriteString(stream, FolderPath);
      streamUtil.WriteString(stream, FilePattern);
      streamUtil.WriteBool(stream, Subfolders);
      streamUtil.WriteBool(stream, Enabled);
      streamUtil.WriteBool(stream, Subtractive);
      streamUtil.WriteBool(stream, Transactional);
      streamUtil.WriteULong(stream, 0);
      streamUtil.WriteULong(stream, 0);
    }

    /// <summary>
    /// An empty pattern returns FolderPath alone. Otherwise the pattern is joined to the folder
    /// with exactly one separator, and wrapped in '&lt;' and '&gt;' if it contains '|' outside any
    /// angle-bracket section.
    /// </summary>
    internal string BuildFullPath()
    {
      if (String.IsNullOrEmpty(FilePattern))
        return FolderPath ?? string.Empty;
      var subst = new StringBuilder(FilePattern.Length + 8);
      var doSubst = false;
      var sectionDepth = 0;
      // sectionDepth tracks '<' and '>' nesting; only characters at depth 0 are considered for '|'
      // detection and whitespace replacement.
      for (int i = 0; i < FilePattern.Length; i++)
      {
        var c = FilePattern[i];
        if (c == '<') sectionDepth++;
        else if (c == '>') sectionDepth--;
        else if (c == '|' && sectionDepth == 0) doSubst = true;
        if (c == ' ' && sectionDepth == 0)
        {
          subst.Append(Placeholders.space.NoWsInstance);
        }
        else if (c == '\t' && sectionDepth == 0)
        {
          subst.Append(Placeholders.tab.NoWsInstance);
        }
        else
        {
          subst.Append(c);
        }
      }
      var filePattern = FilePattern;
      // The copy with space and tab placeholders is used only when a top-level '|' was found;
      // otherwise the pattern is used unchanged.
      if (doSubst) filePattern = subst.ToString();
      var pu = PathUtils.Windows;
      if (String.IsNullOrEmpty(FolderPath))
        return (doSubst ? "<" : string.Empty) + filePattern + (doSubst ? ">" : string.Empty);
      // Separator handling: if neither side has one, the main separator is inserted; if both do,
      // the pattern's first character is dropped. For example "C:\Data\" with "\*.txt" gives
      // "C:\Data\*.txt".
      var folderSep = pu.IsSeparator(FolderPath.LastOrZero());
      var patternSep = pu.IsSeparator(filePattern.FirstOrZero());
      return FolderPath + (!folderSep && !patternSep ? pu.SepMainStr : string.Empty) +
        (doSubst ? "<" : string.Empty) + (!folderSep || !patternSep ? filePattern : filePattern.Substring(1)) + (doSubst ? ">" : string.Empty);
    }

    /// <summary>
    /// True if either FolderPath or FilePattern refers to listName through the list placeholder.
    /// </summary>
    internal bool IsListUsed(string listName)
    {
      return IsListUsed(FolderPath, listName) || IsListUsed(FilePattern, listName);
    }

    /// <summary>
    /// Finds listName case-insensitively, then walks backwards over optional whitespace, requiring
    /// ':' and then the list placeholder name, and finally '&lt;'. For example, with keyword K,
    /// "&lt; K : Docs" counts for "Docs". After any mismatch the search continues one character
    /// further on.
    /// </summary>
    static bool IsListUsed(string pathElement, string listName)
    {
      int pos = -1;
      while (true)
      {
        pos = pathElement.IndexOf(listName, pos + 1, StringComparison.OrdinalIgnoreCase);
        if (pos < 0) break;
        var pN = pos + listName.Length;
        if (pN < pathElement.Length)
        {
          var cN = pathElement[pN];
          // A match followed by an identifier character (per Util.IsIdChar) is part of a longer
          // name and does not count.
          if (Util.IsIdChar(cN, true)) continue;
        }
        var pP = pos - 1;
        while (pP >= 0 && char.IsWhiteSpace(pathElement[pP])) pP--;
        if (pP < 0) continue;
        var cPa = pathElement[pP];
        if (cPa != ':') continue;
        pP--;
        while (pP >= 0 && char.IsWhiteSpace(pathElement[pP])) pP--;
        if (pP < 0) continue;
        // Ensures the keyword fits before pP, so the Compare call never starts at a negative
        // index.
        if (pP - Placeholders.list.Name.Length + 1 < 0) continue;
        if (string.Compare(pathElement, pP - Placeholders.list.Name.Length + 1, Placeholders.list.Name, 0, Placeholders.list.Name.Length, StringComparison.OrdinalIgnoreCase) != 0) continue;
        pP -= Placeholders.list.Name.Length;
        while (pP >= 0 && char.IsWhiteSpace(pathElement[pP])) pP--;
        if (pP < 0) continue;
        var cP = pathElement[pP];
        if (cP != '<') continue;
        return true;
      }
      return false;
    }
  }
}
