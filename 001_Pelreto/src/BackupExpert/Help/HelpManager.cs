/*
 * Loads the help pages as HTML fragments for one language from application resources, fills their
 * colour and path placeholders, and caches them in static fields guarded by syncObj. GetAllHelp
 * and GetUiHelp load on first use, then either join all fragments into one page or cut one UI
 * item's block out of the UI reference and wrap it in the outer frame. Initialize reads and fills
 * the fragments outside the lock and only publishes them under it, falling back once to en-US when
 * a fragment cannot be read. ResetAllHelpFiles clears the cache so the next call loads again.
 */
namespace Pelreto.BackupExpert.Help {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Net;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Windows;
	using Data;
	using Pelreto.Shared;
	using Pelreto.Shared.ErrorHandling;
	using Pelreto.Shared.FileSystem;




	internal static class HelpManager {

		/// <summary>
		/// Each placeholder contains '*', which EscapeHelpText uses for a quick exit when there is
		/// nothing to replace.
		/// </summary>
		private const string strPlchColorText = "/*#text-color#*/";
		private const string strPlchColorBrdCrmb = "/*#brd-crmb-color#*/";
		private const string strPlchColorBack = "/*#back-color#*/";
		private const string strPlchColorLink = "/*#link-color#*/";
		private const string strPlchExeRoot = "/*#exe-root#*/";
		private const string strPlchColorBkCode = "/*#code-bk-color#*/";
		private const string strPlchColorBkQuot = "/*#quot-bk-color#*/";

		private const string strDefaultLang = "en-US";

		/// <summary>
		/// The strHelp_ fragment fields are set together under syncObj and cleared together;
		/// IsInitialized tests only strHelp_OuterOpen. strHelp_All caches the joined page and is
		/// dropped on each load.
		/// </summary>
		private static string strHelp_CurrentLang = null;
		private static string strHelp_OuterOpen = null;
		private static string strHelp_OuterClose = null;
		private static string strHelp_InnerOpen = null;
		private static string strHelp_InnerClose = null;
		private static string strHelp_UiRef = null;
		private static string strHelp_TagsRef = null;
		private static string strHelp_Toc = null;
		private static string strHelp_Top_General = null;
		private static string strHelp_Top_Scenarios = null;
		private static string strHelp_Top_UiRef = null;
		private static string strHelp_Top_TagsRef = null;
		private static string strHelp_All = null;
		private static readonly object syncObj = new object();
		/// <summary>
		/// Per-item extracts keyed by help id, ignoring case.
		/// </summary>
		private static readonly Dictionary<string, string> dicHelpUiRef
						= new Dictionary<string, string>(512, StringComparer.InvariantCultureIgnoreCase);


		#region Help - Global resets


		/// <summary>
		/// Without force, the language is resolved as in Initialize, and an unchanged language
		/// (compared as Windows compares paths) keeps the cache. With force, strNewLang and
		/// settings are ignored and the cache is always cleared. Clearing only drops the cache;
		/// loading waits for the next GetAllHelp or GetUiHelp call.
		/// </summary>
		internal static void ResetAllHelpFiles(Settings settings, string strNewLang, bool force) {
			lock (syncObj) {
				if (!force) {
					if (string.IsNullOrEmpty(strNewLang)) {
						strNewLang = settings?.AppCulture;
					}
					if (string.IsNullOrEmpty(strNewLang)) {
						strNewLang = App.AppSettLocal.TryReadProperty("appCulture", string.Empty);
					}
					if (string.IsNullOrEmpty(strNewLang)) {
						strNewLang = strDefaultLang;
					}
					if (string.Equals(strHelp_CurrentLang, strNewLang,
							PathUtils.WindowsComparison)) {
						return; // ====>
					}
				}
				strHelp_CurrentLang = null;
				strHelp_OuterOpen = null;
				strHelp_OuterClose = null;
				strHelp_InnerOpen = null;
				strHelp_InnerClose = null;
				strHelp_Toc = null;
				strHelp_Top_General = null;
				strHelp_Top_Scenarios = null;
				strHelp_Top_UiRef = null;
				strHelp_Top_TagsRef = null;
				strHelp_UiRef = null;
				strHelp_TagsRef = null;
				strHelp_All = null;
				dicHelpUiRef.Clear();
			}
		}

