/*
 * Turns wild path strings, which may hold angle-bracket tags for dates, user folders, volume and
 * drive references, predefined lists, named ids and alternative texts, into concrete file and
 * folder items. ProcessWildPath drives the flow. ResolvePlaceholdersStage1 expands tags pass by
 * pass, possibly turning one input into many paths. Each result is made absolute, split into
 * segments, and each segment is unescaped by ResolvePlaceholdersStage2. The segments are then
 * walked left to right: GetFolders expands the middle ones and GetFiles the last one, using .NET
 * directory listing for plain wildcards and Windows Search queries for patterns with a colon.
 * Folder content is tracked in one shared dictionary, and the results are sorted by length.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Pelreto.BackupExpert;
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.Nmssl;
using Pelreto.BackupExpert.TaskManagement;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;

namespace Pelreto.Shared {
    
    /// <summary>
    /// All static fields are constants or readonly tables built once in the Placeholders static
    /// constructor, so calls share no changing state apart from the lists and dictionaries passed
    /// in as arguments.
    /// </summary>
    internal static class WildPath {
        
        /// <summary>
        /// Marks the next character as literal. Stage1 doubles every occurrence of it in its input
        /// before doing anything else. After that, a single one can only start a sequence that this
        /// class produced itself, which UnEscapePlaceholderString decodes.
        /// </summary>
        internal const char EscapeChar = '\u0123';
        
        internal const string EscapeStr = "\u0123";
        
        /// <summary>
        /// Two escape characters in a row decode to one literal escape character.
        /// </summary>
        internal const string EscapedEscapeChar = "\u0123\u0123";
        
        /// <summary>
        /// The escape character followed by '(', ')', ';' or '!' stands for a literal '&lt;',
        /// '&gt;', '|' or ':'. These sequences contain none of the tag characters, so later Stage1
        /// passes leave them alone.
        /// </summary>
        internal const string EscapedPlaceholderOpen = "\u0123(";
        
        internal const string EscapedPlaceholderClose = "\u0123)";
        
        internal const string EscapedPlaceholderDivider = "\u0123;";
        
        internal const string EscapedPlaceholderColon = "\u0123!";
        
        /// <summary>
        /// Second characters of the escape sequences. UnEscapePlaceholderString maps each one back,
        /// and any other follower is a code error.
        /// </summary>
        internal const char EscapedAltPlchOpen = '(';
        
        internal const char EscapedAltPlchClose = ')';
        
        internal const char EscapedAltPlchDivider = ';';
        
        internal const char EscapedAltPlchColon = '!';
        
        internal const string EscapedAltPlchOpenStr = "(";
        
        internal const string EscapedAltPlchCloseStr = ")";
        
        internal const string EscapedAltPlchDividerStr = ";";
        
        internal const string EscapedAltPlchColonStr = "!";
        
        /// <summary>
        /// Tag syntax: '&lt;' opens a tag, '&gt;' closes it, and ':' splits a placeholder name from
        /// its value, as in &lt;LocalDay2:-1d&gt;. '|' is the divider that ReplaceNamedPlaceholders
        /// treats as the end of an id value.
        /// </summary>
        internal const char PlaceholderOpen = '<';
        
        internal const char PlaceholderClose = '>';
        
        internal const char PlaceholderDivider = '|';
        
        internal const char PlaceholderColon = ':';
        
        internal const string PlaceholderOpenStr = "<";
        
        internal const string PlaceholderCloseStr = ">";
        
        internal const string PlaceholderDividerStr = "|";
        
        internal const string PlaceholderColonStr = ":";
        
        /// <summary>
        /// Separates the time parts with hyphens, so the text holds no ':'. The Std formats below
        /// are ISO 8601 style and do contain ':'.
        /// </summary>
        internal const string DateTimeFormat_Classic = "yyyy-MM-dd HH-mm-ss";
        
        /// <summary>
        /// The F forms add milliseconds. The Utc forms end in a literal Z, while the Local forms
        /// use zzz for the signed offset from UTC.
        /// </summary>
        internal const string DateTimeFormat_UtcF = "yyyy-MM-ddTHH:mm:ss.fffZ";
        
        internal const string DateTimeFormat_LocalF = "yyyy-MM-ddTHH:mm:ss.fffzzz";
        
        internal const string DateTimeFormat_Utc = "yyyy-MM-ddTHH:mm:ssZ";
        
        internal const string DateTimeFormat_Local = "yyyy-MM-ddTHH:mm:sszzz";
		
		#region Exceptions
		
		/// <summary>
		/// Use this when the user is to blame due to using the wrong values.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void ShipAssertWithUserStrResId(bool condition, string resId, FilePos pos)
		{
			// Forwards with no message parameters. The error is raised only when condition is
			// false.
			ShipAssertWithUserStrResId(condition, resId, null, null, pos);
		}
		
		/// <summary>
		/// Use this when the user is to blame due to using the wrong values.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void ShipAssertWithUserStrResId(bool condition, string resId, string param1, FilePos pos)
		{
			ShipAssertWithUserStrResId(condition, resId, param1, null, pos);
		}
		
		/// <summary>
		/// Use this when the user is to blame due to using the wrong values.
		/// </summary>
		private static void ShipAssertWithUserStrResId(bool condition, string resId, string param1, string param2, FilePos pos)
		{
			// The localized message is fetched only on failure, so a passing check costs one test.
			// TestUser is then handed a false condition together with the message, up to two
			// parameters and the position.
			if (!condition) {
				ShipAssert.TestUser(false, BakExApplication.GetLocStr(resId), param1, param2, pos);
			}
		}
		
		#endregion
		
		#region Misc placeholders
		
		/// <summary>
		/// Describes one tag kind: its id, whether a value after ':' is allowed or required, and
		/// text forms of the tag that are built once from the enum name.
		/// </summary>
		internal sealed class Placeholder {
			internal readonly PlaceholderId Id;
			/// <summary>
			/// CanHaveValue allows text after ':', and NeedsValue requires it.
			/// </summary>
			internal readonly bool CanHaveValue;
			internal readonly bool NeedsValue;
			
			internal readonly string Name;
			internal readonly string NoWsOpening;
			internal readonly string NoWsInstance;
			internal readonly string EscapedNoWsInstance;
			
			internal Placeholder(PlaceholderId _id, bool _canHaveValue, bool _needsValue)
			{
				// A placeholder that needs a value must also be allowed one. Passing needsValue
				// together with !canHaveValue is a code error.
				ShipAssert.TestCode(_canHaveValue || !_needsValue, "AAZH");
				Id = _id;
				CanHaveValue = _canHaveValue;
				NeedsValue = _needsValue;
				// Name is the enum member name exactly as declared, so tag names in paths are the
				// enum identifiers, compared case-insensitively.
				Name = Id.ToString();
				// The opening text up to and including the colon, e.g. "<id:".
				NoWsOpening = PlaceholderOpenStr + Name + PlaceholderColonStr;
				// The empty-value form, e.g. "<space:>" for space. Stage2 and EncodePlaceholders
				// use these forms for the literal-character tags.
				NoWsInstance = PlaceholderOpenStr + Name + PlaceholderColonStr + PlaceholderCloseStr;
				// The same tag spelled with escape sequences instead of '<', ':' and '>'. It
				// survives later Stage1 passes untouched and turns back into NoWsInstance when
				// unescaped.
				EscapedNoWsInstance = EscapedPlaceholderOpen + Name + EscapedPlaceholderColon + EscapedPlaceholderClose;
			}
		}
		
		/// <summary>
		/// Registry of every placeholder, plus a lookup table of them keyed by name length.
		/// </summary>
		internal static class Placeholders {
			/// <summary>
			/// Names are compared ordinally and ignoring case, so &lt;localyear2:&gt; and
			/// &lt;LocalYear2:&gt; are the same tag. The dictionary of ids in Stage1 uses the same
			/// comparer.
			/// </summary>
			internal const StringComparison StrComparison = StringComparison.OrdinalIgnoreCase;
			internal static readonly StringComparer StrComparer = StringComparer.OrdinalIgnoreCase;
			
			/// <summary>
			/// id names a tag so that later &lt;id:name&gt; references take the same chosen text.
			/// list expands a PreDefList from the settings. Both require a value.
			/// </summary>
			internal static readonly Placeholder id = new Placeholder(PlaceholderId.id, true, true);
			internal static readonly Placeholder list = new Placeholder(PlaceholderId.list, true, true);
			/// <summary>
			/// Literal-character tags take no value and resolve to the character they name, by way
			/// of the escape round trip.
			/// </summary>
			internal static readonly Placeholder lt = new Placeholder(PlaceholderId.lt, false, false);
			internal static readonly Placeholder gt = new Placeholder(PlaceholderId.gt, false, false);
			internal static readonly Placeholder vbar = new Placeholder(PlaceholderId.vbar, false, false);
			internal static readonly Placeholder colon = new Placeholder(PlaceholderId.colon, false, false);
			internal static readonly Placeholder fwSlash = new Placeholder(PlaceholderId.fwSlash, false, false);
			internal static readonly Placeholder bkSlash = new Placeholder(PlaceholderId.bkSlash, false, false);
			internal static readonly Placeholder space = new Placeholder(PlaceholderId.space, false, false);
			internal static readonly Placeholder tab = new Placeholder(PlaceholderId.tab, false, false);
			
			/// <summary>
			/// Date and time tags may take an optional signed offset value but never require one.
			/// </summary>
			internal static readonly Placeholder LocalDate = new Placeholder(PlaceholderId.LocalDate, true, false);
			internal static readonly Placeholder LocalDateStd = new Placeholder(PlaceholderId.LocalDateStd, true, false);
			internal static readonly Placeholder LocalDateStdF = new Placeholder(PlaceholderId.LocalDateStdF, true, false);
			internal static readonly Placeholder LocalYear = new Placeholder(PlaceholderId.LocalYear, true, false);
			internal static readonly Placeholder LocalMonth = new Placeholder(PlaceholderId.LocalMonth, true, false);
			internal static readonly Placeholder LocalDay = new Placeholder(PlaceholderId.LocalDay, true, false);
			internal static readonly Placeholder LocalHour = new Placeholder(PlaceholderId.LocalHour, true, false);
			internal static readonly Placeholder LocalMinute = new Placeholder(PlaceholderId.LocalMinute, true, false);
			internal static readonly Placeholder LocalSecond = new Placeholder(PlaceholderId.LocalSecond, true, false);
			internal static readonly Placeholder LocalMillisecond = new Placeholder(PlaceholderId.LocalMillisecond, true, false);
			internal static readonly Placeholder LocalYear2 = new Placeholder(PlaceholderId.LocalYear2, true, false);
			internal static readonly Placeholder LocalMonth2 = new Placeholder(PlaceholderId.LocalMonth2, true, false);
			internal static readonly Placeholder LocalDay2 = new Placeholder(PlaceholderId.LocalDay2, true, false);
			internal static readonly Placeholder LocalHour2 = new Placeholder(PlaceholderId.LocalHour2, true, false);
			internal static readonly Placeholder LocalMinute2 = new Placeholder(PlaceholderId.LocalMinute2, true, false);
			internal static readonly Placeholder LocalSecond2 = new Placeholder(PlaceholderId.LocalSecond2, true, false);
			internal static readonly Placeholder LocalMillisecond3 = new Placeholder(PlaceholderId.LocalMillisecond3, true, false);
			internal static readonly Placeholder UtcDate = new Placeholder(PlaceholderId.UtcDate, true, false);
			internal static readonly Placeholder UtcDateStd = new Placeholder(PlaceholderId.UtcDateStd, true, false);
			internal static readonly Placeholder UtcDateStdF = new Placeholder(PlaceholderId.UtcDateStdF, true, false);
			internal static readonly Placeholder UtcYear = new Placeholder(PlaceholderId.UtcYear, true, false);
			internal static readonly Placeholder UtcMonth = new Placeholder(PlaceholderId.UtcMonth, true, false);
			internal static readonly Placeholder UtcDay = new Placeholder(PlaceholderId.UtcDay, true, false);
			internal static readonly Placeholder UtcHour = new Placeholder(PlaceholderId.UtcHour, true, false);
			internal static readonly Placeholder UtcMinute = new Placeholder(PlaceholderId.UtcMinute, true, false);
			internal static readonly Placeholder UtcSecond = new Placeholder(PlaceholderId.UtcSecond, true, false);
			internal static readonly Placeholder UtcMillisecond = new Placeholder(PlaceholderId.UtcMillisecond, true, false);
			internal static readonly Placeholder UtcYear2 = new Placeholder(PlaceholderId.UtcYear2, true, false);
			internal static readonly Placeholder UtcMonth2 = new Placeholder(PlaceholderId.UtcMonth2, true, false);
			internal static readonly Placeholder UtcDay2 = new Placeholder(PlaceholderId.UtcDay2, true, false);
			internal static readonly Placeholder UtcHour2 = new Placeholder(PlaceholderId.UtcHour2, true, false);
			internal static readonly Placeholder UtcMinute2 = new Placeholder(PlaceholderId.UtcMinute2, true, false);
			internal static readonly Placeholder UtcSecond2 = new Placeholder(PlaceholderId.UtcSecond2, true, false);
			internal static readonly Placeholder UtcMillisecond3 = new Placeholder(PlaceholderId.UtcMillisecond3, true, false);
			
			/// <summary>
			/// User folder tags take no value and resolve to folders of the current user.
			/// </summary>
			internal static readonly Placeholder WfCookies = new Placeholder(PlaceholderId.WfCookies, false, false);
			internal static readonly Placeholder WfDesktop = new Placeholder(PlaceholderId.WfDesktop, false, false);
			internal static readonly Placeholder WfDocuments = new Placeholder(PlaceholderId.WfDocuments, false, false);
			internal static readonly Placeholder WfFavorites = new Placeholder(PlaceholderId.WfFavorites, false, false);
			internal static readonly Placeholder WfHistory = new Placeholder(PlaceholderId.WfHistory, false, false);
			internal static readonly Placeholder WfMusic = new Placeholder(PlaceholderId.WfMusic, false, false);
			internal static readonly Placeholder WfPictures = new Placeholder(PlaceholderId.WfPictures, false, false);
			internal static readonly Placeholder WfProfile = new Placeholder(PlaceholderId.WfProfile, false, false);
			internal static readonly Placeholder WfRecent = new Placeholder(PlaceholderId.WfRecent, false, false);
			internal static readonly Placeholder WfTemplates = new Placeholder(PlaceholderId.WfTemplates, false, false);
			internal static readonly Placeholder WfVideos = new Placeholder(PlaceholderId.WfVideos, false, false);
			internal static readonly Placeholder WfOneDrive = new Placeholder(PlaceholderId.WfOneDrive, false, false);
			internal static readonly Placeholder WfDownloads = new Placeholder(PlaceholderId.WfDownloads, false, false);
			internal static readonly Placeholder WfSavedPictures = new Placeholder(PlaceholderId.WfSavedPictures, false, false);
			internal static readonly Placeholder WfScreenshots = new Placeholder(PlaceholderId.WfScreenshots, false, false);
			
			/// <summary>
			/// Library tags are registered so that they parse, but Stage1 rejects each of them
			/// during resolution.
			/// </summary>
			internal static readonly Placeholder MetroCameraRoll = new Placeholder(PlaceholderId.MetroCameraRoll, false, false);
			internal static readonly Placeholder MetroPlaylists = new Placeholder(PlaceholderId.MetroPlaylists, false, false);
			internal static readonly Placeholder MetroSavedPictures = new Placeholder(PlaceholderId.MetroSavedPictures, false, false);
			internal static readonly Placeholder MetroDocumentsLibrary = new Placeholder(PlaceholderId.MetroDocumentsLibrary, false, false);
			internal static readonly Placeholder MetroHomeGroup = new Placeholder(PlaceholderId.MetroHomeGroup, false, false);
			internal static readonly Placeholder MetroMediaServerDevices = new Placeholder(PlaceholderId.MetroMediaServerDevices, false, false);
			internal static readonly Placeholder MetroMusicLibrary = new Placeholder(PlaceholderId.MetroMusicLibrary, false, false);
			internal static readonly Placeholder MetroPicturesLibrary = new Placeholder(PlaceholderId.MetroPicturesLibrary, false, false);
			internal static readonly Placeholder MetroRemovableDevices = new Placeholder(PlaceholderId.MetroRemovableDevices, false, false);
			internal static readonly Placeholder MetroVideosLibrary = new Placeholder(PlaceholderId.MetroVideosLibrary, false, false);
			internal static readonly Placeholder MetroAppCaptures = new Placeholder(PlaceholderId.MetroAppCaptures, false, false);
			internal static readonly Placeholder MetroObjects3D = new Placeholder(PlaceholderId.MetroObjects3D, false, false);
			internal static readonly Placeholder MetroRecordedCalls = new Placeholder(PlaceholderId.MetroRecordedCalls, false, false);
			
			/// <summary>
			/// Volume and drive tags require a value: a letter, a label, a root folder or a drive
			/// index, depending on the tag.
			/// </summary>
			internal static readonly Placeholder RootOfVolumeByLabel = new Placeholder(PlaceholderId.RootOfVolumeByLabel, true, true);
			internal static readonly Placeholder RootOfVolumeByFolder = new Placeholder(PlaceholderId.RootOfVolumeByFolder, true, true);
			internal static readonly Placeholder label = new Placeholder(PlaceholderId.label, true, true);
			internal static readonly Placeholder root = new Placeholder(PlaceholderId.root, true, true);
			
			internal static readonly Placeholder LogicalVolumeByLetter = new Placeholder(PlaceholderId.LogicalVolumeByLetter, true, true);
			internal static readonly Placeholder LogicalVolumeByLabel = new Placeholder(PlaceholderId.LogicalVolumeByLabel, true, true);
			internal static readonly Placeholder LogicalVolumeByFolder = new Placeholder(PlaceholderId.LogicalVolumeByFolder, true, true);
			internal static readonly Placeholder LogicalVolumeExByLetter = new Placeholder(PlaceholderId.LogicalVolumeExByLetter, true, true);
			internal static readonly Placeholder LogicalVolumeExByLabel = new Placeholder(PlaceholderId.LogicalVolumeExByLabel, true, true);
			internal static readonly Placeholder LogicalVolumeExByFolder = new Placeholder(PlaceholderId.LogicalVolumeExByFolder, true, true);
			internal static readonly Placeholder PhysicalVolumeByLetter = new Placeholder(PlaceholderId.PhysicalVolumeByLetter, true, true);
			internal static readonly Placeholder PhysicalVolumeByLabel = new Placeholder(PlaceholderId.PhysicalVolumeByLabel, true, true);
			internal static readonly Placeholder PhysicalVolumeByFolder = new Placeholder(PlaceholderId.PhysicalVolumeByFolder, true, true);
			internal static readonly Placeholder VscOfVolumeByLetter = new Placeholder(PlaceholderId.VscOfVolumeByLetter, true, true);
			internal static readonly Placeholder VscOfVolumeByLabel = new Placeholder(PlaceholderId.VscOfVolumeByLabel, true, true);
			internal static readonly Placeholder VscOfVolumeByFolder = new Placeholder(PlaceholderId.VscOfVolumeByFolder, true, true);
			
			internal static readonly Placeholder PhysicalDriveByIndex = new Placeholder(PlaceholderId.PhysicalDriveByIndex, true, true);
			internal static readonly Placeholder PhysicalDriveByLetter = new Placeholder(PlaceholderId.PhysicalDriveByLetter, true, true);
			internal static readonly Placeholder PhysicalDriveByLabel = new Placeholder(PlaceholderId.PhysicalDriveByLabel, true, true);
			internal static readonly Placeholder PhysicalDriveByFolder = new Placeholder(PlaceholderId.PhysicalDriveByFolder, true, true);
			
			/// <summary>
			/// Index n holds the placeholders whose name has n characters, and lengths no name uses
			/// hold empty arrays. ParsePlaceholder searches only the bucket for the parsed name's
			/// length.
			/// </summary>
			internal static readonly RoArr<RoArr<Placeholder>> PlaceholdersByNameLen;
			internal static readonly RoArr<Placeholder> AllPlaceholders;
			
			static Placeholders()
			{
				// A placeholder reaches ParsePlaceholder only through this array. A field left out
				// of it would still exist but could never be matched in a path.
				AllPlaceholders = new RoArr<Placeholder>(new Placeholder[] {
					id, list, lt, gt, vbar, colon, fwSlash, bkSlash, space, tab,
					LocalDate, LocalDateStd, LocalDateStdF, LocalYear, LocalMonth, LocalDay, LocalHour, LocalMinute, LocalSecond, LocalMillisecond, LocalYear2, LocalMonth2, LocalDay2, LocalHour2, LocalMinute2, LocalSecond2, LocalMillisecond3,
					UtcDate, UtcDateStd, UtcDateStdF, UtcYear, UtcMonth, UtcDay, UtcHour, UtcMinute, UtcSecond, UtcMillisecond, UtcYear2, UtcMonth2, UtcDay2, UtcHour2, UtcMinute2, UtcSecond2, UtcMillisecond3,
					WfCookies, WfDesktop, WfDocuments, WfFavorites, WfHistory, WfMusic, WfPictures, WfProfile, WfRecent, WfTemplates, WfVideos,
					WfOneDrive, WfDownloads, WfSavedPictures, WfScreenshots,
					MetroCameraRoll, MetroPlaylists, MetroSavedPictures, MetroDocumentsLibrary, MetroHomeGroup, MetroMediaServerDevices,
					MetroMusicLibrary, MetroPicturesLibrary, MetroRemovableDevices, MetroVideosLibrary, MetroAppCaptures, MetroObjects3D, MetroRecordedCalls,
					RootOfVolumeByLabel, RootOfVolumeByFolder, label, root,
					LogicalVolumeByLetter, LogicalVolumeByLabel, LogicalVolumeByFolder, LogicalVolumeExByLetter, LogicalVolumeExByLabel, LogicalVolumeExByFolder,
					PhysicalVolumeByLetter, PhysicalVolumeByLabel, PhysicalVolumeByFolder, VscOfVolumeByLetter, VscOfVolumeByLabel, VscOfVolumeByFolder,
					PhysicalDriveByIndex, PhysicalDriveByLetter, PhysicalDriveByLabel, PhysicalDriveByFolder
				});
				// Buckets are added on demand. For a name of length 7 the while loop adds lists
				// until index 7 exists, so the outer list ends one longer than the longest name.
				List<List<Placeholder>> listsByNameLen = new List<List<Placeholder>>(32);
				foreach (Placeholder d in AllPlaceholders) {
					int len = d.Name.Length;
					while (listsByNameLen.Count <= len) { listsByNameLen.Add(new List<Placeholder>(32)); }
					listsByNameLen[len].Add(d);
				}
				// Each bucket is frozen into a read-only array, empty ones included, so any index
				// below Length is a valid bucket.
				RoArr<Placeholder>[] byLen = new RoArr<Placeholder>[listsByNameLen.Count];
				for (int i = 0; i < byLen.Length; ++i) {
					byLen[i] = new RoArr<Placeholder>(listsByNameLen[i]);
				}
				PlaceholdersByNameLen = new RoArr<RoArr<Placeholder>>(byLen);
			}
		}
		
		/// <summary>
		/// Byte-sized ids grouped in numbered ranges with gaps between them. _INVALID (0) is the id
		/// that Stage1 switches on for text that is not a placeholder.
		/// </summary>
		internal enum PlaceholderId : byte { 
			_INVALID = 0,
			id = 1,
			list = 2,
			lt = 10,
			gt = 11,
			vbar = 12,
			colon = 13,
			fwSlash = 14,
			bkSlash = 15,
			space = 16,
			tab = 17,
			LocalDate = 30,
			LocalDateStd = 31,
			LocalDateStdF = 32,
			LocalYear = 33,
			LocalMonth = 34,
			LocalDay = 35,
			LocalHour = 36,
			LocalMinute = 37,
			LocalSecond = 38,
			LocalMillisecond = 39,
			LocalYear2 = 40,
			LocalMonth2 = 41,
			LocalDay2 = 42,
			LocalHour2 = 43,
			LocalMinute2 = 44,
			LocalSecond2 = 45,
			LocalMillisecond3 = 46,
			UtcDate = 60,
			UtcDateStd = 61,
			UtcDateStdF = 62,
			UtcYear = 63,
			UtcMonth = 64,
			UtcDay = 65,
			UtcHour = 66,
			UtcMinute = 67,
			UtcSecond = 68,
			UtcMillisecond = 69,
			UtcYear2 = 70,
			UtcMonth2 = 71,
			UtcDay2 = 72,
			UtcHour2 = 73,
			UtcMinute2 = 74,
			UtcSecond2 = 75,
			UtcMillisecond3 = 76,
			WfCookies = 90,
			WfDesktop = 91,
			WfDocuments = 92,
			WfFavorites = 93,
			WfHistory = 94,
			WfMusic = 95,
			WfPictures = 96,
			WfProfile = 97,
			WfRecent = 98,
			WfTemplates = 99,
			WfVideos = 100,
			WfOneDrive = 110,
			WfDownloads = 115,
			WfSavedPictures = 117,
			WfScreenshots = 119,
			MetroCameraRoll = 130,
			MetroPlaylists = 131,
			MetroSavedPictures = 132,
			MetroDocumentsLibrary = 133,
			MetroHomeGroup = 134,
			MetroMediaServerDevices = 135,
			MetroMusicLibrary = 136,
			MetroPicturesLibrary = 137,
			MetroRemovableDevices = 138,
			MetroVideosLibrary = 139,
			MetroAppCaptures = 140,
			MetroObjects3D = 141,
			MetroRecordedCalls = 142,
			RootOfVolumeByLabel = 150,
			RootOfVolumeByFolder = 151,
			label = 152,
			root = 153,
			LogicalVolumeByLetter = 160,
			LogicalVolumeByLabel = 161,
			LogicalVolumeByFolder = 162,
			LogicalVolumeExByLetter = 170,
			LogicalVolumeExByLabel = 171,
			LogicalVolumeExByFolder = 172,
			PhysicalVolumeByLetter = 180,
			PhysicalVolumeByLabel = 181,
			PhysicalVolumeByFolder = 182,
			VscOfVolumeByLetter = 190,
			VscOfVolumeByLabel = 191,
			VscOfVolumeByFolder = 192,
			PhysicalDriveByIndex = 200,
			PhysicalDriveByLetter = 201,
			PhysicalDriveByLabel = 202,
			PhysicalDriveByFolder = 203, 
			/// <summary>
			/// One more than the largest defined value, not the number of members.
			/// </summary>
			_COUNT = 204
		}
		
		#endregion
		
		#region WildPath
		
		/// <summary>
		/// This method resolves all placeholders of a path that needs no outside storage device information.
		/// </summary>
		internal static string[] ResolvePlaceholdersStage1(string originalPath, DateTimePair start, FileSystem.DriveScanner.LazyResult<FileSystem.DriveScanner.Result> drives, Settings settings, FilePos pos)
		{
			// Escape the escape character immediately so we can keep processing the escape chars later.
			originalPath = EscapeOnlyTheEscapeChar(originalPath);
			
			// Counts, across all passes of this call, how many times each list name was expanded.
			// It is created at the first list tag and bounds circular list references.
			Dictionary<string,int> listProcessCount = null;
			
			// paths holds the strings of the current pass and pathsNext collects their results.
			// Each pass resolves at most one tag per path: the innermost tag of the first one to
			// close.
			List<string> paths = new List<string>(32);
			List<string> pathsNext = new List<string>(32);
			paths.Add(originalPath);
			
			// Repeats until a pass finds no tag in any path. Text inserted by a pass, such as list
			// values, may itself hold tags, and those are resolved in later passes.
			while (true) {
				// Counts the paths that had no tag in this pass. When that equals the path count,
				// everything is resolved.
				int replacementsInThisPass = 0;
				
				// Replacement: Paths -> PathsNext
				
				for (int i = 0, iLen = paths.Count; i < iLen; ++i) {
					string path = paths[i];
					// Only the first '<' and the first '>' are located. The first '>' decides
					// which tag closes first.
					int fp = path.IndexOf(PlaceholderOpen);
					int fps = path.IndexOf(PlaceholderClose);
					Dictionary<string,bool> definedIds = null;
					
					// A path without tag characters is finished and is carried over unchanged.
					if (fp < 0 && fps < 0) {
						pathsNext.Add(path);
						++replacementsInThisPass;
						continue;
					} else {
						// A lone '>', or a '>' before the first '<', is a user error. For
						// "a>b<c>", '<' is at 3 and '>' at 1, so the check fails.
						ShipAssertWithUserStrResId(fp >= 0 && fps > fp, "WildPath_errInvalidTag", pos);
					}
					
					//  The 'while' below finds the last occurrance of the opening tag if there's more than one in a row.
					while (true) {
						// For "<a|<LocalYear:>>", the first '>' closes the inner tag, so fp moves
						// from 0 to 3. The inner tag is resolved in this pass and the outer one in
						// a later pass. IndexOf returns -1 when no '<' follows, which ends the
						// loop.
						int fp_tmp = path.IndexOf(PlaceholderOpen, fp + 1);
						if (fp_tmp < fp || fp_tmp > fps) break;
						fp = fp_tmp;
					}
					
					//  Extract the beginning and end of the original strings.
					string strBegin = path.Substring(0, fp);
					// strBegin and strEnd keep everything outside the tag, outer tags included,
					// and are reassembled around each replacement.
					string strEnd = path.Substring(fps + 1);
					
					//  Resolve the name and value of the tag.
					string strTagInstance = path.Substring(fp + 1, fps - fp - 1);
					// Each part of the tag is handled on its own. An ordinary part yields one
					// output path, a list part one path per list value, and an id part none.
					string[] strTagInstances = strTagInstance.Split(CommonData.WildPathTagSplitter, StringSplitOptions.None);
					
					//  Check if the tag is a placeholder.
					string strLastId = null;
					for (int j = 0; j < strTagInstances.Length; ++j) {
						//  FROM NOW ON, WE NO LONGER CARE ABOUT WHITESPACES THAT WERE PART OF THE PLACEHOLDER -- THEY ARE NO LONGER SAVED.
						strTagInstances[j] = strTagInstances[j].Trim();
						
						//  Parse the placeholder into its constituent parts.
						string placeholderValue;
						// ph is null when the part is not a placeholder: no ':' at index 2 or
						// later, or a pelreto-bakex URI. placeholderValue then holds the whole
						// trimmed part.
						Placeholder ph = ParsePlaceholder(strTagInstances[j], out placeholderValue, pos);
						placeholderValue = placeholderValue.Trim();
						//  The placeholderValue has no leading or trailing whitespace after this point.

						TimeSpan timeOffset = TimeSpan.Zero;
						
						// Stays null when a part emits no path of its own. That is the case for id
						// parts, and for list parts, which add their paths directly.
						string newText = null;
						
						//  Check to see if the type is OK with the value. If the placeholder has no type, no type-non-value checks are made.
						if (ph != null) {
							// This first switch only validates and normalizes placeholderValue.
							// The second switch below produces the replacement text.
							switch (ph.Id) {
								case PlaceholderId.id:
								case PlaceholderId.list:
									// id and list need a name.
									ShipAssertWithUserStrResId(placeholderValue.Length > 0, "WildPath_errTagNeedsValue", ph.NoWsInstance, pos);
									break;
								
								//  Numeric and Negative Parameter
								case PlaceholderId.LocalDate:
								case PlaceholderId.LocalDateStd:
								case PlaceholderId.LocalDateStdF:
								case PlaceholderId.LocalYear:
								case PlaceholderId.LocalMonth:
								case PlaceholderId.LocalDay:
								case PlaceholderId.LocalHour:
								case PlaceholderId.LocalMinute:
								case PlaceholderId.LocalSecond:
								case PlaceholderId.LocalMillisecond:
								case PlaceholderId.LocalYear2:
								case PlaceholderId.LocalMonth2:
								case PlaceholderId.LocalDay2:
								case PlaceholderId.LocalHour2:
								case PlaceholderId.LocalMinute2:
								case PlaceholderId.LocalSecond2:
								case PlaceholderId.LocalMillisecond3:
								case PlaceholderId.UtcDate:
								case PlaceholderId.UtcDateStd:
								case PlaceholderId.UtcDateStdF:
								case PlaceholderId.UtcYear:
								case PlaceholderId.UtcMonth:
								case PlaceholderId.UtcDay:
								case PlaceholderId.UtcHour:
								case PlaceholderId.UtcMinute:
								case PlaceholderId.UtcSecond:
								case PlaceholderId.UtcMillisecond:
								case PlaceholderId.UtcYear2:
								case PlaceholderId.UtcMonth2:
								case PlaceholderId.UtcDay2:
								case PlaceholderId.UtcHour2:
								case PlaceholderId.UtcMinute2:
								case PlaceholderId.UtcSecond2:
								case PlaceholderId.UtcMillisecond3:
									// An offset has the form sign, number, unit. For "-1.5h", the
									// '-' at index 0 is the sign, "1.5" is parsed from index 1 up
									// to the second-to-last character, and 'h' is the unit, giving
									// minus 90 minutes. An empty value means no offset.
									if (placeholderValue.Length > 0) {
										// Sign, at least one digit and unit need three characters.
										ShipAssertWithUserStrResId(placeholderValue.Length >= 3, "WildPath_errTagNeedsValue", ph.NoWsInstance, pos);
										double doubleValue = 0;
										// Parsed with the invariant culture, so '.' is always the
										// decimal point. NaN and infinity are rejected.
										if (!double.TryParse(placeholderValue.Substring(1, placeholderValue.Length-2), NumberStyles.Number, CultureInfo.InvariantCulture, out doubleValue) || double.IsInfinity(doubleValue) || double.IsNaN(doubleValue)) {
											throw new UserException(BakExApplication.GetLocStr("WildPath_errTagNeedsValue"), ph.NoWsInstance, pos);
										}
										char unit = placeholderValue.Last();
										// Units ignore case: w is weeks (days times 7), d days, h
										// hours, m minutes, s seconds, f milliseconds. Any other
										// last character is an error. TimeSpan.From* throws
										// OverflowException for amounts beyond the TimeSpan range.
										if (unit == 'w' || unit == 'W') { timeOffset = TimeSpan.FromDays(doubleValue * 7); }
										else if (unit == 'd' || unit == 'D') { timeOffset = TimeSpan.FromDays(doubleValue); }
										else if (unit == 'h' || unit == 'H') { timeOffset = TimeSpan.FromHours(doubleValue); }
										else if (unit == 'm' || unit == 'M') { timeOffset = TimeSpan.FromMinutes(doubleValue); }
										else if (unit == 's' || unit == 'S') { timeOffset = TimeSpan.FromSeconds(doubleValue); }
										else if (unit == 'f' || unit == 'F') { timeOffset = TimeSpan.FromMilliseconds(doubleValue); }
										else { throw new UserException(BakExApplication.GetLocStr("WildPath_errTagNeedsValue"), ph.NoWsInstance, pos); }
										// The sign is checked only after the number and must be
										// '+' or '-'. "15d" parses "5" as the number but fails
										// here, because '1' is not a sign.
										char sign = placeholderValue[0];
										if (sign == '-') { timeOffset = -timeOffset; }
										else { ShipAssertWithUserStrResId(sign == '+', "WildPath_errTagNeedsValue", ph.NoWsInstance, pos); }
									}
									break;
								
								//  Placeholders that can be stated as [Letter:] or [X:]
								case PlaceholderId.VscOfVolumeByLetter:
								{
									//  This is a volume letter, and it may appear as "E" or "E:."
									int idxFirstSep = PathUtils.Windows.GetIndexOfFirstSeparator(placeholderValue, 0);
									int idxLastSep = PathUtils.Windows.GetIndexOfLastSeparator(placeholderValue);
									// At most one separator may appear. With none, idxFirstSep is
									// set to -1, so the letter index idxFirstSep + 1 works out to
									// 0.
									ShipAssertWithUserStrResId(idxFirstSep < 0 || idxFirstSep == idxLastSep, "WildPath_errTagNeedsValue", ph.NoWsInstance, pos);
									if (idxFirstSep < 0) { idxFirstSep = -1; }
									// After the separator there must be one letter, optionally
									// followed by ':', so the length is idxFirstSep+2 or
									// idxFirstSep+3. "e:" gives -1 and length 2, so index 1 must
									// be ':'. "host\e" gives 4 and length 6, a bare letter.
									ShipAssertWithUserStrResId(placeholderValue.Length >= (idxFirstSep + 2) && !(placeholderValue.Length > (idxFirstSep + 3)), "WildPath_errTagNeedsValue", ph.NoWsInstance, pos);
									
									//  Process the last letter.
									char drvLetter = placeholderValue[idxFirstSep + 1];
									if (!Win32Path.IsVolumeLetter(drvLetter) || (placeholderValue.Length == (idxFirstSep + 3) && placeholderValue[idxFirstSep + 2] != ':')) {
										throw new UserException(BakExApplication.GetLocStr("WildPath_errTagNeedsValue"), ph.NoWsInstance, pos);
									}
									// The value is rebuilt as the prefix through the separator
									// plus the uppercase letter, with any ':' dropped: "e:"
									// becomes "E" and "host\e" becomes "host\E".
									drvLetter = Char.ToUpperInvariant(drvLetter);
									if (placeholderValue.Length != (idxFirstSep + 2) || placeholderValue[idxFirstSep + 1] != drvLetter) {
										placeholderValue = placeholderValue.Substring(0, idxFirstSep + 1) + new string(drvLetter,1);
									}
									placeholderValue = PathUtils.Windows.FastTrimSep(placeholderValue);
									break;
								}
								case PlaceholderId.LogicalVolumeByLetter:
								case PlaceholderId.LogicalVolumeExByLetter:
								case PlaceholderId.PhysicalVolumeByLetter:
								case PlaceholderId.PhysicalDriveByLetter: {
									// Letter tags accept only "d" or "d:".
									ShipAssertWithUserStrResId(placeholderValue.Length >= 1 && !(placeholderValue.Length > 2), "WildPath_errTagNeedsValue", ph.NoWsInstance, pos);
									
									//  Process the last letter.
									char drvLetter = placeholderValue[0];
									if (!Win32Path.IsVolumeLetter(drvLetter) || (placeholderValue.Length == 2 && placeholderValue[1] != ':')) {
										throw new UserException(BakExApplication.GetLocStr("WildPath_errTagNeedsValue"), ph.NoWsInstance, pos);
									}
									drvLetter = Char.ToUpperInvariant(drvLetter);
									// Normalized to one uppercase letter, so "d:" and "D" both
									// become "D" and later lookups by character match.
									if (placeholderValue.Length != 1 || placeholderValue[0] != drvLetter) {
										placeholderValue = new string(drvLetter,1);
									}
									break;
								}
								
								//  Placeholders that can be stated as [Label] or [X:\Path]
								case PlaceholderId.RootOfVolumeByLabel:
								case PlaceholderId.label:
								case PlaceholderId.LogicalVolumeByLabel:
								case PlaceholderId.LogicalVolumeExByLabel:
								case PlaceholderId.PhysicalVolumeByLabel:
								case PlaceholderId.VscOfVolumeByLabel:
								case PlaceholderId.PhysicalDriveByLabel:
									// Label values only need to be non-empty. They are unescaped
									// and looked up during resolution.
									ShipAssertWithUserStrResId(placeholderValue.Length > 0, "WildPath_errTagNeedsValue", ph.NoWsInstance, pos);
									break;
								
								//  Placeholders that can be stated as [Label] or [X:\Path][\PossiblyMorePath]
								case PlaceholderId.RootOfVolumeByFolder:
								case PlaceholderId.root:
								case PlaceholderId.LogicalVolumeByFolder:
								case PlaceholderId.LogicalVolumeExByFolder:
								case PlaceholderId.PhysicalVolumeByFolder:
								case PlaceholderId.VscOfVolumeByFolder:
								case PlaceholderId.PhysicalDriveByFolder:
									// Folder values likewise only need to be non-empty here.
									ShipAssertWithUserStrResId(placeholderValue.Length > 0, "WildPath_errTagNeedsValue", ph.NoWsInstance, pos);
									break;
								
								//  Placeholders that only need a placeholder-number
								case PlaceholderId.PhysicalDriveByIndex: {
									ShipAssertWithUserStrResId(placeholderValue.Length > 0, "WildPath_errTagNeedsValue", ph.NoWsInstance, pos);
									int driveIndex = -1;
									// The index must parse as a non-negative Int32 with the
									// invariant culture. It is rewritten in canonical form, so
									// "+007" becomes "7".
									if (!Int32.TryParse(placeholderValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out driveIndex) || driveIndex < 0) {
										throw new UserException(BakExApplication.GetLocStr("WildPath_errTagNeedsValue"), ph.NoWsInstance, pos);
									}
									placeholderValue = driveIndex.ToStringInvariant();
									
									break;
								}
								
								//  Placeholders that CANNOT have a value.
								default:
									// Every other placeholder takes no value. This covers the
									// literal-character, user-folder and library tags.
									ShipAssertWithUserStrResId(placeholderValue.Length == 0, "WildPath_errTagCannotHaveValue", ph.NoWsInstance, pos);
									break;
							}
						}
						
						//  Resolve the placeholder.
						DateTimePair tempStart = start.Add(timeOffset);
						// tempStart is the start time moved by the parsed offset. The invariant
						// culture keeps the formatted digits and separators independent of the
						// user's locale.
						IFormatProvider dtFormat = CultureInfo.InvariantCulture;
						// Parts that are not placeholders are handled by the _INVALID case.
						switch (ph != null ? ph.Id : PlaceholderId._INVALID) {
							
							case PlaceholderId.id:
								// id must be the first part and must be followed by at least one
								// more part. "<id:a|list:L>" is valid, while "<id:a>" alone or
								// "<x|id:a>" is an error. Later <id:a> references are normally
								// replaced by ReplaceNamedPlaceholders before they are ever parsed
								// here.
								ShipAssertWithUserStrResId(j == 0, "WildPath_errTagNotDefinedFirst", ph.NoWsInstance, pos);
								ShipAssertWithUserStrResId(strTagInstances.Length > (j+1), "WildPath_errUndefinedTagId", placeholderValue, pos);
								if (definedIds == null) { definedIds = new Dictionary<string,bool>(37, Placeholders.StrComparer); }
								ShipAssertWithUserStrResId(!definedIds.ContainsKey(placeholderValue), "WildPath_errTagAlreadyDefined", ph.NoWsInstance, placeholderValue, pos);
								definedIds[placeholderValue] = true;
								// The id applies to the remaining parts of this tag only.
								strLastId = placeholderValue;
								break;

							//  Named drives.
							case PlaceholderId.RootOfVolumeByLabel:
							case PlaceholderId.label:
							
								// The value is unescaped before the lookup, so literal-character
								// tags inside it become real characters.
								string tempLabel = ResolvePlaceholdersStage2(placeholderValue, pos);
								
								//  Compare them against the names of our drives.
								PelretoFolderInfo tmpLabel = new PelretoFolderInfo();
								// Drive data is requested only here and in the other volume cases,
								// so paths without drive tags never touch drives. A miss leaves an
								// empty PelretoFolderInfo, and the check below then reports the
								// label.
								RoDic<string, PelretoFolderInfo> drvLabels = drives.Get().Drives.Get().Labels;
								if (!drvLabels.TryGetValue(tempLabel, out tmpLabel)) { tmpLabel = new PelretoFolderInfo(); }
								
								ShipAssertWithUserStrResId(tmpLabel.FullPath != null, "WildPath_errLabelNotFoundExactlyOnce", tempLabel, pos);
								// The tag is replaced by the matching volume's root path.
								newText = tmpLabel.FullPath;
								break;
							
							//  Named drives.
							case PlaceholderId.RootOfVolumeByFolder:
							case PlaceholderId.root:
								
								string tempPath = ResolvePlaceholdersStage2(placeholderValue, pos);
								
								//  Compare them against the names of our drives.
								PelretoFolderInfo tmpRoot = new PelretoFolderInfo();
								if (!drives.Get().Drives.Get().Roots.TryGetValue(tempPath, out tmpRoot)) { tmpRoot = new PelretoFolderInfo(); }
								
								// Same pattern as for labels, but keyed by root folder.
								ShipAssertWithUserStrResId(tmpRoot.FullPath != null, "WildPath_errRootFolderNotFoundExactlyOnce", tempPath, pos);
								newText = tmpRoot.FullPath;
								break;
							
							//  Check if this is a [list] tag.
							case PlaceholderId.list: {
								// The list is looked up by name in the settings. An unknown name
								// is a user error.
								PreDefList list = settings.TryGetObjectByName<PreDefList>(placeholderValue);
								ShipAssertWithUserStrResId(list != null, "WildPath_errInvalidListName", placeholderValue ?? String.Empty, pos);
								
								int processCount = 0;
								// The counter uses the settings' name comparer, so names that the
								// settings treat as equal share one count.
								if (listProcessCount == null) { listProcessCount = new Dictionary<string,int>(17, settings.AllObjectsByName.Comparer); }
								if (listProcessCount.ContainsKey(placeholderValue)) { processCount = listProcessCount[placeholderValue]; ++processCount; listProcessCount[placeholderValue] = processCount; }
								else { listProcessCount.Add(placeholderValue, 1); processCount = 1; }
								// A list whose values lead back to itself keeps expanding in every
								// pass. After 16384 expansions of the same name within one call,
								// it is reported as circular.
								ShipAssertWithUserStrResId(processCount <= 16384, "WildPath_errCircularListReference", placeholderValue, pos);
								
								// Each list value becomes its own path, with strBegin and strEnd
								// around it and any later reference to the current id replaced by
								// the same value. A list with no values makes the path disappear.
								for (int z = 0; z < list.Values.Length; ++z) { pathsNext.Add(ReplacePlaceholderInPath(strBegin, list.Values[z], strEnd, strLastId, pos)); }
								newText = null;
								break;
							}
							
							//  Replace placeholder with normal character.
							case PlaceholderId.lt:
							case PlaceholderId.gt:
							case PlaceholderId.vbar:
							case PlaceholderId.colon:
							case PlaceholderId.fwSlash:
							case PlaceholderId.bkSlash:
							case PlaceholderId.space:
							case PlaceholderId.tab:
								// The escaped form is inserted instead of the character itself, so
								// the character cannot open or close a tag in later passes. Stage2
								// turns it back: "a<lt:>b" ends as "a<b".
								newText = ph.EscapedNoWsInstance;
								break;

							#region  Other types of placeholders (dates, standard folders, etc are handled the same.

							//  Date and Time
							case PlaceholderId.LocalDate: newText = tempStart.Loc.ToString(DateTimeFormat_Classic, dtFormat); break;
							// Full timestamps use the format constants above. The Local cases
							// format the local value of the pair and the Utc cases its UTC value.
							case PlaceholderId.LocalDateStd: newText = tempStart.Loc.ToString(DateTimeFormat_Local, dtFormat); break;
							case PlaceholderId.LocalDateStdF: newText = tempStart.Loc.ToString(DateTimeFormat_LocalF, dtFormat); break;
							case PlaceholderId.UtcDate: newText = tempStart.Utc.ToString(DateTimeFormat_Classic, dtFormat); break;
							case PlaceholderId.UtcDateStd: newText = tempStart.Utc.ToString(DateTimeFormat_Utc, dtFormat); break;
							case PlaceholderId.UtcDateStdF: newText = tempStart.Utc.ToString(DateTimeFormat_UtcF, dtFormat); break;
							// Plain components have no padding, so month 3 gives "3".
							case PlaceholderId.LocalYear: newText = tempStart.Loc.Year.ToStringInvariant(); break;
							case PlaceholderId.LocalMonth: newText = tempStart.Loc.Month.ToStringInvariant(); break;
							case PlaceholderId.LocalDay: newText = tempStart.Loc.Day.ToStringInvariant(); break;
							case PlaceholderId.LocalHour: newText = tempStart.Loc.Hour.ToStringInvariant(); break;
							case PlaceholderId.LocalMinute: newText = tempStart.Loc.Minute.ToStringInvariant(); break;
							case PlaceholderId.LocalSecond: newText = tempStart.Loc.Second.ToStringInvariant(); break;
							case PlaceholderId.LocalMillisecond: newText = tempStart.Loc.Millisecond.ToStringInvariant(); break;
							// The two-digit forms pad with D2 and milliseconds with D3. The year
							// keeps only Year % 100, so year-of-century 7 gives "07".
							case PlaceholderId.LocalYear2: newText = (tempStart.Loc.Year % 100).ToStringInvariant("D2"); break;
							case PlaceholderId.LocalMonth2: newText = tempStart.Loc.Month.ToStringInvariant("D2"); break;
							case PlaceholderId.LocalDay2: newText = tempStart.Loc.Day.ToStringInvariant("D2"); break;
							case PlaceholderId.LocalHour2: newText = tempStart.Loc.Hour.ToStringInvariant("D2"); break;
							case PlaceholderId.LocalMinute2: newText = tempStart.Loc.Minute.ToStringInvariant("D2"); break;
							case PlaceholderId.LocalSecond2: newText = tempStart.Loc.Second.ToStringInvariant("D2"); break;
							case PlaceholderId.LocalMillisecond3: newText = tempStart.Loc.Millisecond.ToStringInvariant("D3"); break;
							case PlaceholderId.UtcYear: newText = tempStart.Utc.Year.ToStringInvariant(); break;
							case PlaceholderId.UtcMonth: newText = tempStart.Utc.Month.ToStringInvariant(); break;
							case PlaceholderId.UtcDay: newText = tempStart.Utc.Day.ToStringInvariant(); break;
							case PlaceholderId.UtcHour: newText = tempStart.Utc.Hour.ToStringInvariant(); break;
							case PlaceholderId.UtcMinute: newText = tempStart.Utc.Minute.ToStringInvariant(); break;
							case PlaceholderId.UtcSecond: newText = tempStart.Utc.Second.ToStringInvariant(); break;
							case PlaceholderId.UtcMillisecond: newText = tempStart.Utc.Millisecond.ToStringInvariant(); break;
							case PlaceholderId.UtcYear2: newText = (tempStart.Utc.Year % 100).ToStringInvariant("D2"); break;
							case PlaceholderId.UtcMonth2: newText = tempStart.Utc.Month.ToStringInvariant("D2"); break;
							case PlaceholderId.UtcDay2: newText = tempStart.Utc.Day.ToStringInvariant("D2"); break;
							case PlaceholderId.UtcHour2: newText = tempStart.Utc.Hour.ToStringInvariant("D2"); break;
							case PlaceholderId.UtcMinute2: newText = tempStart.Utc.Minute.ToStringInvariant("D2"); break;
							case PlaceholderId.UtcSecond2: newText = tempStart.Utc.Second.ToStringInvariant("D2"); break;
							case PlaceholderId.UtcMillisecond3: newText = tempStart.Utc.Millisecond.ToStringInvariant("D3"); break;

							//  Win32 pre-defined folders as they relate to the user.
							case PlaceholderId.WfCookies: newText = Environment.GetFolderPath(Environment.SpecialFolder.Cookies, Environment.SpecialFolderOption.Create); break;
							// SpecialFolderOption.Create makes the folder be created if it does
							// not exist yet. SpecialFolder.Personal is the Documents folder.
							case PlaceholderId.WfDesktop: newText = Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.Create); break;
							case PlaceholderId.WfDocuments: newText = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create); break;
							case PlaceholderId.WfFavorites: newText = Environment.GetFolderPath(Environment.SpecialFolder.Favorites, Environment.SpecialFolderOption.Create); break;
							case PlaceholderId.WfHistory: newText = Environment.GetFolderPath(Environment.SpecialFolder.History, Environment.SpecialFolderOption.Create); break;
							case PlaceholderId.WfMusic: newText = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic, Environment.SpecialFolderOption.Create); break;
							case PlaceholderId.WfPictures: newText = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.Create); break;
							case PlaceholderId.WfProfile: newText = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.Create); break;
							case PlaceholderId.WfRecent: newText = Environment.GetFolderPath(Environment.SpecialFolder.Recent, Environment.SpecialFolderOption.Create); break;
							case PlaceholderId.WfTemplates: newText = Environment.GetFolderPath(Environment.SpecialFolder.Templates, Environment.SpecialFolderOption.Create); break;
							case PlaceholderId.WfVideos: newText = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create); break;
							
							//  OneDrive.
							case PlaceholderId.WfOneDrive:
								// The OneDrive path is the profile path plus "\OneDrive", with no
								// check that it exists.
								newText = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.Create) + "\\OneDrive";
								break;
							
							//  Windows.Storage.UWP library folder types.
							case PlaceholderId.MetroCameraRoll:
							case PlaceholderId.MetroPlaylists:
							case PlaceholderId.MetroSavedPictures:
							case PlaceholderId.MetroDocumentsLibrary:
							case PlaceholderId.MetroHomeGroup:
							case PlaceholderId.MetroMediaServerDevices:
							case PlaceholderId.MetroMusicLibrary:
							case PlaceholderId.MetroPicturesLibrary:
							case PlaceholderId.MetroRemovableDevices:
							case PlaceholderId.MetroVideosLibrary:
							case PlaceholderId.MetroAppCaptures:
							case PlaceholderId.MetroObjects3D:
							case PlaceholderId.MetroRecordedCalls:
								// Library tags always end resolution with a user error that names
								// the tag.
								throw new UserException(String.Format(BakExApplication.GetLocStr("WildPath_errInvalidServerTag"), ph.Name));


							//  Logical volume by letter.
							case PlaceholderId.LogicalVolumeByLetter: newText = "pelreto-bakex://lgvol/" + placeholderValue; break;
							case PlaceholderId.LogicalVolumeExByLetter: newText = "pelreto-bakex://lgvolex/" + placeholderValue; break;
							case PlaceholderId.PhysicalVolumeByLetter: newText = "pelreto-bakex://phvol/" + placeholderValue; break;
							case PlaceholderId.VscOfVolumeByLetter:
								// A VSC value that kept a separator prefix becomes a netwin-vsc
								// URI carrying that prefix. A bare letter becomes a vscvol URI.
								if (PathUtils.Windows.GetIndexOfFirstSeparator(placeholderValue, 0) < 0) {
									newText = "pelreto-bakex://vscvol/" + placeholderValue;
								} else {
									newText = "pelreto-bakex://netwin-vsc/" + placeholderValue;
								}
								break;
							
							//  Find a volume.
							case PlaceholderId.LogicalVolumeByLabel:
							case PlaceholderId.LogicalVolumeByFolder:
							case PlaceholderId.LogicalVolumeExByLabel:
							case PlaceholderId.LogicalVolumeExByFolder:
							case PlaceholderId.PhysicalVolumeByLabel:
							case PlaceholderId.PhysicalVolumeByFolder:
							case PlaceholderId.VscOfVolumeByLabel:
							case PlaceholderId.VscOfVolumeByFolder: {
								// byLabel only picks which not-found message is shown.
								bool byLabel = true;
								RoDic<string, PelretoFolderInfo> dirInfoDic = default(RoDic<string, PelretoFolderInfo>);
								// Label tags search the Labels dictionary and folder tags the
								// Roots dictionary. Any other id reaching this point is a code
								// error.
								FileSystem.DriveScanner.DrvResult driveInfo = drives.Get().Drives.Get();
								if (ph.Id == PlaceholderId.LogicalVolumeByLabel
								||  ph.Id == PlaceholderId.LogicalVolumeExByLabel
								||  ph.Id == PlaceholderId.PhysicalVolumeByLabel
								||  ph.Id == PlaceholderId.VscOfVolumeByLabel) {
									dirInfoDic = driveInfo.Labels;
								} else if (ph.Id == PlaceholderId.LogicalVolumeByFolder
								||         ph.Id == PlaceholderId.LogicalVolumeExByFolder
								||         ph.Id == PlaceholderId.PhysicalVolumeByFolder
								||         ph.Id == PlaceholderId.VscOfVolumeByFolder) {
									byLabel = false;
									dirInfoDic = driveInfo.Roots;
								} else { throw new CodeException("AAZG"); }
								
								// The lookup key is the unescaped value.
								string pathLabel = ResolvePlaceholdersStage2(placeholderValue, pos);
								
								//  Get the drive root by the label.
								PelretoFolderInfo rootInfo = default(PelretoFolderInfo);
								if (!dirInfoDic.TryGetValue(pathLabel, out rootInfo)) { rootInfo = new PelretoFolderInfo(); }
								// A miss leaves an empty folder info. The volume-letter check
								// below is what reports a missing or letterless match.
								char chrVol = Win32Path.GetVolumeLetterFromWin32Path(rootInfo.FullPath);
								ShipAssertWithUserStrResId(Win32Path.IsVolumeLetter(chrVol), byLabel ? "WildPath_errLabelNotFoundExactlyOnce" : "WildPath_errRootFolderNotFoundExactlyOnce", pathLabel, pos);
								
								//  Get the compound uri for the given drive.
								string strVolumeUpper = new string(Char.ToUpperInvariant(chrVol), 1);
								// The URI form follows the tag family. The VSC variants found by
								// label or folder always use vscvol, never netwin-vsc.
								switch (ph.Id) {
									case PlaceholderId.LogicalVolumeByLabel:
									case PlaceholderId.LogicalVolumeByFolder: newText = "pelreto-bakex://lgvol/" + strVolumeUpper; break;
									case PlaceholderId.LogicalVolumeExByLabel:
									case PlaceholderId.LogicalVolumeExByFolder: newText = "pelreto-bakex://lgvolex/" + strVolumeUpper; break;
									case PlaceholderId.PhysicalVolumeByLabel:
									case PlaceholderId.PhysicalVolumeByFolder: newText = "pelreto-bakex://phvol/" + strVolumeUpper; break;
									case PlaceholderId.VscOfVolumeByLabel:
									case PlaceholderId.VscOfVolumeByFolder: newText = "pelreto-bakex://vscvol/" + strVolumeUpper; break;
									default: throw new CodeException("AAZF");
								}
								break;
							}
							
							//  Find a volume's Physical drive.
							case PlaceholderId.PhysicalDriveByLetter:
							case PlaceholderId.PhysicalDriveByLabel:
							case PlaceholderId.PhysicalDriveByFolder: {
								FileSystem.DriveScanner.LogicalVolume lgVol = null;
								// Each variant first finds the logical volume behind a drive
								// letter.
								FileSystem.DriveScanner.DrvResult driveInfo = drives.Get().Drives.Get();
								if (ph.Id == PlaceholderId.PhysicalDriveByLetter) {
									// By-letter values were reduced to one uppercase letter in the
									// first switch, which this code assertion relies on.
									ShipAssert.TestCode(placeholderValue.SafeLength() == 1, "AAZE");
									lgVol = driveInfo.LogicalVolumes.TryGetValue(placeholderValue[0], (FileSystem.DriveScanner.LogicalVolume)null);
								} else {
									RoDic<string, PelretoFolderInfo> dirInfoDic = default(RoDic<string, PelretoFolderInfo>);
									if (ph.Id == PlaceholderId.PhysicalDriveByLabel) {
										dirInfoDic = driveInfo.Labels;
									} else if (ph.Id == PlaceholderId.PhysicalDriveByFolder) {
										dirInfoDic = driveInfo.Roots;
									} else { throw new CodeException("AAZD"); }
									
									// The letter from the matched root path is uppercased before
									// the volume lookup, so lowercase letters in the stored path
									// still match.
									char chrDrvLetter = Win32Path.GetVolumeLetterFromWin32Path(dirInfoDic.TryGetValue(placeholderValue, default(PelretoFolderInfo)).FullPath);
									chrDrvLetter = Char.ToUpperInvariant(chrDrvLetter);
									lgVol = driveInfo.LogicalVolumes.TryGetValue(chrDrvLetter, (FileSystem.DriveScanner.LogicalVolume)null);
								}
								ShipAssertWithUserStrResId(lgVol != null && lgVol.DiskIndices.Length == 1, "WildPath_errVolumeDoesNotUseExactlyOneDisk", placeholderValue, pos);
								newText = "pelreto-bakex://phdrv/" + lgVol.DiskIndices[0].ToStringInvariant();
								break;
							}
						
							//  Find a volume's Physical drive.
							case PlaceholderId.PhysicalDriveByIndex: {
								// Uses the index normalized in the first switch.
								newText = "pelreto-bakex://phdrv/" + placeholderValue;
								break;
							}
							
							//  Just some text that looks like a placeholder.
							case PlaceholderId._INVALID:
								// Text that is not a placeholder is inserted as written, after
								// trimming. "<C:\a|D:\a>" therefore yields one path per part,
								// since a colon at index 1 never marks a placeholder.
								newText = placeholderValue;
								break;
							
							default:
								// Reached only for an id that neither switch expects.
								throw new CodeException("AAJR");
							
							#endregion
						}
						
						//  newText being null means the string does not exist (as in the case of [list]).
						if (newText != null) {
							// Builds the path for this part, replacing later references to the
							// current id as well.
							pathsNext.Add(ReplacePlaceholderInPath(strBegin, newText, strEnd, strLastId, pos));
						}
					}
				}
				
				// Swap, clear, continue
				if (paths.Count == pathsNext.Count && paths.Count == replacementsInThisPass) { break; }
				{
					// Getting here means some path still had a tag, so the lists swap and this
					// pass's output becomes the next pass's input. If every path vanished, e.g.
					// through an empty list, the next pass sees zero paths and stops, and an empty
					// array is returned.
					List<string> tmp = paths; paths = pathsNext; pathsNext = tmp;
					pathsNext.Clear();
				}
			}
			// Every tag is resolved, but escape sequences are still in place. Callers run Stage2
			// on each result, or on each segment of it.
			return pathsNext.ToArray();
		}
		
		/// <summary>
		/// This method resolves all remaining escape characters.
		/// </summary>
		internal static string ResolvePlaceholdersStage2(string strPath, FilePos pos)
		{
			// Only text without '<' is accepted, i.e. Stage1 output or plain text.
			ShipAssert.TestCode(strPath.IndexOf(PlaceholderOpen) < 0, "AAJN", pos);
			
			// Without escape characters there is nothing to decode.
			if (strPath.IndexOf(EscapeChar) < 0) { return strPath; }
			
			// Unescaping turns doubled escape characters into one, and escaped tag characters into
			// '<', '>', '|' and ':'. Literal-character tags left by Stage1 thus reappear as e.g.
			// "<space:>".
			strPath = UnEscapePlaceholderString(strPath);
			// If no '<' appeared, no literal-character tag is present.
			if (strPath.IndexOf(PlaceholderOpen) < 0) { return strPath; }
			
			// The replacements are exact and case-sensitive. They match because Stage1 built the
			// escaped tags from each name's declared spelling.
			StringBuilder sb = new StringBuilder(strPath);
			sb.Replace(Placeholders.lt.NoWsInstance, PlaceholderOpenStr);
			sb.Replace(Placeholders.gt.NoWsInstance, PlaceholderCloseStr);
			sb.Replace(Placeholders.vbar.NoWsInstance, PlaceholderDividerStr);
			sb.Replace(Placeholders.colon.NoWsInstance, PlaceholderColonStr);
			sb.Replace(Placeholders.fwSlash.NoWsInstance, "/");
			sb.Replace(Placeholders.bkSlash.NoWsInstance, "\\");
			sb.Replace(Placeholders.space.NoWsInstance, " ");
			sb.Replace(Placeholders.tab.NoWsInstance, "\t");
			return sb.ToString();
		}

		/// <summary>
		/// This method encodes placeholders as 1-character escape sequences for converting paths to node paths.
		/// </summary>
		internal static string EncodePlaceholders(string strPath)
		{
			// Each of the eight special characters becomes its no-value tag, so "a b" gives
			// "a<space:>b". Running that through Stage1 and then Stage2 yields "a b" again. Twice
			// the input length is only the starting capacity.
			StringBuilder sb = new StringBuilder(strPath.Length*2);
			for (int i = 0; i < strPath.Length; ++i) {
				char c = strPath[i];
				if (      c == PlaceholderOpen) { sb.Append(Placeholders.lt.NoWsInstance); }
				else if ( c == PlaceholderClose) { sb.Append(Placeholders.gt.NoWsInstance); }
				else if ( c == PlaceholderDivider) { sb.Append(Placeholders.vbar.NoWsInstance); }
				else if ( c == PlaceholderColon) { sb.Append(Placeholders.colon.NoWsInstance); }
				else if ( c == '/') { sb.Append(Placeholders.fwSlash.NoWsInstance); }
				else if ( c == '\\') { sb.Append(Placeholders.bkSlash.NoWsInstance); }
				else if ( c == ' ') { sb.Append(Placeholders.space.NoWsInstance); }
				else if ( c == '\t') { sb.Append(Placeholders.tab.NoWsInstance); }
				else { sb.Append(c); }
			}
			return sb.ToString();
		}

		#endregion

		#region ProcessWildPath
		#region DlgHandleFile
		internal delegate void DlgHandleFile(PelretoFileInfo fileInfo);
		#endregion
		
		#region CheckAddToDicFolders
		/// <summary>
		/// Converts the path text to a folder info and records it, using the same rules as the
		/// overload below.
		/// </summary>
		private static void CheckAddToDicFolders(string strFolder, Dictionary<PelretoFolderInfo, bool> dicFolders, bool emptyFoldersToo, bool hadFiles)
		{
			// Nothing is recorded when there is no dictionary, when the name is null or empty, or
			// when the folder has no content and empty folders are not wanted.
			if (dicFolders != null && (emptyFoldersToo || hadFiles) && !String.IsNullOrEmpty(strFolder)) {
				CheckAddToDicFolders(new PelretoFolderInfo(strFolder), dicFolders, emptyFoldersToo, hadFiles);
			}
		}
		
		private static void CheckAddToDicFolders(PelretoFolderInfo folder, Dictionary<PelretoFolderInfo, bool> dicFolders, bool emptyFoldersToo, bool hadFiles)
		{
			if (dicFolders != null && (emptyFoldersToo || hadFiles) && !folder.IsNull && !String.IsNullOrEmpty(folder.FullPath)) {
				// The dictionary value means "has content". true sticks, and false is written only
				// for folders not seen yet, so a later empty sighting never clears an earlier
				// true.
				if (hadFiles) {
					dicFolders[folder] = true;
				} else if (!dicFolders.ContainsKey(folder)) {
					dicFolders[folder] = false;
				}
			}
		}
		#endregion
		
		#region GetFolder(s), GetFile(s)
		/// <summary>
		/// Expands one middle segment under one folder into matching folders appended to
		/// lstAppendResults. Depending on the segment, it builds the folder directly (plain name),
		/// lists directories (wildcards) or queries the search index (colon).
		/// </summary>
		private static void GetFolders(FlowController flowCtrl, PathUtil pathUtil, PelretoFolderInfo folderCurrent, bool isNetworkPath, bool emptyFoldersToo, string strFolderPattern, List<PelretoFolderInfo> lstAppendResults, Dictionary<PelretoFolderInfo, bool> dicFolders, FilePos pos)
		{
			// Requires a Win32 PathUtil with backslash as its main separator that accepts both
			// slash kinds. The other path methods here assert the same.
			ShipAssert.TestCode(pathUtil.IsWin32 && pathUtil.IsMainSepSlash_Back && pathUtil.HasSepSecondary && pathUtil.HasSepSlash_BOTH, "ABXZ");
			ShipAssert.TestCode(strFolderPattern != null, "ACCS");
			
			//  ---  Option 1  ---
			//  Just folder names were given, no wild chars, no AQS attributes.
			bool hasStar = false, hasQuest = false, hasColon = false;
			// True only for a first local segment of the form "X:". It is treated as a plain name
			// even though it holds a colon.
			bool isDriveRoot = !isNetworkPath && folderCurrent.IsNull && strFolderPattern.Length == 2 && strFolderPattern[1] == ':' && Win32Path.IsVolumeLetter(strFolderPattern[0]);
			hasStar = strFolderPattern.IndexOf('*') >= 0;
			hasQuest = strFolderPattern.IndexOf('?') >= 0;
			hasColon = strFolderPattern.IndexOf(':') >= 0;
			if ((!hasStar && !hasQuest && !hasColon) || isDriveRoot) {
				// Plain names are validated as path segments but are not looked up on disk in this
				// branch.
				if (!pathUtil.IsPathSegmentValid(strFolderPattern, isDriveRoot, false)) {
					throw new UserException(BakExApplication.GetLocStr("TaskMgr_errInvalidPathSegment"), strFolderPattern);
				}

				if (flowCtrl != null) { flowCtrl.CheckFlow(); }
				PelretoFolderInfo dirInfo = new PelretoFolderInfo();
				// With no current folder this is the first segment: the volume, or for network
				// paths the server, with "\\" put back in front.
				if (folderCurrent.IsNull) {
					//  Add a "pre-emptive slash" that will get rid of the "\\" in \\Server\Share.
					//  That means the first path element is the server itself. Needed for the .GetAbsolutePath.
					string pre = isNetworkPath ? "\\\\" : String.Empty;
					dirInfo = new PelretoFolderInfo(pre + strFolderPattern);
				} else {
					dirInfo = folderCurrent.GetFolderInfo(strFolderPattern, true);
				}
				lstAppendResults.Add(dirInfo);
				// The new folder is recorded as possibly empty, and its parent as having content.
				if (dicFolders != null)  {
					CheckAddToDicFolders(dirInfo, dicFolders, emptyFoldersToo, false);
					CheckAddToDicFolders(dirInfo.TryGetParent(), dicFolders, emptyFoldersToo, true);
				}
				return;
			}
			
			if (flowCtrl != null) { flowCtrl.CheckFlow(); }
			
			//  ---  Option 2  ---
			//  Wild chars are found but not aqs attributes.
			if (!hasColon) {
				// Option 2 validation allows wildcards in the segment. A wildcard first segment
				// has no folder to search in and is a user error.
				if (!pathUtil.IsPathSegmentValid(strFolderPattern, false, true)) {
					throw new UserException(BakExApplication.GetLocStr("TaskMgr_errInvalidPathSegment"), strFolderPattern);
				}
				
				//  We must ensure that we've set a location to search in.
				ShipAssertWithUserStrResId(!folderCurrent.IsNull, "WildPath_errInvalidFirstPathElement", pos);
				
				//  We can use the .NET API for looking up folders. Faster than AQS.
				string folderCurrentPath = folderCurrent.FullPath;
				if (pathUtil.IsAbsolutePath(folderCurrentPath)) {
					string[] arrFolders = null;
					try {
						// Directory.GetDirectories matches the pattern in the top directory only.
						arrFolders = Directory.GetDirectories(pathUtil.FixSearchableAbsPath(folderCurrentPath), strFolderPattern);
					} catch (Exception exOrg) {
						// Errors go first through Util's interpretation and then to flowCtrl. If
						// flowCtrl accepts the error, this folder contributes no matches and the
						// walk goes on; otherwise the exception is rethrown as it was.
						Exception ex = exOrg;
						if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
						if (flowCtrl == null || !flowCtrl.HandleException(exOrg, ex, typeof(WildPath))) { throw; }
						arrFolders = new string[0];
					}
					foreach (string strFolder in arrFolders) {
						// Folders matched by the pattern are added to the result list only. They
						// are not entered into dicFolders here.
						lstAppendResults.Add(new PelretoFolderInfo(strFolder));
					}
					return;
				} else {
					// The debug assertion flags a relative current folder, and the search then
					// goes to AQS with the segment as a name pattern.
					DebugAssert.TestCode(false, "AAZA");
					RunAqsQuery(pathUtil, folderCurrent.FullPath, strFolderPattern, null, false, true, null, lstAppendResults, null);
					return;
				}
			}
			
			//  ---  Option 3  ---
			//  We must use Advanced Query Syntax to search.
			
			if (flowCtrl != null) { flowCtrl.CheckFlow(); }
			// Option 3: a colon makes the segment an AQS query. That needs a current folder and
			// the HasAqs licence permission.
			ShipAssertWithUserStrResId(!folderCurrent.IsNull, "WildPath_errAqsInFirstElement", pos);
			
			if (hasColon && !BakExLicensing.LastNotNull.HasAllPermission(NmsslPermissionId.HasAqs)) {
				throw new UserException(BakExApplication.GetLocStr("Licensing_errCanAqs"));
			}
			
			// The whole segment is passed as query text. RunAqsQuery may split a leading name
			// pattern off it.
			RunAqsQuery(pathUtil, folderCurrent.FullPath, null, strFolderPattern, false, true, null, lstAppendResults, null);
		}
		
		/// <summary>
		/// Finds the files for the last segment under one folder, appending items to
		/// lstAppendResults and filling dicFolders. As in GetFolders, it takes a plain name,
		/// directory listing or a search query.
		/// </summary>
		private static void GetFiles(FlowController flowCtrl, PathUtil pathUtil, PelretoFolderInfo folderCurrent, string strFilePattern, bool includeSubFolders, bool emptyFoldersToo, List<PelretoItemInfo> lstAppendResults, Dictionary<PelretoFolderInfo, bool> dicFolders)
		{
			ShipAssert.TestCode(pathUtil.IsWin32 && pathUtil.IsMainSepSlash_Back && pathUtil.HasSepSecondary && pathUtil.HasSepSlash_BOTH, "ABXY");
			// The last segment always has a current folder, because Actual_ProcessWildPath
			// requires at least two segments.
			ShipAssert.TestCode(!folderCurrent.IsNull, "AAJL");
			
			//  ---  Option 1  ---
			//  Just file names were given, no wild chars, no AQS attributes.
			bool hasStar = false, hasQuest = false, hasCol = false;
			hasStar = strFilePattern.IndexOf('*') >= 0;
			hasQuest = strFilePattern.IndexOf('?') >= 0;
			hasCol = strFilePattern.IndexOf(':') >= 0;
			
			if (flowCtrl != null) { flowCtrl.CheckFlow(); }
			// The current folder is registered as possibly empty before any search.
			CheckAddToDicFolders(folderCurrent, dicFolders, emptyFoldersToo, false);
			
			// A plain file name is not looked up on disk. The item is built under the current
			// folder, and that folder is marked as having content.
			if (!hasStar && !hasQuest && !hasCol) {
				if (!pathUtil.IsPathSegmentValid(strFilePattern, false, false)) {
					throw new UserException(BakExApplication.GetLocStr("TaskMgr_errInvalidPathSegment"), strFilePattern);
				}
				
				if (flowCtrl != null) { flowCtrl.CheckFlow(); }
				if (folderCurrent.IsNull) {
					lstAppendResults.Add(PelretoItemInfo.NewFile(strFilePattern));
					if (dicFolders != null) { CheckAddToDicFolders(Path.GetDirectoryName(strFilePattern), dicFolders, emptyFoldersToo, true); }
				} else {
					lstAppendResults.Add(folderCurrent.GetFileInfo(strFilePattern, true).AsItem);
					CheckAddToDicFolders(folderCurrent, dicFolders, emptyFoldersToo, true);
				}
				return;
			}
			
			// From here on the pattern has wildcards, a colon, or both. onlyWildChars means it has
			// no colon.
			bool onlyWildChars = !hasCol;
			if (onlyWildChars) {
				if (!pathUtil.IsPathSegmentValid(strFilePattern, false, true)) {
					throw new UserException(BakExApplication.GetLocStr("TaskMgr_errInvalidPathSegment"), strFilePattern);
				}
				
				//  We can use the .NET API for looking up files. Faster than AQS.
				string folderCurrentPath = folderCurrent.FullPath;
				if (pathUtil.IsAbsolutePath(folderCurrentPath)) {
					//  Look for files.
					bool hadFiles = false;
					string[] arrFiles = null;
					try {
						// With includeSubFolders, the pattern is matched in the whole tree below
						// the folder.
						arrFiles = Directory.GetFiles(pathUtil.FixSearchableAbsPath(folderCurrentPath), strFilePattern, (includeSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
					} catch (Exception exOrg) {
						Exception ex = exOrg;
						if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
						if (flowCtrl == null || !flowCtrl.HandleException(exOrg, ex, typeof(WildPath))) { throw; }
						arrFiles = new string[0];
					}
					foreach(string strFile in arrFiles) {
						lstAppendResults.Add(PelretoItemInfo.NewFile(strFile));
						// Each found file marks its own directory as having content. In a
						// recursive search that may be a subfolder.
						if (dicFolders != null) { CheckAddToDicFolders(Path.GetDirectoryName(strFile), dicFolders, emptyFoldersToo, true); }
						hadFiles = true;
					}
					// The searched folder is marked by whether anything matched anywhere below it.
					CheckAddToDicFolders(folderCurrent, dicFolders, emptyFoldersToo, hadFiles);
					
					//  Get a list of all subfolders.
					if (dicFolders != null) {
						// Subfolders are listed only to fill the folder dictionary. Each one is
						// registered as possibly empty and its parent as having content, so with
						// emptyFoldersToo empty subfolders appear too.
						string[] arrSubFolders = null;
						try {
							arrSubFolders = Directory.GetDirectories(pathUtil.FixSearchableAbsPath(folderCurrentPath), "*.*", (includeSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
						} catch (Exception exOrg) {
							Exception ex = exOrg;
							if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
							if (flowCtrl == null || !flowCtrl.HandleException(exOrg, ex, typeof(WildPath))) { throw; }
							arrSubFolders = new string[0];
						}
						foreach (string strSubFolder in arrSubFolders) {
							CheckAddToDicFolders(strSubFolder, dicFolders, emptyFoldersToo, false);
							CheckAddToDicFolders(Path.GetDirectoryName(strSubFolder), dicFolders, emptyFoldersToo, true);
						}
					}
					
					return;
				}
			}
			
			//  Option 3: Use Advanced Query Syntax
			if (!onlyWildChars && !BakExLicensing.LastNotNull.HasAllPermission(NmsslPermissionId.HasAqs)) {
				// Reached with a colon pattern, or with wildcards under a relative folder, and
				// only the colon case needs the HasAqs permission. A wildcard-only pattern is
				// wrapped as System.FileName:~"pattern" below. The query runs on a thread-pool
				// task whose Result blocks this thread, so its exceptions arrive wrapped in an
				// AggregateException.
				throw new UserException(BakExApplication.GetLocStr("Licensing_errCanAqs"));
			}
			
			//  Just wait for everything to finish before continuing. Done in this way to get rid of the warning "it might block the caller thread".
			_ = Task.Run(async ()=>
				await QueryFilesAsync(flowCtrl, pathUtil, folderCurrent, includeSubFolders, emptyFoldersToo, ((onlyWildChars) ? "System.FileName:~\"" + strFilePattern + "\"" : strFilePattern), lstAppendResults, dicFolders)
			).Result;
		}
		
		/// <summary>
		/// Runs the search query for one folder and, where needed, recurses into child folders
		/// itself, with all calls sharing lstResults and dicFolders.
		/// </summary>
		private static async Task<int> QueryFilesAsync(FlowController flowCtrl, PathUtil pathUtil, PelretoFolderInfo folderCurrent, bool includeSubFolders, bool emptyFoldersToo, string strFilePattern, List<PelretoItemInfo> lstResults, Dictionary<PelretoFolderInfo, bool> dicFolders)
		{
			ShipAssert.TestCode(pathUtil.IsWin32 && pathUtil.IsMainSepSlash_Back && pathUtil.HasSepSecondary && pathUtil.HasSepSlash_BOTH, "ABXX");
			// For an absolute folder, one query with a path-prefix condition covers the whole
			// tree. Otherwise this method walks the child folders itself.
			bool isFullPath = pathUtil.IsAbsolutePath(folderCurrent.FullPath);
			int iCount = 0;

			// RunAqsQuery gets includeSubFolders only for absolute folders. A relative folder gets
			// a query for its direct children.
			RunAqsQuery(pathUtil, folderCurrent.FullPath, null, strFilePattern, (isFullPath && includeSubFolders), emptyFoldersToo, lstResults, null, dicFolders);
			// Returns right away unless the walk by hand is needed.
			if (!(includeSubFolders && !isFullPath)) { return iCount; }
			foreach (PelretoFolderInfo dirInfo in folderCurrent.GetFoldersInfo(false)) {
				if (flowCtrl != null) { flowCtrl.CheckFlow(); }
				// Each child is awaited in turn, so child folders are queried one after another.
				await QueryFilesAsync(flowCtrl, pathUtil, dirInfo, includeSubFolders, emptyFoldersToo, strFilePattern, lstResults, dicFolders);
			}
			return iCount;
		}
		#endregion
		
		#region ParseWildPath-related methods
		/// <summary>
		/// Escape only the escape character.
		/// </summary>
		private static string EscapeOnlyTheEscapeChar(string str)
		{
			if (str.IndexOf(EscapeChar) < 0) { return str; }
			
			StringBuilder sb = new StringBuilder(str.Length*2);
			for (int i = 0; i < str.Length; ++i) {
				char c = str[i];
				// Every escape character is written twice. A string with one of them between "a"
				// and "b" grows by one character to hold the pair.
				if (c == EscapeChar) { sb.Append(EscapeChar); sb.Append(EscapeChar); }
				else { sb.Append(c); }
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// Escape the placeholder string so that it's not interpreted in a path.
		/// </summary>
		/// <param name="str">The string to escape.</param>
		/// <returns>The escaped string.</returns>
		internal static string EscapePlaceholderString(string str)
		{
			// A first scan returns the input itself when none of the five special characters
			// occurs, so no copy is made.
			bool hasWildChars = false;
			for (int i = 0; i < str.Length; ++i) {
				char c = str[i];
				if (c == EscapeChar || c == PlaceholderOpen || c == PlaceholderClose || c == PlaceholderDivider || c == PlaceholderColon) {
					hasWildChars = true;
					break;
				}
			}
			if (!hasWildChars) { return str; }
			
			StringBuilder sb = new StringBuilder(str.Length*2);
			for (int i = 0; i < str.Length; ++i) {
				char c = str[i];
				// Each special character becomes the escape character followed by its partner: '<'
				// to '(', '>' to ')', '|' to ';', ':' to '!'. The escape character itself is
				// doubled. "a:b" thus holds no ':' any more, so no name-value split is found in
				// it.
				if (c == EscapeChar) { sb.Append(EscapeChar); sb.Append(EscapeChar); }
				else if (c == PlaceholderOpen) { sb.Append(EscapeChar); sb.Append(EscapedAltPlchOpen); }
				else if (c == PlaceholderClose) { sb.Append(EscapeChar); sb.Append(EscapedAltPlchClose); }
				else if (c == PlaceholderDivider) { sb.Append(EscapeChar); sb.Append(EscapedAltPlchDivider); }
				else if (c == PlaceholderColon) { sb.Append(EscapeChar); sb.Append(EscapedAltPlchColon); }
				else { sb.Append(c); }
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// Unescape a placeholder string so that it's not interpreted in a path.
		/// </summary>
		/// <param name="str">The string to unescape.</param>
		/// <returns>The unescaped string.</returns>
		internal static string UnEscapePlaceholderString(string str)
		{
			if (str.IndexOf(EscapeChar) < 0) { return str; }
			
			// The output is never longer than the input, since each pair shrinks to one character.
			StringBuilder sb = new StringBuilder(str.Length);
			for (int i = 0; i < str.Length; ++i) {
				char c = str[i];
				if (c != EscapeChar) {
					sb.Append(c);
				} else {
					// An escape character consumes the next character. One at the very end is a
					// code error, as is any follower other than the escape character, '(', ')',
					// ';' or '!'.
					++i;
					ShipAssert.TestCode(i < str.Length, "AAJK");
					c = str[i];
					if (c == EscapeChar) { sb.Append(EscapeChar); }
					else if (c == EscapedAltPlchOpen) { sb.Append(PlaceholderOpen); }
					else if (c == EscapedAltPlchClose) { sb.Append(PlaceholderClose); }
					else if (c == EscapedAltPlchDivider) { sb.Append(PlaceholderDivider); }
					else if (c == EscapedAltPlchColon) { sb.Append(PlaceholderColon); }
					else { throw new CodeException("AAJJ"); }
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns the placeholder named before the first ':' of a tag part, with the trimmed value
		/// after it. It returns null, with the whole trimmed part as value, when the part is not a
		/// placeholder.
		/// </summary>
		private static Placeholder ParsePlaceholder(string strPlaceholder, out string strValue, FilePos pos)
		{
			Placeholder ret = null;
			//  Split along the placeholder colon.
			strValue = strPlaceholder.Trim();
			int iPlchCol = strValue.IndexOf(PlaceholderColon);
			// A colon at index 0 or 1 never marks a placeholder, because no name is shorter than
			// two characters, so "C:\x" stays plain text. Text starting with the pelreto-bakex URI
			// scheme is exempt as well.
			if (iPlchCol >= 2) {
				//  Check to make sure this is not a URI.
				if (!PathUtils.Windows.StrStartsWithIgnoreSep(strValue, "pelreto-bakex://")) {
					//  We want to trim characters before and after the name while preserving their location.
					int strBeginIndex = 0, strEndIndexBacktrack = 0;
					// strValue is already trimmed, so strBeginIndex stays 0. The backtrack counts
					// spaces between the name and ':', as in "LocalDay :".
					while (strBeginIndex < iPlchCol && Char.IsWhiteSpace(strValue[strBeginIndex])) { ++strBeginIndex; }
					while ((iPlchCol-1-strEndIndexBacktrack) >= 0 && Char.IsWhiteSpace(strValue[iPlchCol-1-strEndIndexBacktrack])) { ++strEndIndexBacktrack; }
					
					//  Search the placeholders list.
					int phLen = iPlchCol-strBeginIndex-strEndIndexBacktrack;
					// A name longer than any registered one falls outside the table and leaves ret
					// null.
					if (phLen > 0 && phLen < Placeholders.PlaceholdersByNameLen.Length) {
						RoArr<Placeholder> nameLenArray = Placeholders.PlaceholdersByNameLen[phLen];
						for (int i = 0; i < nameLenArray.Length; ++i) {
							Placeholder ph = nameLenArray[i];
							// Only the name characters are compared, ignoring case, against names
							// of exactly that length.
							if (String.Compare(strValue, strBeginIndex, ph.Name, 0, phLen, Placeholders.StrComparison) == 0) { ret = ph; break; }
						}
					}
					// Once a colon at index 2 or later is present, the text must name a registered
					// placeholder. "abc:x" is a user error rather than plain text.
					ShipAssertWithUserStrResId(ret != null, "WildPath_errInvalidTag", pos);
					
					//  Set up the rest of the value.
					strValue = strValue.Substring(iPlchCol+1);
					
					//  Remove whitespace around the value if any exists.
					strValue = strValue.Trim();
					
					//  Check if a value is needed. The value can be empty if there was whitespace in front of it.
					if (ret.NeedsValue) {
						// These checks apply the Placeholder flags. Stage1 adds further checks for
						// each tag.
						ShipAssertWithUserStrResId(strValue.Length > 0, "WildPath_errTagNeedsValue", ret.Name, pos);
					} else if (!ret.CanHaveValue) {
						ShipAssertWithUserStrResId(strValue.Length == 0, "WildPath_errTagCannotHaveValue", ret.Name, pos);
					}
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Replaces every &lt;id:strId&gt; reference in strPath with strValue, matching names and
		/// ids case-insensitively and ignoring whitespace around them.
		/// </summary>
		private static string ReplaceNamedPlaceholders(string strPath, string strId, string strValue, FilePos pos)
		{
			// Without an id there is nothing to replace.
			if (strId == null) { return strPath; }
			
			int p = -1;
			while (true) {
				// Scans each '<' from left to right. After a replacement the scan resumes one
				// position into the inserted value, so the inserted text is searched too.
				p = strPath.IndexOf(PlaceholderOpen, p+1);
				if (p < 0) { return strPath; }
				int ps = strPath.IndexOf(PlaceholderClose, p);
				int po = strPath.IndexOf(PlaceholderOpen, p);

				// Each '<' must have a later '>'.
				ShipAssertWithUserStrResId(ps > p, "WildPath_errInvalidTag", pos);
				// This also covers the case where there are no opening chars after.
				// Anything that is escaped isn't a placeholder.
				if (po > p && po < ps) { continue; }
				
				//  Split along the name-value divider.
				int iPlchCol = strPath.IndexOf(PlaceholderColon, p+1, ps-p-1);
				// Tags without ':' are skipped.
				if (iPlchCol < 0) { continue; }
				if (iPlchCol > ps) { continue; }
				
				//  We need to trim the name prior to checking it because spaces may have existed around it.
				//  We also need to keep the location of the name so that the whitespaces that exist can still be removed when we're checking the length.
				int iNameBegin = 0, iNameEndBacktrack = 0;
				// Whitespace around the name is skipped by counting positions, without building
				// substrings. The name must then be exactly "id", in any case.
				while ((p+1+iNameBegin) < iPlchCol && Char.IsWhiteSpace(strPath[p+1+iNameBegin])) { ++iNameBegin; }
				while ((p+1+iNameBegin+iNameEndBacktrack) < iPlchCol && Char.IsWhiteSpace(strPath[iPlchCol-1-iNameEndBacktrack])) { ++iNameEndBacktrack; }
				
				int matchLen = iPlchCol-p-1-iNameBegin-iNameEndBacktrack;
				if (matchLen != Placeholders.id.Name.Length || String.Compare(strPath, (p+1+iNameBegin), Placeholders.id.Name, 0, matchLen, Placeholders.StrComparison) != 0) {
					continue;
				}
				
				int iValEnd = strPath.IndexOf(PlaceholderDivider, p+1, ps-p-1);
				// The value ends at the first '|' inside the tag or at '>'. For "<id: a >" the
				// value trims to "a".
				int iValEndActual = Math.Min(ps, (iValEnd >= 0) ? iValEnd : strPath.Length);
				iNameBegin = 0; iNameEndBacktrack = 0;
				while ((iPlchCol+1+iNameBegin) < iValEndActual && Char.IsWhiteSpace(strPath[iPlchCol+1+iNameBegin])) { ++iNameBegin; }
				while ((iPlchCol+1+iNameBegin+iNameEndBacktrack) < iValEndActual && Char.IsWhiteSpace(strPath[iValEndActual-1-iNameEndBacktrack])) { ++iNameEndBacktrack; }
				
				matchLen = iValEndActual-iPlchCol-1-iNameBegin-iNameEndBacktrack;
				// Only references to this same id are replaced.
				if (matchLen != strId.Length || String.Compare(strPath, (iPlchCol+1+iNameBegin), strId, 0, matchLen, Placeholders.StrComparison) != 0) {
					continue;
				}
				
				//  Actually replace.
				ShipAssertWithUserStrResId(iValEnd < p || iValEnd > ps, "WildPath_errListDefined", strId, pos);
				// A matching tag that also holds a '|' is a second definition of the id, and the
				// check just above makes it a user error. Otherwise the whole tag, brackets
				// included, is replaced by the value.
				strPath = strPath.Substring(0, p) + strValue + strPath.Substring(ps+1);
			}
		}
		
		/// <summary>
		/// Joins left, value and right, resolving id references in the right part only, which is
		/// where later references to this tag can be.
		/// </summary>
		private static string ReplacePlaceholderInPath(string strLeft, string strValue, string strRight, string strNamedId, FilePos pos)
		{
			// Example: left "", value "x", right "\<id:a>" and id "a" give "x\x".
			return strLeft + strValue + ReplaceNamedPlaceholders(strRight, strNamedId, strValue, pos);
		}
		
		/// <summary>
		/// Public entry point that expands a wild path into lstResults and returns the common
		/// folder path length.
		/// </summary>
		internal static int ProcessWildPath(PathUtil pathUtil, FlowController flowCtrl, string originalPath, bool includeSubFolders, bool includeFolders, bool emptyFoldersToo, DateTimePair dtpStart, FileSystem.DriveScanner.LazyResult<FileSystem.DriveScanner.Result> drives, Settings settings, List<PelretoItemInfo> lstResults, FilePos pos = default(FilePos))
		{
			try {
				return Actual_ProcessWildPath(pathUtil, flowCtrl, originalPath, includeSubFolders, includeFolders, emptyFoldersToo, dtpStart, drives, settings, lstResults, pos);
			} catch (Exception exOrg) {
				// Exceptions that Util says must be rethrown pass unchanged. User and content
				// errors pass as they are, or in their interpreted form. Anything else is wrapped
				// in a user error naming the input path, with the caught exception inside.
				Exception ex = exOrg;
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
				if (exOrg is UserException || exOrg is ContentException) { throw; }
				else if (ex is UserException || ex is ContentException) { throw ex; }
				throw new UserException(BakExApplication.GetLocStr("TaskMgr_errInvalidPath"), originalPath, exOrg);
			}
		}
		
		/// <summary>
		/// Resolves the tags, then walks each resulting path segment by segment, collecting files
		/// and, when requested, folders.
		/// </summary>
		private static int Actual_ProcessWildPath(PathUtil pathUtil, FlowController flowCtrl, string originalPath, bool includeSubFolders, bool includeFolders, bool emptyFoldersToo, DateTimePair dtpStart, FileSystem.DriveScanner.LazyResult<FileSystem.DriveScanner.Result> drives, Settings settings, List<PelretoItemInfo> lstResults, FilePos pos)
		{
			ShipAssert.TestCode(pathUtil.IsWin32 && pathUtil.IsMainSepSlash_Back && pathUtil.HasSepSecondary && pathUtil.HasSepSlash_BOTH, "ABXW");
			// Stage1 output still holds escape sequences. They are decoded per segment after
			// splitting, so a <bkSlash:> or <fwSlash:> ends up inside a segment name rather than
			// splitting the path.
			string[] arrWPStages = ResolvePlaceholdersStage1(originalPath, dtpStart, drives, settings, pos);
			
			//  Second, get a list of all paths. In order to support wildcards, do this at least once for every folder depth.
			List<PelretoFolderInfo> dirInfoList = new List<PelretoFolderInfo>(8192);
			// Created only when folders are wanted. CheckAddToDicFolders does nothing with a null
			// dictionary.
			Dictionary<PelretoFolderInfo, bool> folderDic = (includeFolders) ? new Dictionary<PelretoFolderInfo, bool>(8192, PelretoFolderInfoComparer.Singleton) : null;
			
			//  First normalize all paths so the beginning is not confusing.
			for (int i = 0; i < arrWPStages.Length; ++i) {
				string path = arrWPStages[i];
				string org = path;
				// Each resolved path is made absolute before the walk. One that still is not
				// absolute is a user error naming both the input and the resolved text.
				path = pathUtil.GetAbsolutePath(path, false);
				if (!pathUtil.IsAbsolutePath(path)) { throw new UserException(BakExApplication.GetLocStr("TaskMgr_errInvalidPathResolve"), originalPath, org); }
				arrWPStages[i] = path;
			}
			
			//  Handle each WP path.
			string lastAbsPath = null;
			int commonPathLen = -1;
			for (int i = 0; i < arrWPStages.Length; ++i) {
				if (flowCtrl != null) { flowCtrl.CheckFlow(); }
				
				string curWPath = arrWPStages[i];
				// Paths that Win32Path classifies as sector-level are not walked: each becomes one
				// file item. commonPathLen is set to 0 and can never grow again, so the return
				// value is 0.
				if (Win32Path.IsAbsolutePath_SectorLevel(curWPath)) {
					lastAbsPath = String.Empty;
					commonPathLen = 0;
					lstResults.Add(PelretoItemInfo.NewFile(curWPath));
					continue;
				}
				dirInfoList.Clear();
				// The walk starts from one empty folder info, which GetFolders reads as having no
				// current folder for the first segment.
				dirInfoList.Add(new PelretoFolderInfo());
				
				bool isNetworkPath = false;
				// The leading "\\" of a network path is removed before splitting, and GetFolders
				// puts it back for the first segment, the server.
				if (curWPath.StartsWith("\\\\", StringComparison.Ordinal)) {
					isNetworkPath = true;
					curWPath = curWPath.Substring("\\\\".Length);
				}
				string[] strPathParts = curWPath.Split(pathUtil.GetSepArray(), StringSplitOptions.None);
				for (int j = 0, jLen = strPathParts.Length; j < jLen; ++j) {
					// Splitting happens before unescaping, so escaped separators survive as
					// ordinary characters.
					strPathParts[j] = ResolvePlaceholdersStage2(strPathParts[j], pos);
				}
				
				#region  Verify that all but the last element is valid.
				
				for (int j = 0; j < strPathParts.Length; ++j) {
					// An empty segment, produced by doubled or trailing separators, is a user
					// error.
					if (String.IsNullOrEmpty(strPathParts[j])) { throw new UserException(BakExApplication.GetLocStr("TaskMgr_errInvalidPath"), curWPath); }
				}
				// Local paths need a volume and a file segment. Network paths need a server, a
				// share and a file.
				if (strPathParts.Length < (isNetworkPath ? 3 : 2)) {
					throw new UserException(BakExApplication.GetLocStr(isNetworkPath ? "TaskMgr_errInvalidNetworkPath" : "TaskMgr_errInvalidPath"), curWPath);
				}
				
				#endregion
				
				//  PROGRESSIVELY! Create the list of folders.
				for (int j = 0; j < strPathParts.Length; ++j) {
					if (flowCtrl != null) { flowCtrl.CheckFlow(); }

					//  Store folders in a temporary holder so we can repopulate the actual folder list.
					PelretoFolderInfo[] curFolders = dirInfoList.ToArray();
					dirInfoList.Clear();

					// Middle segments expand folders. A failure for one folder is either absorbed
					// by flowCtrl or rethrown.
					if (j+1 < strPathParts.Length) {
						//  This is a path element in the middle, so use the Directory function to look for more folders.
						for (int dIdx = 0; dIdx < curFolders.Length; ++dIdx) {
							if (flowCtrl != null) { flowCtrl.CheckFlow(); }
							try {
								GetFolders(flowCtrl, pathUtil, curFolders[dIdx], isNetworkPath, emptyFoldersToo, strPathParts[j], dirInfoList, folderDic, FilePos.None);
							} catch (Exception exP) {
								Exception ex = exP;
								if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
								if (flowCtrl == null || !flowCtrl.HandleException(exP, ex, typeof(WildPath))) { throw; }
							}
						}
					} else {
						//  This is the last element that should be a file.
						int i0 = 0;
						// The first time a last segment is reached with at least one folder, that
						// folder's path sets lastAbsPath and commonPathLen. Later folders,
						// including those of later wild paths, are compared against it with
						// pathUtil.CommonPathLen until it reaches 0.
						if (commonPathLen < 0 && curFolders.Length > 0){
							lastAbsPath = curFolders[0].FullPath;
							commonPathLen = lastAbsPath.Length;
							i0 = 1;
						}
						
						//  Shorten the current common path len, if there's an unmatched char.
						for (int i1 = i0; commonPathLen > 0 && i1 < curFolders.Length; ++i1) {
							if (commonPathLen > 0) {
								commonPathLen = pathUtil.CommonPathLen(lastAbsPath, curFolders[i1].FullPath, commonPathLen);
							}
						}
						
						//  Still in progressive mode so get ready for another pass.
						for (int dIdx = 0; dIdx < curFolders.Length; ++dIdx) {
							if (flowCtrl != null) { flowCtrl.CheckFlow(); }
							try {
								// The last segment is a file name or pattern, searched under each
								// collected folder, and the results go straight into lstResults.
								GetFiles(flowCtrl, pathUtil, curFolders[dIdx], strPathParts[j], includeSubFolders, emptyFoldersToo, lstResults, folderDic);
							} catch (Exception exP) {
								Exception ex = exP;
								if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
								if (flowCtrl == null || !flowCtrl.HandleException(exP, ex, typeof(WildPath))) { throw; }
							}
						}
					}
				}			
			}
			//  Done!
			commonPathLen = Math.Max(commonPathLen, 0);
			
			//  Add folders.
			if (includeFolders) {
				// commonPathLen is now at least 0; if no folder ever reached the last segment it
				// was still -1 and became 0. A folder is listed when it has content or when empty
				// folders are wanted.
				foreach (KeyValuePair<PelretoFolderInfo,bool> kv in folderDic) {
					if (emptyFoldersToo || kv.Value) {
						if (commonPathLen > 0) { //  Check here if we should exclude folders whose full path is the common path.
							string p = kv.Key.FullPath;
							int trailingSeps;
							// Trailing separators are ignored, then any folder whose remaining
							// length is at most commonPathLen (the common root or above it) is
							// left out. With commonPathLen 7 for "C:\data", "C:\data\" is dropped
							// and "C:\data\a" is kept.
							for (trailingSeps = 0; trailingSeps < p.Length && pathUtil.IsSeparator(p[p.Length-1-trailingSeps]); ++trailingSeps) {}
							if ((p.Length - trailingSeps) <= commonPathLen) { continue; }
						}
						lstResults.Add(kv.Key.AsItem);
					}
				}
			}
			
			//  Sort the results shortest based on their path length.
			//  This is needed so that when operations are performed in bulk after the entire path was scanned, it will succeed.
			//  Example: If we were to create directories, the shorter paths would need to exist first.
			lstResults.Sort(PelretoItemInfo.ComparisonByLen);
			// Returns the common folder path length computed above, or 0 when there was none.
			return commonPathLen;
		}

		
		internal static string ResolveSingleWildPath(this string originalPath, DateTimePair dtpStart, FileSystem.DriveScanner.LazyResult<FileSystem.DriveScanner.Result> drives, Settings settings, FilePos pos = default(FilePos))
		{
			// This naming scheme was chosen to help distinguish it from the iterator version.
			string[] sarr = ResolveMultipleWildPath(originalPath, dtpStart, drives, settings, pos);
			// Null when the wild path resolves to no path or to more than one, e.g. through a list
			// or alternatives.
			if (sarr.SafeLength() == 1) { return sarr[0]; }
			return null;
		}

		internal static string[] ResolveMultipleWildPath(string originalPath, DateTimePair dtpStart, FileSystem.DriveScanner.LazyResult<FileSystem.DriveScanner.Result> drives, Settings settings, FilePos pos)
		{
			// Resolves tags and escapes only, with no directory listing. Drive tags still consult
			// the drive data, and user-folder tags may create folders.
			string[] sarr = ResolvePlaceholdersStage1(originalPath, dtpStart, drives, settings, pos);
			// Parse escapes.
			for (int j = 0; j < sarr.Length; ++j) {
				sarr[j] = ResolvePlaceholdersStage2(sarr[j], pos);
			}
			return sarr;
		}
		
		/// <summary>
		/// Runs one Windows Search query below pathRoot and sends the matching paths to lstFiles or
		/// lstFolders, updating dicFolders along the way.
		/// </summary>
		private static void RunAqsQuery(PathUtil pathUtil, string pathRoot, string pathPattern, string pathQuery, bool includeSubFolders, bool emptyFoldersToo, List<PelretoItemInfo> lstFiles, List<PelretoFolderInfo> lstFolders, Dictionary<PelretoFolderInfo, bool> dicFolders)
	    {
			ShipAssert.TestCode(!Util.EqualsEqNull(lstFiles, lstFolders), "AAYX");
			ShipAssert.TestCode(pathUtil.IsWin32 && pathUtil.IsMainSepSlash_Back && pathUtil.HasSepSecondary && pathUtil.HasSepSlash_BOTH, "ABXV");
			// Queries the "SystemIndex" catalog through its query helper, selecting only
			// System.ItemPathDisplay, with no result limit and AQS syntax. Only items in the
			// search index can be found this way.
			SearchAPI.CSearchManager sm = new SearchAPI.CSearchManager();
    		SearchAPI.ISearchCatalogManager sc = sm.GetCatalog("SystemIndex");
    		SearchAPI.ISearchQueryHelper sh = sc.GetQueryHelper();
    		sh.QuerySelectColumns = "System.ItemPathDisplay";
    	    sh.QueryMaxResults = -1;
    	    sh.QuerySyntax = SearchAPI._SEARCH_QUERY_SYNTAX.SEARCH_ADVANCED_QUERY_SYNTAX;
    		
    		//  Build the query.
    		pathPattern = pathPattern ?? String.Empty;
    		pathQuery = pathQuery ?? String.Empty;
    		// pathPattern must be a name pattern without ':' and pathRoot must be absolute. A null
    		// pattern or query counts as empty.
    		ShipAssert.TestCode(pathPattern.IndexOf(':') < 0, "AAYW");
    		ShipAssert.TestCode(pathUtil.IsAbsolutePath(pathRoot), "AAYV");
    		
    		//  If path pattern is empty, but path query isn't, then we implicitly move the colon from the query to the path pattern.
    		if (String.IsNullOrEmpty(pathPattern) && pathQuery.IndexOf(':') >= 0) {
    			// When only a query was given, a leading word that ends before any ':' is split
    			// off as the name pattern. The scan stops at the first ':' or at whitespace
    			// outside quotes. "*.txt size:>1MB" stops at index 5 before any colon, giving
    			// pattern "*.txt" and query "size:>1MB". "kind:doc" hits the colon first and stays
    			// a query.
    			bool hadCol = false;
    			bool inQuotes = false;
    			int i;
    			for (i = 0; i < pathQuery.Length; ++i) {
    				char c = pathQuery[i];
    				if (c == '\"') { inQuotes = !inQuotes; }
    				else if (c == ':') { hadCol = true; break; }
    				else if (!inQuotes && Char.IsWhiteSpace(c)) { break; }
    			}
    			if (i > 0 && !hadCol) {
    				// TrimEnd and TrimStart with an empty array trim whitespace.
    				pathPattern = pathQuery.Substring(0,i).TrimEnd(Array.Empty<Char>());
    				pathQuery = pathQuery.Substring(i).TrimStart(Array.Empty<Char>());
    			}
    		}
    		
    		if (includeSubFolders) {
    			// For a tree search the root gets a trailing backslash before the prefix condition
    			// (~<), so a root of C:\a does not also match C:\ab.
    			if (!pathUtil.IsSeparator(pathRoot.LastOrZero())) { pathRoot = pathRoot + '\\'; }
    			pathQuery = pathQuery + " System.ItemPathDisplay:~<\"" + SqlEscape(pathRoot, false) + "\"";
    		} else {
    			// Otherwise the root is compared for equality with each item's folder path, which
    			// covers direct children only.
    			pathRoot = pathUtil.FastTrimSepEnd(pathRoot);
    			pathQuery = pathQuery + " System.ItemFolderPathDisplay:=\"" + SqlEscape(pathRoot, false) + "\"";
    		}
    		
    		// An empty pattern or a lone "*" adds no name filter. A pattern with '*' or '?' uses
    		// the ~ wildcard operator; any other pattern gets an exact = match.
    		if (!String.IsNullOrEmpty(pathPattern) && !String.Equals(pathPattern, "*", StringComparison.Ordinal)) {
    			if (pathPattern.IndexOf('*') >= 0 || pathPattern.IndexOf('?') >= 0) {
    				//  Wild chars.
    				pathQuery = pathQuery + " System.FileName:~\"" + SqlEscape(pathPattern, false) + "\"";
    			} else {
    				//  No wild chars.
    				pathQuery = pathQuery + " System.FileName:=\"" + SqlEscape(pathPattern, false) + "\"";
    			}
    		}
    		
    		// Files only when just lstFiles is given, folders only when just lstFolders is. With
    		// both lists, no kind filter is added.
    		if (lstFiles != null && lstFolders == null) {
    			pathQuery = pathQuery + " System.Kind:<>folder";
    		} else if (lstFiles == null && lstFolders != null) {
    			pathQuery = pathQuery + " System.Kind:=folder";
    		}
    		
    		//  Query and iterate through the result set.
    	    string sSQL;
    	    bool hasFiles = false;
    	    bool hasFolders = false;
    	    // The helper turns the AQS text into SQL, which runs over an OleDb connection built
    	    // from the helper's connection string. Column 0 is the display path.
    	    sSQL = sh.GenerateSQLFromUserQuery(pathQuery);
    		using(OleDbConnection objOleDbConn = new OleDbConnection(sh.ConnectionString)) { 
    		    objOleDbConn.Open();
    		    using(OleDbCommand objOleDbCmd = new OleDbCommand(sSQL, objOleDbConn)){
    		    	if(objOleDbConn.State == System.Data.ConnectionState.Open) {
    		    		using (OleDbDataReader objOleDbDataReader = objOleDbCmd.ExecuteReader()) {
    		                while (!objOleDbDataReader.IsClosed && objOleDbDataReader.HasRows && objOleDbDataReader.Read())
    		                {
    		                    string retVal = objOleDbDataReader[0].ToString();
    		                    // A file goes to lstFiles and marks its directory as having
    		                    // content. A folder goes to lstFolders, registered as possibly
    		                    // empty, with its parent marked as having content. When both lists
    		                    // are given, every row goes to lstFiles.
    		                    if (lstFiles != null) {
    		                    	lstFiles.Add(PelretoItemInfo.NewFile(retVal));
    		                    	hasFiles = true;
    		                    	if (dicFolders != null) {
    		                    		CheckAddToDicFolders(Path.GetDirectoryName(retVal), dicFolders, emptyFoldersToo, true);
    		                    	}
    		                    } else if (lstFolders != null) {
    		                    	PelretoFolderInfo dirInfo = new PelretoFolderInfo(retVal);
    		                    	lstFolders.Add(dirInfo);
    		                    	hasFolders = true;
    		                    	if (dicFolders != null) {
    		                    		CheckAddToDicFolders(dirInfo, dicFolders, emptyFoldersToo, false);
    		                    		CheckAddToDicFolders(Path.GetDirectoryName(retVal), dicFolders, emptyFoldersToo, true);
    		                    	}
    		                    } else { throw new CodeException("AAYU"); }
    		                }
    		                objOleDbDataReader.Close();
    		    		}
    		    	}
    		    }
    		    objOleDbConn.Close();
    		}
    		// The root is marked as having content when any row came back.
    		CheckAddToDicFolders(pathRoot, dicFolders, emptyFoldersToo, hasFiles || hasFolders);
			if (lstFiles != null && dicFolders != null && emptyFoldersToo) {
    			// When empty folders are wanted for a file query, a second, folder-only query
    			// fills dicFolders with every subfolder and its result list is discarded. Passing
    			// a null lstFiles stops further recursion.
    			RunAqsQuery(pathUtil, pathRoot, "*.*", null, includeSubFolders, emptyFoldersToo, null, new List<PelretoFolderInfo>(), dicFolders);
			}
		}
		
		///  <param name="escapeWildChars">If true, the _, *, and ? wildcharacters will also be elgible for SQL escaping. If false, only single quotes are.</param>
		private static string SqlEscape(string str, bool escapeWildChars)
		{
			// Without wildcard handling only single quotes are doubled, as SQL string literals
			// require: "it's" becomes "it''s".
			if (!escapeWildChars) { return str.Replace("'", "''"); }
			
			StringBuilder sb = new StringBuilder(str, str.Length+16);
			sb.Replace("'", "''");
			// Literal % and _ are bracketed first, and only then are * and ? turned into % and _,
			// so the converted wildcards are not bracketed. "a_b*.t?t" gives "a[_]b%.t_t".
			sb.Replace("%", "[%]");
			sb.Replace("_", "[_]");
			sb.Replace('*', '%');
			sb.Replace('?', '_');
			return sb.ToString();
		}
		#endregion
		#endregion
	}
}
