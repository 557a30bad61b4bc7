/*
 * Drives one side of a two-panel restore browser: it lists a disk folder, lets the user browse
 * inside a zip archive, and extracts or decrypts a single file when one is opened. ApplyNewPath
 * wraps _ApplyNewPath so that a failed navigation puts back the earlier path, stream and archive
 * tree, then retries one level up. Once a zip is open, its entries become an in-memory tree
 * (dicArchiveTree) that later navigation inside the same archive reads without reopening the file.
 * The copy and restore commands expand the selection into single items, and _CopySelectedFiles
 * runs them through CopyFile on a worker thread behind a progress dialog. A FileSystemWatcher
 * refreshes the listing, throttled, while a plain folder is shown.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Pelreto.BackupExpert.Pages;
using static Pelreto.BackupExpert.TaskManagement.TaskRun;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using static Pelreto.Shared.FileSystem.DriveScanner;
using Pelreto.Shared.Streaming;
using Pelreto.Shared.Streaming.Wrappers;
using Pelreto.Shared.Threading;

namespace Pelreto.BackupExpert.UI
{
	internal class FilePanel : IDisposable
	{
		/// <summary>
		/// Callback from the owning page. OnException returns true to let ApplyNewPath keep
		/// retrying at a parent path; false makes it rethrow. AddPathToHistory receives the parent
		/// folder of an archive or encrypted file the panel opens.
		/// </summary>
		internal interface IErrorHandler
		{
			bool OnException(FilePanel sender, Exception ex, bool openingEncFile);

			void AddPathToHistory(FilePanel sender, string filePath);
		}

		/// <summary>
		/// Separates the archive file path from the folder inside the archive in the combo box
		/// text, for example "C:\b\x.zip|docs/sub".
		/// </summary>
		internal const char SubPathSeparatorChar = '|';
		internal const string SubPathSeparatorString = "|";

		/// <summary>
		/// Passed as the wait argument to every DlgTaskProgress.Show call in this class.
		/// </summary>
		internal const int ProgressDlgDefaultWait = 250;


		/// <summary>
		/// Copy buffer of 256 KiB, used by extraction, decryption and CopyFile.
		/// </summary>
		private const int DefaultBufferSize = 262144;
		/// <summary>
		/// Upper bound on rows in one listing, and on entries in one folder of the archive tree;
		/// hitting it sets the truncation warning.
		/// </summary>
		private const int MaxItemsInList = 2000000;

		internal readonly bool IsLeft;
		internal readonly IErrorHandler ErrorHandler;
		internal readonly PageRestore ParentPage;

		internal readonly DataGrid DataGrid;
		internal readonly ComboBox ComboBox;
		internal readonly Button BtnBrowse;
		internal readonly Button BtnExplore;

		/// <summary>
		/// Disk path of the folder or archive file being shown.
		/// </summary>
		private string path;
		/// <summary>
		/// Null while a disk folder is listed; non-null, with the empty string meaning the archive
		/// root, while browsing inside an open zip.
		/// </summary>
		private string subPath;

		/// <summary>
		/// Read stream of the open archive file; it stays open as long as zipArchive uses it.
		/// </summary>
		private Stream fileStream;
		private ZipArchive zipArchive;
		private object encArchive;
		private bool isInitialized;
		/// <summary>
		/// Set while an encrypted file is being opened so OnException can tell that case apart;
		/// written and read around _ApplyNewPath.
		/// </summary>
		private volatile bool openingEncFile;
		/// <summary>
		/// Static, so the last overwrite choice made in any dialog is offered again by both panels.
		/// </summary>
		private static OverwritePolicy overwritePolicy = OverwritePolicy.DoNotOverwrite;
		/// <summary>
		/// Folder path inside the archive (root is "") mapped to its children, each list kept
		/// sorted by name with WindowsComparer so BinarySearch works on it.
		/// </summary>
		private RoDic<string, RoArr<FileData>> dicArchiveTree;
		/// <summary>
		/// Watcher state: canRefresh gates events, inRefresh marks a refresh running or delayed,
		/// refreshCount counts events and refreshLast holds the TickCount of the last scheduled
		/// refresh.
		/// </summary>
		private volatile bool canRefresh;
		private volatile bool inRefresh;
		private volatile int refreshCount;
		private volatile int refreshLast;

		private FileSystemWatcher watcher = new FileSystemWatcher();

		internal FilePanel(bool _isLeft, PageRestore _parentPage,
			ComboBox _comboBox, Button _btnBrowse, Button _btnExplore, DataGrid _dataGrid)
		{
			this.IsLeft = _isLeft;
			this.ErrorHandler = _parentPage;
			this.ParentPage = _parentPage;

			this.ComboBox = _comboBox;
			this.BtnBrowse = _btnBrowse;
			this.BtnExplore = _btnExplore;
			this.DataGrid = _dataGrid;

			watcher.Changed += Watcher_Refresh;
			watcher.Created += Watcher_Refresh;
			watcher.Deleted += Watcher_Refresh;
			watcher.Renamed += Watcher_Refresh;
			// On a watcher error, automatic refresh is switched off until ApplyNewPath next shows
			// a folder and enables it again.
			watcher.Error += (_, __) =>
			{
				try
				{
					canRefresh = false;
					watcher.EnableRaisingEvents = false;
				}
				catch (Exception wxe)
				{
					if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref wxe))
						throw;
				}
			};
		}

		/// <inheritdoc />
		public void Dispose()
		{
			// Turning refresh off first makes any watcher event that is still queued return at
			// once instead of refreshing a disposed panel.
			canRefresh = false;

			Util.VerySafeDispose(ref this.zipArchive);
			Util.VerySafeDispose(ref this.fileStream);
			Util.VerySafeDispose(ref this.watcher);
			this.dicArchiveTree = default;
		}

		// === INTERNAL ===================================================================

		internal bool IsRight
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => !this.IsLeft;
		}

		internal string Path
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.path;
		}

		internal string SubPath
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.subPath;
		}

		internal ZipArchive ZipArchive
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.zipArchive;
		}

		internal object EncArchive
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.encArchive;
		}

		/// <summary>
		/// A null path or subPath keeps the current value, so callers can change only the flag.
		/// </summary>
		internal void SetIsInitialized(bool _isInitialized, string _path, string _subPath)
		{
			this.path = _path ?? this.path;
			this.subPath = _subPath ?? this.subPath;
			this.isInitialized = _isInitialized;
		}

		/// <summary>
		/// Forces _ApplyNewPath to rebuild the listing for the current location even though the
		/// path did not change.
		/// </summary>
		internal string Refresh(string mirrorPath)
		{
			return ApplyNewPath(this.Path, this.SubPath, mirrorPath, forceApplyPath: true, forceApplySubPath: true);
		}

		/// <summary>
		/// Runs on a watcher thread. Bursts of events are folded into a few refreshes: one refresh
		/// runs at once, and while further events keep coming the next one waits at least 2.5
		/// seconds.
		/// </summary>
		private void Watcher_Refresh(object sender, FileSystemEventArgs e)
		{
			if (!this.canRefresh)
				return;

			try
			{
				// The value taken here is compared with refreshCount later to learn whether more
				// events arrived while the refresh ran.
				int localRefesh = Interlocked.Increment(ref this.refreshCount);

				int now = Environment.TickCount;
				// The unsigned difference copes with TickCount wrapping; if inRefresh has stayed
				// set for 15 seconds or more it is treated as stuck and cleared.
				if (unchecked((uint)(now - this.refreshLast)) >= 15u * 1000u)
				{
					this.inRefresh = false;
					// local structures (zip traversal) might hang - but should be bug
				}

				// A refresh is already running or waiting, and the delayed task below will call
				// this method again.
				if (this.inRefresh)
					return; // will delay the refresh

				this.refreshLast = now;

				// The listing belongs to the DataGrid, so the refresh is queued on its dispatcher
				// rather than run on the watcher thread.
				UiUtil.ScheduleRunOnDispatcherAndDontWait(UiUtil.SafeGetDispatcher(this.DataGrid), () =>
				{
					if (this.inRefresh || !this.canRefresh)
						return; // already delayed and refreshed

					try
					{
						this.inRefresh = true;
						Refresh(null);

						// No event arrived after this one, so the next event may refresh at once.
						if (localRefesh == this.refreshCount)
						{
							// last in the series - refresh immediately
							this.inRefresh = false;
						}
						else
						{
							// not the last one - will delay by a few seconds
							Task.Run(() =>
							{
								try
								{
									// Holds inRefresh set for 2.5 seconds so events arriving
									// meanwhile are dropped, then refreshes once more to take them
									// in.
									Thread.Sleep(2500);
								}
								finally
								{
									this.inRefresh = false;
								}

								if (this.canRefresh)
									Watcher_Refresh(null, null); // delays are too long
							});
						}
					}
					catch (Exception ex)
					{
						this.inRefresh = false;

						if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
							throw;
					}
				});
			}
			catch (Exception ex)
			{
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
					throw;
			}
		}

		/// <summary>
		/// Returns string.Empty when a listing was shown or nothing changed, null when the user
		/// cancelled or no reachable path was left, and the created file's path after an extraction
		/// or decryption.
		/// </summary>
		internal string ApplyNewPath(string newPath, string newSubPath, string mirrorPath, bool forceApplyPath, bool forceApplySubPath)
		{
			// Without a force flag, the same path and sub path mean there is nothing to do.
			if (!forceApplyPath && !forceApplySubPath && string.Equals(this.path, newPath, StringComparison.Ordinal) && string.Equals(this.subPath, newSubPath, StringComparison.Ordinal))
				return string.Empty; // nothing changed

			// === backup state ===
			string oldPath = this.path;
			// Snapshot of all navigation state, put back whenever one attempt fails so the panel
			// keeps showing a consistent location.
			string oldSubPath = this.subPath;
			Stream fileStream = this.fileStream;
			ZipArchive zipArchive = this.zipArchive;
			object encArchive = this.encArchive;
			var dicArchiveTree = this.dicArchiveTree;
			string newFileCreated = null;
			// ==================

			try
			{
				while (true)
				{
					try
					{
						// Reset for every attempt; _ApplyNewPath sets it only once it reaches an
						// encrypted file.
						openingEncFile = false;
						newFileCreated = _ApplyNewPath(newPath, newSubPath, mirrorPath, forceApplySubPath);
						break;
					}
					catch (Exception ex)
					{
						// A stream opened by the failed attempt is disposed here, before the old
						// one is restored, because the finally block only sees the old one.
						if (!object.ReferenceEquals(this.fileStream, fileStream))
							Util.VerySafeDispose(ref this.fileStream);
						this.path = oldPath; // restore state
						this.subPath = oldSubPath;
						this.fileStream = fileStream;
						this.zipArchive = zipArchive;
						this.encArchive = encArchive;
						this.dicArchiveTree = dicArchiveTree;

						if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
							throw;

						// Before initialization, errors are not shown and the loop silently walks
						// up to a path that opens; afterwards the handler decides and a refusal
						// rethrows.
						if (isInitialized)
						{
							if (ErrorHandler == null || !ErrorHandler.OnException(this, ex, openingEncFile))
								throw;
						}

						// Inside an archive the first retry drops the sub path and reopens the
						// archive root; after that the disk path is shortened one level per
						// attempt.
						if (newSubPath != null)
						{
							newSubPath = null; // try again - one level up
						}
						else
						{
							// try again - one level up
							string upperPath = null;
							string upperFileName = null;
							try
							{
								PathUtils.Windows.ExtractParentFromAbsolutePath(newPath, out upperPath, out upperFileName);
							}
							catch (Exception exParent)
							{
								if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exParent))
									throw;

								upperPath = null;
								upperFileName = null;
							}

							// The parent is missing or equal to the current path (a root), so
							// there is nowhere left to go.
							if (string.IsNullOrEmpty(upperPath) || string.Equals(upperPath, newPath, PathUtils.WindowsComparison))
								return null; // now operation at all

							newPath = upperPath;
						}
					}
				}
			}
			finally
			{
				// On success the old stream and archive differ from the fields and are disposed;
				// after a failure the fields were restored to them, so they stay open.
				openingEncFile = false;
				if (!object.ReferenceEquals(fileStream, this.fileStream))
					Util.VerySafeDispose(ref fileStream);
				if (!object.ReferenceEquals(zipArchive, this.zipArchive))
					Util.VerySafeDispose(ref zipArchive);
			}

			if (watcher != null)
			{
				try
				{
					// The watcher only follows a plain disk folder; inside an archive or on a file
					// it is switched off.
					if (Directory.Exists(path) && string.IsNullOrEmpty(subPath))
					{
						watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
						canRefresh = true;
						watcher.Filter = "*.*";
						watcher.Path = path;
						watcher.IncludeSubdirectories = false;
						watcher.EnableRaisingEvents = true;
					}
					else
					{
						canRefresh = false;
						watcher.EnableRaisingEvents = false;
					}
				}
				catch (Exception wxe)
				{
					if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref wxe))
						throw;
				}
			}

			return newFileCreated;
		}

		/// <summary>
		/// Does one navigation attempt and throws on failure, leaving the state to ApplyNewPath. It
		/// either lists a folder (from the archive tree or from disk) or, for a file, runs an
		/// extraction or decryption and returns the new file without changing the shown location.
		/// </summary>
		private string _ApplyNewPath(string newPath, string newSubPath, string mirrorPath, bool forceApplySubPath)
		{
			bool hasParentDirectory = false;
			bool showWarningAboutSkippedFiles = false;
			List<FileData> lstFiles = null;

			// Fast path: the same archive is still open with its tree built, so the new sub path
			// is looked up in memory instead of reopening the file.
			if (!forceApplySubPath && this.subPath != null && this.zipArchive != null && !this.dicArchiveTree.IsNull
				&& string.Equals(newPath, this.path, StringComparison.Ordinal)) // zip opened and nested
			{
				// Inside an open archive a null sub path means its root, which the tree stores
				// under "".
				if (newSubPath == null && this.subPath != null)
					newSubPath = string.Empty;
				if (newSubPath != null)
					newSubPath = FileData.FixArchivePath(newSubPath, PathUtils.ZipWindows);

				// A key in the tree is a folder inside the archive; anything else is tried next as
				// a file name in its parent folder.
				if (dicArchiveTree.TryGetValue(newSubPath, out var lstFilesBase) && !lstFilesBase.IsNull)
				{
					this.path = newPath;
					this.subPath = newSubPath;
					lstFiles = new List<FileData>(lstFilesBase);
				}
				else
				{
					var pathUtil = PathUtils.ZipWindows;
					// Splits the sub path at its last separator: "docs/a.txt" gives parent "docs"
					// and name "a.txt", and "a.txt" gives parent "" and name "a.txt".
					int indexOfLastSep = Math.Max(pathUtil.GetIndexOfLastSeparator(newSubPath), -1);
					int indexFileTarget = -1;
					string subPathParent = newSubPath.Substring(0, Math.Max(indexOfLastSep, 0));
					string nameFromZip = newSubPath.Substring(Math.Min(indexOfLastSep + 1, newSubPath.Length));

					// the user is trying to open a file in the archive - NOT a folder
					if (dicArchiveTree.TryGetValue(subPathParent, out var lstFilesBase2) && !lstFilesBase2.IsNull
						&& BinarySearch(lstFilesBase2, nameFromZip, false, PathUtils.WindowsComparer, out indexFileTarget)
						&& lstFilesBase2[indexFileTarget].ZipEntry != null)
					{
						// --- extraction here ---
						ZipArchiveEntry srcEntry = lstFilesBase2[indexFileTarget].ZipEntry;
						// The proposed target is the file name inside the mirror path, or, without
						// a mirror path, the archive path itself, which the user can change in the
						// dialog.
						string targetFile = mirrorPath != null ? PathUtils.Windows.SafeConcat(mirrorPath, nameFromZip) : this.path;
						var dialogTargetFile = new DlgExtractFile();
						dialogTargetFile.SetData(this.ParentPage, targetFile, overwritePolicy);
						if (!UiUtil.ShowDialog(UiUtil.GetWindow(this.DataGrid), dialogTargetFile))
							return null;
						targetFile = dialogTargetFile.TargetFile;
						overwritePolicy = dialogTargetFile.OverwritePolicy;
						// === to prevent overwrites in nested lambdas ===
						byte[] rgBuffer = new byte[DefaultBufferSize];
						// Buffer and target are locals so the worker lambda captures them rather
						// than fields that could change under it.
						PelretoFileInfo fileTarget = new PelretoFileInfo(targetFile);
						Stream fsTarget = null;
						Stream streamSource;
						long lEntryDataLen;
						try
						{
							streamSource = srcEntry.Open();
							try
							{
								lEntryDataLen = SafeGetStreamLength(streamSource, srcEntry);
								// The target is only created after the dialog, so cancelling
								// leaves nothing on disk.
								fsTarget = fileTarget.CreateNewStream(null, overwritePolicy, false, false, true);
								using (fsTarget)
								{
									var fileTask = new FileTask();
									Thread thread = FileTask.StartGuardedThread(() =>
									{
										// Progress is bytes copied times the inverse of the
										// entry's uncompressed length, a fraction from 0 to 1.
										double totalInv = 1d / lEntryDataLen; // % to total progress
										double progress = 0;

										while (true)
										{
											int readNow = streamSource.Read(rgBuffer, 0, rgBuffer.Length);
											if (readNow > 0)
												fsTarget.Write(rgBuffer, 0, readNow);
											if (readNow <= 0)
												break;

											progress += readNow;
											fileTask.ThrowIfStopSignal();
											fileTask.SetProgress((float)(progress * totalInv));
										}

										fileTask.ThrowIfStopSignal();
										fileTask.SetProgress(1);
									});

									// fsTarget is disposed by the using block once Show returns,
									// so the copy has to be complete by then.
									DlgTaskProgress.Show(UiUtil.GetWindow(this.DataGrid), thread, fileTask, FilePanel.ProgressDlgDefaultWait);
								}

								// === closing ===
								fsTarget = null;
							}
							finally
							{
								// The entry stream is closed on every path, including a failed
								// copy.
								if (streamSource != null)
									streamSource.Dispose();
							}
						}
						catch (Exception ex)
						{
							// fsTarget is still non-null only when the copy failed after the
							// target was created, so the partial file is deleted.
							if (fsTarget != null)
								fileTarget.TryDelete(null, true);

							if (Util.IsExceptionFileAlreadyExists(ex))
								throw new UserException(BakExApplication.GetLocStr("Page_Restore_errFileAlreadyExists"), ex);
							throw;
						}

						return targetFile;
					}

					throw new UserException(BakExApplication.GetLocStr("Page_Restore_errInvalidPath"));
				}
			}
			else // the zip cannot be accessed anymore
			{
				// Stays null for a folder listing; set to the target path, or string.Empty, when a
				// file was extracted, which later puts back the old location.
				string newFileCreated = null;
				// Clearing the fields hands the old stream and archive to ApplyNewPath, which
				// disposes them once the new location has opened.
				this.fileStream = null;
				this.zipArchive = null;
				string oldPath = this.path;
				string oldSubPath = this.subPath;
				this.path = newPath;
				this.subPath = newSubPath;

				// The path may be a folder, a file, another kind of item, or missing, and each
				// case is handled below.
				var item = PelretoItemInfo.TryGetItemInfo(this.path);
				if (item.IsFolder)
				{
					// A disk folder has no inner path, so a sub path here is invalid.
					if (newSubPath != null)
						throw new UserException(BakExApplication.GetLocStr("Page_Restore_errInvalidPath"));

					var folder = item.CheckedAsFolder;
					var folders = folder.GetFoldersInfo(false);
					var files = folder.GetFilesInfo(false);
					hasParentDirectory = true;
					// Folders are added before files, and both loops stop at MaxItemsInList rows
					// in total.
					lstFiles = new List<FileData>(folders.Count + files.Count);

					foreach (var folderFound in folders)
					{
						if (lstFiles.Count >= MaxItemsInList)
						{
							showWarningAboutSkippedFiles = true;
							break;
						}
						lstFiles.Add(FileData.Create(folderFound));
					}

					foreach (var fileFound in files)
					{
						if (lstFiles.Count >= MaxItemsInList)
						{
							showWarningAboutSkippedFiles = true;
							break;
						}
						lstFiles.Add(FileData.Create(fileFound));
					}
				}
				else if (item.IsFile)
				{
					var file = item.CheckedAsFile;
					// The stream is kept open in the field, because a zip archive opened on it
					// reads from it for as long as it is browsed.
					this.fileStream = file.OpenStreamForReading(null, true);
					// The first 8 bytes are read to choose the file type by its signature; the
					// position is then reset so every reader starts at byte 0.
					byte[] archMask = new byte[8];

					if (this.fileStream.Read(archMask, 0, archMask.Length) != archMask.Length)
						throw new UserException(BakExApplication.GetLocStr("Page_Restore_errCannotReadFile"));
					this.fileStream.SetPosition(0);

					// "PK" at the start, matched in either case, is taken as a zip archive.
					if ((archMask[0] == 'P' || archMask[0] == 'p') && (archMask[1] == 'K' || archMask[1] == 'k'))
					{
						this.ErrorHandler.AddPathToHistory(this, PathUtils.Windows.GetParentFromPartialPath(this.path));
						try
						{
							// The final false makes the archive take ownership of the stream, so
							// disposing the archive closes it too.
							this.zipArchive = new ZipArchive(this.fileStream, ZipArchiveMode.Read, false);
							// Entries are all shown with the archive file's own last write time,
							// not their own.
							var fileLastWrite = file.GetLastWriteTimeUtc(null).ToLocalTime();
							var pathParts = new List<KeyValuePair<string, string>>(32);
							// Built with WindowsComparer so folder keys match regardless of case.
							var tree = new Dictionary<string, List<FileData>>(1031, PathUtils.WindowsComparer);
							foreach (ZipArchiveEntry e in this.zipArchive.Entries)
							{
								// An entry whose name ends with a separator is a folder entry.
								char lastChar = e.FullName.Last();
								bool isDirectory = PathUtils.Windows.IsSeparator(lastChar);
								SplitArchivePath(FileData.FixArchivePath(e.FullName, PathUtils.ZipWindows), pathParts);

								// Walks the pairs from SplitArchivePath: at level p,
								// pathParts[p].Key is the parent folder and pathParts[p+1] the
								// child to add. For "a/b/c.txt", "a" goes under "", "b" under "a",
								// and "c.txt" under "a/b".
								for (int p = 0; p == 0 || (p + 1 < pathParts.Count); p++)
								{
									// === the subPath already exists or must be created ===
									var pair = pathParts[p];
									List<FileData> subTree = null;
									// Parent folders get a list of their own the first time any
									// entry passes through them.
									if (!tree.TryGetValue(pair.Key, out subTree))
										tree[pair.Key] = subTree = new List<FileData>(256);
									int index = 0;

									// === the subPath still must be created (if does not exist yet) ===
									if (!FilePanel.BinarySearch(subTree, pathParts[p + 1].Value, false, PathUtils.WindowsComparer, out index))
									{
										// BinarySearch gives the insertion point on a miss, which
										// keeps the list sorted without sorting after every
										// insert.
										bool indexHasResult = index >= 0 && index <= subTree.Count;
										// Only the last level can be a file; every level above it
										// is a folder whatever the entry is.
										bool isDirectoryChecked = (p + 1 == pathParts.Count - 1) ? isDirectory : true;
										// This break only stops adding levels for the current
										// entry; the loop over entries goes on.
										if (subTree.Count >= FilePanel.MaxItemsInList)
										{
											showWarningAboutSkippedFiles = true;
											break;
										}
										// Folders show "----" as size and carry no entry; files
										// get their uncompressed length formatted with the UI
										// culture and keep the entry for extraction.
										subTree.Insert(indexHasResult ? index: subTree.Count, new FileData(
											this.path, FileData.FixArchivePath(pathParts[p + 1].Key, PathUtils.ZipWindows), null,
											FileData.FixArchivePath(pathParts[p + 1].Value, PathUtils.ZipWindows),
											isDirectoryChecked ? "----" : e.Length.ToString("N0", CultureInfo.CurrentUICulture),
											fileLastWrite.ToString("yyyy-MM-dd HH:mm:ss"), isDirectoryChecked ? null : e, isDirectoryChecked));
										if (!indexHasResult)
										{
											// SHould not be needed - but just in case ...
											DebugAssert.TestCode(false, "AAHC");

											subTree.Sort(FileData.ComparerFullPath.Singleton);
										}
										// Checks that the list stays strictly ascending, which
										// rules out duplicate names in one folder.
										for (int i = 1; i < subTree.Count; i++)
											ShipAssert.TestCode(PathUtils.WindowsComparer.Compare(subTree[i - 1].FullPath, subTree[i].FullPath) < 0, "AAHB");
									}
								}
							}

							// converting
							var treeConverted = new List<KeyValuePair<string, RoArr<FileData>>>(tree.Count);
							foreach (KeyValuePair<string, List<FileData>> kvp in tree)
							{
								treeConverted.Add(new KeyValuePair<string, RoArr<FileData>>(kvp.Key, new RoArr<FileData>(kvp.Value)));
							}
							// The tree becomes read-only once built, and the fast path above reads
							// it on later navigation.
							this.dicArchiveTree = new RoDic<string, RoArr<FileData>>(treeConverted);

							// Opening the archive without a sub path shows its root.
							this.subPath = this.subPath ?? string.Empty;
							RoArr<FileData> results = default;
							if (!this.dicArchiveTree.TryGetValue(this.subPath, out results) || results.IsNull)
								throw new UserException(BakExApplication.GetLocStr("Page_Restore_errInvalidPath"));
							lstFiles = new List<FileData>(results);
						}
						catch (Exception)
						{
							// Any failure while reading the archive closes both the archive and
							// its file before rethrowing.
							Util.VerySafeDispose(ref this.zipArchive);
							Util.VerySafeDispose(ref this.fileStream);
							throw;
						}
					}
					else if ((archMask[0] == 'E' || archMask[0] == 'e') && (archMask[1] == 'N' || archMask[1] == 'n')
						&& (archMask[2] == 'C' || archMask[2] == 'c') && (archMask[3] == 'S' || archMask[3] == 's')
						&& (archMask[4] == 'G' || archMask[4] == 'g'))
					{
						// --- extraction here ---

						if (newSubPath != null)
							throw new UserException(BakExApplication.GetLocStr("Page_Restore_errInvalidPath"));

						// Files starting with "ENCSG" in either case are encrypted files; they are
						// decrypted to a new file and are not listed.
						this.openingEncFile = true;
						// Before the panel is initialized no password dialog may be shown, so this
						// path stops with an error.
						if (!this.isInitialized)
							throw new CodeException("AAHA");
						this.ErrorHandler.AddPathToHistory(this, PathUtils.Windows.GetParentFromPartialPath(this.path));
						// Empty means no file was made yet; it is replaced by the target path once
						// decryption completes.
						newFileCreated = string.Empty;

						// === choose the password and the target file ===
						string password = null;
						string targetFile = null;
						targetFile = mirrorPath != null ? PathUtils.Windows.SafeConcat(mirrorPath, System.IO.Path.GetFileName(this.path)) : this.path;
						// A name ending in ".bakex-encd" loses that suffix, so
						// "C:\b\Doc.txt.bakex-encd" proposes "C:\b\Doc.txt"; any other name gets
						// ".bakex-decd" appended.
						if (targetFile.Length > ".bakex-encd".Length && targetFile.EndsWith(".bakex-encd", PathUtils.WindowsComparison)
							&& !PathUtils.Windows.IsSeparator(targetFile.Last(".bakex-encd".Length)))
							targetFile = targetFile.RemoveLast(".bakex-encd".Length);
						else
							targetFile += ".bakex-decd";

						var dialogPassword = new DlgDecryptFile();
						dialogPassword.SetData(this.ParentPage, targetFile, overwritePolicy);
						if (!UiUtil.ShowDialog(UiUtil.GetWindow(this.DataGrid), dialogPassword))
						{
							// On cancel the location is put back, because the fields were already
							// set to the file before the dialog.
							this.path = oldPath;
							this.subPath = oldSubPath;
							return null; // now operation at all
						}
						password = dialogPassword.Password;
						targetFile = dialogPassword.TargetFile;
						overwritePolicy = dialogPassword.OverwritePolicy;

						// === to prevent overwrites in nested lambdas ===
						byte[] rgBuffer = new byte[FilePanel.DefaultBufferSize];
						EncStream encStream;
						// Reads the encrypted data from the archive stream kept in the field; it
						// starts at position 0 because of the earlier SetPosition.
						encStream = EncStream.OpenForRead(null, fileStream, FilePos.None, true, password, EncSalting.GetDefaultSalt1(), EncSalting.GetDefaultSalt2(), EncSalting.GetDefaultSalt3(), EncSalting.GetDefaultSalt4());
						try
						{
							// The decrypted data starts with the plain length as a long.
							long fileSize = new StreamUtil().ReadLong(encStream);
							// A negative length, or one longer than the encrypted file, means a
							// wrong password or a damaged file, so the signature check on disposal
							// is skipped.
							if (fileSize < 0 || fileSize > fileStream.Length)
							{
								encStream.DontCheckSignatureWhenDisposing = true;
								throw new UserException(BakExApplication.GetLocStr("Page_Restore_errInvalidEncFile"));
							}
							// === to prevent overwrites in nested lambdas ===
							PelretoFileInfo fileTarget = new PelretoFileInfo(targetFile);
							Stream fsTarget = null;
							try
							{
								fsTarget = fileTarget.CreateNewStream(null, overwritePolicy, false, false, true);
								using (fsTarget)
								{
									var fileTask = new FileTask();
									Thread thread = FileTask.StartGuardedThread(() =>
									{
										double totalInv = 1d / fileSize; // % to total progress
										double progress = 0;

										while (fileSize > 0)
										{
											// Never asks for more than the bytes still owed, so
											// reading stops exactly at the stated length.
											int readNow = unchecked((int)Math.Min(rgBuffer.Length, fileSize));
											readNow = encStream.Read(rgBuffer, 0, readNow);
											if (readNow <= 0)
												break;

											fsTarget.Write(rgBuffer, 0, readNow);
											fileSize -= readNow;

											progress += readNow;
											fileTask.ThrowIfStopSignal();
											fileTask.SetProgress((float)(progress * totalInv));
										}

										fileTask.ThrowIfStopSignal();
										fileTask.SetProgress(1);
									});

									DlgTaskProgress.Show(UiUtil.GetWindow(this.DataGrid), thread, fileTask, FilePanel.ProgressDlgDefaultWait);
									// Bytes still owed after the loop mean the data ended early,
									// so the file is invalid.
									if (fileSize != 0)
									{
										encStream.DontCheckSignatureWhenDisposing = true;
										throw new UserException(BakExApplication.GetLocStr("Page_Restore_errInvalidEncFile"));
									}
								}

								// === closing ===
								fsTarget = null;
							}
							catch (Exception ex)
							{
								if (fsTarget != null)
									fileTarget.TryDelete(null, true);
								// The decryption stream was not read to its end, so its signature
								// check on disposal is turned off.
								encStream.DontCheckSignatureWhenDisposing = true;
								if (Util.IsExceptionFileAlreadyExists(ex))
									throw new UserException(BakExApplication.GetLocStr("Page_Restore_errFileAlreadyExists"), ex);
								throw;
							}
						}
						finally
						{
							if (encStream != null)
								encStream.Dispose();
						}

						// Not empty from here on, so the check after the branches puts back the
						// old location and returns this path.
						newFileCreated = targetFile ?? string.Empty;
					}
					else
					{
						// --- extraction here ---

						if (newSubPath != null)
							throw new UserException(BakExApplication.GetLocStr("Page_Restore_errInvalidPath"));

						// === choose the target file ===
						string targetFile = null;
						// Any other file is copied as it is; the dialog proposes the same name in
						// the mirror path, or the file itself.
						targetFile = mirrorPath != null ? PathUtils.Windows.SafeConcat(mirrorPath, System.IO.Path.GetFileName(this.path)) : this.path;
						var dialogPassword = new DlgCopyFiles();
						dialogPassword.SetData(this.ParentPage, string.Empty, targetFile, false, overwritePolicy);
						if (!UiUtil.ShowDialog(UiUtil.GetWindow(this.DataGrid), dialogPassword))
						{
							this.path = oldPath;
							this.subPath = oldSubPath;
							return null; // now operation at all
						}
						// The lock flag and the overwrite policy come from the dialog and apply to
						// the target only.
						bool trgLock = dialogPassword.TargetLock;
						targetFile = dialogPassword.TargetPath;
						overwritePolicy = dialogPassword.OverwritePolicy;

						// === to prevent overwrites in nested lambdas ===
						var fileTarget = new PelretoFileInfo(targetFile);
						Stream fsTarget = null;
						try
						{
							// Writing to a shadow copy volume is refused before anything is
							// opened.
							if (Win32Path.IsAbsolutePath_Volume_Vss(targetFile))
								throw new UserException(BakExApplication.GetLocStr("TaskMgr_errNoVssWriting"));

							byte[] rgBuffer = new byte[FilePanel.DefaultBufferSize];
							// A sector-level target (a volume or drive) is opened for writing in
							// place; any other target is created under the overwrite policy.
							fsTarget = Win32Path.IsAbsolutePath_SectorLevel(targetFile) ? fileTarget.OpenStreamForWriting(null, true) : fileTarget.CreateNewStream(null, overwritePolicy, false, false, trgLock);
							using (fsTarget)
							{
								// The 8 signature bytes were read from this same stream, so it is
								// rewound before copying.
								this.fileStream.SetPosition(0);

								var fileTask = new FileTask();
								Thread thread = FileTask.StartGuardedThread(() =>
								{
									// Reads run from the stream field, which stays open as long as
									// the panel shows this file.
									double totalInv = 1d / this.fileStream.Length;
									double progress = 0;

									while (true)
									{
										int readNow = this.fileStream.Read(rgBuffer, 0, rgBuffer.Length);
										if (readNow > 0)
											fsTarget.Write(rgBuffer, 0, readNow);

										if (readNow < rgBuffer.Length)
											break;

										progress += readNow;
										fileTask.ThrowIfStopSignal();
										fileTask.SetProgress((float)(progress * totalInv));
									}

									fileTask.ThrowIfStopSignal();
									fileTask.SetProgress(1);
								});

								DlgTaskProgress.Show(UiUtil.GetWindow(this.DataGrid), thread, fileTask, FilePanel.ProgressDlgDefaultWait);
							}

							// === closing ===
							fsTarget = null;

							newFileCreated = targetFile ?? string.Empty;
						}
						catch (Exception ex)
						{
							if (fsTarget != null)
								fileTarget.TryDelete(null, true);

							if (Util.IsExceptionFileAlreadyExists(ex))
								throw new UserException(BakExApplication.GetLocStr("Page_Restore_errFileAlreadyExists"), ex);
							throw;
						}
					}
				}
				else if (!item.IsNull)
				{
					// The item exists but is neither a file nor a folder.
					throw new UserException(BakExApplication.GetLocStr("Page_Restore_errInvalidStorageItemType"));
				}
				else
				{
					// When the parent folder exists the message names the missing file; otherwise
					// the whole path is reported as invalid.
					bool canGoUpOneLevel = false;

					try
					{
						string upperPath = null;
						string upperFileName = null;
						PathUtils.Windows.ExtractParentFromAbsolutePath(this.path, out upperPath, out upperFileName);
						canGoUpOneLevel = PathUtils.Windows.IsAbsolutePath(upperPath) && new PelretoFolderInfo(upperPath).Exists();
					}
					catch (Exception ex)
					{
						if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
							throw;
					}

					throw new UserException(string.Format(BakExApplication.GetLocStr(canGoUpOneLevel ? "Page_Restore_errFileNotFound" : "Page_Restore_errInvalidPath"), this.path));
				}

				// A file was extracted or decrypted, so the listing stays where it was; an empty
				// result becomes null.
				if (newFileCreated != null)
				{
					this.path = oldPath;
					this.subPath = oldSubPath;
					return newFileCreated.Length > 0 ? newFileCreated : null;
				}
			}

			// No branch produced a listing.
			if (lstFiles == null)
				throw new UserException(BakExApplication.GetLocStr("Page_Restore_errCannotOpenThisTypeOfFile"));

			// Rows are sorted by FileData's own ordering before the ".." row is put in front.
			lstFiles.Sort((f1, f2) => f1.CompareTo(f2));
			// Disk paths shorter than 4 characters, such as "C:\", are roots and get no ".." row;
			// inside an archive there is always one.
			if ((hasParentDirectory && this.path.Length >= 4) || this.subPath != null)
				lstFiles.Insert(0, new FileData(subPath != null ? this.path : null, "..", null, true));

			// The combo box text and the grid are updated only once the new location has opened.
			UpdateComboBoxText();
			DataGrid.ItemsSource = lstFiles;
			if (lstFiles.Count > 0)
				DataGrid.SelectedIndex = 0;

			if (showWarningAboutSkippedFiles)
				UiUtil.MsgBoxWarning(UiUtil.GetWindow(this.DataGrid), BakExApplication.GetLocStr("App_warningFileListTruncated"));
			return string.Empty;
		}

		/// <summary>
		/// Returns -1 when the dialog is cancelled, otherwise the caller's list count minus the
		/// failure records, which can also come from files found inside selected folders.
		/// </summary>
		internal int CopySelectedFiles(List<FileData> lstSources, bool overwriteSelection, string targetPath, bool isExtracting)
		{
			bool isOneFile = false;
			string sourcePath = string.Empty;

			// A single plain disk file lets the dialog edit the source path as well as the target.
			if (lstSources.SafeCount() == 1 && !lstSources[0].IsFolder && lstSources[0].BasePath == null)
			{
				isOneFile = true;
				sourcePath = lstSources[0].FullPath;
			}

			var dlg = new DlgCopyFiles();
			dlg.SetData(this.ParentPage, sourcePath, targetPath, isExtracting, overwritePolicy);
			if (!UiUtil.ShowDialog(UiUtil.GetWindow(this.DataGrid), dlg))
				return -1;

			bool lockSource = dlg.SourceLock;
			bool lockTarget = dlg.TargetLock;
			targetPath = dlg.TargetPath;
			overwritePolicy = dlg.OverwritePolicy;

			// If the user changed the source path, the row is rebuilt for it, and marked as a
			// folder when the new path is an existing directory.
			if (isOneFile && !string.IsNullOrEmpty(sourcePath) && !string.Equals(sourcePath, dlg.SourcePath, StringComparison.Ordinal))
			{
				sourcePath = dlg.SourcePath;
				lstSources[0] = lstSources[0].SetNewFullPath(sourcePath, Win32Path.IsAbsolutePath_FileLevel(sourcePath) && Directory.Exists(sourcePath));
			}

			var lstFailed = new List<KeyValuePair<FileData, Exception>>(16);
			var fileTask = new FileTask();
			// Copying runs on a worker thread; no backup flags and no password, since this is a
			// plain copy.
			Thread thread = FileTask.StartGuardedThread(() => _CopySelectedFiles(fileTask, lstSources, overwriteSelection, lstFailed, targetPath, default(BackupFlags), default(BackupFlags), null, isExtracting, false, overwritePolicy, lockSource, lockTarget, false));
			DlgTaskProgress.Show(UiUtil.GetWindow(this.DataGrid), thread, fileTask, FilePanel.ProgressDlgDefaultWait);

			if (lstFailed.Count > 0)
			{
				var dlgFailed = new DlgFailedFiles();
				dlgFailed.SetData(GetFailedFilesTexts(lstFailed));
				UiUtil.ShowDialog(UiUtil.GetWindow(this.DataGrid), dlgFailed);
			}

			return lstSources.Count - lstFailed.Count;
		}

		/// <summary>
		/// Same flow as CopySelectedFiles, but the dialog also supplies backup flags for files and
		/// folders, a password and lock choices, and restore mode is on.
		/// </summary>
		internal int RestoreSelectedFiles(List<FileData> lstSources, bool overwriteSelection, string targetPath, bool isExtracting)
		{
			var dlg = new DlgRestoreFiles();
			dlg.SetData(this.ParentPage, targetPath, overwritePolicy);
			if (!UiUtil.ShowDialog(UiUtil.GetWindow(this.DataGrid), dlg))
				return -1;

			targetPath = dlg.TargetPath;
			overwritePolicy = dlg.OverwritePolicy;

			var lstFailed = new List<KeyValuePair<FileData, Exception>>(16);
			var fileTask = new FileTask();
			// The last argument keeps the copy going after single failures; those are gathered in
			// lstFailed.
			Thread thread = FileTask.StartGuardedThread(() => _CopySelectedFiles(fileTask, lstSources, overwriteSelection, lstFailed, targetPath, dlg.FlagsForFiles, dlg.FlagsForFolders, dlg.Password, isExtracting, true, dlg.OverwritePolicy, dlg.SourceLock, dlg.TargetLock, false));
			DlgTaskProgress.Show(UiUtil.GetWindow(this.DataGrid), thread, fileTask, FilePanel.ProgressDlgDefaultWait);

			if (lstFailed.Count > 0)
			{
				var dlgFailed = new DlgFailedFiles();
				dlgFailed.SetData(GetFailedFilesTexts(lstFailed));
				UiUtil.ShowDialog(UiUtil.GetWindow(this.DataGrid), dlgFailed);
			}

			return lstSources.Count - lstFailed.Count;
		}

		/// <summary>
		/// Runs on the worker thread. It filters the selection, expands folders into their files
		/// and subfolders, orders the items so parents come first, then copies each with CopyFile
		/// and records failures instead of stopping unless stopOnError is set.
		/// </summary>
		private void _CopySelectedFiles(FileTask fileTask, List<FileData> lstSources, bool overwriteSelection, List<KeyValuePair<FileData, Exception>> lstFailed, string targetPath, BackupFlags flagsForFiles, BackupFlags flagsForFolders, string password, bool isExtracting, bool isRestoring, OverwritePolicy overwritePolicy, bool srcLock, bool trgLock, bool stopOnError)
		{
			// The target must resolve to an absolute path before anything is copied.
			targetPath = PathUtils.Windows.GetAbsolutePath(targetPath, false);
			if (!PathUtils.Windows.IsAbsolutePath(targetPath))
				throw new UserException(BakExApplication.GetLocStr("App_Err_InvalidTargetPath"));

			// Keeps selected rows, or all rows when overwriteSelection is set, and never the ".."
			// row.
			var lstSelected = new List<FileData>(lstSources.Count);
			for (int i = 0; i < lstSources.Count; i++)
			{
				var fileData = lstSources[i];
				if ((fileData.IsSelected || overwriteSelection) && !fileData.IsParentDirectory)
					lstSelected.Add(fileData);
			}
			lstSources = lstSelected;

			// Only the originally selected items are expanded; files added below are not visited
			// again.
			int lstSourcesBeforeExtend = lstSources.Count;

			List<FileData> lstSubFolders = null;
			for (int i = 0; i < lstSourcesBeforeExtend; i++)
			{
				var fileData = lstSources[i];
				if (fileData.IsFolder)
				{
					ShipAssert.TestCode(fileData.FullPath != null && fileData.ZipEntry == null, "ABPJ");

					// A null BasePath means a disk folder: every file and subfolder under it is
					// listed, with the folder's parent as the root so the folder name is kept in
					// the target.
					if (fileData.BasePath == null)
					{
						ShipAssert.TestCode(this.zipArchive == null, "ABPI");
						string baseRootPath = PathUtils.Windows.FastTrimSepEnd(System.IO.Path.GetDirectoryName(fileData.FullPath));

						var lstSubFiles = Directory.GetFiles(fileData.FullPath, "*.*", SearchOption.AllDirectories);
						var lstSubFolders2 = Directory.GetDirectories(fileData.FullPath, "*.*", SearchOption.AllDirectories);
						if (lstSubFolders == null)
							lstSubFolders = new List<FileData>(lstSubFiles.Length);
						foreach (string fsiSub in lstSubFiles)
							lstSources.Add(new FileData(null, fsiSub, baseRootPath, false));
						foreach (string fsiSub in lstSubFolders2)
							lstSubFolders.Add(new FileData(null, fsiSub, baseRootPath, true));
					}
					else // B A C K U P flags will be false here
					{
						ShipAssert.TestCode(this.zipArchive != null, "ABPH");

						// Zip folders take every entry below the folder path, rooted at the
						// folder's parent inside the archive.
						string fileBaseRootPath = PathUtils.ZipWindows.FastTrimSep(fileData.FullPath.Substring(0, Math.Max(0, PathUtils.ZipWindows.GetIndexOfLastSeparator(fileData.FullPath))));
						foreach (var entry in this.zipArchive.Entries)
						{
							var name = entry.FullName;
							// The separator check after the prefix keeps "docs2/x" from matching
							// the folder "docs".
							// Directory entries ("docs/sub/", in other tools' zips) have an empty Name and
							// make no file row; the files below them are still taken with their paths.
							if (name.Length > fileData.FullPath.Length && name.StartsWith(fileData.FullPath, PathUtils.WindowsComparison)
								&& PathUtils.Windows.IsSeparator(name[fileData.FullPath.Length]) && entry.Name.Length > 0)
							{
								// Each entry keeps its ZipEntry so CopyFile reads from the archive
								// rather than from disk.
								lstSources.Add(new FileData(fileData.BasePath, name, fileBaseRootPath, entry.Name, string.Empty, string.Empty, entry, false));
							}
						}
					}
				}
			}

			// When restoring, a folder that has a "Name.bakex-rawd" or
			// "Name.bakex-rawd.bakex-encd" file beside it is restored from that file, so the
			// folder itself is left out.
			if (lstSubFolders != null && isRestoring)
			{
				// Keys are folder paths with the raw suffix removed: "C:\b\Docs.bakex-rawd" marks
				// "C:\b\Docs".
				var dicRawds = new Dictionary<string, bool>(lstSources.Count, PathUtils.WindowsComparer);
				foreach (FileData fileData in lstSources)
				{
					if (!fileData.IsFolder && fileData.FullPath != null)
					{
						if (fileData.FullPath.EndsWith(".bakex-rawd.bakex-encd"))
						{
							dicRawds[fileData.FullPath.Substring(0, fileData.FullPath.Length - ".bakex-rawd.bakex-encd".Length)] = true;
						}
						else if (fileData.FullPath.EndsWith(".bakex-rawd"))
						{
							dicRawds[fileData.FullPath.Substring(0, fileData.FullPath.Length - ".bakex-rawd".Length)] = true;
						}
					}
				}

				// Excluded top-level folders are set to null rather than removed, which keeps the
				// indexes stable; the sort below moves the nulls to the end.
				for (int i = lstSourcesBeforeExtend - 1; i >= 0; i--)
				{
					var fileData = lstSources[i];
					if (fileData.IsFolder && fileData.FullPath != null && dicRawds.ContainsKey(fileData.FullPath))
						lstSources[i] = null;
				}

				// Subfolders from disk folders are added last, except those marked raw above.
				foreach (var fileData in lstSubFolders)
					if (fileData.FullPath == null || !dicRawds.ContainsKey(fileData.FullPath))
						lstSources.Add(fileData);
			}
			else if (lstSubFolders != null)
			{
				lstSources.AddRange(lstSubFolders);
			}

			// Nulls sort last; items are then ordered by base path length and full path length, so
			// a folder comes before anything inside it.
			lstSources.Sort((f1, f2) =>
			{
				if (object.ReferenceEquals(f1, f2))
					return 0;

				// For f1 null and f2 not, the result is 1 - 0 = 1, placing f1 after f2.
				long result = (f1 == null ? 1 : 0) - (f2 == null ? 1 : 0);
				if (result == 0)
					result = f1.BasePath.SafeLength() - f2.BasePath.SafeLength();
				if (result == 0)
					result = f1.FullPath.SafeLength() - f2.FullPath.SafeLength();

				if (result < 0)
					return -1;
				else if (result > 0)
					return 1;
				else
					return 0;
			});

			// Counts the nulls at the end of the sorted list and removes them all in one call.
			int pos = 0;
			while (pos < lstSources.Count && lstSources[lstSources.Count - pos - 1] == null)
				pos++;
			if (pos != 0)
				lstSources.RemoveRange(lstSources.Count - pos, pos);

			if (lstSources.Count == 0)
			{
				DebugAssert.TestCode(false, "ABPG");
				return;
			}

			// Only a single item may be written to the target path itself: a file-level path that
			// is not an existing folder, or a volume or drive.
			bool isTargetOneFile = false;
			if (lstSources.Count == 1)
			{
				if (Win32Path.IsAbsolutePath_FileLevel(targetPath))
					isTargetOneFile = !new PelretoFolderInfo(targetPath).Exists();
				else if (Win32Path.IsAbsolutePath_SectorLevel(targetPath))
				{
					if (Win32Path.IsAbsolutePath_Volume_Vss(targetPath))
						throw new UserException(BakExApplication.GetLocStr("TaskMgr_errNoVssWriting"));
					isTargetOneFile = true;
				}
			}

			// Shared across all items so drive information is fetched at most once, lazily.
			var lazyDrives = new FlowController(null, null);
			var rgBuffer = new byte[FilePanel.DefaultBufferSize];
			// Each item is worth 1/count of the total progress; CopyFile adds its own part within
			// that share.
			double totalInv = 1d / lstSources.Count;
			double progress = 0;

			for (int i = 0; i < lstSources.Count; i++)
			{
				fileTask.ThrowIfStopSignal();
				ShipAssert.TestCode(i == 0 || !isTargetOneFile, "AAUS");
				var fileData = lstSources[i];
				try
				{
					string targetPathReal = targetPath;
					// A volume copied into an existing folder becomes a file named after the
					// volume or drive.
					if (!isTargetOneFile && Win32Path.IsAbsolutePath_FileLevel(targetPath) && Win32Path.IsAbsolutePath_SectorLevel(fileData.FullPath) && Directory.Exists(targetPath))
					{
						targetPathReal = PathUtils.Windows.SafeConcat(targetPath, TargetRun.GetVolumeOrDriveDefaultName(fileData.FullPath, lazyDrives.LazyDrives));
					}
					else if (!isTargetOneFile)
					{
						// Otherwise the item's path below its root is appended to the target; zip
						// paths have their separators turned into Windows ones first.
						string subPath = fileData.SubPath;
						if (fileData.BasePath != null)
							subPath = subPath.Replace(PathUtils.ZipWindows.SepMainChar, PathUtils.Windows.SepMainChar);
						targetPathReal = PathUtils.Windows.SafeConcat(targetPath, subPath);
						// An archive path that resolves outside the target folder, for example one
						// with a "..\" segment, is rejected.
						if (fileData.BasePath != null && !IsPathInsideFolder(targetPath, targetPathReal))
							throw new UserException(BakExApplication.GetLocStr("Page_Restore_errInvalidPath"));
					}
					CopyFile(lstFailed, lazyDrives, fileTask, totalInv, fileData, targetPathReal, fileData.IsFolder ? flagsForFolders : flagsForFiles, password, rgBuffer, isRestoring, overwritePolicy, srcLock, trgLock);
				}
				catch (Exception ex)
				{
					// The failure is recorded against the item and the loop continues, unless the
					// exception must be rethrown.
					lstFailed?.Add(new KeyValuePair<FileData, Exception>(fileData, ex));
					if (stopOnError || Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
						throw;
				}

				progress++;
				fileTask.ProgressTotal = (float)(progress * totalInv);
			}
		}

		/// <summary>
		/// Copies one item. Folders are created, and get their attributes when restored from disk.
		/// Files are read from a zip entry or a disk path, decrypted when restoring a ".bakex-encd"
		/// file, written raw when restoring ".bakex-rawf" or ".bakex-rawd", and copied with
		/// progress; a partial target is deleted on failure.
		/// </summary>
		private static void CopyFile(List<KeyValuePair<FileData, Exception>> _lstFailed, FlowController _flowCtrl, FileTask _fileTask, double _totalInv, FileData _source, string _target, BackupFlags _flags, string _password, byte[] _buffer, bool _isRestoring, OverwritePolicy _overwritePolicy, bool _srcLock, bool _trgLock)
		{
			string targetPathAbs = PathUtils.Windows.GetAbsolutePath(_target, false);
			if (!PathUtils.Windows.IsAbsolutePath(targetPathAbs))
				throw new UserException(BakExApplication.GetLocStr("App_Err_InvalidTargetPath"));

			_target = targetPathAbs;
			if (_source.BasePath == null)
			{
				if (!PathUtils.Windows.IsAbsolutePath(_source.FullPath))
					throw new UserException(BakExApplication.GetLocStr("App_Err_InvalidSourcePath"));
			}

			// ProgressTotal at entry marks where this item's share starts.
			_fileTask.ProgressCurrent = 0;
			double parentProgress = _fileTask.ProgressTotal;
			bool srcIsOnVol = Win32Path.IsAbsolutePath_SectorLevel(_source.FullPath);
			bool trgIsOnVol = Win32Path.IsAbsolutePath_SectorLevel(_target);
			// Writing onto a volume or drive is only allowed with a policy that overwrites in
			// every case.
			if (trgIsOnVol && !_overwritePolicy.IsOverwrite_Any_Any)
				throw new UserException(BakExApplication.GetLocStr("App_errVolumesDrivesOverwritePolicy"));
			// A folder cannot become the contents of a volume or drive unless it is one itself.
			if (trgIsOnVol && !srcIsOnVol && _source.IsFolder)
				throw new UserException(BakExApplication.GetLocStr("App_errCannotCopyFolderVolumeDrive"));

			_fileTask.ThrowIfStopSignal();
			FileSystemInfo dirFileInfo = null;
			var targetFile = new PelretoFileInfo();
			Stream targetStream = null;

			try
			{
				if (_source.IsFolder)
				{
					ShipAssert.TestCode(!trgIsOnVol, "ABZI");
					// Folders are only created; the return below skips all stream handling.
					Directory.CreateDirectory(_target);

					// === sets the attributes (compress and encrypt) after creating the folder ===
					if (_isRestoring && _source.BasePath == null && !srcIsOnVol && !trgIsOnVol)
					{
						// When the bak file format is not in use, the source folder's own
						// encrypted and compressed attributes decide what is applied.
						bool doEnc = false, doZip = false;
						if (!_flags.HasFlag_UseBakFileFormat)
						{
							dirFileInfo = new DirectoryInfo(_source.FullPath);
							doEnc = (dirFileInfo.Attributes & FileAttributes.Encrypted) != 0;
							doZip = (dirFileInfo.Attributes & FileAttributes.Compressed) != 0;
						}
						Win32Path.CheckAndApplyFileSystemProperties(_source.FullPath, _target, _flags, isFolder: true, isOpened: false, doEnc, doZip);
					}
					return;
				}

				targetFile = new PelretoFileInfo(_target);
				DebugAssert.TestCode(string.Equals(targetFile.FullPath, _target, StringComparison.OrdinalIgnoreCase), "ABZH");
				try
				{
					// Missing parent folders of the target are created first; a volume target has
					// no parent to create.
					if (!trgIsOnVol)
					{
						var targetParent = targetFile.TryGetParent();
						ShipAssert.TestCode(!targetParent.IsNull, "ABPF");
						if (!targetParent.Exists())
							targetParent.Create();
					}
				}
				catch (Exception pex)
				{
					if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref pex))
						throw pex;
					// Other failures while preparing the parent are wrapped with a code.
					throw new CodeException("ABPE", pex);
				}

				int FlagBackupExtension = 0;
				bool isEncrypted = false;
				long srcZipFileDataLength = -1;
				object rawSource = null;

				// A zip entry is read through its own stream; otherwise the source path is opened
				// with the shared controller and the source lock choice.
				Stream srcStreamDirect = _source.ZipEntry?.Open();
				if (srcStreamDirect == null)
					srcStreamDirect = new PelretoFileInfo(_source.FullPath).OpenStreamForReading(_flowCtrl, _srcLock);

				try
				{
					// Is encryption required?
					if (!srcIsOnVol && _isRestoring && _source.Name.EndsWith(".bakex-encd", PathUtils.WindowsComparison))
					{
						isEncrypted = true;
						// FlagBackupExtension counts how many characters of backup suffixes the
						// target name will lose; each suffix here is 11 characters.
						FlagBackupExtension += ".bakex-encd".Length;
					}

					// For encrypted sources every later read goes through this stream; otherwise
					// it stays null and the raw stream is used.
					using (EncStream encStream = !isEncrypted ? null : EncStream.OpenForRead(_flowCtrl, srcStreamDirect, FilePos.None, true, _password, EncSalting.GetDefaultSalt1(), EncSalting.GetDefaultSalt2(), EncSalting.GetDefaultSalt3(), EncSalting.GetDefaultSalt4()))
					{
						bool forceNoEnc = false;
						Stream srcStreamCrypto = encStream ?? srcStreamDirect;

						// Check the encryption signature
						if (encStream != null)
						{
							// Quick check
							if (encStream.Read(_buffer, 0, 2 * sizeof(int)) == 2 * sizeof(int))
								srcZipFileDataLength = BitConverter.ToInt64(_buffer, 0);
							// A length that is negative, was not read, or is larger than the
							// source means a wrong password or damaged data.
							if (srcZipFileDataLength < 0 || srcZipFileDataLength > FilePanel.SafeGetStreamLength(srcStreamDirect, _source.ZipEntry))
							{
								encStream.DontCheckSignatureWhenDisposing = true;
								throw new UserException(BakExApplication.GetLocStr("Page_Restore_errInvalidEncFile"));
							}
						}

						// Check extensions and/or signatures
						bool isRawDisk = false, isRawFolder = false;
						if (_isRestoring)
						{
							// The raw suffixes are tested with the encrypted suffix length
							// skipped, so "Data.bakex-rawd.bakex-encd" counts as a raw folder.
							isRawDisk = (_source.Name.EndsWithSkip(".bakex-rawf", PathUtils.WindowsComparison, FlagBackupExtension));
							isRawFolder = !isRawDisk && (_source.Name.EndsWithSkip(".bakex-rawd", PathUtils.WindowsComparison, FlagBackupExtension));

							if (isRawDisk || isRawFolder)
							{
								// Raw backups pass their (decrypted) stream to CreateNewStream,
								// and default to the bak file format with file contents when no
								// such flag is set.
								rawSource = srcStreamCrypto;
								if (!_flags.HasFlag_UseBakFileFormat)
									_flags = new BackupFlags(BackupFlagId.UseBakFileFormat | BackupFlagId.FileContents);

								if (isRawDisk)
									FlagBackupExtension += ".bakex-rawf".Length;
								else if (isRawFolder)
									FlagBackupExtension += ".bakex-rawd".Length;
								else
									throw new CodeException("ABPD");
							}
							else if (_flags.HasFlag_UseBakFileFormat && _source.ZipEntry == null)
							{
								// Checking encryption for files and folders (zipped were skipped as their encryption is not relevant)
								// > If encryption is set, we must not encrypt the destination stream
								if (!forceNoEnc && _flags.HasAllFlags(BackupFlagId.Attr_Encrypted))
								{
									// > When the parent folder has the Enc attr, the stream is read and decrypted, but not encrypted again
									if ((Win32Path.GetAttributes(_source.FullPath, _source.IsFolder, out var dirFileInfo2) & FileAttributes.Encrypted) == FileAttributes.Encrypted)
										forceNoEnc = true;
								}
							}
							else // default behaviour
							{
								// A plain restore of a normal file uses no backup flags.
								_flags = default(BackupFlags);
							}
						}
						else
						{
							// Plain copies never carry backup flags.
							ShipAssert.TestCode(_flags.IsDefault, "ABPC");
						}

						if (FlagBackupExtension > 0)
						{
							// The suffixes are stripped only when the target ends with the source
							// name as a whole path segment: "C:\out\Data.bakex-rawd.bakex-encd"
							// loses 22 characters and becomes "C:\out\Data".
							if (!srcIsOnVol && targetFile.FullPath.EndsWith(_source.Name, PathUtils.WindowsComparison)
								&& (targetFile.FullPath.Length == _source.Name.Length
								|| PathUtils.Windows.IsSeparator(targetFile.FullPath[targetFile.FullPath.Length - _source.Name.Length - 1])))
							{
								ShipAssert.TestCode(FlagBackupExtension <= _source.Name.Length, "ABPB");
								targetFile = new PelretoFileInfo(targetFile.FullPath.Substring(0, targetFile.FullPath.Length - FlagBackupExtension));
								_target = targetFile.FullPath;

							}
						}

						try
						{
							// "Creating file ..."
							if (Win32Path.IsAbsolutePath_Volume_Vss(targetFile.FullPath))
								throw new UserException(BakExApplication.GetLocStr("TaskMgr_errNoVssWriting"));
							BackupFile backupFile = null;
							// Backup flags only reach CreateNewStream for raw sources.
							var flags = (isRawDisk || isRawFolder) ? _flags : BackupFlags.None;
							targetStream = trgIsOnVol ? targetFile.OpenStreamForWriting(_flowCtrl, true) : targetFile.CreateNewStream(_flowCtrl, flags, rawSource, _overwritePolicy, forceNoEnc, false, _trgLock);
							using (targetStream)
							{
								if (_isRestoring && _flags.HasFlag_UseBakFileFormat && !_source.IsFolder && _source.BasePath == null && rawSource == null && !srcIsOnVol && !trgIsOnVol)
									Win32Path.CheckAndApplyFileSystemProperties(_source.FullPath, targetFile.FullPath, _flags, isFolder: false, isOpened: true, encryptedByTheOs: false, compressedByTheOs: false);

								// Contents are copied unless the bak file format is in use without
								// the file contents flag.
								if (!_flags.HasFlag_UseBakFileFormat || _flags.HasFlag_FileContents)
								{
									long streamLen = -1;
									long streamBack = -1;
									// The stream length is taken from the first source that knows
									// it: the decrypted header, the zip entry, a BackupFile, a
									// Win32 stream limit or override, the volume size, or finally
									// the stream itself.
									if (srcZipFileDataLength >= 0)
									{
										if (rawSource == srcStreamCrypto)
										{
											DebugAssert.TestCode(!object.ReferenceEquals(srcStreamCrypto, srcStreamDirect) || _source.ZipEntry == null, "ACDD");
											// Bytes already read from a raw source past its 8-byte
											// header are subtracted from what remains to be
											// copied.
											srcZipFileDataLength -= (srcStreamCrypto.Position - 8);
										}
										streamLen = srcZipFileDataLength;
									}
									else if (_source.ZipEntry != null)
									{
										streamLen = _source.ZipEntry.Length;
										if (rawSource == srcStreamCrypto) // virtual contents of an archive (possibly S M A R T P R E V E N T I O N  chunks)
											streamLen -= 80;
									}
									else if (srcStreamDirect is BackupFile)
									{
										streamLen = ((BackupFile)srcStreamDirect).ContentLength;
									}
									else if (srcStreamCrypto is Win32FileStreamWrapper srcStreamWin32)
									{
										// LengthLimit also caps reading through streamBack;
										// LengthOverride only sets the size used for progress.
										if (srcStreamWin32.LengthLimit >= 0)
											streamLen = streamBack = srcStreamWin32.LengthLimit;
										else if (srcStreamWin32.LengthOverride >= 0)
											streamLen = srcStreamWin32.LengthOverride;
										else if (srcStreamCrypto is LogicalVolumeStreamWrapper)
										{
											string volumeId = null;
											char volLetter = Win32Path.GetAbsoluteVolumePathLetter_NoOldShadow(_source.FullPath, out volumeId);
											LogicalVolume wmiVol = null;
											if (_flowCtrl.LazyDrives.Get().GetForComputer(volumeId).Get().LogicalVolumes.TryGetValue(volLetter, out wmiVol))
											{
												streamLen = wmiVol.Size;
											}
											else
											{
												DebugAssert.TestCode(false, "ABZG");
											}
											DebugAssert.TestCode(streamLen >= 0, "ACAT");
										}
										DebugAssert.TestCode(streamLen >= 0, "ABZF");
									}
									else
									{
										streamLen = FilePanel.SafeGetStreamLength(srcStreamDirect, _source.ZipEntry);
									}
									DebugAssert.TestCode(streamLen >= 0, "ABZE");

									double progress = 0;
									// Math.Max keeps an empty source from dividing by zero.
									double totalInv = 1d / Math.Max(streamLen, 1); // % to total progress
									long srcVirtualReads = 0;

									while (srcZipFileDataLength != 0)
									{
										// A negative length means unknown, so full buffers are
										// read until the stream runs short; a known length is
										// counted down to zero.
										int readNext = (srcZipFileDataLength < 0) ? _buffer.Length : unchecked((int)Math.Min(srcZipFileDataLength, _buffer.Length));
										// With a length limit of 300000 and a 262144-byte buffer,
										// the second read asks for 37856 bytes and the third for
										// 0, which ends the loop.
										if (streamBack >= 0)
											readNext = unchecked((int)Math.Min(readNext, streamBack - srcVirtualReads));
										int readNow = 0;
										if (readNext > 0) // readNex can be 0 if the file is exactly large as the max stream length
										{
											// ReadAtLeast with throwOnEndOfStream false returns
											// fewer bytes only at the end of the stream, so a
											// short read is treated as the end.
											readNow = srcStreamCrypto.ReadAtLeast(new Span<byte>(_buffer, 0, readNext), readNext, false);
										}

										if (readNow > 0)
										{
											srcVirtualReads += readNow;
											targetStream.Write(_buffer, 0, readNow);
											if (srcZipFileDataLength >= 0)
												srcZipFileDataLength = Math.Max(srcZipFileDataLength - readNow, 0);
										}

										if (readNow < readNext || readNow <= 0 || srcZipFileDataLength == 0) // the normal read() loop, but with InitExFlowAndThrowIfStopSignal() after writing
											break;

										_fileTask.ThrowIfStopSignal();
										progress += readNow;
										double progressLocal = progress * totalInv;
										_fileTask.ProgressCurrent = (float)progressLocal;
										// Overall progress is this item's fraction scaled to its
										// share plus the share reached before it; with 4 items at
										// 50% of the second one that is 0.5 * 0.25 + 0.25 = 0.375.
										_fileTask.ProgressTotal = (float)(progressLocal * _totalInv + parentProgress);
									}
								}
								else if (encStream != null)
								{
									// Only attributes are restored and the data is not read to its
									// end, so its signature check on disposal is skipped.
									encStream.DontCheckSignatureWhenDisposing = true;
								}

								// === ending ===
								_fileTask.ThrowIfStopSignal();
								_fileTask.ProgressCurrent = 1;
								_fileTask.ProgressTotal = (float)(_totalInv + parentProgress);
								backupFile = targetStream as BackupFile;
							}

							// Errors that the BackupFile target recorded without throwing become
							// failure records for this item.
							if (backupFile != null && _lstFailed != null && backupFile.HasIgnoredExceptions)
							{
								backupFile.IterateIgnoredExceptions_Locked(ex => _lstFailed.Add(new KeyValuePair<FileData, Exception>(_source, ex)));
							}
						}
						catch (Exception)
						{
							// If the target was never opened, nothing was read from the decryption
							// stream, so its signature check is skipped.
							if (encStream != null && targetStream == null)
								encStream.DontCheckSignatureWhenDisposing = true;
							throw;
						}
					}
				}
				finally
				{
					// The source stream is closed after the encrypted stream over it has been
					// disposed.
					if (srcStreamDirect != null)
						srcStreamDirect.Dispose();
				}

				if (_isRestoring && _flags.HasFlag_UseBakFileFormat && !_source.IsFolder && _source.BasePath == null && rawSource == null && !srcIsOnVol && !trgIsOnVol)
				{
					bool doEnc = false, doZip = false;
					if (!_flags.HasFlag_UseBakFileFormat)
					{
						if (dirFileInfo == null)
							dirFileInfo = new FileInfo(_source.FullPath);
						doEnc = (dirFileInfo.Attributes & FileAttributes.Encrypted) != 0;
						doZip = (dirFileInfo.Attributes & FileAttributes.Compressed) != 0;
					}
					Win32Path.CheckAndApplyFileSystemProperties(_source.FullPath, targetFile.FullPath, _flags, isFolder: false, isOpened: false, doEnc, doZip);
				}

				// Cleared after success so the catch below does not delete a finished target.
				targetStream = null;
			}
			catch (Exception ex)
			{
				// A partial target is deleted unless it is a volume or only attributes were being
				// restored.
				if (targetStream != null && !trgIsOnVol)
				{
					if (!_flags.HasFlag_UseBakFileFormat || _flags.HasFlag_FileContents)
						targetFile.TryDelete(null, true);
				}

				// An already-existing target is reported with a readable message.
				if (Util.IsExceptionFileAlreadyExists(ex))
					throw new UserException(BakExApplication.GetLocStr("Page_Restore_errFileAlreadyExists"), ex);
				throw;
			}
		}

		internal void UpdateComboBoxText()
		{
			// The text shows the archive file and inner folder joined by the separator, for
			// example "C:\b\x.zip|docs".
			string computedText = BuildPath(this.path, this.subPath);

			// No need to set it if it does not change
			if (!string.Equals(this.ComboBox.Text, computedText, StringComparison.Ordinal))
				this.ComboBox.Text = computedText;
		}

		/// <summary>
		/// Moves one level up: inside an archive it shortens the sub path, otherwise it goes to the
		/// parent disk folder and leaves the archive.
		/// </summary>
		internal void ApplyParentPath()
		{
			string newPath = this.path;
			string newSubPath = this.subPath;
			if (string.IsNullOrEmpty(newSubPath))
			{
				string upperName = null;
				// An empty sub path (archive root) also leaves the archive, going to the folder
				// that holds the archive file.
				PathUtils.Windows.ExtractParentFromAbsolutePath(newPath, out newPath, out upperName);
				newSubPath = null;

				if (string.IsNullOrEmpty(newPath))
					return; // now operation at all
			}
			else
			{
				var pathUtil = PathUtils.ZipWindows;
				// A trailing separator is skipped, so "a/b/" and "a/b" both give "a", and "a"
				// gives the root "".
				int extra = pathUtil.IsSeparator(newSubPath.LastOrZero()) ? 1 : 0;
				int lastIndex = newSubPath.LastIndexOfAny(pathUtil.GetSepArray(), newSubPath.Length - 1 - extra);
				if (lastIndex > 0)
					newSubPath = newSubPath.Substring(0, lastIndex);
				else
					newSubPath = string.Empty;
			}

			// Not forced, so if the path and sub path are unchanged nothing is reloaded.
			ApplyNewPath(newPath, newSubPath, null, false, false);
		}

		/// <summary>
		/// An empty sub path adds no separator, so the archive root displays as the archive path
		/// alone.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static string BuildPath(string path, string subPath)
		{
			path = path ?? string.Empty;
			if (!string.IsNullOrEmpty(subPath))
				return path + SubPathSeparatorString + subPath;
			else
				return path;
		}

		// === PRIVATE ===================================================================

		private static bool BinarySearch(IList<FileData> list, string toFind, bool isFullPath, IComparer<string> comparer, out int index)
		{
			int low = 0;
			int high = list.Count - 1;
			while (low <= high)
			{
				int i = (low + high) / 2;
				var toCompare = list[i];
				int result = comparer.Compare(toFind, isFullPath ? toCompare.FullPath : toCompare.Name);
				if (result < 0)
				{
					high = i - 1;
				}
				else if (result > 0)
				{
					low = i + 1;
				}
				else
				{
					index = i;
					return true;
				}
			}
			index = low;
			return false;
		}

		/// <summary>
		/// Fills list with (folder prefix, last segment) pairs from the root down; "a/b/c.txt"
		/// gives ("",""), ("a","a"), ("a/b","b") and ("a/b/c.txt","c.txt").
		/// </summary>
		private static void SplitArchivePath(string path, List<KeyValuePair<string, string>> list)
		{
			ShipAssert.TestCode(path != null && !path.StartsWith("/", StringComparison.Ordinal) && !path.EndsWith("/", StringComparison.Ordinal), "AAGZ");
			path = FileData.FixArchivePath(path, PathUtils.ZipWindows);
			list.Clear();
			list.Add(new KeyValuePair<string, string>(string.Empty, string.Empty));
			int start = -1;
			int end = -1;
			while (true)
			{
				end = path.IndexOf('/', end + 1);
				// IndexOf returns -1 when no separator is left, which ends the loop; the remaining
				// text is then added as the last pair.
				if (end <= 0)
					break;
				list.Add(new KeyValuePair<string, string>(FileData.FixArchivePath(path.Substring(0, end), PathUtils.ZipWindows), FileData.FixArchivePath(path.Substring(start + 1, end - start - 1), PathUtils.ZipWindows)));
				start = end;
			}
			if (path.Length > 0)
				list.Add(new KeyValuePair<string, string>(FileData.FixArchivePath(path, PathUtils.ZipWindows), FileData.FixArchivePath(path.Substring(start + 1), PathUtils.ZipWindows)));
		}

		/// <summary>
		/// Both paths are resolved to full form; the path must equal the folder or start with the
		/// folder plus a separator, so "C:\out2\x" is not inside "C:\out".
		/// </summary>
		private static bool IsPathInsideFolder(string folder, string path)
		{
			string root = System.IO.Path.GetFullPath(folder);
			string full = System.IO.Path.GetFullPath(path);
			string rootTrimmed = root.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
			if (string.Equals(full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), rootTrimmed, StringComparison.OrdinalIgnoreCase))
				return true;
			return full.StartsWith(rootTrimmed + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Streams of zip entries opened for reading do not report a Length, so the entry's
		/// uncompressed Length is used whenever an entry is given.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static long SafeGetStreamLength(Stream stream, ZipArchiveEntry zipEntryOverride)
		{
			return zipEntryOverride == null ? stream.Length : zipEntryOverride.Length;
		}

		/// <summary>
		/// UserException messages are shown as they are; any other exception is prefixed with its
		/// type name, such as "IOException: ...".
		/// </summary>
		private static List<DlgFailedFiles.FailedFile> GetFailedFilesTexts(List<KeyValuePair<FileData, Exception>> lstFailed)
		{
			var lstFailedTexts = new List<DlgFailedFiles.FailedFile>(lstFailed.Count);
			for (int i = 0; i < lstFailed.Count; i++)
			{
				var kvp = lstFailed[i];
				lstFailedTexts.Add(new DlgFailedFiles.FailedFile(kvp.Key.FullPath, kvp.Value is UserException ? kvp.Value.Message : string.Format("{0}: {1}", kvp.Value.GetType().Name, kvp.Value.Message), kvp.Key.IsFolder));
			}
			return lstFailedTexts;
		}
	}
}
