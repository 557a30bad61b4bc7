/*
 * Builds a picture of the machine's storage: drive letters found through DriveInfo, physical
 * disks, partitions and logical disks read through WMI (CIM) queries, and volume shadow copies
 * mapped to their drive letters. ScanAllDrives and ScanAllVssCopies each fill plain dictionaries
 * and wrap them in read-only result objects. LazyResult runs such a scan on first request and
 * caches it, dropping the cache after an optional time-to-live. Result bundles a lazy local drive
 * scan, a lazy shadow-copy scan and a lazily filled set of per-computer drive scans.
 * BuildLazyResult wraps Result itself in a LazyResult with the same lifetime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Microsoft.Management.Infrastructure;

namespace Pelreto.Shared.FileSystem
{
#region DriveScanner
	internal static class DriveScanner
	{
/// <summary>
/// Finds the first existing drive, trying C: to Z: first and then A: and B:.
/// </summary>
/// <returns>The first existing drive like "C:"; or null when none was found.</returns>
		internal static string GetFirstDrive()
		{
			// Letters are tried in the order of the string, so C: wins over A: or B: when both
			// exist; the first letter whose root folder reports Exists ends the search.
			for (var i = 0; i < "CDEFGHIJKLMNOPQRSTUVWXYZAB".Length; ++i)
			{
				try
				{
					var strLtr = "CDEFGHIJKLMNOPQRSTUVWXYZAB".Substring(i, 1) + ':';
					var dfi = new PelretoFolderInfo(strLtr);
					if (dfi.Exists())
						return strLtr;
				}
				catch (Exception ex) {
					// A failure while probing one letter is swallowed and the loop moves to the
					// next letter, unless the helper decides the exception must propagate.
					if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
						throw;
				}
			}

			return null;
		}

/// <summary>
/// Scans for all existing drives on the system.
/// </summary>
/// <returns>Result structure with results.</returns>
		internal static DrvResult ScanAllDrives(object objParam)
		{
			// objParam is null for the local machine or a computer name string for a remote one;
			// any other type fails the ship assertion, and an empty name fails the debug one.
			string strComputer = null;
			if (objParam != null) {
				strComputer = objParam as string;
				ShipAssert.TestCode(strComputer != null, "ACAW");
				DebugAssert.TestCode(strComputer.SafeLength() > 0, "ACAV");
			}

			// These four dictionaries are handed to DrvResult only at the end, wrapped read-only.
			// For a remote computer the label and root dictionaries stay empty, because only the
			// local branch below fills them.
			var dicPhysicalDrivesClone = new Dictionary<int, PhysicalDrive>(11);
			var dicLogicalVolumesClone = new Dictionary<char, LogicalVolume>(17, Win32Path.DriveLetterEqComparer);
			var comparer = PathUtils.WindowsComparer;
			var dicLabelsClone = new Dictionary<string, PelretoFolderInfo>(32, comparer);
			var dicRootsClone = new Dictionary<string, PelretoFolderInfo>(256, comparer);

			// Bit n of uiDrvs marks letter 'A'+n as present, and szLabels[n] holds its volume
			// label; for example "C:\" gives idx 2, sets bit value 4 and fills szLabels[2].
			uint uiDrvs = 0;
			string[] szLabels = null;
			if (strComputer == null)
			{
				uiDrvs = 0;
				szLabels = new string[26];

				var infos = DriveInfo.GetDrives();
				foreach (var info in infos)
				{
					string path = info?.Name; // like "C:\"

					if (!string.IsNullOrEmpty(path) && info.RootDirectory?.Exists == true)
					{
						var letter = path[0];
						if (Win32Path.IsVolumeLetter(letter))
						{
							letter = Char.ToUpperInvariant(letter);
							int idx = letter - 'A';

							uiDrvs |= (1u << idx);
							// A missing label is stored as an empty string, so every set bit has a
							// non-null label; the null check further down relies on this.
							szLabels[idx] = info.VolumeLabel ?? string.Empty;
						}
					}
				}
				for (char letter = 'A'; letter <= 'Z'; ++letter)
				{
					int idx = letter - 'A';

					if (0 != (uiDrvs & (1u << idx)))
					{
						try
						{
							string strLetter = new string(letter, 1) + ':';
							var dfiRoot = new PelretoFolderInfo(strLetter);
							// Every set bit got a non-null label above, so a null here means the
							// mask and the array disagree, and it is reported as a code exception.
							var strVolLabel = szLabels[idx] ??
								throw new CodeException("AAZL");

							// A label seen on a second drive is overwritten with the default value
							// to mark it ambiguous; the passes below drop entries whose value
							// reports IsNull, so only labels unique to one drive remain.
							if (!dicLabelsClone.ContainsKey(strVolLabel))
								dicLabelsClone[strVolLabel] = dfiRoot;
							else
								dicLabelsClone[strVolLabel] = default;

							// Top-level folder names follow the same uniqueness rule across all
							// present drives: a folder named Users on both C: and D: ends up
							// absent from Roots, while a name found on only one drive maps to that
							// folder.
							foreach (var dfiSubFolder in dfiRoot.GetFoldersInfo(false))
							{
								string strName = dfiSubFolder.TryGetName();
								if (!dicRootsClone.ContainsKey(strName))
									dicRootsClone[strName] = dfiSubFolder;
								else
									dicRootsClone[strName] = default;
							}
						}
						catch (Exception ex) {
							// A failure on one drive skips its label and folders but keeps the
							// scan going, unless the helper requires a rethrow.
							if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
								throw;
						}
					}
				}

// We don't want to present a class with stale data:
				List<string> lstToRemove = null;
				// Keys are collected first and removed after the loop finishes, so the dictionary
				// is not changed while it is being enumerated.
				foreach (var kvp in dicLabelsClone)
				{
					var root = kvp.Value;
					if (!root.IsNull)
						continue;

					if (lstToRemove == null)
						lstToRemove = new List<string>();
					lstToRemove.Add(kvp.Key);
				}
				if (lstToRemove != null)
				{
					int num = lstToRemove.Count;
					for (int i = 0; i < num; ++i)
					{
						var keyToRemove = lstToRemove[i];
						if (dicLabelsClone.ContainsKey(keyToRemove))
							dicLabelsClone.Remove(keyToRemove);
					}
				}
				lstToRemove = null;
				// The same two-step removal is applied to ambiguous root folder names.
				foreach (var kvp in dicRootsClone)
				{
					var root = kvp.Value;
					if (!root.IsNull)
						continue;

					if (lstToRemove == null)
						lstToRemove = new List<string>();
					lstToRemove.Add(kvp.Key);
				}
				if (lstToRemove != null)
				{
					int num = lstToRemove.Count;
					for (int i = 0; i < num; ++i)
					{
						var keyToRemove = lstToRemove[i];
						if (dicRootsClone.ContainsKey(keyToRemove))
							dicRootsClone.Remove(keyToRemove);
					}
				}
			}

			// The WMI part runs for both local and remote scans; the session is disposed in the
			// finally block even when a query or a conversion throws.
			var netCon = CimSession.Create(strComputer);
			try {
				// The four classes are joined in memory. Partitions supply sizes keyed by disk and
				// partition index, the link class ties each partition's device id to a drive
				// letter, logical disks supply label and size, and disk drives supply model and
				// size.
				var logicalDisks = netCon.QueryInstances("root/cimv2", "WQL", "SELECT * FROM Win32_LogicalDisk");
				var diskPartitions = netCon.QueryInstances("root/cimv2", "WQL", "SELECT * FROM Win32_DiskPartition");
				var diskDrives = netCon.QueryInstances("root/cimv2", "WQL", "SELECT * FROM Win32_DiskDrive");
				var logicalDisksToPartitions = netCon.QueryInstances("root/cimv2", "WQL", "SELECT * FROM Win32_LogicalDiskToPartition");

				// dicVolumesByDisk maps a physical disk index to the letters that have a partition
				// on it; the other two maps take a letter like "F:" to its disk indices and to the
				// summed size of its partitions.
				var dicVolumesByDisk = new Dictionary<int, List<string>>(17);
				var dicLogicalWithDiskIndices = new Dictionary<string, List<int>>(17, comparer); // DevId to physical disks' Indices
				var dicLogicalLengths = new Dictionary<string, long>(17, comparer); // DevId to summed length

				// Partitions are keyed by DiskPartition.Key, built from DiskIndex and Index;
				// missing values become -1 and a missing size becomes 0.
				var dicDiskPartsClone = new Dictionary<ulong, DiskPartition>(17);
				foreach (var diskPartition in diskPartitions)
				{
					var props = diskPartition.CimInstanceProperties;
					long size = Convert.ToInt64(props["Size"]?.Value ?? 0L, CultureInfo.InvariantCulture);
					int drive = Convert.ToInt32(props["DiskIndex"]?.Value ?? -1, CultureInfo.InvariantCulture);
					int index = Convert.ToInt32(props["Index"]?.Value ?? -1, CultureInfo.InvariantCulture);
					var info = new DiskPartition(drive, index, size);
					dicDiskPartsClone[info.Key] = info;
				}

				// Each link row pairs a partition (Antecedent) with a logical disk (Dependent);
				// only dependents whose DeviceId is a letter followed by a colon are used.
				foreach (var partitionToDisk in logicalDisksToPartitions)
				{
					var props = partitionToDisk.CimInstanceProperties;
					var partitionInst = props["Antecedent"]?.Value as CimInstance;
					string strDevIdPart = partitionInst?.CimInstanceProperties["DeviceId"]?.Value?.ToString(); // like "Disk #1, Partition #2"
					var volumeInst = props["Dependent"]?.Value as CimInstance;
					string strDevIdVol = volumeInst?.CimInstanceProperties["DeviceId"]?.Value?.ToString(); // like "F:"

					if (strDevIdPart.SafeLength() >= 2 &&
						strDevIdVol.SafeLength() == 2 &&
						strDevIdVol[1] == ':')
					{
						var letter = strDevIdVol[0];
						if (Win32Path.IsVolumeLetter(letter))
						{
							letter = char.ToUpperInvariant(letter);

							// The link row carries the partition only as a DeviceId string, so
							// disk and partition numbers are parsed from it; "Disk #1, Partition
							// #2" gives key (1, 2), which finds the size read above.
							var dp = ParseDiskPartInfo(strDevIdPart);
							bool success = dicDiskPartsClone.TryGetValue(dp.Key, out var dpinfo);
							// A volume spread over several partitions gets their sizes summed, so
							// partitions of 100 and 50 bytes give 150; an unmatched partition adds
							// nothing, but its disk index is still recorded below.
							if (success)
								dicLogicalLengths[strDevIdVol] = dicLogicalLengths.TryGetValue(strDevIdVol, 0) + dpinfo.Size;

							// An index is added once per link row, so a volume with two partitions
							// on one disk lists that disk twice, and that disk lists the letter
							// twice.
							dicLogicalWithDiskIndices
								.GetOrCreateValue(strDevIdVol)
								.Add(dp.Drive);
							dicVolumesByDisk
								.GetOrCreateValue(dp.Drive)
								.Add(strDevIdVol);
						}
					}
				}

				foreach (var volume in logicalDisks)
				{
					var props = volume.CimInstanceProperties;
					long size = Convert.ToInt64(props["Size"]?.Value ?? 0L, CultureInfo.InvariantCulture);
					string strDevid = props["DeviceID"]?.Value?.ToString() ?? string.Empty;
					string strLab = props["VolumeName"]?.Value?.ToString() ?? string.Empty;

					// Only DeviceIDs of exactly two characters ending in ':' become volumes; other
					// rows are skipped.
					if (strDevid.SafeLength() == 2 &&
						strDevid[1] == ':')
					{
						var letter = strDevid[0];
						if (Win32Path.IsVolumeLetter(letter))
						{
							// When WMI reports no size, the summed partition size from the link
							// pass is used instead; it stays 0 if no partition was matched.
							if (size <= 0L) {
								size = dicLogicalLengths.TryGetValue(strDevid, 0);
							}
							letter = Char.ToUpperInvariant(letter);
							var list = dicLogicalWithDiskIndices.TryGetValue(strDevid, null);
							// The disk list is looked up with the original DeviceID text, with
							// case left to the comparer; a volume without link rows gets an empty
							// array.
							var info = new LogicalVolume(letter, size, strLab, list == null ? RoArrs<int>.Empty : new RoArr<int>(list));
							dicLogicalVolumesClone[letter] = info;
						}
					}
				}

				foreach (var diskDrive in diskDrives)
				{
					var props = diskDrive.CimInstanceProperties;

					// Index is the same number that filled dicVolumesByDisk from DiskIndex, so
					// each drive picks up its letters; a drive with none gets an empty array, and
					// a missing Index becomes -1.
					int index = Convert.ToInt32(props["Index"]?.Value ?? -1, CultureInfo.InvariantCulture);
					long size = Convert.ToInt64(props["Size"]?.Value ?? 0L, CultureInfo.InvariantCulture); // Can be zero.
					string strName = props["Model"]?.Value?.ToString() ?? string.Empty;

					var list = dicVolumesByDisk.TryGetValue(index, null);
					var info = new PhysicalDrive(index, size, strName, list == null ? RoArrs<string>.Empty : new RoArr<string>(list));
					dicPhysicalDrivesClone[info.Index] = info;
				}
			}
			finally {
				netCon?.Dispose();
			}

			return new DrvResult(
				new RoDic<int, PhysicalDrive>(dicPhysicalDrivesClone),
				new RoDic<char, LogicalVolume>(dicLogicalVolumesClone),
				new RoDic<string, PelretoFolderInfo>(dicLabelsClone),
				new RoDic<string, PelretoFolderInfo>(dicRootsClone)
			);
		}

		/// <summary>
		/// Reads the numbers after "Disk #" and "Partition #" from a partition DeviceId split on
		/// commas or semicolons. Prefixes match case-insensitively and whitespace may precede '#'.
		/// A number that is missing, unparsable or negative leaves its field at -1, and the size is
		/// always 0 because callers use only Key.
		/// </summary>
		private static DiskPartition ParseDiskPartInfo(string strDeviceId)
		{
			int drive = -1, index = -1;
			var parts = strDeviceId.Split(',', ';');
			for (int i = 0; i < parts.Length; ++i)
			{
				var part = parts[i].Trim();
				string strWhat = null;
				if (part.StartsWith("Disk", StringComparison.InvariantCultureIgnoreCase)) {
					strWhat = "Disk";
				} else if (part.StartsWith("Partition", StringComparison.InvariantCultureIgnoreCase)) {
					strWhat = "Partition";
				}
				if (strWhat != null)
				{
					int iNum = strWhat.Length;
					for ( ; iNum < part.Length; ++iNum)
					{
						if (!Char.IsWhiteSpace(part[iNum]))
							break;
					}
					// The text after '#' must parse as a whole integer, with surrounding
					// whitespace allowed; "Partition #2" gives 2, while "Partition 2" without '#'
					// leaves index at -1.
					if (iNum < part.Length && part[iNum] == '#')
					{
						++iNum;
						if (int.TryParse(part.Substring(iNum), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int num) &&
							num >= 0)
						{
							if (string.Equals(strWhat, "Disk", StringComparison.Ordinal)) {
								drive = num;
							}
							else if (string.Equals(strWhat, "Partition", StringComparison.Ordinal)) {
								index = num;
							}
						}
					}
				}
			}

			return new DiskPartition(drive, index, 0);
		}

/// <summary>
/// Enumerates all VSS copies in the system.
/// </summary>
		internal static VssResult ScanAllVssCopies(object objParam)
		{
			// Shadow copies are scanned only on the local machine, so no parameter is accepted.
			ShipAssert.TestCode(objParam == null, "ACAU");
			var comparer = PathUtils.WindowsComparer;
			// Maps each shadow copy name to its creation time in UTC and the upper-case letter of
			// its volume.
			var dicLettersClone = new Dictionary<string, ValueTuple<DateTime, char>>(32, comparer);

			IntPtr ptrEnumerator = IntPtr.Zero;
			try {
				// A negative HRESULT means failure: the pointer is reset to zero and count stays
				// 0, so nothing is read. The finally block calls the destroy function in every
				// case, passing the pointer by ref.
				var hr = Win32Vss.CreatePelretoVssEnumerator(out ptrEnumerator);
				int count = 0;
				if (hr < 0) {
					ptrEnumerator = IntPtr.Zero;
				}
				else {
					hr = Win32Vss.GetPelretoVssEnumeratorCount(ptrEnumerator, out count);
				}
				if (hr >= 0 && count > 0)
				{
					// Both builders are passed to the native call with their capacity as the size
					// limit, and they are cleared before each copy.
					var sbLetter = new StringBuilder(2000);
					var sbShadowName = new StringBuilder(2000);
					char[] chBuffer = new char[300];
					long uxftCreationTime;

					for (int i = 0; i < count; ++i)
					{
						sbLetter.Clear();
						sbShadowName.Clear();

						hr = Win32Vss.GetPelretoVssEnumeratorData(
							 ptrEnumerator, i,
							 /* out */ sbLetter, sbLetter.Capacity,
							 /* out */ sbShadowName, sbShadowName.Capacity,
							 out uxftCreationTime
						 );

						if (hr >= 0)
						{
							string strVolumeName = sbLetter.ToString();

							bool fSuccess = false;
							// The call is retried with a larger buffer while it fails and reports
							// a required length above the current one. A failure that needs no
							// larger buffer ends the loop with fSuccess false, and the copy is
							// skipped. The grown buffer is reused for later copies.
							for (; ; )
							{
								string strVol = strVolumeName;
								uint uiNeed = (uint) chBuffer.Length;
								uint uiReallyNeed = uiNeed;
								fSuccess = Win32.GetVolumePathNamesForVolumeNameW(strVol, chBuffer, uiNeed, /* out */ ref uiReallyNeed);
								if (fSuccess || uiReallyNeed <= uiNeed) {
									break;
								}
								else {
									chBuffer = new char[uiReallyNeed];
								}
							}

							if (fSuccess)
							{
								// The creation time is a FILETIME tick count and is converted as
								// UTC.
								var dateTime = DateTime.FromFileTimeUtc(uxftCreationTime);

								sbLetter.Clear();
								// The buffer holds null-terminated path strings followed by an
								// extra null. Characters are gathered until a null, and the text
								// is accepted only as a bare letter path: "D:" or "D:\" gives 'D',
								// while a longer mount path such as "D:\Mount" is ignored.
								for (int j = 0; j < chBuffer.Length; ++j)
								{
									var letter = chBuffer[j];
									if (letter != '\0')
									{
										sbLetter.Append(letter);
										continue;
									}

									// Horrible assumptions are happening from here on...
									if (sbLetter.Length >= (2 + 0) &&
										sbLetter.Length <= (2 + 1) &&
										sbLetter[2 - 1] == ':')
									{
										if (sbLetter.Length == (2 + 0) || sbLetter[2] == '\\')
										{
											var chLetter = sbLetter[0];
											if (Win32Path.IsVolumeLetter(chLetter))
											{
												// A later copy with the same shadow name overwrites
												// the earlier entry.
												dicLettersClone[sbShadowName.ToString()] = (dateTime, Char.ToUpperInvariant(chLetter));
											}
										}
									}

									// Stops at the double null that ends the list, or at the end
									// of the buffer.
									if (j + 1 >= chBuffer.Length || chBuffer[j + 1] == '\0') {
										break;
									}
								}
							}
						}
					}
				}
			}
			finally {
				Win32Vss.DestroyPelretoVssEnumerator(ref ptrEnumerator);
			}

			return new VssResult(
				new RoDic<string, ValueTuple<DateTime, char>>(dicLettersClone)
			);
		}

