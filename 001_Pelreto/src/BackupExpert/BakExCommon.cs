/*
 * Builds the theme-dependent brushes and sizes the UI draws with, keeps them in one array indexed
 * by resource id, and applies them to WPF element trees; it also holds shared character sets and
 * the mutex that guards local settings. InitResources picks one of two base colour sets, blends
 * the other shades from them with CombineColors, and publishes the finished array after a memory
 * barrier so Get sees it whole. Theme id and UI scale are read from and written to local settings
 * while holding the mutex from LocalSettings.TryLockMutex. If Get finds no array, it builds one
 * from the theme loaded from settings.
 */
namespace Pelreto.BackupExpert {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.IO.Compression;
	using System.Linq;
	using System.Runtime.CompilerServices;
    using System.Threading;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using Shared;
	using Shared.ErrorHandling;




	#region Toplevel classes for BackupExpert

	/// <summary>
	/// All state is static and process-wide: InitResources replaces the resource array as a whole,
	/// and afterwards only the UI scale slot is written in place.
	/// </summary>
	internal static class BakExResources {

		#region Members and self-init code snippets

		/// <summary>
		/// Keys in local settings; the scale is stored as a whole percent.
		/// </summary>
		private const string propNameThemeId = "themeId";
		private const string propNameScaleFactor = "scaleFactor";

		/// <summary>
		/// InitResources sets both flags from the window fore colour: light when it is within 32
		/// per channel of white, dark when within 32 of black.
		/// </summary>
		private static volatile bool isLightTheme = true;
		private static volatile bool isDarkTheme = true;
		/// <summary>
		/// Null until InitResources publishes; then it holds one boxed double or brush per
		/// BakExResourceId below _COUNT.
		/// </summary>
		private static volatile object[] objResources = null;
		/// <summary>
		/// themeId follows the last choice made in SetCurrentThemeIdAndScaleFactor, while
		/// loadedThemeId keeps the value read from settings; both start _INVALID so the first
		/// getter call reads settings.
		/// </summary>
		private static volatile BakExThemeId themeId = BakExThemeId._INVALID;
		private static volatile BakExThemeId loadedThemeId = BakExThemeId._INVALID;
		/// <summary>
		/// Keyed by packed ARGB for GetOrCreateSolidColorBrush; 257 is only the start capacity.
		/// </summary>
		private static readonly Dictionary<int, SolidColorBrush> dicSolidBrushes = new Dictionary<int,SolidColorBrush>(257);

