/*
 * Represents one file by its full path and performs delete, rename, encryption, size and timestamp
 * queries on it. The same type also opens streams on ordinary files, whole volumes, VSS snapshots
 * and physical drives. A null FullPath marks an empty instance, produced by default construction;
 * most members assert against it. Delete, rename and stream-opening run their I/O through
 * IoRetryTimer.RunCode. The instance stream methods delegate to static overloads that all end in
 * OpenFile. OpenFile chooses a sector-level wrapper, a BackupFile or a plain FileStream, and
 * applies the OverwritePolicy. For volume and drive paths, size and timestamp come from
 * DriveScanner results instead of the file system.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;
using Pelreto.Shared.Streaming.Wrappers;

#pragma warning disable CA1051


namespace Pelreto.Shared.FileSystem
{

	internal readonly struct PelretoFileInfo
	{
		/// <summary>
		/// Null means the empty instance. TryDelete, RenameIfNotNull, Exists and ToString treat
		/// that as a no-op or a false/empty result; the other operations assert.
		/// </summary>
		internal readonly string FullPath;

		/// <summary>
		/// The folder check is a ShipAssert, but the null check is only a DebugAssert.
		/// </summary>
		internal PelretoFileInfo(PelretoItemInfo _item)
		{
			ShipAssert.TestCode(!_item.IsFolder, "ABTW");
			DebugAssert.TestCode(!_item.IsNull, "ABTV");
			FullPath = _item.FullPath;
		}

		internal PelretoFileInfo(string _fullPath)
			: this(PelretoItemInfo.NewFile(_fullPath))
		{
		}


		internal bool IsNull { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (FullPath == null); }
		internal PelretoItemInfo AsItem { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new PelretoItemInfo(this); }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal string TryGetName()
		{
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
			// An empty instance prints as an empty string rather than null.
			return FullPath ?? string.Empty;
		}


		/// <summary>
		/// Volume and physical-drive paths are refused before any retry starts. With force set,
		/// Win32Path.ForceDeleteFile is used instead of File.Delete.
		/// </summary>
		internal void Delete(FlowController flowCtrl = null, bool force = false)
		{
			ShipAssert.TestCode(!IsNull, "ABAE");

			// Lambdas in a struct cannot capture this, so the path is copied to a local for the
			// retry callback.
			string thisFullPath = FullPath;

			if (Win32Path.IsAbsolutePath_SectorLevel(thisFullPath))
				throw new IOException(StringLoader.GetString("Shared_errCannotDeleteSectorLevel", "Cannot delete a volume or a physical drive."));

			IoRetryTimer.RunCode(flowCtrl, false, false, 50,
				() =>
				{
					if (force)
						Win32Path.ForceDeleteFile(thisFullPath);
					else
						File.Delete(thisFullPath);
				});
		}

		/// <summary>
		/// Unlike Delete, an empty instance and a file that is already gone both count as success.
		/// Any other failure is handed to Util.DoesInterpretedExceptionHaveToBeReThrown, which may
		/// replace e through ref and decides whether it propagates or is swallowed.
		/// </summary>
		internal void TryDelete(FlowController flowCtrl = null, bool force = false)
		{
			try
			{
				if (IsNull)
					return;

				string thisFullPath = FullPath;

				// This throw happens inside the outer try, so even a sector-level path is subject
				// to the rethrow decision below.
				if (Win32Path.IsAbsolutePath_SectorLevel(thisFullPath))
				{
					DebugAssert.TestCode(false, "ABZP");
					throw new IOException(StringLoader.GetString("Shared_errCannotDeleteSectorLevel", "Cannot delete a volume or a physical drive."));
				}

				IoRetryTimer.RunCode(flowCtrl, false, false, 50,
					() =>
					{
						try
						{
							if (force)
								Win32Path.ForceDeleteFile(thisFullPath);
							else
								File.Delete(thisFullPath);
						}
						catch (Exception e)
						{
							// Returning normally from the callback reports success to the retry
							// loop, so a missing file, folder or drive ends the delete quietly.
							if (e is FileNotFoundException || e is DirectoryNotFoundException || e is DriveNotFoundException)
							{
								DebugAssert.TestCode(!File.Exists(thisFullPath), "ABSK");
								return;
							}
							throw;
						}
					});
			}
			catch (Exception e)
			{
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref e))
					throw;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal PelretoFileInfo RenameIfNotNull(string newName, bool canOverwrite)
		{
			return RenameIfNotNull(null, newName, canOverwrite);
		}

		/// <summary>
		/// Returns the renamed file, or an empty instance when this one is empty or an existing
		/// target blocks the rename because canOverwrite is false. newName is joined to the
		/// source's directory, so the file never changes folders.
		/// </summary>
		internal PelretoFileInfo RenameIfNotNull(FlowController flowCtrl, string newName, bool canOverwrite)
		{
			if (IsNull)
				return new PelretoFileInfo();

			string thisFullPath = FullPath;
			// This stays empty unless File.Move completes inside the callback, which is how a
			// refused overwrite is reported.
			PelretoFileInfo result = new PelretoFileInfo();

			if (Win32Path.IsAbsolutePath_SectorLevel(thisFullPath))
			{
				DebugAssert.TestCode(false, "ABZO");
				throw new IOException(StringLoader.GetString("Shared_errCannotRenameSectorLevel", "Cannot rename a volume or a physical drive."));
			}

			IoRetryTimer.RunCode(flowCtrl, false, false, 50,
				() =>
				{
					string newFullPath = PathUtils.Windows.PermissiveSafeConcat(
						Path.GetDirectoryName(thisFullPath),
						newName);

					// An existing folder with the target name is deleted recursively when
					// overwriting is allowed.
					if (Directory.Exists(newFullPath))
					{
						if (!canOverwrite)
							return;
						Win32Path.ForceDeleteDirectory(newFullPath, true);
					}
					else if (File.Exists(newFullPath) && !string.Equals(newFullPath, thisFullPath, StringComparison.OrdinalIgnoreCase))
					{
						if (!canOverwrite)
							return;
						Win32Path.ForceDeleteFile(newFullPath);
					}

					File.Move(thisFullPath, newFullPath);
					result = new PelretoFileInfo(newFullPath);
				});

			return result;
		}

		internal bool Exists()
		{
			// An empty instance returns false without touching the disk, and File.Exists is also
			// false for a directory at that path.
			return (!IsNull && File.Exists(FullPath));
		}


		/// <summary>
		/// Toggles file-system encryption with File.Encrypt or File.Decrypt, without retry. A
		/// missing file raises an IOException whose message matches the requested direction.
		/// </summary>
		internal void EncryptByTheOs(bool encryptedByTheOs)
		{
			ShipAssert.TestCode(!IsNull, "ABAA");
			if (Win32Path.IsAbsolutePath_SectorLevel(FullPath))
			{
				DebugAssert.TestCode(false, "ABZN");
				throw new IOException(StringLoader.GetString("Shared_errCannotEncryptSectorLevel", "Cannot apply file-level encryption to a volume or a physical drive."));
			}

			if (File.Exists(FullPath))
			{
				if (encryptedByTheOs)
					File.Encrypt(FullPath);
				else
					File.Decrypt(FullPath);
			}
			else
				throw new IOException(encryptedByTheOs ? StringLoader.GetString("Shared_errCannotEncryptFile", "Cannot encrypt file.") : StringLoader.GetString("Shared_errCannotDecryptFile", "Cannot decrypt file."));
		}


		/// <summary>
		/// These convenience overloads pass a default BackupFlags and a null bakFileInit.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal Stream OpenStreamForReading(FlowController flowCtrl, bool lockAccess = true)
		{
			return OpenStreamForReading(flowCtrl, new BackupFlags(), lockAccess);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal Stream OpenStreamForWriting(FlowController flowCtrl, bool lockAccess = true)
		{
			return OpenStreamForWriting(flowCtrl, new BackupFlags(), null, lockAccess);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal Stream CreateNewStream(FlowController flowCtrl, OverwritePolicy overwritePolicy, bool encryptedByTheOs, bool writeThrough, bool lockAccess = true)
		{
			return CreateNewStream(flowCtrl, new BackupFlags(), null, overwritePolicy, encryptedByTheOs, writeThrough, lockAccess);
		}

		/// <summary>
		/// The second RunCode argument is false here and true in the writing and creating variants.
		/// The sector-level flag computed up front is passed as the third argument.
		/// </summary>
		internal Stream OpenStreamForReading(FlowController flowCtrl, BackupFlags flags, bool lockAccess = true)
		{
			ShipAssert.TestCode(!IsNull, "AAZZ");
			bool isAbsolutePath_SectorLevel = Win32Path.IsAbsolutePath_SectorLevel(FullPath);
			Stream stream = null;
			string fullPath = FullPath;

			IoRetryTimer.RunCode(flowCtrl, false, isAbsolutePath_SectorLevel, 50,
				() => stream = OpenStreamForReading(flowCtrl, fullPath, flags, lockAccess));

			return stream;
		}

		internal Stream OpenStreamForWriting(FlowController flowCtrl, BackupFlags flags, object bakFileInit, bool lockAccess = true)
		{
			ShipAssert.TestCode(!IsNull, "AAZY");
			bool isAbsolutePath_SectorLevel = Win32Path.IsAbsolutePath_SectorLevel(FullPath);
			Stream stream = null;
			string fullPath = FullPath;

			IoRetryTimer.RunCode(flowCtrl, true, isAbsolutePath_SectorLevel, 50,
				() => stream = OpenStreamForWriting(flowCtrl, fullPath, flags, bakFileInit, lockAccess));

			return stream;
		}

		internal Stream CreateNewStream(FlowController flowCtrl, BackupFlags flags, object bakFileInit, OverwritePolicy overwritePolicy, bool encryptedByTheOs, bool writeThrough, bool lockAccess = true)
		{
			ShipAssert.TestCode(!IsNull, "AAZX");
			bool isAbsolutePath_SectorLevel = Win32Path.IsAbsolutePath_SectorLevel(FullPath);
			Stream stream = null;
			string fullPath = FullPath;

			IoRetryTimer.RunCode(flowCtrl, true, isAbsolutePath_SectorLevel, 50,
				() => stream = CreateNewStream(flowCtrl, fullPath, flags, bakFileInit, overwritePolicy, encryptedByTheOs, writeThrough, lockAccess));

			return stream;
		}


		/// <summary>
		/// Central opener for every stream. The first assert enforces these rules: createNew needs
		/// forWriting; any policy other than DoNotOverwrite needs both forWriting and createNew;
		/// encryption needs both; writeThrough needs forWriting. bakFileInit is allowed only with
		/// the bak-file format flag.
		/// </summary>
		static Stream OpenFile(FlowController flowCtrl, string path, BackupFlags flags, object bakFileInit, bool forWriting, bool createNew, OverwritePolicy overwritePolicy, bool encryptedByTheOs, bool writeThrough, bool lockAccess)
		{
			#region Check input args

			// input
			ShipAssert.TestCode((!createNew || forWriting) && (overwritePolicy.IsDoNotOverwrite || forWriting) && (overwritePolicy.IsDoNotOverwrite || createNew) && (!encryptedByTheOs || forWriting) && (!encryptedByTheOs || createNew) && (!writeThrough || forWriting), "AAJX");

			// init
			ShipAssert.TestCode(!string.IsNullOrEmpty(path), "AAJW");
			if (!flags.HasFlag_UseBakFileFormat)
				ShipAssert.TestCode(null == bakFileInit, "AAZV");

			// compute once
			bool isAbsolutePath_Volume = Win32Path.IsAbsolutePath_Volume(path);
			// A path already recognized as a volume skips the physical-drive check, so at most one
			// of the two flags is true.
			bool isAbsolutePath_Drive_Physical = !isAbsolutePath_Volume && Win32Path.IsAbsolutePath_Drive_Physical(path);

			#endregion

			// Sector-level paths cannot use the bak-file format. File-level paths must be absolute
			// both before and after GetAbsolutePath normalizes them.
			if (isAbsolutePath_Volume || isAbsolutePath_Drive_Physical)
				ShipAssert.TestCode(!flags.HasFlag_UseBakFileFormat, "AAZU");

			// assert the path is absolute
			else
			{
				ShipAssert.TestCode(Win32Path.IsAbsolutePath_FileLevel(path), "AAZT");
				path = PathUtils.Windows.GetAbsolutePath(path, false);
				ShipAssert.TestCode(Win32Path.IsAbsolutePath_FileLevel(path), "AAZS");
			}

			// pre-create needed directories
			if (createNew && !isAbsolutePath_Volume && !isAbsolutePath_Drive_Physical)
				Directory.CreateDirectory(Path.GetDirectoryName(path));

			// access
			FileAccess access = forWriting
				? (FileAccess.Read | FileAccess.Write)
				: FileAccess.Read;

			// open a volume
			if (isAbsolutePath_Volume)
			{
				// A VSS snapshot volume refuses write access with an IOException before any
				// wrapper is built.
				if (Win32Path.IsAbsolutePath_Volume_Vss(path) && ((access & FileAccess.Write) == FileAccess.Write))
					throw new IOException("ERROR_WRITE_PROTECT", -2147024877);

				if (Win32Path.IsAbsolutePath_Volume_Vss(path))
					return VssDriveStreamWrapper.CreateInstance(flowCtrl, path, lockAccess);

				if (!Win32Path.IsAbsolutePath_Volume_Physical(path))
					return LogicalVolumeStreamWrapper.CreateInstance(flowCtrl, path, access, lockAccess);
				else
					return PhysicalVolumeStreamWrapper.CreateInstance(flowCtrl, path, access, lockAccess);
			}

			// open a physical drive
			if (isAbsolutePath_Drive_Physical)
				return PhysicalDriveStreamWrapper.CreateInstance(flowCtrl, path, access, lockAccess);


			// %overwrite policy%
			if(flags.HasFlag_UseBakFileFormat)
				return new BackupFile(flowCtrl, path, flags, bakFileInit, forWriting, overwritePolicy, writeThrough, lockAccess);

			// %overwrite policy%
			if(overwritePolicy.IsOverwrite_Any_Any && File.Exists(path))
			{
				if(overwritePolicy.IsOverwrite_Any_All)
					Win32Path.ForceDeleteFile(path);
				else
					File.Delete(path);
			}

			// %overwrite policy%
			FileMode fileMode = FileMode.Open;
			if(forWriting)
			{
				if(createNew)
					fileMode = overwritePolicy.IsOverwrite_Any_Any ? FileMode.Create : FileMode.CreateNew;
				else
					fileMode = FileMode.OpenOrCreate;
			}
			else
				fileMode = FileMode.Open;

			// With locking on, a writer allows no sharing and a reader allows other readers. With
			// locking off, both reads and writes are shared.
			FileShare fileShare = lockAccess
				? (forWriting ? FileShare.None : FileShare.Read)
				: FileShare.ReadWrite;

			FileOptions options = FileOptions.None;

			if (writeThrough)
				options |= FileOptions.WriteThrough;

			if (encryptedByTheOs)
				options |= FileOptions.Encrypted;

			Stream stream = null, streamToDispose = null;
			try
			{
				// streamToDispose holds the stream until the wrapper is built and is then cleared,
				// so the finally block disposes the FileStream only if something throws before the
				// return.
				streamToDispose = stream = new FileStream(path, fileMode, access, fileShare, 65536, options);

				// The result is wrapped in DefaultStreamWrapper only when a FlowController is
				// given; otherwise the raw FileStream is returned.
				if (flowCtrl != null)
					stream = new DefaultStreamWrapper(flowCtrl, stream, stream.CanSeek, false);

				streamToDispose = null;
				return stream;
			}
			finally
			{
				Util.VerySafeDispose(ref streamToDispose);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static Stream OpenStreamForReading(FlowController flowCtrl, string path, BackupFlags flags, bool lockAccess)
		{
			// Reading passes createNew false, DoNotOverwrite and no encryption or write-through,
			// which are the only values the argument assert in OpenFile accepts for reads.
			return OpenFile(flowCtrl, path, flags, null, false, false, OverwritePolicy.DoNotOverwrite, false, false, lockAccess);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static Stream OpenStreamForWriting(FlowController flowCtrl, string path, BackupFlags flags, object bakFileInit, bool lockAccess)
		{
			return OpenFile(flowCtrl, path, flags, bakFileInit, true, false, OverwritePolicy.DoNotOverwrite, false, false, lockAccess);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static Stream OpenStreamForWriting(FlowController flowCtrl, string path, BackupFlags flags, object bakFileInit, bool writeThrough, bool lockAccess)
		{
			return OpenFile(flowCtrl, path, flags, bakFileInit, true, false, OverwritePolicy.DoNotOverwrite, false, writeThrough, lockAccess);
		}

		/// <summary>
		/// This overload fixes encryption and write-through off; the next one forwards both.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static Stream CreateNewStream(FlowController flowCtrl, string path, BackupFlags flags, object bakFileInit, OverwritePolicy overwritePolicy, bool lockAccess)
		{
			return OpenFile(flowCtrl, path, flags, bakFileInit, true, true, overwritePolicy, false, false, lockAccess);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static Stream CreateNewStream(FlowController flowCtrl, string path, BackupFlags flags, object bakFileInit, OverwritePolicy overwritePolicy, bool encryptedByTheOs, bool writeThrough, bool lockAccess)
		{
			return OpenFile(flowCtrl, path, flags, bakFileInit, true, true, overwritePolicy, encryptedByTheOs, writeThrough, lockAccess);
		}


		/// <summary>
		/// Ordinary file paths use FileInfo.Length. For volumes and physical drives, the size comes
		/// from the DriveScanner result, and 0 is returned when the scan does not list that volume
		/// or drive. A relative path throws FileNotFoundException.
		/// </summary>
		internal long GetFileSize(DriveScanner.LazyResult<DriveScanner.Result> drives)
		{
			ShipAssert.TestCode(!IsNull, "ABAB");

			if (!PathUtils.Windows.IsAbsolutePath(FullPath))
				throw new FileNotFoundException();

			if (Win32Path.IsAbsolutePath_FileLevel(FullPath))
				return new FileInfo(FullPath).Length;

			if (drives == null)
			{
				DebugAssert.TestCode(false, "ABZT");
				// A missing scan is built here on demand instead of failing, after a debug-only
				// assert.
				drives = DriveScanner.BuildLazyResult(0);
			}

			DriveScanner.Result scanResult = drives.Get();
			string computerName = null;
			char volumeLetter = Win32Path.GetAbsoluteVolumePathLetter_NoOldShadow(FullPath, out computerName);

			// An old-style shadow-copy path carries no letter of its own, so its letter is looked
			// up in the scanned VSS copies.
			if (!Win32Path.IsVolumeLetter(volumeLetter) && Win32Path.IsAbsolutePath_Volume_Vss_OldShadowCopy(FullPath))
				volumeLetter = GetShadowCopyDriveLetter(scanResult.VssCopies, FullPath);

			if (Win32Path.IsVolumeLetter(volumeLetter))
			{
				// The letter is upper-cased before the LogicalVolumes lookup for the computer
				// named in the path.
				volumeLetter = char.ToUpperInvariant(volumeLetter);
				DriveScanner.LogicalVolume volume = Extensions.TryGetValue(scanResult.GetForComputer(computerName).Get().LogicalVolumes, volumeLetter, (DriveScanner.LogicalVolume)null);
				return (volume == null) ? 0L : volume.Size;
			}

			int driveIndex = Win32Path.GetAbsolutePhysicalDrivePathIndex(FullPath);
			if (driveIndex >= 0)
			{
				DriveScanner.PhysicalDrive drive = Extensions.TryGetValue(scanResult.Drives.Get().PhysicalDrives, driveIndex, (DriveScanner.PhysicalDrive)null);
				return (drive == null) ? 0L : drive.Size;
			}

			DebugAssert.TestCode(false, "ABYV");
			return new FileInfo(FullPath).Length;
		}

		/// <summary>
		/// Old-style shadow copies take the timestamp recorded by the VSS scan, but only when its
		/// year lies in 1900..9000. Otherwise the method returns the current time, as it does for
		/// other sector-level paths.
		/// </summary>
		internal DateTime GetLastWriteTimeUtc(DriveScanner.LazyResult<DriveScanner.Result> drives = null)
		{
			ShipAssert.TestCode(!IsNull, "ABAC");

			if (Win32Path.IsAbsolutePath_Volume_Vss_OldShadowCopy(FullPath))
			{
				if (drives == null)
				{
					DebugAssert.TestCode(false, "ABYU");
					drives = DriveScanner.BuildLazyResult(0);
				}

				(DateTime, char) shadowCopy;
				if (drives.Get().VssCopies.Get().Letters.TryGetValue(FullPath, out shadowCopy))
				{
					if (shadowCopy.Item1.Year >= 1900 && shadowCopy.Item1.Year <= 9000)
						return shadowCopy.Item1;
					DebugAssert.TestCode(false, "ABZS");
				}
				DebugAssert.TestCode(false, "ABZR");
				return DateTime.UtcNow;
			}

			if (Win32Path.IsAbsolutePath_SectorLevel(FullPath))
				return DateTime.UtcNow;

			return File.GetLastWriteTimeUtc(FullPath);
		}

		/// <summary>
		/// Returns an upper-case letter or '\0'. A path that already names a letter returns it
		/// directly. A remote path, a path shorter than 6 characters, or a path missing from the
		/// VSS scan returns '\0'.
		/// </summary>
		static char GetShadowCopyDriveLetter(DriveScanner.LazyResult<DriveScanner.VssResult> vssCopies, string path)
		{
			if (path == null || path.Length < 6)
				return '\0';

			string computerName = null;
			char volumeLetter = Win32Path.GetAbsoluteVolumePathLetter_NoOldShadow(path, out computerName);
			if (Win32Path.IsVolumeLetter(volumeLetter))
				return char.ToUpperInvariant(volumeLetter);

			if (computerName != null)
				return '\0';

			if (!Win32Path.IsAbsolutePath_Volume_Vss_OldShadowCopy(path))
			{
				DebugAssert.TestCode(false, "ABZQ");
				return '\0';
			}

			(DateTime, char) shadowCopy;
			if (vssCopies.Get().Letters.TryGetValue(path, out shadowCopy))
			{
				volumeLetter = shadowCopy.Item2;
				ShipAssert.TestCode(Win32Path.IsVolumeLetter(volumeLetter), "ABYS");
				return char.ToUpperInvariant(volumeLetter);
			}

			return '\0';
		}


		/// <summary>
		/// Caching the delegate lets sorts reuse one Comparison instance instead of converting the
		/// method group on each call.
		/// </summary>
		internal static readonly Comparison<PelretoFileInfo> ComparisonByLen = CompareByLen;
		internal static int CompareByLen(PelretoFileInfo f1, PelretoFileInfo f2)
		{
			return PelretoItemInfo.ComparePathsByLen(f1.FullPath, f2.FullPath);
		}
	}
}