/// <summary>
/// Builds a lazy result object.
/// </summary>
/// <param name="_msTimeToLive">Number of milliseconds that the cached result is appropriate for; or 0 in which
/// case the result is cached forever.</param>
/// <returns>Result object.</returns>
		internal static LazyResult<Result> BuildLazyResult(int _msTimeToLive = 0)
		{
			// The outer LazyResult uses the same time-to-live as the Drives and VssCopies it
			// creates, so after it expires the next Get builds a new Result with new, empty
			// caches.
			return new LazyResult<Result>((_) =>
			{
				return new Result(_msTimeToLive);
			}, null, _msTimeToLive);
		}

/// <summary>
/// Represents a whole physical disk.
/// </summary>
		internal class PhysicalDrive
		{
			internal readonly int Index; // Basically an ordinal.
			internal readonly long Size;
			internal readonly string Model;
			internal readonly RoArr<string> Volumes;

			internal PhysicalDrive(int _index, long _size, string _model, RoArr<string> _volumes)
			{
				Index = _index;
				Size = _size;
				Model = _model;
				Volumes = _volumes;
			}
		}

		/// <summary>
		/// Identifies a partition by disk index and partition index; Size is 0 when the value comes
		/// from a parsed DeviceId.
		/// </summary>
		internal struct DiskPartition
		{
			internal readonly int Drive;
			internal readonly int Index;
			internal readonly long Size;

			internal DiskPartition(int _drive, int _index, long _size)
			{
				Drive = _drive;
				Index = _index;
				Size = _size;
			}

			internal ulong Key
			{
				// Packs Drive into the upper 32 bits and Index into the lower 32, so Drive 1 and
				// Index 2 give 0x0000000100000002; a -1 field fills its half with ones.
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => ((ulong)(uint)Drive << 32) | ((uint)Index);
			}
		}

