/*
 * Holds a folder's full path in a small value type and carries the folder operations built on it:
 * joining child names, listing contents, creating, deleting, renaming and reading timestamps.
 * Deletes and renames run through IoRetryTimer.RunCode, so they are retried only when the caller
 * passes a FlowController that holds a timer. The plain methods assert a non-null path and let
 * exceptions out, while the Try and Safe variants return default values, false or empty lists for
 * a null path, a missing folder or a swallowed failure. Child names are checked as single path
 * segments before they are joined to FullPath.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;
using Pelreto.Shared.ErrorHandling;


namespace Pelreto.Shared.FileSystem
{
    /// <summary>
    /// Value wrapper around a folder path; default(PelretoFolderInfo) has a null FullPath and
    /// stands for "no folder", which IsNull reports.
    /// </summary>
    internal readonly struct PelretoFolderInfo
    {
        internal readonly string FullPath;

        internal PelretoFolderInfo(PelretoItemInfo _item)
        {
            ShipAssert.TestCode(!_item.IsFile, "ABTY");
            DebugAssert.TestCode(!_item.IsNull, "ABTX");
            FullPath = _item.FullPath;
        }
        /// <summary>
        /// A bare path goes through PelretoItemInfo.NewFolder, so it gets the same checks as the
        /// item constructor.
        /// </summary>
        internal PelretoFolderInfo(string _fullPath)
            : this(PelretoItemInfo.NewFolder(_fullPath))
        { }

        internal bool IsNull
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return (FullPath == null); }
        }

        internal PelretoItemInfo AsItem
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return new PelretoItemInfo(this); }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal string TryGetName()
        {
            // Name and parent extraction work on the raw path in PelretoItemInfo, so folder and
            // item values share one implementation.
            return PelretoItemInfo.TryGetName(FullPath);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal PelretoFolderInfo TryGetParent()
        {
            return PelretoItemInfo.TryGetParent(FullPath);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override string ToString()
        {
            // A null folder prints as an empty string instead of throwing.
            return (FullPath ?? string.Empty);
        }


        internal void Delete(FlowController flowCtrl = null, bool force = false)
        {
            ShipAssert.TestCode(!IsNull, "ABAY");

            // An anonymous method in a struct cannot capture instance members, so the path is
            // copied to a local first.
            string thisFullPath = FullPath;
            // Retried under the read rules with 50 ms between tries; a missing folder is rethrown
            // at once by those rules.
            IoRetryTimer.RunCode(
                    flowCtrl,
                    false,
                    false,
                    50,
                    delegate
                    {
                        // With force the folder goes through Win32Path.ForceDeleteDirectory;
                        // otherwise Directory.Delete removes it and its contents recursively.
                        if (force)
                            Win32Path.ForceDeleteDirectory(thisFullPath, true);
                        else
                            Directory.Delete(thisFullPath, true);
                    });
        }

        /// <summary>
        /// Best-effort delete: a null folder, a folder already gone and any failure the Util check
        /// lets it swallow all end quietly.
        /// </summary>
        internal void TryDelete(FlowController flowCtrl = null, bool force = false)
        {
            try
            {
                if (IsNull)
                    return;
                string thisFullPath = FullPath;
                IoRetryTimer.RunCode(
                        flowCtrl,
                        false,
                        false,
                        50,
                        delegate
                        {
                            try
                            {
                                if (force)
                                    Win32Path.ForceDeleteDirectory(thisFullPath, true);
                                else
                                    Directory.Delete(thisFullPath, true);
                            }
                            catch (Exception exc)
                            {
                                // A missing folder or drive counts as success here; caught inside
                                // the action, it never reaches the retry rules, which would
                                // rethrow it.
                                if (exc is DirectoryNotFoundException || exc is DriveNotFoundException)
                                    DebugAssert.TestCode(!Directory.Exists(thisFullPath), "ABSL");
                                else
                                    throw;
                            }
                        });
            }
            catch (Exception exc)
            {
                // Only exceptions the Util check marks as must-rethrow escape; other failures,
                // exhausted retries included, are dropped.
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                    throw;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal PelretoFolderInfo TryRename(string newName, bool canOverwrite)
        {
            return TryRename(null, newName, canOverwrite);
        }
        /// <summary>
        /// Renames within the same parent and returns the folder at its new path, or default when
        /// this value is null or the name is taken and canOverwrite is false.
        /// </summary>
        internal PelretoFolderInfo TryRename(FlowController flowCtrl, string newName, bool canOverwrite)
        {
            if (IsNull)
                return default(PelretoFolderInfo);
            else
            {
                string thisFullPath = FullPath;
                PelretoFolderInfo result = default(PelretoFolderInfo);
                IoRetryTimer.RunCode(
                        flowCtrl,
                        false,
                        false,
                        50,
                        delegate
                        {
                            // newName is joined to the current parent, so this renames in place
                            // and never moves the folder elsewhere.
                            string fullNewPath = PathUtils.Windows.PermissiveSafeConcat(Path.GetDirectoryName(thisFullPath), newName);
                            // The case-insensitive check lets a case-only rename such as Data to
                            // data skip overwriting, since Directory.Exists reports the folder
                            // itself; File.Exists is then false and the move goes ahead.
                            if (Directory.Exists(fullNewPath) && !string.Equals(fullNewPath, thisFullPath, StringComparison.OrdinalIgnoreCase))
                            {
                                // Returning from the delegate counts as success to RunCode, so
                                // result stays default and the caller sees no rename.
                                if (!canOverwrite)
                                    return;
                                Win32Path.ForceDeleteDirectory(fullNewPath, true);
                            }
                            else if (File.Exists(fullNewPath))
                            {
                                if (!canOverwrite)
                                    return;
                                // A file holding the target name is removed too when overwriting
                                // is allowed.
                                Win32Path.ForceDeleteFile(fullNewPath);
                            }

                            // If the move fails and is retried, the whole action runs again, so
                            // the target checks are redone against the disk as it is then.
                            Directory.Move(thisFullPath, fullNewPath);
                            result = new PelretoFolderInfo(fullNewPath);
                        });
                return result;
            }
        }

        internal bool Exists()
        {
            // A null folder reports false instead of failing.
            return (!IsNull && Directory.Exists(FullPath));
        }

        internal DateTime GetLastWriteTimeUtc()
        {
            ShipAssert.TestCode(!IsNull, "ABOC");
            return Directory.GetLastWriteTimeUtc(FullPath);
        }

        internal static void AssertPathSegmentIsValid(string pathSegment)
        {
            if (!PathUtils.Windows.IsPathSegmentValid(pathSegment, false, false))
            {
                // Without a string loader no localized message is available, so a CodeException
                // with a fixed code is thrown instead of a UserException.
                if (!StringLoader.HasLoader)
                    throw new CodeException("ABAU");
                else
                    throw new UserException(StringLoader.GetString("TaskMgr_errInvalidPathSegment"));
            }
        }

        /// <summary>
        /// Builds a path under this folder without touching the disk; the file need not exist.
        /// </summary>
        internal PelretoFileInfo CreateFileInfo(string _fileName)
        {
            ShipAssert.TestCode(!IsNull, "ABAT");
            AssertPathSegmentIsValid(_fileName);
            return new PelretoFileInfo(PathUtils.Windows.PermissiveSafeConcat(this.FullPath, _fileName));
        }

        internal PelretoFolderInfo CreateFolderInfo(string _folderName)
        {
            ShipAssert.TestCode(!IsNull, "ABAS");
            AssertPathSegmentIsValid(_folderName);
            return new PelretoFolderInfo(PathUtils.Windows.PermissiveSafeConcat(this.FullPath, _folderName));
        }

        /// <summary>
        /// Returns false instead of throwing for any failure the Util check lets it swallow.
        /// </summary>
        internal bool TryCreate()
        {
            try
            {
                Create();
                return true;
            }
            catch (Exception exc)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                    throw;
                return false;
            }
        }

        internal void Create()
        {
            ShipAssert.TestCode(!IsNull, "ABAR");
            // Directory.CreateDirectory also creates missing parent folders and does nothing if
            // the folder already exists.
            Directory.CreateDirectory(this.FullPath);
        }


        /// <summary>
        /// Unlike GetFileInfo, a null folder or an invalid name yields default instead of throwing,
        /// and the lookup itself is left to PelretoItemInfo.TryGetItemInfo.
        /// </summary>
        internal PelretoItemInfo TryGetItemInfo(string strName)
        {
            if (IsNull)
                return default(PelretoItemInfo);
            else if (!PathUtils.Windows.IsPathSegmentValid(strName, false, false))
                return default(PelretoItemInfo);
            else
            {
                string strFullPath = PathUtils.Windows.PermissiveSafeConcat(this.FullPath, strName);
                return PelretoItemInfo.TryGetItemInfo(strFullPath);
            }
        }

        internal PelretoFileInfo GetFileInfo(string fileName, bool mustExist)
        {
            ShipAssert.TestCode(!IsNull, "ABAQ");
            AssertPathSegmentIsValid(fileName);
            string fullPath = PathUtils.Windows.SafeConcat(this.FullPath, fileName);
            // mustExist only adds this check; with false, the path is returned whether or not the
            // file exists.
            if (mustExist && !File.Exists(fullPath))
                throw new FileNotFoundException(StringLoader.GetString("App_errFileDoesNotExist", "File does not exist."), fullPath);
            return new PelretoFileInfo(fullPath);
        }

        internal PelretoFolderInfo GetFolderInfo(string folderName, bool mustExist)
        {
            ShipAssert.TestCode(!IsNull, "ABAP");
            AssertPathSegmentIsValid(folderName);
            string fullPath = PathUtils.Windows.SafeConcat(this.FullPath, folderName);
            if (mustExist && !Directory.Exists(fullPath))
                throw new DirectoryNotFoundException(string.Format(StringLoader.GetString("App_errFolderDoesNotExistFmt", "Folder \"{0}\" does not exist."), fullPath));
            return new PelretoFolderInfo(fullPath);
        }

        internal List<PelretoFileInfo> GetFilesInfo(bool recursive)
        {
            ShipAssert.TestCode(!IsNull, "ABAO");
            // The path is passed through FixSearchableAbsPath, and the *.* pattern with the chosen
            // SearchOption lists files of this folder alone or of its whole subtree.
            string[] paths = Directory.GetFiles(PathUtils.Windows.FixSearchableAbsPath(this.FullPath), "*.*", (recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
            List<PelretoFileInfo> list = new List<PelretoFileInfo>(paths.Length);
            for (int i = 0; i < paths.Length; i = checked(i + 1))
                list.Add(new PelretoFileInfo(paths[i]));
            return list;
        }

        internal List<PelretoFolderInfo> GetFoldersInfo(bool recursive)
        {
            ShipAssert.TestCode(!IsNull, "ABAN");
            string[] paths = Directory.GetDirectories(PathUtils.Windows.FixSearchableAbsPath(this.FullPath), "*.*", (recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
            List<PelretoFolderInfo> list = new List<PelretoFolderInfo>(paths.Length);
            for (int i = 0; i < paths.Length; i = checked(i + 1))
                list.Add(new PelretoFolderInfo(paths[i]));
            return list;
        }

        internal PelretoFileInfo SafeGetFileInfo(string strName, bool mustExist)
        {
            // A null or missing folder gives default instead of throwing, but a bad name, or a
            // missing file with mustExist, still throws from GetFileInfo.
            if (!Exists())
                return default(PelretoFileInfo);
            return GetFileInfo(strName, mustExist);
        }

        internal PelretoFolderInfo SafeGetFolderInfo(string strName, bool mustExist)
        {
            if (!Exists())
                return default(PelretoFolderInfo);
            return GetFolderInfo(strName, mustExist);
        }

        internal List<PelretoFileInfo> SafeGetFilesInfo(bool recursive)
        {
            // An empty list for a null or missing folder lets callers loop without checking first.
            if (!Exists())
                return new List<PelretoFileInfo>(1);
            return GetFilesInfo(recursive);
        }

        internal List<PelretoFolderInfo> SafeGetFoldersInfo(bool recursive)
        {
            if (!Exists())
                return new List<PelretoFolderInfo>(1);
            return GetFoldersInfo(recursive);
        }


        /// <summary>
        /// Order comes from PelretoItemInfo.ComparePathsByLen; ComparisonByLen caches the delegate
        /// so sorts such as List.Sort reuse one instance.
        /// </summary>
        internal static int CompareByLen(PelretoFolderInfo f1, PelretoFolderInfo f2)
        {
            return PelretoItemInfo.ComparePathsByLen(f1.FullPath, f2.FullPath);
        }
        internal static readonly Comparison<PelretoFolderInfo> ComparisonByLen = CompareByLen;
    }
}