		/// <summary>
		/// The theme decides only the base colours; every other shade is blended from them, so both
		/// themes fill the same resource slots.
		/// </summary>
		internal static void InitResources(BakExThemeId _themeId) {
			ShipAssert.TestCode(_themeId > BakExThemeId._INVALID && _themeId >= BakExThemeId._MINIMUM
							&& _themeId < BakExThemeId._COUNT, "AAAR");

			// Filled locally and published only at the end, so a reader never sees a half-filled
			// set.
			object[] result = new object[(int)BakExResourceId._COUNT];
			double dblBigScrollBar = 19;
			double dblSmallScrollBar = 10;
			double dblScaleFactor = LoadCurrentScaleFactor();
			Color colForeInactiveBack = Color.FromArgb((byte)255, (byte)0, (byte)0, (byte)0);
			Color colForeInactiveFore = Color.FromArgb((byte)255, (byte)255, (byte)255, (byte)255);
			Color colForeInactiveBorder = Color.FromArgb((byte)255, (byte)127, (byte)127, (byte)127);
			Color colAccent = Color.FromArgb((byte)255, (byte)0, (byte)0, (byte)255);

			Color colCriticalText = Color.FromArgb((byte)255, (byte)255, (byte)0, (byte)0);
			// Any valid id other than FixedWhiteOnBlack gets the _MINIMUM colours.
			if (_themeId != BakExThemeId._MINIMUM && _themeId != BakExThemeId.FixedWhiteOnBlack) { _themeId = BakExThemeId._MINIMUM; }
			if (_themeId == BakExThemeId._MINIMUM) {
				dblBigScrollBar = 19;
				dblSmallScrollBar = 10;
				colForeInactiveBack = Color.FromArgb((byte) 255, (byte) 0, (byte) 0, (byte) 0);
				colForeInactiveFore = Color.FromArgb((byte) 255, (byte) 255, (byte) 255, (byte) 255);
				colForeInactiveBorder = Color.FromArgb((byte) 255, (byte) 127, (byte) 127, (byte) 127);
				colAccent = Color.FromArgb((byte) 255, (byte) 0, (byte) 120, (byte) 215);
				colCriticalText = Color.FromArgb((byte) 255, (byte) 255, (byte) 0, (byte) 0);
			}
			else if (_themeId == BakExThemeId.FixedWhiteOnBlack) {
				dblBigScrollBar = 19;
				dblSmallScrollBar = 10;
				colForeInactiveBack = Color.FromArgb((byte) 255, (byte) 255, (byte) 255, (byte) 255);
				colForeInactiveFore = Color.FromArgb((byte) 255, (byte) 0, (byte) 0, (byte) 0);
				colForeInactiveBorder = Color.FromArgb((byte) 255, (byte) 127, (byte) 127, (byte) 127);
				colAccent = Color.FromArgb((byte) 255, (byte) 96, (byte) 96, (byte) 255);
				colCriticalText = Color.FromArgb((byte) 255, (byte) 255, (byte) 0, (byte) 0);
			}
			else { throw new CodeException("AAAQ"); }

			SolidColorBrush brushForeInactiveBack = null;
			SolidColorBrush brushForeInactiveFore = null;
			SolidColorBrush brushCriticalText = null;
			SolidColorBrush brushForeInactiveBorder = null;
			// Each brush is still null here, so each call creates it from its colour; some brush
			// objects are then stored under two ids, the window fore also for checked grid cells
			// and the border also for grid lines.
			SyncBrushWithColor(ref brushForeInactiveBack, ref colForeInactiveBack);
			SyncBrushWithColor(ref brushForeInactiveFore, ref colForeInactiveFore);
			SyncBrushWithColor(ref brushCriticalText, ref colCriticalText);
			SyncBrushWithColor(ref brushForeInactiveBorder, ref colForeInactiveBorder);

			// Weights are parts of each colour: with the _MINIMUM black back and white fore, hover
			// is 4/5 white, so each channel is 255*4/5 = 204.
			Color colForeInactiveHover = CombineColors(colForeInactiveBack, 1, colForeInactiveFore, 4);
			Color colForeInactivePress = CombineColors(colForeInactiveBack, 1, colForeInactiveFore, 7);
			Color colForeInactiveIndeterminate = CombineColors(colForeInactiveBack, 1, colForeInactiveFore, 1);
			Color colForeInactiveErrEn = CombineColors(colForeInactiveBack, 10, colForeInactiveFore, 25);
			Color colForeInactiveErrFoc = CombineColors(colForeInactiveBack, 10, colForeInactiveFore, 47);
			Color colForeInactiveErrHov = CombineColors(colForeInactiveBack, 1, colForeInactiveFore, 7);
			Color colAccentHover = CombineColors(colAccent, 7, colForeInactiveFore, 1);
			Color colAccentPress = CombineColors(colAccent, 1, colForeInactiveFore, 7);
			// Control and button backs are the window back with a touch of the fore colour, and a
			// selection is the back with a quarter of the accent.
			Color colBackControl = CombineColors(colForeInactiveBack, 15, colForeInactiveFore, 1);
			// For _MINIMUM the control back above is 255/16 = 15.94, rounded to 16 per channel,
			// and the button back 255/8 = 31.875, rounded to 32.
			Color colBackButton = CombineColors(colForeInactiveBack, 7, colForeInactiveFore, 1);
			// For _MINIMUM the selection is a quarter accent on black: red 0, green 120/4 = 30,
			// blue 215/4 = 53.75, rounded to 54.
			Color colBackSelect = CombineColors(colForeInactiveBack, 3, colAccent, 1);
			Color colForeLighterHighlight = CombineColors(colForeInactiveFore, 3, colAccent, 1);

			// Window, accent and error brushes
			result[(int)BakExResourceId.Brush_Back_Window] = brushForeInactiveBack;
			result[(int)BakExResourceId.Brush_Fore_Window] = brushForeInactiveFore;
			result[(int)BakExResourceId.Brush_Fore_HeaderBorder] = brushForeInactiveBorder;
			result[(int)BakExResourceId.Brush_Fore_Accent] = new SolidColorBrush(colAccent);
			result[(int)BakExResourceId.Brush_Fore_Error] = brushCriticalText;

			// Brushes of text, panels, selections and the file grids
			result[(int)BakExResourceId.Brush_Fore_TextGray] = new SolidColorBrush(colForeInactiveIndeterminate);
			result[(int)BakExResourceId.Brush_Back_Button] = new SolidColorBrush(colBackButton);
			result[(int)BakExResourceId.Brush_Back_Control] = new SolidColorBrush(colBackControl);
			result[(int)BakExResourceId.Brush_Back_HeaderSelect] = new SolidColorBrush(colBackSelect);
			result[(int)BakExResourceId.Brush_Fore_DgvGridLines] = brushForeInactiveBorder;
			result[(int)BakExResourceId.Brush_Fore_DgvChecked] = brushForeInactiveFore;
			result[(int)BakExResourceId.Brush_Back_DgvChecked] = new SolidColorBrush(colBackSelect);
			result[(int)BakExResourceId.Brush_Fore_LighterHighlight] = new SolidColorBrush(colForeLighterHighlight);

			// Button state brushes
			result[(int)BakExResourceId.Brush_Btn_HoverOver] = new SolidColorBrush(colForeInactiveHover);
			result[(int)BakExResourceId.Brush_Btn_Pressed] = new SolidColorBrush(colForeInactivePress);
			result[(int)BakExResourceId.Brush_Btn_ErrEnabled] = new SolidColorBrush(colForeInactiveErrEn);
			result[(int)BakExResourceId.Brush_Btn_ErrInFocus] = new SolidColorBrush(colForeInactiveErrFoc);
			result[(int)BakExResourceId.Brush_Btn_ErrHover] = new SolidColorBrush(colForeInactiveErrHov);
			result[(int)BakExResourceId.Brush_Btn_AccentHover] = new SolidColorBrush(colAccentHover);
			result[(int)BakExResourceId.Brush_Btn_AccentPress] = new SolidColorBrush(colAccentPress);

			// Doubles; the text sizes are the page font made larger or smaller as SetLargerFont and
			// SetSmallerFont do.
			result[(int)BakExResourceId.Double_BigScrollBar] = dblBigScrollBar;
			result[(int)BakExResourceId.Double_SmallScrollBar] = dblSmallScrollBar;
			result[(int)BakExResourceId.Double_UiScale] = dblScaleFactor;
			// Uses PageFontSize as it is when the set is built; a page font of 14 would give 18.62
			// and 10.5.
			result[(int)BakExResourceId.Double_Text_Large] = Pages.BakExPage.PageFontSize * 1.33;
			result[(int)BakExResourceId.Double_Text_Small] = Pages.BakExPage.PageFontSize * 0.75;
			isLightTheme = AreColorsSimilar(colForeInactiveFore, Color.FromArgb((byte)255,(byte)255,(byte)255,(byte)255));
			isDarkTheme = AreColorsSimilar(colForeInactiveFore, Color.FromArgb((byte)255,(byte)0,(byte)0,(byte)0));

			// Publish all result to callers
			Thread.MemoryBarrier();
			objResources = result;
		}