		// --------

		private static void Initialize(Settings settings) {
			// Language order: the settings culture, then the appCulture local setting, then en-US.
			string strLang = settings?.AppCulture;
			if (string.IsNullOrEmpty(strLang)) {
				strLang = App.AppSettLocal.TryReadProperty("appCulture", string.Empty);
			}
			if (string.IsNullOrEmpty(strLang)) {
				strLang = strDefaultLang;
			}

			string htmlOuterOpen = null;
			string htmlOuterClose = null;
			string htmlInnerOpen = null;
			string htmlInnerClose = null;
			string htmlToc = null;
			string htmlTopGeneral = null;
			string htmlTopScenarios = null;
			string htmlTopUiRef = null;
			string htmlTopTagsRef = null;
			string htmlUiRef = null;
			string htmlTagsRef = null;
			// The first pass uses strLang; if any fragment fails and strLang is not en-US, the
			// second pass reads every fragment again in en-US. A failure in en-US or in the second
			// pass is rethrown, and nothing is published.
			for (int i = 0; i < 2; i++) { // Repeat the try only once.
				try {
					htmlOuterOpen = ReadHelpFile(strLang, "OuterOpen");
					htmlOuterClose = ReadHelpFile(strLang, "OuterClose");
					htmlInnerOpen = ReadHelpFile(strLang, "InnerOpen");
					htmlInnerClose = ReadHelpFile(strLang, "InnerClose");
					htmlToc = ReadHelpFile(strLang, "TableOfContents");
					htmlTopGeneral = ReadHelpFile(strLang, "Top_General");
					htmlTopScenarios = ReadHelpFile(strLang, "Top_Scenarios");
					htmlTopUiRef = ReadHelpFile(strLang, "Top_UiRef");
					htmlTopTagsRef = ReadHelpFile(strLang, "Top_TagsRef");
					htmlUiRef = ReadHelpFile(strLang, "UiRef");
					htmlTagsRef = ReadHelpFile(strLang, "TagsRef");
				}
				catch (Exception e) {
					if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref e)) { throw; }
					if (string.Equals(strLang, strDefaultLang, PathUtils.WindowsComparison)
									|| i > 0) {
						throw;
					}
					strLang = strDefaultLang;
					continue; // Retry
				}
				break; // no continue
			}

			// --------

