using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.Pages;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Pelreto.BackupExpert.UI
{
  /// <summary>
  /// The only field is the whitespace-stripping cache. The warning state between calls lives in the
  /// UiNeeds values that callers pass by ref, not in the instance.
  /// </summary>
  class UiWarnings
  {
    /// <summary>
    /// Each named value is one bit for one check. ALL sets all 32 bits, so it also covers bits that
    /// have no name.
    /// </summary>
    [Flags]
    internal enum UiNeedsId : UInt32
    {
      NONE = 0,
      AdminPrivileges = 1 << 0,
      OverwritePolicy = 1 << 1,
      VolumeDriveAlone = 1 << 2,
      VolumeDriveMatch = 1 << 3,
      Win32SectorLevel = 1 << 4,
      PelretoUfsUrlDirect = 1 << 5,
      HasSectorBakFlags = 1 << 6,
      HasVssBitness = 1 << 7,
      HasSectorTarget = 1 << 8,
      /// <summary>
      /// UiNeeds.HasALL compares against this exact value, so clearing any single bit makes it
      /// false.
      /// </summary>
      ALL = UInt32.MaxValue,
    }

    /// <summary>
    /// Immutable: Set and Reset return a new value, so callers must assign the result back, as in
    /// alreadyWarned = alreadyWarned.Set(...).
    /// </summary>
    internal struct UiNeeds
    {
      private readonly UiNeedsId id;

      internal static UiNeeds NONE
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return new UiNeeds(UiNeedsId.NONE); }
      }

      internal static UiNeeds ALL
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return new UiNeeds(UiNeedsId.ALL); }
      }

      /// <summary>
      /// Only the PelretoUfsUrlDirect bit is set. Used as alreadyWarned, it suppresses just the URL
      /// warning, which is the complement of the value CheckUiFullPath builds.
      /// </summary>
      internal static UiNeeds PELRETO_UFS_URL
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return new UiNeeds(UiNeedsId.PelretoUfsUrlDirect); }
      }

      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
      internal UiNeeds(UiNeedsId _id)
      { this.id = _id; }

      /// <summary>
      /// Each Has... property tests one bit, while HasALL at the end needs every bit.
      /// </summary>
      internal bool HasAdminPrivileges
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return (this.id & UiNeedsId.AdminPrivileges) != 0; }
      }

      internal bool HasOverwritePolicy
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return (this.id & UiNeedsId.OverwritePolicy) != 0; }
      }

      internal bool HasVolumeDriveAlone
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return (this.id & UiNeedsId.VolumeDriveAlone) != 0; }
      }

      internal bool HasVolumeDriveMatch
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return (this.id & UiNeedsId.VolumeDriveMatch) != 0; }
      }

      internal bool HasWin32SectorLevel
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return (this.id & UiNeedsId.Win32SectorLevel) != 0; }
      }

      internal bool HasPelretoUfsUrlDirect
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return (this.id & UiNeedsId.PelretoUfsUrlDirect) != 0; }
      }

      internal bool HasSectorBakFlags
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return (this.id & UiNeedsId.HasSectorBakFlags) != 0; }
      }

      internal bool HasVssBitness
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return (this.id & UiNeedsId.HasVssBitness) != 0; }
      }

      internal bool HasSectorTarget
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return (this.id & UiNeedsId.HasSectorTarget) != 0; }
      }

      /// <summary>
      /// True only when all 32 bits are set. For example, ALL.Reset(VolumeDriveMatch) clears bit 3
      /// and gives false, which is how a refusal is signalled.
      /// </summary>
      internal bool HasALL
      {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get { return this.id == UiNeedsId.ALL; }
      }

      /// <summary>
      /// Bitwise OR. NONE.Set(Win32SectorLevel) has the value 16.
      /// </summary>
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
      internal UiNeeds Set(UiNeedsId _id)
      { return new UiNeeds(this.id | _id); }

      /// <summary>
      /// Bitwise AND with the complement. ALL.Reset(PelretoUfsUrlDirect) clears 1 &lt;&lt; 5 and
      /// gives 0xFFFFFFDF.
      /// </summary>
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
      internal UiNeeds Reset(UiNeedsId _id)
      { return new UiNeeds(this.id & ~_id); }
    }

    /// <summary>
    /// Maps a raw bracketed path to its whitespace-free form, with keys compared by
    /// Win32Path.WinComparer, so the classifiers can call FixPathPlaceholders repeatedly on the
    /// same text.
    /// </summary>
    private readonly Dictionary<String, String> dicFixedPaths = new Dictionary<String, String>(1031, Win32Path.WinComparer);


    /// <summary>
    /// Returns path with every whitespace character removed, but only when it contains both '&lt;'
    /// and '&gt;'; other paths come back unchanged. For example, "&lt; C &gt;\Data" becomes
    /// "&lt;C&gt;\Data". The NoWsOpening placeholder searches run against this result.
    /// </summary>
    private String FixPathPlaceholders(string path)
    {
      // Without both angle brackets nothing is stripped, so a path like "C:\My Files" keeps its
      // spaces and is not cached.
      if (path.IndexOf('<') < 0 || path.IndexOf('>') < 0)
      {
        return path;
      }

      String res;

      // On a cache hit, the stored value was computed by the loop below for the same key.
      if (this.dicFixedPaths.TryGetValue(path, out res))
      {
        ShipAssert.TestCode(res != null, "ACAM");
        return res;
      }

      res = path;

      // sb stays null until the first whitespace, so a bracketed path without whitespace is
      // returned as it is, without building a new string.
      System.Text.StringBuilder sb = null;
      for (int i = 0; i < path.Length; i++)
      {
        char c = path[i];
        if (Char.IsWhiteSpace(c))
        {
          if (sb == null)
          {
            // Seeds the builder with the i characters before the first whitespace and reserves the
            // full length. From then on, only non-whitespace characters are appended.
            sb = new System.Text.StringBuilder(path, 0, i, path.Length);
          }
        }
        else
        {
          if (sb != null)
          {
            sb.Append(c);
          }
        }
      }
      if (sb != null)
      {
        res = sb.ToString();
      }

      // Bounds memory: once 5000 entries exist, the whole cache is dropped rather than single
      // entries being evicted.
      if (this.dicFixedPaths.Count >= 5000)
      {
        this.dicFixedPaths.Clear();
      }

      // Only non-empty results are stored, so a cached value is never null, as the assertion on a
      // hit expects.
      if (!String.IsNullOrEmpty(res))
      {
        this.dicFixedPaths[path] = res;
      }

      ShipAssert.TestCode(res != null, "ACAO");
      return res;
    }

    /// <summary>
    /// Exchanges the path and mirror classifications so that the 0 values describe the same role
    /// whatever isTarget is.
    /// </summary>
    internal static void Swap(ref Boolean b1, ref Boolean b2)
    { Boolean tmp = b1; b1 = b2; b2 = tmp; }


    /// <summary>
    /// Applies dlgHandle to the paths in pathsMirror and returns true on the first hit. A string is
    /// passed as it is. A FileData, alone or in a list, counts only when its BasePath is null, and
    /// then its FullPath is tested.
    /// </summary>
    private Boolean IteratePathsMirror(object pathsMirror, Func<string, bool> dlgHandle)
    {
      if (pathsMirror == null)
      {
        return false;
      }

      if (pathsMirror is String path0)
      {
        return dlgHandle(path0);
      }

      if (pathsMirror is FileData p1)
      {
        // A FileData with a BasePath gives false without the delegate being called.
        return (p1.BasePath == null ? dlgHandle(p1.FullPath) : false);
      }

      if (pathsMirror is List<FileData> list_chunks)
      {
        // Stops at the first matching entry, so true means some entry matched. Its negation, as
        // used with IsSectorLevelPathSingle, means no entry matched.
        for (int i = 0; i < list_chunks.Count; i++)
        {
          FileData p2 = list_chunks[i];
          if (p2.BasePath == null)
          {
            if (dlgHandle(p2.FullPath))
            {
              return true;
            }
          }
        }
      }

      // Reached for any other type and when no list entry matched; both give false.
      DebugAssert.TestCode(false, "ABZC");
      return false;
    }


    private Boolean IsSectorLevelPathSingle(string path)
    {
      if (String.IsNullOrEmpty(path))
      {
        return true;
      }

      // Both searches look for the \\.\ prefix. A first hit past index 0, as in "C:\\.\X" where it
      // sits at index 2, rejects the path before the scheme checks run.
      int iWin32Prefix = path.IndexOf("\\\\.\\");
      int ensureNoPrefixInTheMiddle = path.LastIndexOf(@"\\.\"); // make sure that volume "C:\\.\LGVOL" does not count as an unexpected Win32 sector level single tag specification like "C:\\.\PHDRV0" or "\\.\LGVOL?.<C>\\Users"!

      if (iWin32Prefix >= 0 && iWin32Prefix != 0 && ensureNoPrefixInTheMiddle != 0)
      {
        return false; // nah, has to be at the start only
      }

      // Accepts a path where subPath is absent or where its last occurrence is at index 0; any
      // occurrence later in the path gives false. Because the lgvol scheme text is a prefix of the
      // lgvolex text, a path starting with lgvolex also passes the lgvol check at index 0.
      Boolean Local_IsSinglePlusOneOrNotAtAll(String fullPath, String subPath)
      {
        int indexFirstHit = fullPath.LastIndexOf(subPath, PathUtils.WindowsComparison);
        if (indexFirstHit < 0)
        {
          return true;
        }

        if (indexFirstHit > 0)
        {
          return false;
        }

        return true;
      }

      // Each scheme is checked on its own, so a path with one scheme at the start and another
      // later still fails on the later one.
      if (!Local_IsSinglePlusOneOrNotAtAll(fullPath: path, subPath: "pelreto-bakex://lgvol"))
      {
        return false;
      }

      if (!Local_IsSinglePlusOneOrNotAtAll(fullPath: path, subPath: "pelreto-bakex://lgvolex"))
      {
        return false;
      }

      if (!Local_IsSinglePlusOneOrNotAtAll(fullPath: path, subPath: "pelreto-bakex://vscvol"))
      {
        return false;
      }

      if (!Local_IsSinglePlusOneOrNotAtAll(fullPath: path, subPath: "pelreto-bakex://netwin-vsc"))
      {
        return false;
      }

      if (!Local_IsSinglePlusOneOrNotAtAll(fullPath: path, subPath: "pelreto-bakex://phvol"))
      {
        return false;
      }

      if (!Local_IsSinglePlusOneOrNotAtAll(fullPath: path, subPath: "pelreto-bakex://phdrv"))
      {
        return false;
      }

      // Placeholder positions are measured on the whitespace-free text, so "< C >" and "<C>"
      // behave the same.
      path = FixPathPlaceholders(path);

      // iWin32Prefix is now -1 or 0, because any later hit returned above. Only without a \\.\
      // prefix does the first '<' take its place, so a path starting with \\.\ is never judged by
      // its placeholders.
      if (iWin32Prefix < 0)
      {
        iWin32Prefix = path.IndexOf('<');
      }

      if (ensureNoPrefixInTheMiddle < 0)
      {
        ensureNoPrefixInTheMiddle = path.LastIndexOf('<');
      }

      if (iWin32Prefix >= 0 && iWin32Prefix != 0 && ensureNoPrefixInTheMiddle != 0)
      {
        return false; // nah, has to be at the start only
      }

      return true;
    }


    /// <summary>
    /// True when the \\.\ prefix occurs anywhere, including mid-path; its position is judged
    /// separately by IsSectorLevelPathSingle.
    /// </summary>
    private Boolean HasWin32SectorLevel(string path)
    {
      return path != null && path.IndexOf("\\\\.\\") >= 0;
    }


    /// <summary>
    /// The starts-with test ignores separators, and the IndexOf test with
    /// PathUtils.WindowsComparison also catches the scheme anywhere further in.
    /// </summary>
    private Boolean HasPelretoUfsUrl(string path)
    {
      return path != null && (PathUtils.Windows.StrStartsWithIgnoreSep(path, "pelreto-bakex://") || path.IndexOf("pelreto-bakex://", PathUtils.WindowsComparison) >= 0);
    }

    /// <summary>
    /// Admin is assumed only for the BAK file format combined with HasFlag_Rights_Any or
    /// HasFlag_RawEncData. None of these flags triggers it alone.
    /// </summary>
    private Boolean NeedsAdmin(BackupFlags flags)
    {
      return flags.HasFlag_UseBakFileFormat && (flags.HasFlag_Rights_Any || flags.HasFlag_RawEncData);
    }

    /// <summary>
    /// A path needs admin when any of the five volume and drive classifiers accepts it; null, empty
    /// or whitespace gives false. The admin warning and both volume/drive warnings use this as
    /// their gate.
    /// </summary>
    private Boolean NeedsAdmin(string path)
    {
      if (String.IsNullOrWhiteSpace(path))
      {
        return false;
      }

      path = FixPathPlaceholders(path);

      return this.IsPathVolumeLgBasic(path)
        || this.IsPathVolumeLgExtra(path)
        || this.IsPathVolumeVss(path)
        || this.IsPathVolumePh(path)
        || this.IsPathDrivePh(path);
    }

    /// <summary>
    /// Each classifier first tests the plain Win32 form of its kind. Failing that, it searches the
    /// whitespace-free text for the NoWsOpening of its by-letter, by-label and by-folder
    /// placeholders, ignoring case.
    /// </summary>
    private Boolean IsPathVolumeLgBasic(string path)
    {
      if (String.IsNullOrEmpty(path))
      {
        return false;
      }

      if (Win32Path.IsAbsolutePath_Volume_Logical_Basic(path))
      {
        return true;
      }

      path = FixPathPlaceholders(path);

      if (path.IndexOf(WildPath.Placeholders.LogicalVolumeByLetter.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }
      if (path.IndexOf(WildPath.Placeholders.LogicalVolumeByLabel.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }
      if (path.IndexOf(WildPath.Placeholders.LogicalVolumeByFolder.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Same pattern for the Vss form and the VscOfVolume placeholders. A match also drives the Vss
    /// bitness warning.
    /// </summary>
    private Boolean IsPathVolumeVss(string path)
    {
      if (String.IsNullOrEmpty(path))
      {
        return false;
      }

      if (Win32Path.IsAbsolutePath_Volume_Vss(path))
      {
        return true;
      }

      path = FixPathPlaceholders(path);

      if (path.IndexOf(WildPath.Placeholders.VscOfVolumeByLetter.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }
      if (path.IndexOf(WildPath.Placeholders.VscOfVolumeByLabel.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }
      if (path.IndexOf(WildPath.Placeholders.VscOfVolumeByFolder.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Same pattern for the extra logical form and the LogicalVolumeEx placeholders.
    /// </summary>
    private Boolean IsPathVolumeLgExtra(string path)
    {
      if (String.IsNullOrEmpty(path))
      {
        return false;
      }

      if (Win32Path.IsAbsolutePath_Volume_Logical_Extra(path))
      {
        return true;
      }

      path = FixPathPlaceholders(path);

      if (path.IndexOf(WildPath.Placeholders.LogicalVolumeExByLetter.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }
      if (path.IndexOf(WildPath.Placeholders.LogicalVolumeExByLabel.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }
      if (path.IndexOf(WildPath.Placeholders.LogicalVolumeExByFolder.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Same pattern for the physical volume form and the PhysicalVolume placeholders.
    /// </summary>
    private Boolean IsPathVolumePh(string path)
    {
      if (String.IsNullOrEmpty(path))
      {
        return false;
      }

      if (Win32Path.IsAbsolutePath_Volume_Physical(path))
      {
        return true;
      }

      path = FixPathPlaceholders(path);

      if (path.IndexOf(WildPath.Placeholders.PhysicalVolumeByLetter.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }
      if (path.IndexOf(WildPath.Placeholders.PhysicalVolumeByLabel.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }
      if (path.IndexOf(WildPath.Placeholders.PhysicalVolumeByFolder.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Same pattern, with a fourth placeholder, PhysicalDriveByIndex, searched first.
    /// </summary>
    private Boolean IsPathDrivePh(string path)
    {
      if (String.IsNullOrEmpty(path))
      {
        return false;
      }

      if (Win32Path.IsAbsolutePath_Drive_Physical(path))
      {
        return true;
      }

      path = FixPathPlaceholders(path);

      if (path.IndexOf(WildPath.Placeholders.PhysicalDriveByIndex.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }
      if (path.IndexOf(WildPath.Placeholders.PhysicalDriveByLetter.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }
      if (path.IndexOf(WildPath.Placeholders.PhysicalDriveByLabel.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }
      if (path.IndexOf(WildPath.Placeholders.PhysicalDriveByFolder.NoWsOpening, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }

      return false;
    }


    /// <summary>
    /// Warning-only entry: passes askUser false and a local goOnThisWay that is thrown away, so
    /// only alreadyWarned changes and the caller gets no answer to stop on.
    /// </summary>
    internal void CheckShowNeedsSomething
    (
      Window wnd,
      Page page,
      string path,
      object pathsMirror,
      BackupFlags flags,
      OverwritePolicy overwritePolicy,
      Boolean encOrCompressed,
      Boolean isTarget,
      ref UiNeeds alreadyWarned
    )
    {
      UiNeeds goOnThisWay = UiNeeds.ALL;

      this.CheckShowNeedsSomething
      (
        wnd: wnd,
        page: page,
        path: path,
        pathsMirror: pathsMirror,
        flags: flags,
        overwritePolicy: overwritePolicy,
        encOrCompressed: encOrCompressed,
        isTarget: isTarget,
        askUser: false,
        alreadyWarned: ref alreadyWarned,
        goOnThisWay: ref goOnThisWay
      );
    }

    /// <summary>
    /// Asking entry: each warning becomes a yes/no question, and a no clears that check's bit in
    /// goOnThisWay. Callers test goOnThisWay.HasALL afterwards to decide whether to go on.
    /// </summary>
    internal void CheckShowNeedsSomething
    (
      Window wnd,
      Page page,
      string path,
      object pathsMirror,
      BackupFlags flags,
      OverwritePolicy overwritePolicy,
      Boolean encOrCompressed,
      Boolean isTarget,
      ref UiNeeds alreadyWarned,
      ref UiNeeds goOnThisWay
    )
    {
      this.CheckShowNeedsSomething
      (
        wnd: wnd,
        page: page,
        path: path,
        pathsMirror: pathsMirror,
        flags: flags,
        overwritePolicy: overwritePolicy,
        encOrCompressed: encOrCompressed,
        isTarget: isTarget,
        askUser: true,
        alreadyWarned: ref alreadyWarned,
        goOnThisWay: ref goOnThisWay
      );
    }


    /// <summary>
    /// The checks run in a fixed order: Win32 sector level, URL scheme, sector path with BAK flags,
    /// Vss on a 64-bit OS, sector-level side when encOrCompressed, lone volume/drive, volume/drive
    /// kind match, overwrite policy, and admin last. Each check fires only if its bit is missing
    /// from alreadyWarned and marks that bit once shown, whatever the answer.
    /// </summary>
    private void CheckShowNeedsSomething
    (
      Window wnd,
      Page page,
      string path,
      object pathsMirror,
      BackupFlags flags,
      OverwritePolicy overwritePolicy,
      Boolean encOrCompressed,
      Boolean isTarget,
      Boolean askUser,
      ref UiNeeds alreadyWarned,
      ref UiNeeds goOnThisWay
    )
    {
      ShipAssert.TestCode(!Util.EqualsEqNull(wnd, page), "ABYA");

      // A no from an earlier call leaves goOnThisWay short of ALL, so nothing more is checked or
      // shown.
      if (!goOnThisWay.HasALL)
      {
        return;
      }

      // Each block re-tests HasALL because a no inside this same call must stop every block after
      // it.
      if (goOnThisWay.HasALL && !alreadyWarned.HasWin32SectorLevel && goOnThisWay.HasWin32SectorLevel)
      {
        // The path is tested first and the mirror only when the path did not match, so one dialog
        // covers both.
        Boolean doWarn = this.HasWin32SectorLevel(path);
        if (!doWarn)
        {
          doWarn = pathsMirror != null && this.IteratePathsMirror(pathsMirror, this.HasWin32SectorLevel);
        }
        if (doWarn)
        {
          // The owner window is looked up from page only when a dialog is about to appear, and
          // later blocks reuse it.
          if (wnd == null)
          {
            wnd = UiUtil.GetActiveWindow(page: page);
          }
          if (askUser)
          {
            if (!UiUtil.MsgBoxYesNo(wnd, BakExApplication.GetLocStr("App_warningWin32SectorLevelAsk")))
            {
              goOnThisWay = goOnThisWay.Reset(UiNeedsId.Win32SectorLevel);
            }
          }
          else
          {
            UiUtil.MsgBoxWarning(wnd, BakExApplication.GetLocStr("App_warningWin32SectorLevel"));
          }
          // The bit is set whether the user answered yes, answered no or only saw the warning, so
          // later calls sharing alreadyWarned do not repeat the check.
          alreadyWarned = alreadyWarned.Set(UiNeedsId.Win32SectorLevel);
        }
      }

      if (goOnThisWay.HasALL && !alreadyWarned.HasPelretoUfsUrlDirect && goOnThisWay.HasPelretoUfsUrlDirect)
      {
        Boolean doWarn = this.HasPelretoUfsUrl(path);
        if (!doWarn)
        {
          doWarn = pathsMirror != null && this.IteratePathsMirror(pathsMirror, this.HasPelretoUfsUrl);
        }
        if (doWarn)
        {
          if (wnd == null)
          {
            wnd = UiUtil.GetActiveWindow(page: page);
          }
          if (askUser)
          {
            if (!UiUtil.MsgBoxYesNo(wnd, BakExApplication.GetLocStr("App_warningPelretoUfsUrlAsk")))
            {
              goOnThisWay = goOnThisWay.Reset(UiNeedsId.PelretoUfsUrlDirect);
            }
          }
          else
          {
            UiUtil.MsgBoxWarning(wnd, BakExApplication.GetLocStr("App_warningPelretoUfsUrl"));
          }
          alreadyWarned = alreadyWarned.Set(UiNeedsId.PelretoUfsUrlDirect);
        }
      }

      // Only path is tested here, never the mirror, and only when the BAK file format flag is set.
      if (goOnThisWay.HasALL && !alreadyWarned.HasSectorBakFlags && goOnThisWay.HasSectorBakFlags)
      {
        // we SHOULD HAVE checked for flags.HasFlag_ExcludeSystemFiles - however: we only can show a msg once, so let's go with the most prominent hint in that case...
        if (flags.HasFlag_UseBakFileFormat && Win32Path.IsAbsolutePath_SectorLevel(path))
        {
          if (wnd == null)
          {
            wnd = UiUtil.GetActiveWindow(page: page);
          }
          if (askUser)
          {
            if (!UiUtil.MsgBoxYesNo(wnd, BakExApplication.GetLocStr("TaskMgr_errNoBakDetailsDriveAsk")))
            {
              goOnThisWay = goOnThisWay.Reset(UiNeedsId.HasSectorBakFlags);
            }
          }
          else
          {
            UiUtil.MsgBoxWarning(wnd, BakExApplication.GetLocStr("TaskMgr_errNoBakDetailsDrive"));
          }
          alreadyWarned = alreadyWarned.Set(UiNeedsId.HasSectorBakFlags);
        }
      }

      // Runs only on a 64-bit operating system, and only for Vss-form paths or mirror entries.
      if (goOnThisWay.HasALL && !alreadyWarned.HasVssBitness && goOnThisWay.HasVssBitness && Environment.Is64BitOperatingSystem)
      {
        Boolean doWarn = this.IsPathVolumeVss(path);
        if (!doWarn)
        {
          doWarn = pathsMirror != null && this.IteratePathsMirror(pathsMirror, this.IsPathVolumeVss);
        }
        if (doWarn)
        {
          if (wnd == null)
          {
            wnd = UiUtil.GetActiveWindow(page: page);
          }
          if (askUser)
          {
            if (!UiUtil.MsgBoxYesNo(wnd, BakExApplication.GetLocStr("TaskMgr_errVssBitnessAsk")))
            {
              goOnThisWay = goOnThisWay.Reset(UiNeedsId.HasVssBitness);
            }
          }
          else
          {
            UiUtil.MsgBoxWarning(wnd, BakExApplication.GetLocStr("TaskMgr_errVssBitness"));
          }
          alreadyWarned = alreadyWarned.Set(UiNeedsId.HasVssBitness);
        }
      }

      // Needs encOrCompressed. With isTarget, the path itself is tested for a sector-level form;
      // without it, the path is ignored and only the mirror is tested.
      if (encOrCompressed && goOnThisWay.HasALL && !alreadyWarned.HasSectorTarget && goOnThisWay.HasSectorTarget)
      {
        Boolean doWarn = isTarget && Win32Path.IsAbsolutePath_SectorLevel(path);
        if (!doWarn)
        {
          doWarn = !isTarget && pathsMirror != null && this.IteratePathsMirror(pathsMirror, Win32Path.IsAbsolutePath_SectorLevel);
        }
        if (doWarn)
        {
          if (wnd == null)
          {
            wnd = UiUtil.GetActiveWindow(page: page);
          }
          if (askUser)
          {
            if (!UiUtil.MsgBoxYesNo(wnd, BakExApplication.GetLocStr("TaskMgr_errSectorLevelTargetAsk")))
            {
              goOnThisWay = goOnThisWay.Reset(UiNeedsId.HasSectorTarget);
            }
          }
          else
          {
            UiUtil.MsgBoxWarning(wnd, BakExApplication.GetLocStr("TaskMgr_errSectorLevelTarget"));
          }
          alreadyWarned = alreadyWarned.Set(UiNeedsId.HasSectorTarget);
        }
      }

      if (goOnThisWay.HasALL && !alreadyWarned.HasVolumeDriveAlone && goOnThisWay.HasVolumeDriveAlone)
      {
        // Warns when a path that needs admin does not keep its device element at the start. For
        // the mirror, the two tests run separately: some entry needs admin and no entry is
        // single-at-start.
        Boolean doWarn = path != null && this.NeedsAdmin(path) && !this.IsSectorLevelPathSingle(path);
        if (!doWarn)
        {
          doWarn = pathsMirror != null && this.IteratePathsMirror(pathsMirror, this.NeedsAdmin) && !this.IteratePathsMirror(pathsMirror, this.IsSectorLevelPathSingle);
        }
        if (doWarn)
        {
          if (wnd == null)
          {
            wnd = UiUtil.GetActiveWindow(page: page);
          }
          if (askUser)
          {
            if (!UiUtil.MsgBoxYesNo(wnd, BakExApplication.GetLocStr("App_warningVolumeDriveAloneAsk")))
            {
              goOnThisWay = goOnThisWay.Reset(UiNeedsId.VolumeDriveAlone);
            }
          }
          else
          {
            UiUtil.MsgBoxWarning(wnd, BakExApplication.GetLocStr("App_warningVolumeDriveAlone"));
          }
          alreadyWarned = alreadyWarned.Set(UiNeedsId.VolumeDriveAlone);
        }
      }

      if (goOnThisWay.HasALL && !alreadyWarned.HasVolumeDriveMatch && goOnThisWay.HasVolumeDriveMatch && path != null && pathsMirror != null)
      {
        // Both path and mirror must be volume or drive forms; otherwise the kind comparison is
        // skipped.
        if (this.NeedsAdmin(path) && this.IteratePathsMirror(pathsMirror, this.NeedsAdmin))
        {
          Boolean lgBasic0 = this.IsPathVolumeLgBasic(path);
          Boolean vss0 = this.IsPathVolumeVss(path);
          Boolean lgExtra0 = this.IsPathVolumeLgExtra(path);
          Boolean phvol0 = this.IsPathVolumePh(path);
          Boolean phdrv0 = this.IsPathDrivePh(path);

          Boolean lgBasic1 = this.IteratePathsMirror(pathsMirror, this.IsPathVolumeLgBasic);
          Boolean vss1 = this.IteratePathsMirror(pathsMirror, this.IsPathVolumeVss);
          Boolean lgExtra1 = this.IteratePathsMirror(pathsMirror, this.IsPathVolumeLgExtra);
          Boolean phvol1 = this.IteratePathsMirror(pathsMirror, this.IsPathVolumePh);
          Boolean phdrv1 = this.IteratePathsMirror(pathsMirror, this.IsPathDrivePh);

          // After the swap, the 0 values describe path when isTarget is true and the mirror
          // otherwise, and the 1 values describe the other side.
          if (!isTarget)
          {
            Swap(ref lgBasic0, ref lgBasic1);
            Swap(ref vss0, ref vss1);
            Swap(ref lgExtra0, ref lgExtra1);
            Swap(ref phvol0, ref phvol1);
            Swap(ref phdrv0, ref phdrv1);
          }

          // Warns when side 1 is Vss or the kinds differ. For example, with isTarget true, a
          // logical basic path (lgBasic0) against a physical-drive mirror (phdrv1) warns, while
          // two logical basic sides do not.
          if (
            (vss1 || ((lgBasic0 && (lgExtra1 || phvol1 || phdrv1)) || (vss0 && (lgExtra1 || phvol1 || phdrv1)) || (lgExtra0 && (lgBasic1 || phvol1 || phdrv1)) || (phvol0 && (lgBasic1 || lgExtra1 || phdrv1)) || phdrv0 && (lgBasic1 || lgExtra1 || phvol1)))
          )
          {
            if (wnd == null)
            {
              wnd = UiUtil.GetActiveWindow(page: page);
            }
            if (askUser)
            {
              if (!UiUtil.MsgBoxYesNo(wnd, BakExApplication.GetLocStr("App_warningVolumeDriveMatchAsk")))
              {
                goOnThisWay = goOnThisWay.Reset(UiNeedsId.VolumeDriveMatch);
              }
            }
            else
            {
              UiUtil.MsgBoxWarning(wnd, BakExApplication.GetLocStr("App_warningVolumeDriveMatch"));
            }
            alreadyWarned = alreadyWarned.Set(UiNeedsId.VolumeDriveMatch);
          }
        }
      }

      if (goOnThisWay.HasALL && !alreadyWarned.HasOverwritePolicy && goOnThisWay.HasOverwritePolicy)
      {
        // Unless the policy is IsOverwrite_All_All, a sector-level form raises this warning. It is
        // looked for in path when isTarget is true and in the mirror otherwise; a null mirror
        // gives false.
        if (!overwritePolicy.IsOverwrite_All_All)
        {
          if
          (
            (isTarget && Win32Path.IsAbsolutePath_SectorLevel(path)) ||
            (!isTarget && this.IteratePathsMirror(pathsMirror, Win32Path.IsAbsolutePath_SectorLevel))
          )
          {
            if (wnd == null)
            {
              wnd = UiUtil.GetActiveWindow(page: page);
            }
            if (askUser)
            {
              if (!UiUtil.MsgBoxYesNo(wnd, BakExApplication.GetLocStr("App_warningOverwritePolicyAsk")))
              {
                goOnThisWay = goOnThisWay.Reset(UiNeedsId.OverwritePolicy);
              }
            }
            else
            {
              UiUtil.MsgBoxWarning(wnd, BakExApplication.GetLocStr("App_warningOverwritePolicy"));
            }
            alreadyWarned = alreadyWarned.Set(UiNeedsId.OverwritePolicy);
          }
        }
      }

      // Check for admin LAST

      if (goOnThisWay.HasALL && !alreadyWarned.HasAdminPrivileges && goOnThisWay.HasAdminPrivileges && !Win32.IsUserElevated(false))
      {
        // Reached only when Win32.IsUserElevated(false) is false. The flags, the path or any
        // mirror entry needing admin is enough. Because it runs last, a no to any earlier question
        // means it is never shown.
        if
        (
          this.NeedsAdmin(flags) ||
          this.NeedsAdmin(path) ||
          this.IteratePathsMirror(pathsMirror, this.NeedsAdmin)
        )
        {
          if (wnd == null)
          {
            wnd = UiUtil.GetActiveWindow(page: page);
          }
          if (askUser)
          {
            if (!UiUtil.MsgBoxYesNo(wnd, BakExApplication.GetLocStr("App_warningMightRequireAdminAsk")))
            {
              goOnThisWay = goOnThisWay.Reset(UiNeedsId.AdminPrivileges);
            }
          }
          else
          {
            UiUtil.MsgBoxWarning(wnd, BakExApplication.GetLocStr("App_warningMightRequireAdmin"));
          }
          alreadyWarned = alreadyWarned.Set(UiNeedsId.AdminPrivileges);
        }
      }
    }

    /// <summary>
    /// Returns an absolute path for the text in tbSource. It returns null after a refusal, an
    /// invalid result or a handled exception; in the first two cases the box gets focus and its
    /// text is selected.
    /// </summary>
    internal String CheckUiFullPath(Window wnd, Settings settings, TextBox tbSource, Boolean encOrCompressed, Boolean isTarget)
    {
      String path = tbSource.Text;

      // Every check except the direct URL one is marked as already warned, so this check of the raw
      // text can raise only the URL warning. Callers (DlgRestoreFiles, DlgCopyFiles) run the other
      // checks on the resolved path, with UiNeeds.PELRETO_UFS_URL as already warned.
      UiNeeds uiNeedsWarned = UiNeeds.ALL.Reset(UiNeedsId.PelretoUfsUrlDirect);
      // Starts at ALL so that a no to the URL question shows up as HasALL false.
      UiNeeds uiNeedsNext = UiNeeds.ALL;
      // Goes through the shared BakExPage.UiThreadWarnings instance rather than this one, and uses
      // the asking overload because goOnThisWay is passed.
      BakExPage.UiThreadWarnings.CheckShowNeedsSomething
      (
        wnd: wnd,
        page: null,
        path: path,
        pathsMirror: null,
        flags: BackupFlags.None,
        overwritePolicy: OverwritePolicy.DoNotOverwrite,
        encOrCompressed: encOrCompressed,
        isTarget: isTarget,
        ref uiNeedsWarned,
        ref uiNeedsNext
      );
      // The user answered no: null is returned with the text selected for editing.
      if (!uiNeedsNext.HasALL)
      {
        BakExPage.SetCtrlFocus(tbSource, false);
        tbSource.SelectAll();
        return null;
      }


      // Without '<' there is nothing to resolve, so the text is only made absolute, and a failure
      // reports Dlg_Err_InvalidPath.
      if (path.IndexOf('<') < 0)
      {
        path = PathUtils.Windows.GetAbsolutePath(path, true);
        if (!PathUtils.Windows.IsAbsolutePath(path))
        {
          path = null;
          UiUtil.MsgBoxError(wnd, BakExApplication.GetLocStr("Dlg_Err_InvalidPath"));
          BakExPage.SetCtrlFocus(tbSource, false);
          tbSource.SelectAll();
        }
        return path;
      }

      try
      {
        DriveScanner.LazyResult<DriveScanner.Result> driveSet = DriveScanner.BuildLazyResult();

        // The resolver receives the text together with the drive scan result, the current
        // DateTimePair and the settings.
        path = WildPath.ResolveSingleWildPath(path, TaskManagement.DateTimePair.Now, driveSet, settings, Pelreto.Shared.Context.FilePos.None);

        path = PathUtils.Windows.GetAbsolutePath(path, true);
        // A resolved value that is still not absolute is reported as Dlg_Err_InvalidTags, kept
        // apart from the plain-path message.
        if (!PathUtils.Windows.IsAbsolutePath(path))
        {
          path = null;
          UiUtil.MsgBoxError(wnd, BakExApplication.GetLocStr("Dlg_Err_InvalidTags"));
          BakExPage.SetCtrlFocus(tbSource, false);
          tbSource.SelectAll();
        }
      }
      catch (Exception exc)
      {
        path = null;
        // Exceptions selected by Util.DoesInterpretedExceptionHaveToBeReThrown propagate. The rest
        // are shown in a dialog and the method returns null without refocusing the box.
        if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
        {
          throw;
        }
        UiUtil.MsgBoxException(wnd, exc);
      }

      return path;
    }
  }
}