		/// <summary>
		/// Works both ways: a missing brush is created from the colour, while an existing brush
		/// overwrites the colour so the shades derived from it follow the brush.
		/// </summary>
		private static void SyncBrushWithColor(ref SolidColorBrush brush, ref Color color) {
			if (brush == null) {
				brush = new SolidColorBrush(color);
			}
			else {
				color = brush.Color;
			}
		}

		internal static bool IsLightTheme {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return isLightTheme; }
		}

		internal static bool IsDarkTheme {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return isDarkTheme; }
		}

		/// <summary>
		/// Formats a brush resource as a CSS rgba() value with alpha scaled to 0..1 and four
		/// decimals, so the _MINIMUM accent gives rgba(0, 120, 215, 1.0000). A resource that is not
		/// a SolidColorBrush gives inherit.
		/// </summary>
		internal static string GetAsHtmlColor(BakExResourceId resId) {
			SolidColorBrush brush = Get(resId) as SolidColorBrush;
			if (brush != null) {
				Color color = brush.Color;
				return "rgba(" + color.R.ToStringInvariant() + ", " + color.G.ToStringInvariant()
						+ ", " + color.B.ToStringInvariant() + ", " + (((double)color.A) / 255.0)
						.ToStringInvariant("F4") + ")";
			}
			return "inherit";
		}

		/// <summary>
		/// Expects InitResources to have run; otherwise it asserts in debug builds and builds the
		/// set from the loaded theme. The slot is read volatile because
		/// SetCurrentThemeIdAndScaleFactor can replace the UI scale slot in place.
		/// </summary>
		internal static object Get(BakExResourceId resId) {
			object[] objResourcesLocal = objResources;
			if (objResourcesLocal == null) {
				DebugAssert.TestCode(false, "AAAP");
				InitResources(GetLoadedThemeId());
				objResourcesLocal = objResources;
			}
			return Volatile.Read(ref objResourcesLocal[(int) resId]);
		}

		/// <summary>
		/// The key packs A, R, G and B into one int, one key per colour. When the cache reaches 400
		/// entries, all of it is dropped before the new brush is added, so its size stays bounded.
		/// </summary>
		internal static SolidColorBrush GetOrCreateSolidColorBrush(Color color) {
			SolidColorBrush brush = null;
			int key = (color.A << 24) | (color.R << 16) | (color.G << 8) | (color.B);
			if (!dicSolidBrushes.TryGetValue(key, out brush)) {
				if (dicSolidBrushes.Count >= 400) {
					dicSolidBrushes.Clear();
				}
				dicSolidBrushes[key] = brush = new SolidColorBrush(color);
			}
			return brush;
		}

		/// <summary>
		/// Returns the weighted mean of each channel, alpha included, rounded half up and clamped
		/// to 0..255. Example: accent (0,120,215) weight 7 with white weight 1 gives red 255/8 =
		/// 31.9 → 32, green 1095/8 = 136.9 → 137, blue 1760/8 = 220.
		/// </summary>
		internal static Color CombineColors(Color c1, int weight1, Color c2, int weight2) {
			// w1/(w1+w2)*c1 + w2/(w1+w2)*c2 = (w1*c1 + w2*c2) / (w1+w2)
			double w1 = (double)weight1, w2 = (double)weight2;
			double m = 1.0 / (w1 + w2);
			int a = checked((int) ((c1.A * w1 + c2.A * w2) * m + 0.5));
			int r = checked((int) ((c1.R * w1 + c2.R * w2) * m + 0.5));
			int g = checked((int) ((c1.G * w1 + c2.G * w2) * m + 0.5));
			int b = checked((int) ((c1.B * w1 + c2.B * w2) * m + 0.5));
			return checked(Color.FromArgb((byte) (Math.Min(255, Math.Max(0, a))),
							(byte) (Math.Min(255, Math.Max(0, r))),
							(byte) (Math.Min(255, Math.Max(0, g))),
							(byte) (Math.Min(255, Math.Max(0, b)))));
		}

		/// <summary>
		/// True only when every channel, alpha included, differs by at most 32.
		/// </summary>
		private static bool AreColorsSimilar(Color c1, Color c2) {
			return checked((Math.Abs(c1.A - c2.A) <= 32 && Math.Abs(c1.R - c2.R) <= 32
							&& Math.Abs(c1.G - c2.G) <= 32 && Math.Abs(c1.B - c2.B) <= 32));
		}

		/// <summary>
		/// Overloads with a CtrlHelpedTextBlock reference take the size from its TbMainText.
		/// </summary>
		internal static void SetLargerFont(TextBlock tbTarget, Pages.CtrlHelpedTextBlock tbReference) {
			SetLargerFont(tbTarget, tbReference.TbMainText);
		}
		internal static void SetSmallerFont(TextBlock tbTarget, Pages.CtrlHelpedTextBlock tbReference) {
			SetSmallerFont(tbTarget, tbReference.TbMainText);
		}

		internal static void SetLargerFont(Pages.CtrlHelpedTextBlock tbTarget
						, Pages.CtrlHelpedTextBlock tbReference) {
			SetLargerFont(tbTarget, tbReference.TbMainText);
		}
		internal static void SetSmallerFont(Pages.CtrlHelpedTextBlock tbTarget
						, Pages.CtrlHelpedTextBlock tbReference) {
			SetSmallerFont(tbTarget, tbReference.TbMainText);
		}

		/// <summary>
		/// With no reference the base is 14, giving 18.62 here and 10.5 in the smaller variants.
		/// </summary>
		internal static void SetLargerFont(TextBlock tbTarget, TextBlock tbReference) {
			SetLargerFont(tbTarget, tbReference != null ? tbReference.FontSize : 14.0);
		}

		internal static void SetLargerFont(Pages.CtrlHelpedTextBlock tbTarget
						, TextBlock tbReference) {
			SetLargerFont(tbTarget, tbReference != null ? tbReference.FontSize : 14.0);
		}

		/// <summary>
		/// Same 1.33 and 0.75 factors as Double_Text_Large and Double_Text_Small in InitResources.
		/// </summary>
		internal static void SetLargerFont(TextBlock tbTarget, double normalFontSize) {
			tbTarget.FontSize = normalFontSize * 1.33;
		}

		internal static void SetLargerFont(Pages.CtrlHelpedTextBlock tbTarget, double normalFontSize) {
			tbTarget.FontSize = normalFontSize * 1.33;
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		internal static void SetSmallerFont(TextBlock tbTarget, TextBlock tbReference) {
			SetSmallerFont(tbTarget, tbReference != null ? tbReference.FontSize : 14.0);
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		internal static void SetSmallerFont(Pages.CtrlHelpedTextBlock tbTarget
						, TextBlock tbReference) {
			SetSmallerFont(tbTarget, tbReference != null ? tbReference.FontSize : 14.0);
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		internal static void SetSmallerFont(Pages.CtrlHyperlinkButton btnTarget
						, TextBlock tbReference) {
			SetSmallerFont(btnTarget, tbReference != null ? tbReference.FontSize : 14.0);
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		internal static void SetSmallerFont(TextBlock tbTarget, double normalFontSize) {
			tbTarget.FontSize = normalFontSize * 0.75;
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		internal static void SetSmallerFont(Pages.CtrlHelpedTextBlock tbTarget, double normalFontSize) {
			tbTarget.FontSize = normalFontSize * 0.75;
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		internal static void SetSmallerFont(Pages.CtrlHyperlinkButton btnTarget, double normalFontSize) {
			btnTarget.FontSize = normalFontSize * 0.75;
		}

		/// <summary>
		/// A panel inside a page gets the control back, a shade off the page back.
		/// </summary>
		internal static void SetDeepColorsCtrl(FrameworkElement target) {
			SetDeepColors(target, (Brush)Get(BakExResourceId.Brush_Fore_Window)
							, (Brush)Get(BakExResourceId.Brush_Back_Control));
		}

		/// <summary>
		/// A top-level window gets the window back; a dialog gets the control back, as panels do.
		/// </summary>
		internal static void SetDeepColorsWnd(Window target) {
			SetDeepColors(target, (Brush)Get(BakExResourceId.Brush_Fore_Window)
							, (Brush)Get(BakExResourceId.Brush_Back_Window));
		}

		internal static void SetDeepColorsDlg(Window target) {
			SetDeepColors(target, (Brush)Get(BakExResourceId.Brush_Fore_Window)
							, (Brush)Get(BakExResourceId.Brush_Back_Control));
		}

		internal static void SetDeepColors(Page target) {
			SetDeepColors(target, (Brush)Get(BakExResourceId.Brush_Fore_Window)
							, (Brush)Get(BakExResourceId.Brush_Back_Window));
		}

		/// <summary>
		/// Walks the logical tree from target down. Controls, pages and panels get the back brush,
		/// and controls, pages and text blocks the fore brush. A brush set on the element itself,
		/// such as an error colour in the XAML, is kept; panels below the target keep their own
		/// (usually transparent) back.
		/// </summary>
		private static void SetDeepColors(DependencyObject target, Brush brushFore, Brush brushBack) {
			SetDeepColors(target, brushFore, brushBack, true);
		}

		/// <summary>
		/// isTarget is true only for the first call, so Panel and Border backs are set only on the
		/// element the walk starts from. Each element takes at most one branch, Control first, and
		/// all logical children are visited even when their parent kept its own brush.
		/// </summary>
		private static void SetDeepColors(DependencyObject element, Brush brushFore, Brush brushBack
						, bool isTarget) {
			if (element is Control) {
				SetBrushIfNotLocal(element, Control.ForegroundProperty, brushFore);
				SetBrushIfNotLocal(element, Control.BackgroundProperty, brushBack);
			}
			else if (element is Page) {
				SetBrushIfNotLocal(element, Page.ForegroundProperty, brushFore);
				SetBrushIfNotLocal(element, Page.BackgroundProperty, brushBack);
			}
			else if (element is TextBlock) {
				SetBrushIfNotLocal(element, TextBlock.ForegroundProperty, brushFore);
			}
			else if (isTarget && element is Panel) {
				SetBrushIfNotLocal(element, Panel.BackgroundProperty, brushBack);
			}
			else if (isTarget && element is Border) {
				SetBrushIfNotLocal(element, Border.BackgroundProperty, brushBack);
			}
			foreach (object child in LogicalTreeHelper.GetChildren(element)) {
				DependencyObject depChild = child as DependencyObject;
				if (depChild != null) {
					SetDeepColors(depChild, brushFore, brushBack, false);
				}
			}
		}

		/// <summary>
		/// A null brush is skipped. Any local value blocks the write, including one set by an
		/// earlier pass, so a second pass with other brushes leaves already coloured elements as
		/// they are.
		/// </summary>
		private static void SetBrushIfNotLocal(DependencyObject element, DependencyProperty property
						, Brush brush) {
			if (brush != null && element.ReadLocalValue(property) == DependencyProperty.UnsetValue) {
				element.SetValue(property, brush);
			}
		}

		/// <summary>
		/// Reads settings only while the cached id is out of range; after a read both ids hold the
		/// same value.
		/// </summary>
		internal static BakExThemeId GetCurrentThemeId() {
			BakExThemeId result = themeId;
			if (result >= BakExThemeId._MINIMUM
							&& result < BakExThemeId._COUNT) { return result; }
			ReadThemeId();
			return themeId;
		}

		/// <summary>
		/// Get uses this id to rebuild resources; SetCurrentThemeIdAndScaleFactor does not change
		/// it, so it keeps the theme read from settings.
		/// </summary>
		internal static BakExThemeId GetLoadedThemeId() {
			BakExThemeId result = loadedThemeId;
			if (result >= BakExThemeId._MINIMUM
							&& result < BakExThemeId._COUNT) { return result; }
			ReadThemeId();
			return loadedThemeId;
		}

		/// <summary>
		/// A stored value of 0 or less, or one outside _MINIMUM.._COUNT-1, ends as _MINIMUM.
		/// </summary>
		private static void ReadThemeId() {
			BakExThemeId val = BakExThemeId._INVALID;
			Mutex mutex = null;
			try {
				mutex = LocalSettings.TryLockMutex();
				int index = App.AppSettLocal.TryReadProperty(propNameThemeId, 0);
				if (index > 0) val = (BakExThemeId) index;
			}
			finally { Util.SafeReleaseMutex(ref mutex); }
			if (val < BakExThemeId._MINIMUM || val >= BakExThemeId._COUNT) {
				val = BakExThemeId._MINIMUM;
			}
			themeId = val;
			loadedThemeId = val;
		}

		/// <summary>
		/// The stored percent 125 reads as 1.25; a missing or non-positive value, or one outside
		/// ScaleMin..ScaleMax such as 300, gives 1.0.
		/// </summary>
		private static float LoadCurrentScaleFactor() {
			float val = 0;
			Mutex mutex = null;
			try {
				mutex = LocalSettings.TryLockMutex();
				int index = App.AppSettLocal.TryReadProperty(propNameScaleFactor, 0);
				if (index > 0) val = (float) (index * 0.01);
			}
			finally { Util.SafeReleaseMutex(ref mutex); }
			if (val < ScaleMin || val > ScaleMax) { val = 1.0f; }
			return val;
		}

		internal const float ScaleMin = 0.5f;
		internal const float ScaleMax = 2f;

		/// <summary>
		/// Stores the id and the scale as a rounded percent (1.25 is stored as 125). It then tells
		/// the main window and the active BakExWindow about the new scale on the dispatcher without
		/// waiting; if both are the same window, it is told twice.
		/// </summary>
		internal static void SetCurrentThemeIdAndScaleFactor(BakExThemeId _themeId
						, float _scaleFactor) {
			ShipAssert.TestCode(_themeId > BakExThemeId._INVALID && _themeId >= BakExThemeId._MINIMUM
							&& _themeId < BakExThemeId._COUNT
							&& _scaleFactor >= ScaleMin && _scaleFactor <= ScaleMax, "AAAO");
			Mutex mutex = null;
			try {
				mutex = LocalSettings.TryLockMutex();
				AppLocalSettings settings = App.AppSettLocal;
				settings.WriteProperty(propNameThemeId, (int)_themeId, false);
				settings.WriteProperty(propNameScaleFactor, checked((int)(_scaleFactor * 100.0 + 0.5))
								, true);
			} finally { Util.SafeReleaseMutex(ref mutex); }
			UiUtil.ScheduleRunOnDispatcherAndDontWait(UiUtil.SafeGetDispatcher()
					, new Action(delegate {
						(Application.Current?.MainWindow as Pages.BakExWindow)
										?.OnScaleChanged(_scaleFactor);
						(UiUtil.GetActiveWindow() as Pages.BakExWindow)
										?.OnScaleChanged(_scaleFactor);
					}));
			// Only the scale slot is patched in the live array. Brushes are not rebuilt and
			// loadedThemeId is unchanged, so colours stay those of the current set until
			// InitResources runs again.
			object[] objResourcesLocal = objResources;
			if (objResourcesLocal != null) {
				Volatile.Write(ref objResourcesLocal[(int)BakExResourceId.Double_UiScale],
								(object)(double)_scaleFactor);
			}
			// From here on GetCurrentThemeId returns the new id.
			themeId = _themeId;
		}

		#endregion Members and self-init code snippets

	}


	// --------------------------------------------------------------------------------------------
	internal class CommonData {

		/// <summary>
		/// Lazily filled from Helper; each getter returns the same array object every time, so a
		/// caller that changes its contents changes it for all.
		/// </summary>
		private static volatile char[] rgEmailAddrSplitter = null;
		private static volatile char[] rgWildPathTagSplitter = null;
		private static volatile char[] rgPathTrimmableAtEnd = null;

		#region Helper class

		/// <summary>
		/// Its static constructor runs once, before first use of a getter, so the arrays are
		/// complete by the time any getter returns them.
		/// </summary>
		class Helper {

			#region Members and self-init code snippets

			private static readonly char[] rgHelperEmailAddrSplitter;
			private static readonly char[] rgHelperWildPathTagSplitter;
			private static readonly char[] rgHelperPathTrimmableAtEnd;

			static Helper() {
				rgHelperEmailAddrSplitter = new char[] { ',', ';' };
				rgHelperWildPathTagSplitter = new char[] { '|' };
				rgHelperPathTrimmableAtEnd = new char[]{ (char)0x09, // Horizontal Tab
								(char)0x0A, // Line feed
								(char)0x0B, // Vertical Tab
								(char)0x0C, // Form feed
								(char)0x0D, // Carriage return
								(char)0x20, // Space
								(char)0x2E, // "." FullStop
								(char)0x85, // Next line (NEL) - the MS string is (char)0x0085
								(char)0xA0 }; // Non-breaking space
				Thread.MemoryBarrier();
			}

			#endregion Members and self-init code snippets


			internal static char[] EmailAddrSplitter {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get {
					return rgHelperEmailAddrSplitter;
				}
			}

			internal static char[] WildPathTagSplitter {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get {
					return rgHelperWildPathTagSplitter;
				}
			}

			internal static char[] PathTrimmableAtEnd {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get {
					return rgHelperPathTrimmableAtEnd;
				}
			}

		}

		#endregion Helper class

		internal static char[] EmailAddrSplitter {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				// If two threads race, both store the same Helper array, so either way callers get
				// one object.
				return rgEmailAddrSplitter ?? (rgEmailAddrSplitter = Helper.EmailAddrSplitter);
			}
		}

		internal static char[] WildPathTagSplitter {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return rgWildPathTagSplitter ?? (rgWildPathTagSplitter
								= Helper.WildPathTagSplitter);
			}
		}

		internal static char[] PathTrimmableAtEnd {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return rgPathTrimmableAtEnd ?? (rgPathTrimmableAtEnd = Helper.PathTrimmableAtEnd);
			}
		}

	}



	// --------------------------------------------------------------------------------------------
	#region LocalSettings

	internal static class LocalSettings {

		#region Members and self-init code snippets

		private const string mutexPrefix = "Local\\MTX0366124297E94FE9879B9CA2FFF0C3A2";
		internal static volatile Mutex mutex;

		/// <summary>
		/// Creates the named mutex once and shares it in the static field; if another thread stored
		/// one first, the new one is disposed and the stored one used. Returns null when creation
		/// throws an exception that need not be rethrown or when the lock is not acquired within 10
		/// seconds; on success the caller holds the lock and releases it, as the callers here do
		/// through Util.SafeReleaseMutex.
		/// </summary>
		internal static Mutex TryLockMutex() {
			Mutex result = mutex;
			if (result == null) {
				try {
					// Created without initial ownership; ownership comes from WaitOne below. The
					// Local\\ prefix puts the name in the session namespace.
					result = new Mutex(false, mutexPrefix + UiUtil.GetPackageUniqueSuffixForKernelObjects());
					Mutex mutexLocal;
					if ((mutexLocal = mutex) == null) {
						mutex = result;
					}
					else {
						Util.VerySafeDispose(ref result);
						result = mutexLocal;
					}
				}
				catch (Exception e) {
					if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref e)) { throw; }
					result = null;
				}
			}
			if (result == null || (!result.WaitOne(10000))) {
				return null;
			}
			return result;
		}

		#endregion Members and self-init code snippets

	}

	#endregion LocalSettings

	#endregion Toplevel classes for BackupExpert
}