			EscapeStructUsageOpt es_ = new EscapeStructUsageOpt() {
				strExeRoot = Path.GetDirectoryName(typeof(HelpManager).Assembly.Location)
			};
			es_.strExeRoot = "file://" + WebUtility.HtmlEncode(es_.strExeRoot);
			// Colours are taken from BakExResources now, so the cached HTML keeps them until the
			// next load even if resources are rebuilt.
			EscapeHelpText(ref htmlOuterOpen, ref es_);
			EscapeHelpText(ref htmlOuterClose, ref es_);
			EscapeHelpText(ref htmlInnerOpen, ref es_);
			EscapeHelpText(ref htmlInnerClose, ref es_);
			EscapeHelpText(ref htmlToc, ref es_);
			EscapeHelpText(ref htmlTopGeneral, ref es_);
			EscapeHelpText(ref htmlTopScenarios, ref es_);
			EscapeHelpText(ref htmlTopUiRef, ref es_);
			EscapeHelpText(ref htmlTopTagsRef, ref es_);
			EscapeHelpText(ref htmlUiRef, ref es_);
			EscapeHelpText(ref htmlTagsRef, ref es_);
			// Publish results
			lock (syncObj) {
				strHelp_CurrentLang = strLang;
				strHelp_OuterOpen = htmlOuterOpen;
				strHelp_OuterClose = htmlOuterClose;
				strHelp_InnerOpen = htmlInnerOpen;
				strHelp_InnerClose = htmlInnerClose;
				strHelp_Toc = htmlToc;
				strHelp_Top_General = htmlTopGeneral;
				strHelp_Top_Scenarios = htmlTopScenarios;
				strHelp_Top_UiRef = htmlTopUiRef;
				strHelp_Top_TagsRef = htmlTopTagsRef;
				strHelp_UiRef = htmlUiRef;
				strHelp_TagsRef = htmlTagsRef;
				strHelp_All = null;
				dicHelpUiRef.Clear();
			}
		}

		/// <summary>
		/// Reads /Help/&lt;lang&gt;/PelretoBakExHelp_&lt;suffix&gt;.html from the application
		/// resources as UTF-8, honouring a byte order mark; the reader leaves the stream open so it
		/// can be rewound afterwards.
		/// </summary>
		private static string ReadHelpFile(string strLang, string strSuffix) {
			ShipAssert.TestCode(!string.IsNullOrEmpty(strLang), "ABQK");
			string result = null;
			Stream stream
							= Application.GetResourceStream(new Uri("/Help/" + strLang + "/"
							+ "PelretoBakExHelp_" + strSuffix +".html", UriKind.Relative))?.Stream;
			ShipAssert.TestCode(stream != null, "ACCQ");
			using (StreamReader textReader = new StreamReader(stream, Encoding.UTF8, true, 1024, true)) {
				result = textReader.ReadToEnd();
			}
			stream.SetPosition(0);
			return result;
		}

		[StructLayout(LayoutKind.Auto)]
		struct EscapeStructUsageOpt {
			public string strExeRoot;
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		private static void EscapeHelpText(ref string strHtml, ref EscapeStructUsageOpt d) {
			// Code and quotation backgrounds both get the control back colour.
			if (strHtml.IndexOf('*') < 0) { return; } // Speed up.
			StringBuilder strBld = new StringBuilder(strHtml);
			strBld.Replace(strPlchColorText, BakExResources.GetAsHtmlColor(BakExResourceId.Brush_Fore_Window));
			strBld.Replace(strPlchColorBrdCrmb, BakExResources.GetAsHtmlColor(BakExResourceId.Brush_Fore_HeaderBorder));
			strBld.Replace(strPlchColorBack, BakExResources.GetAsHtmlColor(BakExResourceId.Brush_Back_Window));
			strBld.Replace(strPlchColorLink, BakExResources.GetAsHtmlColor(BakExResourceId.Brush_Fore_Accent));
			strBld.Replace(strPlchColorBkCode, BakExResources.GetAsHtmlColor(BakExResourceId.Brush_Back_Control));
			strBld.Replace(strPlchColorBkQuot, BakExResources.GetAsHtmlColor(BakExResourceId.Brush_Back_Control));
			strBld.Replace(strPlchExeRoot, d.strExeRoot);
			BakExAppBuild.FixAppString(strBld, true);
			strHtml = strBld.ToString();
		}

		/// <summary>
		/// Needs a loaded set, since it reads every fragment's length. Capacity is the sum of the
		/// parts plus 2 for each CRLF plus 1, so the builder does not grow. In the page the tags
		/// reference comes before the UI reference.
		/// </summary>
		private static string BuildAllHelp() {
			lock (syncObj) {
				if (strHelp_All == null) {
					StringBuilder strBld= new StringBuilder(strHelp_OuterOpen.Length + 2
									+ strHelp_InnerOpen.Length + 2
									+ strHelp_Toc.Length + 2
									+ strHelp_Top_General.Length + 2
									+ strHelp_Top_Scenarios.Length + 2
									+ strHelp_Top_UiRef.Length + 2
									+ strHelp_Top_TagsRef.Length + 2
									+ strHelp_UiRef.Length + 2
									+ strHelp_TagsRef.Length + 2
									+ strHelp_InnerClose.Length + 2
									+ strHelp_OuterClose.Length + 2 + 1);
					strBld.Append(strHelp_OuterOpen); strBld.Append("\r\n");
					strBld.Append(strHelp_InnerOpen); strBld.Append("\r\n");
					strBld.Append(strHelp_Toc); strBld.Append("\r\n");
					strBld.Append(strHelp_Top_General); strBld.Append("\r\n");
					strBld.Append(strHelp_Top_Scenarios); strBld.Append("\r\n");
					strBld.Append(strHelp_Top_TagsRef); strBld.Append("\r\n");
					strBld.Append(strHelp_TagsRef); strBld.Append("\r\n");
					strBld.Append(strHelp_Top_UiRef); strBld.Append("\r\n");
					strBld.Append(strHelp_UiRef); strBld.Append("\r\n");
					strBld.Append(strHelp_InnerClose); strBld.Append("\r\n");
					strBld.Append(strHelp_OuterClose); strBld.Append("\r\n");
					strHelp_All = strBld.ToString();
				}
				return strHelp_All;
			}
		}

		/// <summary>
		/// The lock guards only the check; Initialize runs outside it. BuildAllHelp takes the same
		/// lock again, which Monitor allows on one thread.
		/// </summary>
		internal static string GetAllHelp(Settings settings) {
			lock (syncObj) {
				if (IsInitialized) { return BuildAllHelp(); }
			}
			Initialize(settings);
			return BuildAllHelp();
		}

		private static bool IsInitialized {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return strHelp_OuterOpen != null; }
		}

		#endregion Help - Global resets

		#region Help - UI item help

		private const string strFmtHelpIdOpen = "<!--##PelretoBakExHelpIdOpen:{0}##-->";
		private const string strFmtHelpIdClose = "<!--##PelretoBakExHelpIdClose:{0}##-->";

		/// <summary>
		/// Copies the block from the start of the open marker to the end of the close marker; with
		/// the open marker at 100 and a 40-char close marker at 500, 440 chars are copied. A
		/// missing open or close marker (IndexOf gives -1, so pos1 &gt; pos2) yields a fixed
		/// message, which is cached like a found block.
		/// </summary>
		private static string ExtractUiHelp(string strHelpId) {
			lock (syncObj) {
				string strHtml = null;
				if (dicHelpUiRef.TryGetValue(strHelpId, out strHtml)) { return strHtml; } // ===>
				StringBuilder strBld = null;
				string strToken1 = string.Format(strFmtHelpIdOpen, strHelpId);
				string strToken2 = string.Format(strFmtHelpIdClose, strHelpId);
				int pos1 = strHelp_UiRef.IndexOf(strToken1, StringComparison.Ordinal);
				int pos2 = strHelp_UiRef.IndexOf(strToken2, StringComparison.Ordinal);
				if (pos1 < 0 || pos1 > pos2) {
					DebugAssert.TestCode(false, "AAEW");
					strBld = new StringBuilder("No help for this item!");
				}
				else {
					int size = pos2 + strToken2.Length - pos1;
					strBld = new StringBuilder(strHelp_OuterOpen.Length + 2
									+ size + 2
									+ strHelp_OuterClose.Length + 2 + 1);
					strBld.Append(strHelp_OuterOpen); strBld.Append("\r\n");
					strBld.Append(strHelp_UiRef, pos1, size); strBld.Append("\r\n");
					strBld.Append(strHelp_OuterClose); strBld.Append("\r\n");
				}
				strHtml = strBld.ToString();
				dicHelpUiRef[strHelpId] = strHtml;
				return strHtml;
			}
		}

		/// <summary>
		/// Same pattern as GetAllHelp: check under the lock, load outside it, then extract.
		/// </summary>
		internal static string GetUiHelp(Settings settings, string strHelpId) {
			lock (syncObj) {
				if (IsInitialized) { return ExtractUiHelp(strHelpId); }
			}
			Initialize(settings);
			return ExtractUiHelp(strHelpId);
		}

		#endregion Help - UI item help

	}
}