/// <summary>
/// Represents a partitioned area, not including the sum of such areas; a part of a physical disk, really: it can be formatted with a certain
/// filesystem and then is represented by a drive letter, hence the term "logical drive", in the older times sometimes erroneously called just
/// "partition". When badly configured, it can overlap; or leave part of the physical disk unused; or even span across multiple physical disks.
/// </summary>
		internal class LogicalVolume
		{
			internal readonly char Letter;
			internal readonly string DeviceId;
			internal readonly long Size;
			internal readonly string Label;
			internal readonly RoArr<int> DiskIndices;

			internal LogicalVolume(char _letter, long _size, string _label, RoArr<int> _diskIndices)
			{
				ShipAssert.TestCode(Win32Path.IsVolumeLetter(_letter), "AAZN");
				// DeviceId is always the upper-case letter plus a colon, so 'f' gives "F:", while
				// Letter keeps the case passed in; ScanAllDrives passes upper-case letters.
				var strDevId = $"{Char.ToUpperInvariant(_letter)}:";
				Letter = _letter;
				DeviceId = strDevId;
				Size = _size;
				Label = _label;
				DiskIndices = _diskIndices;
			}
		}

		/// <summary>
		/// Holds the local drive scan, the shadow-copy scan and one drive scan per remote computer,
		/// all sharing one time-to-live.
		/// </summary>
		internal class Result
		{
			private readonly int msTimeToLive;
			internal readonly LazyResult<DrvResult> Drives;
			internal readonly LazyResult<VssResult> VssCopies;
			private readonly object objDicNetSync;
			private Dictionary<string, LazyResult<DrvResult>> dicNetwork;

			internal Result(int _msTimeToLive)
			{
				msTimeToLive = _msTimeToLive;
				Drives = new LazyResult<DrvResult>(ScanAllDrives, null, _msTimeToLive);
				VssCopies = new LazyResult<VssResult>(ScanAllVssCopies, null, _msTimeToLive);
				objDicNetSync = new object();
			}

			internal LazyResult<DrvResult> GetForComputer(string computerName)
			{
				// An empty name fails the debug assertion; it is then treated like null and
				// returns the local scan.
				if (computerName != null && computerName.Length == 0) {
					DebugAssert.TestCode(false, "ACAX");
					computerName = null;
				}
				if (computerName == null) {
					return Drives;
				}

				// The dictionary is created on first use and touched only under this lock, so
				// callers naming the same computer, as judged by WindowsComparer, share one
				// LazyResult.
				lock (objDicNetSync)
				{
					if (dicNetwork == null) {
						dicNetwork = new Dictionary<string, LazyResult<DrvResult>>(131, PathUtils.WindowsComparer);
					}

					LazyResult<DrvResult> instance = null;
					if (!dicNetwork.TryGetValue(computerName, out instance)) {
						instance = new LazyResult<DrvResult>(ScanAllDrives, computerName, msTimeToLive);
						dicNetwork[computerName] = instance;
					}
					return instance;
				}
			}
		}

		internal class DrvResult
		{
			internal readonly RoDic<int, PhysicalDrive> PhysicalDrives;
			internal readonly RoDic<char, LogicalVolume> LogicalVolumes;
			internal readonly RoDic<string, PelretoFolderInfo> Labels;
			internal readonly RoDic<string, PelretoFolderInfo> Roots;

			internal DrvResult(
				RoDic<int, PhysicalDrive> _physicalDrives,
				RoDic<char, LogicalVolume> _logicalVolumes,
				RoDic<string, PelretoFolderInfo> _labels,
				RoDic<string, PelretoFolderInfo> _roots
			)
			{
				PhysicalDrives = _physicalDrives;
				LogicalVolumes = _logicalVolumes;
				Labels = _labels;
				Roots = _roots;
			}
		}

		internal class VssResult
		{
			internal readonly RoDic<string, ValueTuple<DateTime, char>> Letters;

			internal VssResult(RoDic<string, ValueTuple<DateTime, char>> _letters)
			{
				Letters = _letters;
			}
		}

		/// <summary>
		/// Computes a result through a delegate with a fixed parameter and caches it; with a
		/// non-zero time-to-live the cached value is dropped once more milliseconds than that have
		/// passed since it was stored.
		/// </summary>
		internal class LazyResult<TResult>
		where TResult : class
		{
			private readonly object objSync;
			private TResult result;
			private readonly uint msTimeToLive;
			private uint msCreationTime;
			private readonly Func<object, TResult> dlgResults;
			private readonly object objParam;

			internal LazyResult(Func<object, TResult> _dlgResults, object _objParam, int _msTimeToLive)
			{
				// The time-to-live must be from 0 to one day in milliseconds, and 0 keeps the
				// result forever.
				ShipAssert.TestCode(_dlgResults != null && _msTimeToLive >= 0 && (_msTimeToLive <= /* One day. */ 24 * 60 * 60 * 1000), "AAZM");
				objSync = new object();
				result = default;
				dlgResults = _dlgResults;
				objParam = _objParam;
				// With a non-zero lifetime the creation tick is set one millisecond further back
				// than the lifetime, so it already counts as expired; a ttl of 5000 at tick 100000
				// stores 94999, and 100000 - 94999 = 5001 > 5000.
				msTimeToLive = (uint)_msTimeToLive;
				// Hack to have zero "msCreationTime" literally corresponding to the nasty situation where the user wouldn't have TimeToLive at all:
				msCreationTime = (uint)(_msTimeToLive != 0 ? Environment.TickCount - _msTimeToLive - 1 /* Needed exactly for this moment */ : 0);
			}

			internal TResult Get()
			{
				// Elapsed time is computed in unsigned arithmetic, so it stays right across the
				// TickCount wrap: a stored tick of 4294967040 (int -256) and a current tick of 100
				// give 356. An expired value is cleared and computed again.
				lock (objSync)
				{
// It is not exact:
					if (msTimeToLive != 0 && (((uint)(Environment.TickCount - ((int)msCreationTime))) > msTimeToLive)) {
						result = default;
					}
					if ((result as object) != null) {
						return result;
					}
				}

			// Released anywhere here from any thread - any number of times:
				var r = dlgResults(objParam);

				// The delegate runs outside the lock, so a slow scan does not block other readers.
				// Callers that all found no result each run the scan, and the value stored last is
				// kept. The tick is updated only when a lifetime is set, so 0 keeps meaning
				// forever.
				lock (objSync)
				{
					result = r;
					if (msTimeToLive != 0) {
						msCreationTime = (uint)Environment.TickCount;
					}
					return r;
				}
			}
		}
	}
#endregion DriveScanner
}
