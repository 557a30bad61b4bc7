/*
 * Keeps track of which computers this program reaches through network (UNC) paths, keyed by
 * computer name and holding the UTC hour each was last seen, and persists that map in local
 * settings. ObserveUsedPaths takes the host part of each path, stamps it with the current hour,
 * prunes stale entries and returns the count. LoadLatestData rebuilds the map from the stored
 * string, and SaveCurrentData writes it back, with CheckSaveCurrentData calling it only when an
 * hour of ticks has passed since the last load or save. All map access runs under syncObj, and
 * each settings read or write also holds the local-settings mutex.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.FileSystem;

namespace Pelreto.BackupExpert.TaskManagement
{
	  internal static class NetworkClientsObserver
	  {
		    private const char clientSeparator = '\\';

		    private const int maxComputerName = 256;

		    /// <summary>
		    /// An entry stamped at hour h survives only while h is greater than now minus this
		    /// value, both in FilterOutOldClients and in LoadLatestData.
		    /// </summary>
		    internal const int DefaultMinAgeInHours = 96;    // these clients may disappear after 4 days

		    internal const double minMaxLicenseAge = 240;    // 10 days

		    //...........................................................................................................

		    private const string propName_ClientsData = "networkClients";

		    //...........................................................................................................

		    private static Dictionary<string, int> dicClientsByName = null;

		    /// <summary>
		    /// Environment.TickCount at the last load or save; volatile because
		    /// CheckSaveCurrentData reads it before taking the lock.
		    /// </summary>
		    private static volatile int msTicksLastSaved = 0;

		    //...........................................................................................................

		    private static readonly object syncObj = new object();

		    //...........................................................................................................

		    private static readonly char[] rgClientSeparators = {clientSeparator};

		    //...........................................................................................................

		    // Returns the total number of networkClients
		    internal static long ObserveUsedPaths(IEnumerable<PelretoItemInfo> newPaths)
		    {
				    lock (syncObj)
				    {
						    int currTotalHours = (int)Util.GetTotalHoursUtcNow();

						    foreach (PelretoItemInfo itm in newPaths)
						    {
								    var path = itm.FullPath;

								    if (Win32Path.IsAbsolutePath_Network(itm.FullPath))  // only UNC paths please
								    {
										    var pu = PathUtils.Windows;

										    // The search starts at index 2 to skip the leading
										    // pair of separators, so "\\SRV01\share" gives index 7
										    // and compName "SRV01"; a bare "\\SRV01" has no
										    // separator and takes the rest of the string.
										    int iFirstSlash = pu.GetIndexOfFirstSeparator(path, 2);

										    if (iFirstSlash < 0)
												    iFirstSlash = path.Length;

										    string compName = path.Substring(2, iFirstSlash - 2);

										    compName = FixComputerName(compName);

										    if (dicClientsByName == null)
												    dicClientsByName = new Dictionary<string, int>(1027, PathUtils.WindowsComparer);

										    // Assigning rather than adding refreshes the last-seen
										    // hour and collapses repeats of the same computer.
										    dicClientsByName[compName] = currTotalHours;
								    }
						    }

						    if (dicClientsByName != null)
								    FilterOutOldClients();

						    return dicClientsByName == null ? 0 : dicClientsByName.Count;
				    }
		    }

		    //...........................................................................................................

		    internal static void FilterOutOldClients()  // filter all obsolete client computers (last seen > N days ago)
		    {
				    lock (syncObj)
				    {
						    // Get all obsolete clients

						    if (dicClientsByName == null || dicClientsByName.Count == 0) return;

						    int currTotalHours   = (int)Util.GetTotalHoursUtcNow();

						    int minTotalHoursAge = currTotalHours - DefaultMinAgeInHours;

						    List<string> lstObsoleteClients = null;

						    foreach (var kvp in dicClientsByName)
						    {
								    // Entries stamped in the future are dropped too, so a clock
								    // moved back cannot keep them alive; with now 1000 the cutoff
								    // is 904, so 904 and 1001 go while 905 stays.
								    if (kvp.Value > currTotalHours || kvp.Value <= minTotalHoursAge)
								    {
										    // Keys are collected first and removed afterwards
										    // because a Dictionary cannot be changed while it is
										    // being enumerated.
										    if (lstObsoleteClients == null)
												    lstObsoleteClients = new List<string>(maxComputerName);
										    lstObsoleteClients.Add(kvp.Key);
								    }
						    }

						    if (lstObsoleteClients != null)
						    {
								    for (int i = 0; i < lstObsoleteClients.Count; i++)
										    dicClientsByName.Remove(lstObsoleteClients[i]);  // removing obsolete clients
						    }
				    }
		    }

		    //...........................................................................................................

		    internal static void LoadLatestData()
		    {
				    lock (syncObj)
				    {
						    Mutex mtxLocalSettings = null;

						    string serializedClientsList = null;

						    try
						    {
								    mtxLocalSettings = LocalSettings.TryLockMutex();

								    serializedClientsList = App.AppSettLocal.TryReadProperty<string>(propName_ClientsData, null);

						    }
						    finally
						    {
								    Util.SafeReleaseMutex(ref mtxLocalSettings);
						    }

						    // A missing or empty stored value leaves no map at all, the same state
						    // as before any path was observed.
						    if (String.IsNullOrEmpty(serializedClientsList))
						    {
								    dicClientsByName = null;
								    return;
						    }

						    string[] separators = serializedClientsList.Split(rgClientSeparators);

						    // The stored string alternates name and hours, so an odd trailing part
						    // is ignored: "A\3E8\B" splits into 3 parts and gives one key.
						    int keyCount = separators.Length / 2;

						    if (keyCount == 0)
						    {
								    dicClientsByName = null;
								    return;
						    }

						    // An existing dictionary is reused and cleared, so the stored data
						    // replaces whatever was observed before rather than merging with it.
						    if (dicClientsByName == null)
								    dicClientsByName = new Dictionary<string, int>(Math.Max(keyCount * 2, 47), PathUtils.WindowsComparer);
						    else
								    dicClientsByName.Clear();

						    int currTotalHours = (int)Util.GetTotalHoursUtcNow();

						    int minTotalHoursAge = currTotalHours - DefaultMinAgeInHours;

						    for (int i = 0; i < keyCount; i++)
						    {
								    string clientName = separators[i * 2];
								    string strHours   = separators[i * 2 + 1];

								    clientName = FixComputerName(clientName);

								    int totalHours = 0;

								    // Hours are read as hex, matching AppendHexNumber ("3E8" is
								    // 1000); entries that fail to parse or fall outside the same
								    // window as FilterOutOldClients are skipped.
								    if (Int32.TryParse(strHours, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out totalHours) && totalHours > minTotalHoursAge && totalHours <= currTotalHours)
								    {
										    dicClientsByName[clientName] = totalHours;
								    }
						    }

						    // Loading counts as a save, so CheckSaveCurrentData waits a full hour
						    // before writing again.
						    msTicksLastSaved = Environment.TickCount;
				    }
		    }

		    //...........................................................................................................

		    internal static void CheckSaveCurrentData()
		    {
				    const int minTicksAge = (1000 * 60 * 60); // one hour


				    int currTicks = Environment.TickCount;

				    // A cheap check without the lock skips most calls; it is repeated under the
				    // lock because another thread may have saved in between.
				    if (currTicks - msTicksLastSaved < minTicksAge)
						    return;

				    lock (syncObj)
				    {
						    if (currTicks - msTicksLastSaved < minTicksAge)
								    return;
						    
						    SaveCurrentData();
				    }
		    }

		    //...........................................................................................................

		    internal static void SaveCurrentData()
		    {
				    StringBuilder strbSerializedClients = null;

				    lock (syncObj)
				    {
						    // Pruning first keeps stale clients out of the stored string.
						    FilterOutOldClients();       // Remove not recently seen networkClients

						    //..........................................

						    if (dicClientsByName != null && dicClientsByName.Count > 0)
						    {
								    strbSerializedClients = new StringBuilder(dicClientsByName.Count * 32);

								    foreach (var kvp in dicClientsByName)
								    {
										    string compName = kvp.Key;
										    int    hours    = kvp.Value;

										    // A separator goes before every pair but the first, so
										    // {A:1000, B:255} becomes "A\3E8\B\FF", in the
										    // dictionary's enumeration order.
										    if (strbSerializedClients.Length > 0)
												    strbSerializedClients.Append(clientSeparator);    

										    strbSerializedClients.Append(compName);
										    strbSerializedClients.Append(clientSeparator);

										    // Use hex numbers to represent total hours

										    AppendHexNumber(strbSerializedClients, (uint)hours);
								    }
						    }


						    Mutex mtxLocalSettings = null;

						    try
						    {
								    mtxLocalSettings = LocalSettings.TryLockMutex();
								    
								    // The timestamp is set before the write, so a failing write
								    // still postpones the next CheckSaveCurrentData attempt by an
								    // hour.
								    msTicksLastSaved = Environment.TickCount;
								    
								    // An empty map is stored as an empty string, which
								    // LoadLatestData turns back into no map.
								    App.AppSettLocal.WriteProperty(propName_ClientsData, strbSerializedClients == null ? String.Empty : strbSerializedClients.ToString(), true);

						    }
						    finally
						    {
								    Util.SafeReleaseMutex(ref mtxLocalSettings);
						    }
				    }
		    }

		    //...........................................................................................................

		    private static void AppendHexNumber(StringBuilder strb, uint uiValue)     // leading zeros are skipped
		    {
				    // Emits uppercase hex from the most significant byte down, skipping leading
				    // zero nibbles: 1000 is 0x000003E8, so the bytes 00, 00, 03, E8 yield "3E8";
				    // zero yields "0".
				    bool mustAppend = false;

		        for (int shift = 24; shift >= 0; shift -= 8)
				    {
 		            byte nextByte  = (byte)(uiValue >> shift);
						    byte upperNib  = (byte)(nextByte >> 4);
						    byte lowerNib  = (byte)(nextByte & 0x0F);

						    const string hexDigits = "0123456789ABCDEF";   

						    if (mustAppend || upperNib != 0)
						    {
								    strb.Append(hexDigits[upperNib]);
								    mustAppend = true;
						    }

						    if (mustAppend || lowerNib != 0)
						    {
								    strb.Append(hexDigits[lowerNib]);
								    mustAppend = true;
						    }
				    }

				    if (!mustAppend)
						    strb.Append('0');
		    }

		    //...........................................................................................................

		    // A client may connect with '/' instead of '\', and "8F66" and "8F66\" are the same, so we drop the trailing separator  
		    private static string FixComputerName(string strComputerName)
		    {
				    // Over-long names are logged and cut to 256 characters.
				    if (strComputerName.Length > maxComputerName)
				    {
						    TaskManager.AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.Error, null, String.Format(BakExApplication.GetLocStr("TaskMgr_errCompNameTooLong"), strComputerName)), false);
						    strComputerName = strComputerName.Substring(0, maxComputerName);
				    }

				    PathUtil pu = PathUtils.Windows;

				    strComputerName = pu.FastTrimSep(strComputerName).Trim();

				    // A name that still holds a path separator is logged, and both separator
				    // characters are turned into '_'.
				    if (pu.GetIndexOfFirstSeparator(strComputerName, 0) >= 0)
				    {
						    TaskManager.AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.Error, null, String.Format(BakExApplication.GetLocStr("TaskMgr_errCompNameInvalid"), strComputerName)), false);
						    strComputerName = strComputerName.Replace(pu.SepMainChar, '_');
						    strComputerName = strComputerName.Replace(pu.SepSecondaryChar, '_');
				    }

				    // No name can keep the storage separator, so it cannot break the name/hours
				    // pairing in the saved string.
				    strComputerName = strComputerName.Replace(clientSeparator, '_');

				    return strComputerName;
		    }
	  }


}
