/*
 * Writes one source item (a file, a folder, a volume or a physical drive) to the current target
 * and records it in the run's progress. ProcessFile first counts the item, normalizes the
 * bak-format type flags, checks the license permission for the kind of source path, and rejects
 * combinations that a volume or drive target cannot hold. It then builds a relative destination
 * name and path, adds the source's subfolder, and may swap srcStream for an encrypting wrapper.
 * Finally it dispatches to exactly one branch: a BakEx zip entry, the local file system, FTP, AWS
 * S3, Azure, SFTP or e-mail attachments. Across calls it shares the target run's fileCounter,
 * zipArchive, dicTargetFolders cache, puTarget path rules and mail attachment lists.
 * NeedsFileSystemProperties decides whether attributes, rights and times are applied to written
 * files and folders.
 */
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using System;
using System.IO;

namespace Pelreto.BackupExpert.TaskManagement
{
    internal sealed partial class TaskRun
    {
        #region TARGET FUNCTIONS

        // NOTE: Target strings and objects are in TargetRun class.

        /// <summary>
        /// The run of the job for one of its targets.
        /// </summary>
        internal partial class TargetRun
        {
            /// <summary>
            /// Handles one enumerated item for this target. srcStream is passed by ref because it
            /// can be replaced by an encrypting wrapper, and the caller then sees the new stream.
            /// iCommonPathLen is the number of leading characters of the source path that are cut
            /// off to form the relative destination path. isLastOne is only forwarded, negated, to
            /// CreateFtpRequest.
            /// </summary>
            internal void ProcessFile(BackupTask.Source srcReference, PelretoItemInfo srcInfo,
                BackupFlags srcFlags, PathUtil srcPathUtil, ref Stream srcStream,
                int iCommonPathLen, bool isLastOne)
            {
                // The counter grows on every call, including folders and JustDelete items, so the
                // check below counts each item given to this target run.
                fileCounter++;

                // Volumes, physical drives and a single uncompressed file can hold only one item's
                // bytes, so a second call throws. For example, a second call on a volume target
                // sees fileCounter 2 and fails. A single file compressed by BakEx is a zip archive
                // and can take many entries.
                if (fileCounter > 1 &&
                    (IsTarget_Volume_Any || IsTarget_Drive_Physical
                    || (IsTargetSingleFile && !IsTargetCompressedByBakEx)))
                {
                    throw new UserException(BakExApplication.GetLocStr(
                        "TaskMgr_errSrcMultipleFiles"));
                }

                string fullPath = srcInfo.FullPath;
                // The source-side target flags follow the item's kind, while the destination flags
                // are always the file set because the written output is always a file.
                var targetFlagsSrc = srcInfo.IsFile ? TaskTarget.FlagsFiles :
                    TaskTarget.FlagsFolders;
                var targetFlagsDst = TaskTarget.FlagsFiles;

                // Under the bak format the type bits are cleared and set again to match the real
                // item, so later flag tests see Types_File or Types_Folder and never a stale mix.
                if (srcFlags.HasFlag_UseBakFileFormat)
                {
                    srcFlags = srcFlags.ResetFlags(BackupFlagId.Types_MaskAll).SetFlags(
                        srcInfo.IsFile ? BackupFlagId.Types_File :
                        BackupFlagId.Types_Folder);
                }

                if (targetFlagsSrc.HasFlag_UseBakFileFormat)
                {
                    targetFlagsSrc = targetFlagsSrc.ResetFlags(BackupFlagId.Types_MaskAll).SetFlags(
                        srcInfo.IsFile ? BackupFlagId.Types_File : BackupFlagId.Types_Folder);
                }

                if (targetFlagsDst.HasFlag_UseBakFileFormat)
                {
                    targetFlagsDst = targetFlagsDst.ResetFlags(BackupFlagId.Types_MaskAll).SetFlags(
                        BackupFlagId.Types_File);
                }

                // A folder under the bak format is written as a raw file, so it counts as a file
                // here and not as a folder. _useEmptyFile decides whether remote targets register
                // the path. For example, a plain folder without EmptyWhenMissing gives _srcIsFile
                // false, _srcIsFold true and _useEmptyFile false.
                bool _srcIsFile = srcInfo.IsFile || srcFlags.HasFlag_UseBakFileFormat;
                bool _srcIsFold = srcInfo.IsFolder && !srcFlags.HasFlag_UseBakFileFormat;
                bool _useEmptyFile = _srcIsFile || srcFlags.HasFlag_EmptyWhenMissing;
                // Asserts that exactly one of _srcIsFile and _srcIsFold is true.
                ShipAssert.TestCode(!Util.EqualsBool(_srcIsFile, _srcIsFold), "ABTG");

                /* 
                 * This prevents processing a Folder Junction that the OS
                 * recreates automatically when handling a File Junction.
                 */
                if (_srcIsFold && TaskTarget.CompressedByBakEx)
                    return;

                // Resets the retry timer's per-file state before any I/O on this item. The
                // null-conditional call does nothing when no timer exists.
                Parent.flowCtrl.IoRetryTimer?.ResetFile();

                // Classifies the source path once. isDriveVolume is used further down to forbid
                // the bak format and deletion, and to skip the overwrite and property steps.
                bool isVolume = Win32Path.IsAbsolutePath_Volume(fullPath);
				bool isDrive = Win32Path.IsAbsolutePath_Drive_Physical(fullPath);
				bool isDriveVolume = isVolume || isDrive;

                // The first matching path kind decides which license permission is required.
                // Because this is an else-if chain, a bak-format source or target is checked only
                // when the path is not local, network, volume or drive. A path that matches none
                // of the cases is an internal error.
                if (Win32Path.IsAbsolutePath_Local(fullPath))
				{
					// A missing permission stops the item with a localized user error before
					// anything is read or written.
					if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Src_LocalFiles))
					{
						throw new UserException(BakExApplication.GetLocStr(
							"Licensing_errCanSrcLocalFiles"));
					}
				}
				else if (Win32Path.IsAbsolutePath_Network(fullPath))
				{
					// UNC network sources need their own permission.
					if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Src_Network))
					{
						throw new UserException(BakExApplication.GetLocStr(
							"Licensing_errCanSrcNetwork"));
					}
				}
 				else if (isVolume)
				{
					// Volume sources are checked against the partition permission.
					if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Src_Volume_Any))
					{
						throw new UserException(BakExApplication.GetLocStr(
							"Licensing_errCanSrcPartition"));
					}
				}
				else if (isDrive)
				{
					// Physical drive sources need the physical drive permission.
					if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Src_Drive_Physical))
					{
						throw new UserException(BakExApplication.GetLocStr(
							"Licensing_errCanSrcPhysicalDrive"));
					}
				}
                else if (srcFlags.HasFlag_UseBakFileFormat)
                {
                    // A bak-format source needs its permission only when the path matched none of
                    // the kinds above.
                    if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Src_BakFileFormat))
                    {
                        throw new UserException(BakExApplication.GetLocStr(
                            "Licensing_errCanSrcBakFileFormat"));
                    }
                }
                else if (targetFlagsSrc.HasFlag_UseBakFileFormat)
                {
                    // Bak-format flags on the target side need the target permission.
                    if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Trg_BakFileFormat))
                    {
                        throw new UserException(BakExApplication.GetLocStr(
                            "Licensing_errCanDstBakFileFormat"));
                    }
                }
                else
                {
                    // No matching case means the caller passed a path this method does not
                    // support.
                    throw new CodeException("AAUJ");
                }

                // When the target is a volume or a physical drive, folders are rejected. The
                // overwrite policy must also allow overwriting in every case, since the device
                // content is always replaced.
                if (IsTarget_Volume_Any || IsTarget_Drive_Physical)
                {
                    // A device target can only take a file's bytes.
                    if (srcInfo.IsFolder)
                    {
                        throw new UserException(BakExApplication.GetLocStr(
                            "TaskMgr_errNoFoldersOnDrives"));
                    }

                    // Any narrower overwrite policy is refused for device targets.
                    if (!TaskTarget.OverwritePolicy.IsOverwrite_Any_Any)
                    {
                        throw new UserException(BakExApplication.GetLocStr(
                            "App_errVolumesDrivesOverwritePolicy"));
                    }
                }

                // A volume or drive source is never a folder, and bak-format details cannot be
                // kept for it. Either bak flag set, on files or on folders, is refused.
                if (isDriveVolume)
                {
                    // Asserts the source is not a folder.
                    ShipAssert.TestCode(!srcInfo.IsFolder, "AAUI");

                    // Bak flags on either the file or the folder set reject a drive or volume
                    // source.
                    if (TaskTarget.FlagsFiles.HasFlag_UseBakFileFormat ||
                        TaskTarget.FlagsFolders.HasFlag_UseBakFileFormat)
                    {
                        // The error text is a localized string looked up by key.
                        throw new UserException(BakExApplication.GetLocStr(
                            "TaskMgr_errNoBakDetailsDrive"));
                    }
                }

                // JustDelete targets remove the source item and count it as deleted. No
                // destination is computed and nothing is written. Drives and volumes are refused.
                if (TaskTarget.TargetType == TargetType.JustDelete)
                {
                    // Drives and volumes cannot be deleted.
                    if (isDriveVolume)
                    {
                        throw new UserException(BakExApplication.GetLocStr(
                            "Files_CannotDeleteDrive"));
                    }

                    // Deletes the source item through the run's flow control.
                    srcInfo.Delete(Parent.flowCtrl, true);
                    // Deleted items are counted separately from processed ones.
                    Parent.Progress.AddDeletedFile();
                    // Nothing is computed or written for a JustDelete item.
                    return;
                }

                // destName is the leaf name written at the target, and destPath is the path
                // relative to the target root. dstNameFixed marks a name taken from the configured
                // TargetFile, which must not get separator conversion.
                string destName = null, destPath = null;
                bool dstNameFixed = false;

                // For file-level paths, a single uncompressed target uses its configured file
                // name, and any other target uses the item's own name.
                if (Win32Path.IsAbsolutePath_FileLevel(fullPath))
                {
                    // This is the only case where the configured name replaces the item's name.
                    if (IsTargetSingleFile && !IsTargetCompressedByBakEx)
                    {
                        // The configured TargetFile name is used as the leaf name.
                        destName = TargetFile;
                        // Marks the name as configured so separator conversion skips it.
                        dstNameFixed = true;
                    }

                    else
                    {
                        // Any other target keeps the item's own name.
                        destName = srcInfo.TryGetName();
                    }

                    // Until the relative path is built below, destPath is just the leaf name.
                    destPath = destName;

                    // Zips and folder targets keep the source tree. The common prefix is cut off
                    // and separators are trimmed at both ends, so with prefix "C:\Data" (length 7)
                    // the path "C:\Data\Sub\a.txt" becomes "Sub\a.txt". When nothing is cut off,
                    // the remaining absolute path is flattened into a relative one:
                    // "C:\Data\a.txt" becomes "C\Data\a.txt", and "\\host\share\f" becomes
                    // "host\share\f".
                    if (IsTargetCompressedByBakEx || !IsTargetSingleFile)
                    {
                        // The name is cleared as not fixed again here.
                        dstNameFixed = false;
                        // Cuts off the common source prefix.
                        destPath = srcInfo.FullPath.Substring(iCommonPathLen);

                        // Trims leading separators left after the cut.
                        destPath = srcPathUtil.FastTrimSepStart(destPath);
                        // Trims trailing separators.
                        destPath = srcPathUtil.FastTrimSepEnd(destPath);

                        // An absolute local path is still present when nothing was cut off.
                        if (Win32Path.IsAbsolutePath_Local(destPath))
                        {
                            // Asserts the second character is the drive colon.
                            ShipAssert.TestCode(destPath[1] == ':', "AAUH");
                            // Dropping the colon turns the drive letter into an ordinary first
                            // folder.
                            destPath = destPath.Remove(1, 1);
                        }

                        else if (Win32Path.IsAbsolutePath_Network(destPath))
                        {
                            // Asserts the UNC prefix is present.
                            ShipAssert.TestCode(destPath.StartsWith(
                                @"\\", StringComparison.Ordinal), "AAUG");
                            // Dropping the two leading backslashes makes the host the first
                            // folder.
                            destPath = destPath.Remove(0, 2);
                        }
                    }
                }

                else if (isVolume)
                {
                    // Volumes use the configured file name for a single uncompressed target,
                    // otherwise a default name built from the path and the run's drive list.
                    if (IsTargetSingleFile && !IsTargetCompressedByBakEx)
                    {
                        // For volumes, destPath and destName are the same single name.
                        destPath = destName = TargetFile;
                        // Marks the name as configured so separator conversion skips it.
                        dstNameFixed = true;
                    }

                    else
                    {
                        // Other targets get the default name for the volume.
                        destPath = destName = GetVolumeOrDriveDefaultName(
                            srcInfo.FullPath, Parent.Drives);
                    }
                }

                else if (isDrive)
                {
                    // Physical drives follow the same naming rule as volumes.
                    if (IsTargetSingleFile && !IsTargetCompressedByBakEx)
                    {
                        // For drives, destPath and destName are also one name.
                        destPath = destName = TargetFile;
                        // Marks the name as configured so separator conversion skips it.
                        dstNameFixed = true;
                    }

                    else
                    {
                        // Other targets get the default name for the drive.
                        destPath = destName = GetVolumeOrDriveDefaultName(
                            srcInfo.FullPath, Parent.Drives);
                    }
                }

                else
                {
                    // Any other path kind is an internal error.
                    throw new CodeException("AAUF");
                }

                /*
                 * Fix file path separators from Windows to Unix only now,
                 * since we use && Win32Path.IsAbsolutePath_FileLevel(fullPath)
                 * through all the process.
                 * 
                 * NOTE: destName must be set before destPath fix, because
                 * otherwise it would be fooled and see destPath that is
                 * already fixed to Unix.
                 */
                if (!IsTargetCompressedByBakEx && !dstNameFixed)
                {
                    // Converts separators from the source's convention to the target's. Zips are
                    // skipped because they convert separately below, and a configured TargetFile
                    // name is used as it stands.
                    destPath = FixPathSeparators(destPath, srcPathUtil, puTarget);
                }

                /*
                 * Append 'subfolder' to destPath.
                 */
                if (!string.IsNullOrEmpty(srcReference.Subfolder))
                {
                    // The source reference's subfolder is prefixed using the target's path rules,
                    // so every item from that source lands under it.
                    destPath = puTarget.SafeConcat(srcReference.Subfolder, destPath);
                }

                // For encrypted targets other than the file system and zips, the source stream is
                // wrapped here. If the helper returns null, the original stream is kept. File
                // system targets encrypt later in CreateEncryptedFinalFile instead.
                if (srcStream != null && IsTargetEncryptedByBakEx && !IsTargetFileSystem
                    && !IsTargetCompressedByBakEx)
                {
                    srcStream = GetSourceEncStreamWhenNeeded(srcStream, false) ?? srcStream;
                }

                // ============================================================ Processing zip Target

                if (IsTargetCompressedByBakEx
                    && (srcInfo.IsFile || (srcInfo.IsFolder && srcFlags.HasFlag_UseBakFileFormat)))
                {
                    // The zip branch takes files, and folders under the bak format, which become
                    // raw entries. It requires the archive to be open already.
                    ShipAssert.TestCode(zipArchive != null, "AAUE");

                    // Entry path uses .NET backslash separator.
                    string entryPath = destPath.Replace(
                        PathUtils.ZipWindows.SepSecondaryChar,
                        PathUtils.ZipWindows.SepMainChar);

                    // entry is declared outside the try so the catch can remove an entry that was
                    // only partly written.
                    System.IO.Compression.ZipArchiveEntry entry = null;

                    // A bak-format item gets a suffix on the entry name that marks a raw file or a
                    // raw folder.
                    if (srcFlags.HasFlag_UseBakFileFormat)
                    {
                        // The suffix is chosen by the item's actual kind.
                        entryPath += srcInfo.IsFile ? ".bakex-rawf" : ".bakex-rawd";
                    }

                    // Any failure from here is logged, may trigger cleanup in update mode, and is
                    // rethrown.
                    try
                    {
                        // Each item becomes one entry with optimal compression.
                        entry = zipArchive.CreateEntry(entryPath,
                            System.IO.Compression.CompressionLevel.Optimal);

                        // The last write time is copied only when the file flags ask for it. A
                        // failure to read it is logged and ignored, unless the exception must be
                        // rethrown.
                        if (TaskTarget.FlagsFiles.HasFlag_Times_Written)
                        {
                            // A failure to read the time does not fail the entry.
                            try
                            {
                                // Folder and file infos read the time through different calls, and
                                // the file path also takes the run's drive list.
                                DateTime fileTime = srcInfo.IsFolder ?
                                    srcInfo.CheckedAsFolder.GetLastWriteTimeUtc() :
                                    srcInfo.CheckedAsFile.GetLastWriteTimeUtc(Parent.Drives);

                                // A default DateTime means no time was available, so the entry
                                // keeps its own time.
                                if (fileTime != default(DateTime))
                                {
                                    // The UTC time is turned into local time before it is stored
                                    // on the entry.
                                    entry.LastWriteTime = fileTime.ToLocalTime();
                                }
                            }

                            catch (Exception exc)
                            {
                                // The error is logged whether or not it is rethrown.
                                CheckLogException(exc);
                                // Only exceptions the helper marks for rethrow leave this inner
                                // catch.
                                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                                    throw;
                            }
                        }

                        // Disposing the entry stream finishes the entry's content before the next
                        // item creates another entry.
                        using (Stream entryStream = entry.Open())
                        {
                            // Asserts that a source stream exists.
                            ShipAssert.TestCode(srcStream != null, "ABWJ");

                            // Copies the source bytes into the entry.
                            CopyBinaryFile(srcStream, entryStream);
                        }
                    }

                    catch (Exception exc)
                    {
                        // The error is logged before any cleanup.
                        CheckLogException(exc);

                        // In update mode a failed item removes its entry, either the one just
                        // created or an existing one with the same path, so the archive does not
                        // keep it. Errors during this cleanup are logged, and the original
                        // exception is rethrown.
                        if (TaskTarget.ZipUpdateMode)
                        {
                            try
                            {
                                // If CreateEntry failed, entry is null and the entry is looked up
                                // by path instead.
                                var entry2 = entry ?? zipArchive.GetEntry(entryPath);

                                // A path with no entry has nothing to delete.
                                if (entry2 != null)
                                    entry2.Delete();
                            }

                            catch (Exception exc2)
                            {
                                // Cleanup errors are logged.
                                CheckLogException(exc2);
                                // A cleanup error leaves only when the helper marks it for
                                // rethrow.
                                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc2))
                                    throw;
                            }
                        }

                        // The original exception always leaves the zip branch after cleanup.
                        throw;
                    }

                    // Zip items are finished here, and no other branch runs for them.
                    return;
                }

                // ------------------------------------------------------------ zip Target Ended

                string origPath = null;

                // Outside zips, the bak format adds the raw suffix to both destPath and destName,
                // and origPath keeps the plain name. For example, folder "Docs" at "Sub/Docs"
                // becomes "Sub/Docs.bakex-rawd" with origPath "Docs". destPath is changed only
                // when it ends with destName.
                if (srcFlags.HasFlag_UseBakFileFormat && !IsTargetCompressedByBakEx)
                {
                    // The suffix depends on the item's real kind.
                    string bakSfx2 = srcInfo.IsFile ? ".bakex-rawf" : ".bakex-rawd";

                    if (puTarget.EndsWithPath(destPath, destName))
                        destPath += bakSfx2;
                    else
                        DebugAssert.TestCode(false, "ABTF"); // unlikely to ever happen

                    // origPath keeps the plain name for the placeholder folder handled below.
                    origPath = destName;
                    destName += bakSfx2;
                }

                // Encryption by BakEx adds a second suffix after any raw suffix. For example, a
                // bak-format file "a.txt" is written as "a.txt.bakex-rawf.bakex-encd".
                if (IsTargetEncryptedByBakEx && !IsTargetCompressedByBakEx)
                {
                    // origPath is set here only if it is still null.
                    if (origPath == null && srcFlags.HasFlag_UseBakFileFormat)
                    {
                        origPath = destName;
                    }

                    // destPath is suffixed only when it ends with destName.
                    if (puTarget.EndsWithPath(destPath, destName))
                        destPath += ".bakex-encd";
                    else
                        DebugAssert.TestCode(false, "ABTE");

                    // destName always gets the encryption suffix.
                    destName += ".bakex-encd";
                }

                // origPath survives only for folders with EmptyWhenMissing, where it names the
                // plain folder created beside the raw file.
                if (srcInfo.IsFile || !srcFlags.HasFlag_EmptyWhenMissing)
                {
                    // Every other item creates no placeholder folder.
                    origPath = null;
                }

                // Local file system branch. A zip archive must not be open here.
                if (IsTargetFileSystem && !IsTargetCompressedByBakEx)
                {
                    // Asserts that no zip archive is open.
                    ShipAssert.TestCode(zipArchive == null, "AAGS");

                    PelretoFolderInfo dstFo = default;
                    PelretoFileInfo dstFi = default;
                    PelretoFolderInfo origAsFo = default;

                    // The parent of destPath is the cache key, so each target folder is looked up
                    // and created once per run.
                    string finalPath = puTarget.GetParentFromPartialPath(destPath);

                    // ............................................................ Archive Parent Folder

                    if (!IsTarget_Volume_Any && !IsTarget_Drive_Physical)
                    {
                        // A cache miss or a null cached entry leads to the same creation path
                        // below.
                        if (!dicTargetFolders.TryGetValue(
                            finalPath, out dstFo))
                        {
                            // Resets dstFo after a cache miss.
                            dstFo = default;
                        }

                        // A new parent folder is created under TargetFolder, registered, cached,
                        // and given the properties of the source item's parent directory when
                        // properties are needed.
                        if (dstFo.IsNull)
                        {
                            // The folder info is stored in the cache and used at once.
                            dstFo = dicTargetFolders[finalPath] =
                                new PelretoFolderInfo(puTarget.SafeConcat(TargetFolder, finalPath));

                            // Registers the folder as existing before creating it.
                            MarkAsExisting(dstFo);
                            // Creates the parent folder.
                            dstFo.Create();

                            // Folder properties are applied only when NeedsFileSystemProperties is
                            // true for folders.
                            if (NeedsFileSystemProperties(true))
                            {
                                // Applies the folder flags without verification.
                                Win32Path.CheckAndApplyFileSystemProperties(
                                    Path.GetDirectoryName(srcInfo.FullPath), dstFo.FullPath,
                                    TaskTarget.FlagsFolders, true/*isFolder*/, false/*doVerify*/,
                                    TaskTarget.EncryptedByTheOs, TaskTarget.CompressedByTheOs);
                            }
                        }
                    }

                    // ............................................................ Archive Target

                    if (!IsTarget_Volume_Any && !IsTarget_Drive_Physical)
                    {
                        // An existing folder where a file must go is an error. A file-like item,
                        // which includes raw folders, reuses an existing file info or creates a
                        // new one under the parent.
                        var targetItem = dstFo.TryGetItemInfo(destName);

                        // Only a file source is blocked by an existing folder.
                        if (targetItem.IsFolder && srcInfo.IsFile)
                        {
                            // The error uses a localized message.
                            throw new UserException(BakExApplication.GetLocStr(
                                "TaskMgr_errFolderExists"));
                        }

                        // Plain folders never get a file info.
                        if (_srcIsFile)
                        {
                            // Reuses an existing file info, or creates one under the parent.
                            dstFi = targetItem.IsFile ? targetItem.CheckedAsFile :
                                dstFo.CreateFileInfo(destName);
                        }

                        // Registers the target file as existing.
                        MarkAsExisting(dstFi);

                        // For a placeholder folder, an existing file with the plain name is
                        // checked against the overwrite policy and deleted. The folder is then
                        // reused if it exists, or created.
                        if (origPath != null)
                        {
                            // Asserts the item is a folder and that origPath differs from destName
                            // under the target's name comparison.
                            ShipAssert.TestCode(srcInfo.IsFolder &&
                                !string.Equals(destName, origPath, puTarget.Comparison), "ABTD");

                            // Looks up whatever already sits at the plain name.
                            var origAsFi = dstFo.TryGetItemInfo(origPath);

                            // An existing file at the plain name must make way for the folder.
                            if (origAsFi.IsFile)
                            {
                                // Applies the overwrite policy to the file at the plain name.
                                string errMsg1 = TaskManager.CheckOverwritePolicy(
                                    srcInfo.FullPath, origAsFi.FullPath,
                                    TaskTarget.OverwritePolicy, srcInfo.IsFolder, true);

                                // A non-null message means the policy forbids the overwrite.
                                if (errMsg1 != null)
                                {
                                    // Stops the item with the policy message.
                                    throw new UserException(errMsg1);
                                }

                                /*
                                 * .FFS overwritten by .FFS.bakex-rawf, or .FFD by .FFD.bakex-rawd.
                                 * Folders need to be deleted anyway, reason why this all works
                                 * only for folders.
                                 */
                                origAsFi.TryDelete(null, false);
                            }

                            // An existing folder is reused.
                            if (origAsFi.IsFolder)
                            {
                                // Reuses the folder already at the plain name.
                                origAsFo = origAsFi.CheckedAsFolder;
                            }

                            else
                            {
                                // Otherwise a new folder is created under the parent.
                                origAsFo = dstFo.CreateFolderInfo(origPath);
                                // Creates the placeholder folder.
                                origAsFo.Create();
                            }

                            // Registers the placeholder folder as existing.
                            MarkAsExisting(origAsFo);
                        }
                    }
                    
                    else
                    {
                        // A volume or drive target writes straight to TargetFullPath, with no
                        // parent folder or name lookup.
                        dstFi = new PelretoFileInfo(TargetFullPath);
                    }

                    // ............................................................ Empty Files for Folders

                    if (srcInfo.IsFolder)
                    {
                        // With EmptyWhenMissing, the destination folder is created even though no
                        // content is copied. It then gets the properties of the source folder
                        // itself, not its parent.
                        if (srcFlags.HasFlag_EmptyWhenMissing)
                        {
                            // origAsFo is set when the item is a bak folder with a placeholder.
                            // Otherwise the placeholder is destName under the parent folder.
                            PelretoFolderInfo actualDstFolder =
                                new PelretoFolderInfo(origAsFo.FullPath ??
                                    dstFo.CreateFolderInfo(destName).FullPath);

                            // Registers the folder as existing.
                            MarkAsExisting(actualDstFolder);
                            // Creates the destination folder.
                            actualDstFolder.Create();

                            // Folder properties are applied only when needed.
                            if (NeedsFileSystemProperties(true))
                            {
                                // Applies the source folder's properties without verification.
                                Win32Path.CheckAndApplyFileSystemProperties(
                                    srcInfo.FullPath, actualDstFolder.FullPath,
                                    TaskTarget.FlagsFolders, true/*isFolder*/, false/*doVerify*/,
                                    TaskTarget.EncryptedByTheOs, TaskTarget.CompressedByTheOs);
                            }
                        }
                        // ............................................ Folders.bakex-rawd
                        if (!srcFlags.HasFlag_UseBakFileFormat)
                        {
                            // Plain folders end here counted as processed. Raw folders go on and
                            // are written as a file.
                            Parent.Progress.AddProcessedFile();
                            // Plain folders write nothing more.
                            return;
                        }
                    }
                    
                    
                    // ............................................................ Checks

                    if (!IsTarget_Volume_Any && !IsTarget_Drive_Physical && !isDriveVolume)
                    {
                        // Regular file destinations are checked against the overwrite policy.
                        // Device sources and device targets skip this, and a non-null message
                        // aborts the item.
                        string errMsg0 = TaskManager.CheckOverwritePolicy(
                            srcInfo.FullPath, dstFi.FullPath,
                            TaskTarget.OverwritePolicy, srcInfo.IsFolder, true);

                        if (errMsg0 != null)
                        {
                            // Stops the item with the policy message.
                            throw new UserException(errMsg0);
                        }
                    }

                    // ............................................................ Copy to Binary

                    if (IsTargetEncryptedByBakEx)
                    {
                        // Encrypted targets are written by CreateEncryptedFinalFile. A drive or
                        // volume source passes a default file info instead of the source item.
                        ShipAssert.TestCode(srcStream != null, "ABWI");

                        // Writes the encrypted output with the target's OS encryption,
                        // write-through and locking settings.
                        CreateEncryptedFinalFile(srcStream,
                            isDriveVolume ? default : srcInfo.ForceAsFile,  dstFi,
                            TaskTarget.EncryptedByTheOs,
                            TaskTarget.WriteThrough, TaskTarget.LockWhenWriting);
                    }

                    else
                    {
                        // dstStream is declared outside the try so the catch can tell whether the
                        // destination was opened.
                        Stream dstStream = null;
                        
                        // Any failure here is logged, may delete the partial file, and is
                        // rethrown.
                        try
                        {
                            // The new file is created encrypted when the target asks for OS
                            // encryption. With neither OS option set and bak-format source flags
                            // that include Attr_Encrypted, the source's actual Encrypted attribute
                            // decides instead.
                            bool encrypted = TaskTarget.EncryptedByTheOs;

                            // The source attribute is read only in this combination.
                            if (!encrypted && !TaskTarget.CompressedByTheOs &&
                                targetFlagsSrc.HasFlag_UseBakFileFormat &&
                                targetFlagsSrc.HasAllFlags(BackupFlagId.Attr_Encrypted))
                            {
                                // Reads the source attributes.
                                var attrs = Win32Path.GetAttributes(srcInfo.FullPath,
                                    srcInfo.IsFolder, out _);

                                // An encrypted source makes the new file encrypted too.
                                if (attrs.HasFlag(FileAttributes.Encrypted))
                                {
                                    // The new file is created encrypted.
                                    encrypted = true;
                                }
                            }

                            // Device targets open the existing device for writing. Other targets
                            // create a new file using the overwrite policy, encryption,
                            // write-through and locking settings.
                            using (dstStream = (IsTarget_Volume_Any || IsTarget_Drive_Physical) ?
                                dstFi.OpenStreamForWriting(Parent.flowCtrl,
                                    TaskTarget.LockWhenWriting) :
                                dstFi.CreateNewStream(Parent.flowCtrl,
                                    BackupFlags.None, null, TaskTarget.OverwritePolicy,
                                    encrypted, TaskTarget.WriteThrough,
                                    TaskTarget.LockWhenWriting))
                            {
                                // While the stream is open, properties are applied with
                                // verification on. After the stream closes they are applied again
                                // without verification.
                                if (!isDriveVolume && !IsTarget_Volume_Any && !IsTarget_Drive_Physical
                                    && NeedsFileSystemProperties(false))
                                {
                                    // Applies the destination flags with verification.
                                    Win32Path.CheckAndApplyFileSystemProperties(
                                        srcInfo.FullPath, dstFi.FullPath, targetFlagsDst,
                                        srcInfo.IsFolder/*isFolder*/, true/*doVerify*/,
                                        TaskTarget.EncryptedByTheOs, TaskTarget.CompressedByTheOs);
                                }

                                // Asserts that a source stream exists.
                                ShipAssert.TestCode(srcStream != null, "ABWH");
                                // Copies the source bytes to the destination.
                                CopyBinaryFile(srcStream, dstStream);
                            }
                        }

                        catch (Exception exc)
                        {
                            // The error is logged first.
                            CheckLogException(exc);

                            // A partly written file is deleted only if it was opened and is not a
                            // device. The exception is always rethrown.
                            if (dstStream != null &&
                                !IsTarget_Volume_Any && !IsTarget_Drive_Physical)
                            {
                                // Removes the partly written file.
                                dstFi.TryDelete(null, false);
                            }

                            // The exception leaves after cleanup.
                            throw;
                        }
                    }

                    // ............................................................ Apply File System Properties

                    if (!isDriveVolume && !IsTarget_Volume_Any && !IsTarget_Drive_Physical
                        && NeedsFileSystemProperties(false))
                    {
                        // Applies the destination flags after the stream is closed, without
                        // verification.
                        Win32Path.CheckAndApplyFileSystemProperties(
                            srcInfo.FullPath, dstFi.FullPath, targetFlagsDst,
                            srcInfo.IsFolder/*isFolder*/, false/*doVerify*/,
                            TaskTarget.EncryptedByTheOs, TaskTarget.CompressedByTheOs);
                    }

                    // File system items end here.
                    return;

                    // ############################################################ ENDING FILE SYSTEM WRITING
                }

                // ................................................................ Processing FTP Target

                if (IsTargetFtp && !IsTargetCompressedByBakEx)
                {
                    // FTP branch. A zip archive must not be open.
                    ShipAssert.TestCode(zipArchive == null, "AAUD");

                    // Builds the full remote path from the target root and destPath.
                    string ftpPath = puTarget.BuildSubPath(TargetFullPath, destPath);

                    // The remote path is registered only when _useEmptyFile is true.
                    if (_useEmptyFile)
                    {
                        // Registers the path as existing, passing whether it is a folder.
                        MarkAsExisting(ftpPath, _srcIsFold);
                    }

                    // Plain folders only create the remote folder, and only with EmptyWhenMissing.
                    if (_srcIsFold)
                    {
                        // Without EmptyWhenMissing, a plain folder leaves nothing on the server.
                        if (srcFlags.HasFlag_EmptyWhenMissing)
                        {
                            try
                            {
                                // Asking for the parent of a dummy child "temp" creates ftpPath
                                // itself as a folder through CreateFtpFolder.
                                GetTargetParentFolder(ftpPath + "/temp",
                                    null, CreateFtpFolder);
                            }

                            catch (Exception exc)
                            {
                                // Exceptions not marked for rethrow are wrapped in a localized
                                // user error that names the exception type and message.
                                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                                    throw;

                                // The original exception stays attached as the inner exception.
                                throw new UserException(BakExApplication.GetLocStr(
                                    "TaskMgr_errFtpOperation", exc.GetType().Name, exc.Message), exc);
                            }
                        }

                        // Folders are counted as processed either way.
                        Parent.Progress.AddProcessedFile();
                        return;
                    }

                    // The request gets the negation of isLastOne.
                    var req = CreateFtpRequest(ftpPath, !isLastOne);

                    // Disposing the request stream ends the upload data.
                    using (Stream ftpTargetStream = req.GetRequestStream())
                    {
                        // Asserts that a source stream exists.
                        ShipAssert.TestCode(srcStream != null, "ABWG");
                        // Copies the source bytes into the request stream.
                        CopyBinaryFile(srcStream, ftpTargetStream);
                    }

                    // Getting the response finishes the request and turns a server error into an
                    // exception. The empty using disposes the response at once.
                    using (req.GetResponse())
                    {
                    }

                    // FTP items end here.
                    return;
				}

				// ............................................................ Processing AWS Target

				if (IsTargetAwsS3Bucket && !IsTargetCompressedByBakEx)
				{
                    // AWS S3 branch. A zip archive must not be open.
                    ShipAssert.TestCode(zipArchive == null, "AAUC");

                    // Builds the object key path under the target root.
                    string s3Path = puTarget.BuildSubPath(TargetFullPath, destPath);

                    // The path is registered only when _useEmptyFile is true.
                    if (_useEmptyFile)
                    {
                        // Registers the path as existing, passing whether it is a folder.
                        MarkAsExisting(s3Path, _srcIsFold);
                    }

					// Plain folders end here after counting.
					if (_srcIsFold)
                    {
                        // A folder with EmptyWhenMissing becomes an empty object whose key ends
                        // with "/".
                        if (srcFlags.HasFlag_EmptyWhenMissing)
                        {
                            try
                            {
                                // The request puts an empty body under the folder key in the
                                // target bucket.
                                var s3Request = new Amazon.S3.Model.PutObjectRequest
                                {
                                    BucketName = awsS3Bucket.BucketName,
                                    Key = s3Path + "/",
                                    ContentBody = string.Empty,
                                };

                                // GetAwaiter().GetResult() blocks until the upload finishes and
                                // rethrows the original exception, not an AggregateException.
                                awsS3Client.PutObjectAsync(s3Request).GetAwaiter().GetResult();
                            }

                            catch (Exception exc)
                            {
                                // Exceptions not marked for rethrow become localized user errors.
                                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                                    throw;

                                // The message names the exception type and text.
                                throw new UserException(BakExApplication.GetLocStr(
                                    "TaskMgr_errAwsOperation", exc.GetType().Name, exc.Message), exc);
                            }
                        }

                        // Folders are counted as processed.
                        Parent.Progress.AddProcessedFile();
                        return;
                    }

                    // Asserts that a source stream exists.
                    ShipAssert.TestCode(srcStream != null, "ABWF");

					// Any upload failure is wrapped the same way.
					try
					{
						// Uploads the whole source stream to the bucket under s3Path.
						awsS3Trans.Upload(srcStream, awsS3Bucket.BucketName, s3Path);
					}

					catch (Exception exc)
					{
                        // Only exceptions marked for rethrow pass through unchanged.
                        if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
							throw;

						// Other exceptions become localized user errors with the original
						// attached.
						throw new UserException(BakExApplication.GetLocStr(
							"TaskMgr_errAwsOperation", exc.GetType().Name, exc.Message), exc);
					}

                    // Bytes are added only when progress is accurate and the item is a file.
                    if (Parent.Progress.Accurate && srcInfo.IsFile)
                    {
                        // GetProcessedItemSize supplies the byte count from the item and its
                        // stream.
                        Parent.Progress.AddProcessedBytes(
                            GetProcessedItemSize(srcInfo, srcStream));
                    }

                    // S3 items end here.
                    return;
                }

                // ................................................................ Processing Azure Target

                if (IsTargetAzureStorage && !IsTargetCompressedByBakEx)
                {
                    // Azure branch. A zip archive must not be open.
                    ShipAssert.TestCode(zipArchive == null, "ABTC");

                    // Builds the path under the target root.
                    string azuPath = puTarget.BuildSubPath(TargetFullPath, destPath);

                    // The path is registered only when _useEmptyFile is true.
                    if (_useEmptyFile)
                    {
                        // Registers the path as existing, passing whether it is a folder.
                        MarkAsExisting(azuPath, _srcIsFold);
                    }

                    // Plain folders end here after counting.
                    if (_srcIsFold)
                    {
                        // Only non-blob storage gets a folder created, through UploadAzureFile
                        // with a null stream.
                        if (srcFlags.HasFlag_EmptyWhenMissing && !azureStorage.IsBlob)
                            UploadAzureFile(azuPath, null, true);

                        // Folders are counted as processed.
                        Parent.Progress.AddProcessedFile();
                        return;
                    }

                    // Asserts that a source stream exists.
                    ShipAssert.TestCode(srcStream != null, "ABWE");

                    // Non-blob storage uploads a file, and blob storage uploads a blob.
                    if (!azureStorage.IsBlob)
                        UploadAzureFile(azuPath, srcStream, false);
                    else
                        UploadAzureBlob(azuPath, srcStream);

                    // Bytes are added only when progress is accurate and the item is a file.
                    if (Parent.Progress.Accurate && srcInfo.IsFile)
                    {
                        // GetProcessedItemSize supplies the byte count.
                        Parent.Progress.AddProcessedBytes(
                            GetProcessedItemSize(srcInfo, srcStream));
                    }

                    // Azure items end here.
                    return;
                }

                // ................................................................ Processing SFTP target

                if (IsTargetSftpServer && !IsTargetCompressedByBakEx)
                {
                    // SFTP branch. A zip archive must not be open.
                    ShipAssert.TestCode(zipArchive == null, "ABTB");

                    // Builds the remote path under the target root.
                    string sftpPath = puTarget.BuildSubPath(TargetFullPath, destPath);

                    // The path is registered only when _useEmptyFile is true.
                    if (_useEmptyFile)
                    {
                        // Registers the path as existing, passing whether it is a folder.
                        MarkAsExisting(sftpPath, _srcIsFold);
                    }

                    // Plain folders end here after counting.
                    if (_srcIsFold)
                    {
                        // With EmptyWhenMissing, a folder is created through UploadSftpFile with a
                        // null stream.
                        if (srcFlags.HasFlag_EmptyWhenMissing)
                        {
                            try
                            {
                                // The null stream and true argument take the folder path of the
                                // upload helper.
                                UploadSftpFile(sftpPath, null, true);
                            }

                            catch (Exception exc)
                            {
                                // Exceptions not marked for rethrow become localized user errors.
                                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                                    throw;

                                // The message names the exception type and text.
                                throw new UserException(BakExApplication.GetLocStr(
                                    "TaskMgr_errSftpOperation", exc.GetType().Name, exc.Message), exc);
                            }
                        }

                        // Folders are counted as processed.
                        Parent.Progress.AddProcessedFile();
                        return;
                    }

                    // Asserts that a source stream exists.
                    ShipAssert.TestCode(srcStream != null, "ABWD");

                    // Upload failures are wrapped the same way.
                    try
                    {
                        // Uploads the file content.
                        UploadSftpFile(sftpPath, srcStream, false);
                    }

                    catch (Exception exc)
                    {
                        // Only exceptions marked for rethrow pass through unchanged.
                        if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                            throw;

                        // Other exceptions become localized user errors with the original
                        // attached.
                        throw new UserException(BakExApplication.GetLocStr(
                            "TaskMgr_errSftpOperation", exc.GetType().Name, exc.Message), exc);
                    }

                    // Bytes are added only when progress is accurate and the item is a file.
                    if (Parent.Progress.Accurate && srcInfo.IsFile)
                    {
                        // GetProcessedItemSize supplies the byte count.
                        Parent.Progress.AddProcessedBytes(
                            GetProcessedItemSize(srcInfo, srcStream));
                    }

                    // SFTP items end here.
                    return;
                }

                // ................................................................ Processing Email Target

                if (IsTargetEmail && !IsTargetCompressedByBakEx)
                {
                    // E-mail branch. A zip archive must not be open. Folders add nothing and are
                    // only counted.
                    ShipAssert.TestCode(zipArchive == null, "AAUB");

					// Folders never become attachments.
					if (_srcIsFold)
					{
						// Folders are still counted as processed.
						Parent.Progress.AddProcessedFile();
						return;
					}

					// Asserts that a source stream exists.
					ShipAssert.TestCode(srcStream != null, "ABWC");

                    // Each file becomes one attachment named destName.
                    if (isEmail_Smtp)
                    {
                        // The caller disposes the item's stream (or the multi reader reuses it)
                        // before the mail is sent, so the attachment keeps its own copy.
                        var mailStream = new MemoryStream(ReadFileAsByteArray(srcStream), false);

                        // Keeps the memory stream in mailAttachments.
                        this.mailAttachments.Add(mailStream);
                        // Adds the attachment to the mail message.
                        this.mailMessage.Attachments.Add(new System.Net.Mail.Attachment(
                            mailStream, destName));
                    }

                    else if (isEmail_SendGrid)
                    {
                        // SendGrid takes the content as a base64 string.
                        sendGridMessage.AddAttachment(destName,
                            Convert.ToBase64String(ReadFileAsByteArray(srcStream)));
                    }

                    else
                    {
                        // Any other mail kind is an internal error.
                        throw new CodeException("ABRM");
                    }

                    // E-mail items end here.
                    return;
                }
            }

            /// <summary>
            /// Returns true whenever the target uses OS encryption or OS compression. Otherwise it
            /// returns true only if the folder flags (when isFolder) or the file flags include any
            /// attribute, rights or time flag. For example, file flags with only Times_Written give
            /// true, and flags with none of these give false, so the property step is skipped.
            /// </summary>
            bool NeedsFileSystemProperties(bool isFolder)
            {
                if (TaskTarget.EncryptedByTheOs || TaskTarget.CompressedByTheOs)
                {
                    return true;
                }

                else
                {
                    return (isFolder ? TaskTarget.FlagsFolders : TaskTarget.FlagsFiles)
                        .HasAnyFlags(BackupFlagId.Attr_ReadOnly | BackupFlagId.Attr_Hidden
                        | BackupFlagId.Attr_System | BackupFlagId.Attr_Archive
                        | BackupFlagId.Attr_Compressed | BackupFlagId.Attr_NotContentIndexed
                        | BackupFlagId.Attr_Encrypted
                        | BackupFlagId.Rights_Audit | BackupFlagId.Rights_Access
                        | BackupFlagId.Rights_Owner | BackupFlagId.Rights_Group
                        | BackupFlagId.Times_Created | BackupFlagId.Times_Accessed
                        | BackupFlagId.Times_Written);
                }
            }
        }
        #endregion
    }
}
