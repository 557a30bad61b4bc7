/*
 * Two side-by-side file panels for browsing folders and paths inside archives, then copying or
 * restoring between them. Each FilePanel holds a Path and, inside an archive, a SubPath; the
 * combo-box text writes both as "Path|SubPath". Page_Loaded reads each side's last paths and
 * history from local settings, fills the combo boxes and explores both panels. Page_Unloaded
 * writes them back and disposes the panels. Every key and toolbar button goes through _OnKeyDown,
 * and path changes go through _ApplyComboBoxPathChange and _ApplyPathChange. OnException collapses
 * a panel after a failed navigation, and a later Explore or path change opens it again.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Pelreto.BackupExpert;
using Pelreto.BackupExpert.UI;
using Pelreto.BackupExpert.TaskManagement;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Microsoft.VisualBasic.FileIO;

namespace Pelreto.BackupExpert.Pages {
	public sealed partial class PageRestore: BakExPage, FilePanel.IErrorHandler {
		/// <summary>
		/// Settings keys for each side's last path, last archive sub-path and path history.
		/// </summary>
		private const string propName_Restore_LastPathLeft      = "restoreLastPathLeft";
		private const string propName_Restore_LastPathRight     = "restoreLastPathRight";
		private const string propName_Restore_LastSubPathLeft   = "restoreLastSubPathLeft";
		private const string propName_Restore_LastSubPathRight  = "restoreLastSubPathRight";
		private const string propName_Restore_HistoryLeft       = "restorePathHistoryLeft";
		private const string propName_Restore_HistoryRight      = "restorePathHistoryRight";
		/// <summary>
		/// Written in place of a null Path or SubPath. FixSettingsPathValue turns it back into null
		/// on load, so an absent sub-path survives a save and reload.
		/// </summary>
		private const string propValue_None                     = "<|>";

		/// <summary>
		/// Joins history entries into one settings string. AppPropertyFromHistList skips any entry
		/// that contains this character, so splitting on it at load gives back the same entries.
		/// </summary>
		internal const char HistoryItemSeparator = '>';
		private static readonly char[] rgHistItemSeparators = new char[]{ HistoryItemSeparator };

		/// <summary>
		/// Most entries kept in one history list, applied on load, on save and when adding a path.
		/// </summary>
		internal const int MaxLen_History = 32;

		/// <summary>
		/// Longest path, in characters, that AddPathToHistory and the settings round trip accept.
		/// </summary>
		internal const int MaxLen_HistoryItem = 4096;

		/// <summary>
		/// Last combo index acted on by each side's SelectionChanged. It starts below any valid
		/// index, so the first real selection is always applied.
		/// </summary>
		private long                lastIdxLeft = Int64.MinValue;
		private long                lastIdxRight = Int64.MinValue;

		/// <summary>
		/// Path histories, most recent first, mirrored item for item in each combo box's Items.
		/// They stay null until Page_Loaded reads them, and Page_Unloaded writes nothing while they
		/// are null.
		/// </summary>
		private List<String>        histLeft;
		private List<String>        histRight;

		private FilePanel           filesLeft = null;
		private FilePanel           filesRight = null;
		/// <summary>
		/// filesCurrent is the panel that receives keyboard commands, or null when neither grid has
		/// focus. filesPrevious remembers the last one, so _OnKeyDown can give the grid focus back
		/// after a path box is left.
		/// </summary>
		private FilePanel           filesCurrent = null;
		private FilePanel           filesPrevious = null;

		/// <summary>
		/// Path box being edited. While it is set, _OnKeyDown ignores commands, so typed keys don't
		/// copy or delete files.
		/// </summary>
		private ComboBox            pathCurrent = null;

		/// <summary>
		/// Whether a panel's grid is shown. _ApplyComboBoxPathChange sets it on the first
		/// navigation and OnException clears it after a failure.
		/// </summary>
		private bool                exploredLeft = false;
		private bool                exploredRight = false;

		/// <summary>
		/// Static, so the last pattern entered in the match dialog is shared by every instance of
		/// this page and offered again as the default.
		/// </summary>
		private static String       matchPattern = "*.*";

		/// <summary>
		/// Builds one FilePanel per side from that side's combo box, browse and explore buttons and
		/// grid, and makes the left panel current.
		/// </summary>
		public PageRestore() {
			InitializeComponent();
			FixContent();

			lstFilesLeft.VerticalGridLinesBrush = lstFilesLeft.HorizontalGridLinesBrush =
				lstFilesRight.HorizontalGridLinesBrush = lstFilesRight.VerticalGridLinesBrush =
				(SolidColorBrush)BakExResources.Get(BakExResourceId.Brush_Fore_DgvGridLines);

			this.filesLeft      = new FilePanel(true, this, this.cmbPathLeft, this.btnBrowseLeft,
				this.btnExploreLeft, this.lstFilesLeft);
			this.filesRight     = new FilePanel(false, this, this.cmbPathRight, this.btnBrowseRight,
				this.btnExploreRight, this.lstFilesRight);
			this.filesCurrent   = this.filesLeft;

			BakExResources.SetLargerFont(this.lblTextLeft, this.btnBrowseLeft.FontSize);
			BakExResources.SetLargerFont(this.lblTextRight, this.btnBrowseRight.FontSize);
		}

		private void Page_Loaded(object sender, RoutedEventArgs e) {
			// The panels are null after Page_Unloaded has disposed them. Navigating to a fresh
			// page rebuilds them instead of working on disposed objects.
			if (this.filesLeft == null || this.filesRight == null) {	// Something is wrong!
				NavigateTo(typeof(PageRestore), null, false);
				return;
			}

			// The first drive is the fallback for every missing or unusable path. With no drive
			// there is nothing to browse, so the page leaves.
			String root = DriveScanner.GetFirstDrive();
			if (String.IsNullOrEmpty(root)) {
				UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Restore_errNoDrives"));
				NavigateToDefaultStartPage();
				return;
			}
			String lastPathLeft = root, lastPathRight = root;
			String lastSubPathLeft = null, lastSubPathRight = null;

			// All settings reads happen while the local settings mutex is held. It is released in
			// finally even if a read throws.
			Mutex mutex = null;
			try {
				mutex = LocalSettings.TryLockMutex();

				AppLocalSettings appSettings = App.AppSettLocal;
				histLeft = HistListFromAppProperty(appSettings, PageRestore.propName_Restore_HistoryLeft);
				histRight = HistListFromAppProperty(appSettings, PageRestore.propName_Restore_HistoryRight);
				// An empty history still gets the root, so each combo box has at least one entry.
				if (histLeft.Count <= 0) {
					histLeft.Add(root);
				}
				if (histRight.Count <= 0) {
					histRight.Add(root);
				}

				lastPathLeft = appSettings.TryReadProperty(PageRestore.propName_Restore_LastPathLeft, root);
				lastSubPathLeft = appSettings.TryReadProperty(PageRestore.propName_Restore_LastSubPathLeft, (String)null);
				// The null sentinel becomes null and a missing value becomes an empty string. A
				// last path that isn't absolute, empty included, resets that side to the root with
				// no sub-path.
				lastPathLeft = FixSettingsPathValue(lastPathLeft ?? String.Empty);
				lastSubPathLeft = FixSettingsPathValue(lastSubPathLeft ?? String.Empty);
				if (!PathUtils.Windows.IsAbsolutePath(lastPathLeft)) {
					lastPathLeft = root;
					lastSubPathLeft = null;
				}
				lastPathRight = appSettings.TryReadProperty(PageRestore.propName_Restore_LastPathRight, root);
				lastSubPathRight = appSettings.TryReadProperty(PageRestore.propName_Restore_LastSubPathRight, (String)null);
				lastPathRight = FixSettingsPathValue(lastPathRight ?? String.Empty);
				lastSubPathRight = FixSettingsPathValue(lastSubPathRight ?? String.Empty);
				if (!PathUtils.Windows.IsAbsolutePath(lastPathRight)) {
					lastPathRight = root;
					lastSubPathRight = null;
				}
			} finally {
				Util.SafeReleaseMutex(ref mutex);
			}

			// Items are added in history order. AddPathToHistory relies on combo items and history
			// matching index for index.
			for (Int32 idx = 0; idx < histLeft.Count; idx = checked(idx + 1)) {
				cmbPathLeft.Items.Add(histLeft[idx]);
			}
			for (Int32 idx = 0; idx < histRight.Count; idx = checked(idx + 1)) {
				cmbPathRight.Items.Add(histRight[idx]);
			}
			// The combined text is what the explore calls at the end of this method read back and
			// apply.
			cmbPathLeft.Text = FilePanel.BuildPath(lastPathLeft, lastSubPathLeft);
			cmbPathRight.Text = FilePanel.BuildPath(lastPathRight, lastSubPathRight);

			this.filesLeft.SetIsInitialized(true, lastPathLeft, lastSubPathLeft);
			this.filesRight.SetIsInitialized(true, lastPathRight, lastSubPathRight);

			this.UpdateUI();
			// IsPageLoaded is set before exploring, so errors from the first explore reach the
			// user through OnException instead of returning false.
			base.IsPageLoaded = true;

			// Explores both panels at once, as if their explore buttons had been clicked.
			this.BtnExploreLeft_Click(null, null);
			this.BtnExploreRight_Click(null, null);
		}

		/// <summary>
		/// The OR means one surviving panel is enough to save both histories. Only the sides whose
		/// panels still exist write their last path and sub-path, with null stored as the sentinel.
		/// </summary>
		private void Page_Unloaded(object sender, RoutedEventArgs e) {
			// This runs from both Unloaded and OnNavigatedFrom; after the first run the panels are
			// disposed and null, so settings are written only once. Without history lists the page
			// never read its settings, so there is nothing to write back.
			if ((this.filesLeft != null || this.filesRight != null) && this.histLeft != null && this.histRight != null) {
				Mutex mutex = null;
				try {
					mutex = LocalSettings.TryLockMutex();

					AppLocalSettings appSettings = App.AppSettLocal;
					appSettings.WriteProperty(PageRestore.propName_Restore_HistoryLeft,
						AppPropertyFromHistList(this.histLeft), false);
					appSettings.WriteProperty(PageRestore.propName_Restore_HistoryRight,
						AppPropertyFromHistList(this.histRight), false);
					if (this.filesLeft != null) {
						appSettings.WriteProperty(PageRestore.propName_Restore_LastPathLeft,
							this.filesLeft.Path ?? PageRestore.propValue_None, false);
						appSettings.WriteProperty(PageRestore.propName_Restore_LastSubPathLeft,
							this.filesLeft.SubPath ?? PageRestore.propValue_None, false);
					}
					if (this.filesRight != null) {
						appSettings.WriteProperty(PageRestore.propName_Restore_LastPathRight,
							this.filesRight.Path ?? PageRestore.propValue_None, false);
						appSettings.WriteProperty(PageRestore.propName_Restore_LastSubPathRight,
							this.filesRight.SubPath ?? PageRestore.propValue_None, false);
					}
					appSettings.Save(false);
				} finally {
					Util.SafeReleaseMutex(ref mutex);
				}
			}
			// Disposal runs whether or not settings were written, and clears the current panel so
			// no key handler reaches a disposed panel.
			Util.VerySafeDispose(ref this.filesLeft);
			Util.VerySafeDispose(ref this.filesRight);
			this.filesCurrent = null;
		}

		protected override void OnNavigatedFrom(NavigationEventArgs e) {
			Page_Unloaded(null, null);
		}

		/// <summary>
		/// Splits the page into two equal columns and pins panels, grids and path boxes to computed
		/// sizes. Example: a width of 1000 with summed horizontal margins of 40 gives (int)250 * 2
		/// - (int)20 = 480 per column.
		/// </summary>
		protected override Size OnPageSizeChanged(SizeChangedEventArgs args) {
			Size size = base.OnPageSizeChanged(args);

			Thickness  margThis = this.pnlRestore.Margin;
			Thickness  margLeft = this.pnlMainLeft.Margin;
			Thickness  margRight = this.pnlMainRight.Margin;
			// Adds the inner panels' margins to the page margin, so the width and height below
			// subtract all of them.
			margThis.Left += margLeft.Left + margLeft.Right;
			margThis.Right += margRight.Left + margRight.Right;
			margThis.Top += Math.Max(margLeft.Top, margRight.Top);
			margThis.Bottom += Math.Max(margLeft.Top, margRight.Top);
			Thickness  borderLstFilesLeft = this.lstFilesLeft.BorderThickness;

			Double width = (Int32)(size.Width * 0.25) * 2.0d - (Int32)((margThis.Left + margThis.Right) * 0.5);
			// List height is what remains after the label, the control row, the bottom bar, the
			// margins and the grid's own top and bottom borders.
			Double height  = size.Height - this.lblTextLeft.ActualHeight - this.pnlCtrlLeft.ActualHeight
				- this.pnlBottom.ActualHeight - margThis.Top - margThis.Bottom - borderLstFilesLeft.Top - borderLstFilesLeft.Bottom;
			// Width and height are raised to at least 10, so a tiny page never produces negative
			// sizes.
			width = Math.Max(10.0d, width);
			height = Math.Max(10.0d, height);
			// Each path box gets the column width minus the browse and explore buttons on its row.
			Double cmbWidthLeft = width - this.btnBrowseLeft.ActualWidth - this.btnExploreLeft.ActualWidth;
			Double cmbWidthRight = width - this.btnBrowseRight.ActualWidth - this.btnExploreRight.ActualWidth;

			// Setting MaxWidth, MinWidth and Width to the same value pins each element to that
			// exact size whatever its content measures.
			if (width >= 5.0d) {
				this.pnlMainLeft.MaxWidth = width;
				this.pnlMainLeft.MinWidth = width;
				this.pnlMainLeft.Width = width;
				this.pnlMainRight.MaxWidth = width;
				this.pnlMainRight.MinWidth = width;
				this.pnlMainRight.Width = width;

				this.pnlCtrlLeft.MaxWidth = width;
				this.pnlCtrlLeft.MinWidth = width;
				this.pnlCtrlLeft.Width = width;

				this.pnlCtrlRight.MaxWidth = width;
				this.pnlCtrlRight.MinWidth = width;
				this.pnlCtrlRight.Width = width;

				this.lstFilesLeft.MaxWidth = width;
				this.lstFilesLeft.MinWidth = width;
				this.lstFilesLeft.Width = width;

				this.lstFilesRight.MaxWidth = width;
				this.lstFilesRight.MinWidth = width;
				this.lstFilesRight.Width = width;
			}
			// Panel height leaves room for the bottom bar plus 32 units of spacing.
			Double maxPanelHeight = size.Height - this.pnlBottom.ActualHeight - (2.0d * 16.0d);
			if (maxPanelHeight >= 5.0d) {
				pnlMainLeft.MaxHeight = maxPanelHeight;
				pnlMainLeft.MinHeight = maxPanelHeight;
				pnlMainLeft.Height = maxPanelHeight;

				pnlMainRight.MaxHeight = maxPanelHeight;
				pnlMainRight.MinHeight = maxPanelHeight;
				pnlMainRight.Height = maxPanelHeight;
			}

			if (height >= 5.0d) {
				this.lstFilesLeft.MaxHeight = height;
				this.lstFilesLeft.MinHeight = height;
				this.lstFilesLeft.Height = height;

				this.lstFilesRight.MaxHeight = height;
				this.lstFilesRight.MinHeight = height;
				this.lstFilesRight.Height = height;
			}

			if (cmbWidthLeft >= 5.0d) {
				this.cmbPathLeft.MaxWidth = cmbWidthLeft;
				this.cmbPathLeft.MinWidth = cmbWidthLeft;
				this.cmbPathLeft.Width = cmbWidthLeft;
			}
			if (cmbWidthRight >= 5.0d) {
				this.cmbPathRight.MaxWidth = cmbWidthRight;
				this.cmbPathRight.MinWidth = cmbWidthRight;
				this.cmbPathRight.Width = cmbWidthRight;
			}

			return size;
		}

		private void UpdateUI() {
		}

		/// <summary>
		/// Focus on a grid makes its side the target of keyboard commands.
		/// </summary>
		private void LstFilesLeft_GotFocus(object sender, RoutedEventArgs e) {
			this.filesPrevious = this.filesCurrent;
			this.filesCurrent = this.filesLeft;
		}

		private void LstFilesRight_GotFocus(object sender, RoutedEventArgs e) {
			this.filesPrevious = this.filesCurrent;
			this.filesCurrent = this.filesRight;
		}

		/// <summary>
		/// Clears the current panel only if it is still this side. When the other grid has already
		/// taken focus, its panel is not wiped out.
		/// </summary>
		private void LstFilesLeft_LostFocus(object sender, RoutedEventArgs e) {
			if (this.filesCurrent != null && this.filesCurrent.IsLeft) {
				this.filesPrevious = this.filesCurrent;
				this.filesCurrent = null;
			}
		}

		private void LstFilesRight_LostFocus(object sender, RoutedEventArgs e) {
			if (this.filesCurrent != null && this.filesCurrent.IsRight) {
				this.filesPrevious = this.filesCurrent;
				this.filesCurrent = null;
			}
		}

		/// <summary>
		/// Explore applies the path box text the same way as a history pick, but without forcing
		/// focus to the grid.
		/// </summary>
		private void BtnExploreLeft_Click(object sender, RoutedEventArgs e) {
			ApplyComboBoxPathChange(this.filesLeft, false, false);
		}

		private void BtnExploreRight_Click(object sender, RoutedEventArgs e) {
			ApplyComboBoxPathChange(this.filesRight, false, false);
		}

		private void BtnBrowseLeft_Click(object sender, RoutedEventArgs e) {
			OnBrowse(filesLeft);
		}

		private void BtnBrowseRight_Click(object sender, RoutedEventArgs e) {
			OnBrowse(filesRight);
		}

		/// <summary>
		/// Opens the folder dialog at the path box text. On OK the chosen folder is written into
		/// the box and applied like an explore. On cancel the panel is left unchanged.
		/// </summary>
		private void OnBrowse(FilePanel panel) {
			String filename = null;
			System.Windows.Forms.FolderBrowserDialog    dialog = new System.Windows.Forms.FolderBrowserDialog();
			dialog.RootFolder = Environment.SpecialFolder.MyComputer;
			dialog.ShowNewFolderButton = true;
			String folder = panel.ComboBox.Text;
			if (!String.IsNullOrEmpty(folder)) {
				dialog.SelectedPath = folder;
			}
			// The WPF window is wrapped so the Windows Forms dialog can use it as its owner.
			if (dialog.ShowDialog(new Win32Window(UiUtil.GetWindow(this))) == System.Windows.Forms.DialogResult.OK) {
				filename = dialog.SelectedPath;
			}

			if (filename != null) {
				panel.ComboBox.Text = filename;
				ApplyComboBoxPathChange(panel, false, false);
			}
		}

		private void CmbPathLeft_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			OnSelectionChanged((sender as ComboBox), filesLeft, ref lastIdxLeft);
		}

		private void CmbPathRight_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			OnSelectionChanged((sender as ComboBox), filesRight, ref lastIdxRight);
		}

		/// <summary>
		/// Applies a history pick only when the index is valid and differs from the last one acted
		/// on. A null sender or a cleared selection gives -1 and is ignored. Focus then moves to
		/// the grid.
		/// </summary>
		private void OnSelectionChanged(ComboBox cmb, FilePanel panel, ref Int64 lastIdx) {
			Int32 idx = cmb?.SelectedIndex ?? -1;
			if (idx >= 0 && idx != lastIdx) {
				lastIdx = idx;
				ApplyComboBoxPathChange(panel, false, true);
			}
		}

		private void CmbPathLeft_GotFocus(object sender, RoutedEventArgs e) {
			this.pathCurrent = this.cmbPathLeft;
		}

		private void CmbPathRight_GotFocus(object sender, RoutedEventArgs e) {
			this.pathCurrent = this.cmbPathRight;
		}

		/// <summary>
		/// Leaving the path box applies its text to an explored panel and rewrites the box from the
		/// panel. An unexplored panel waits for Explore.
		/// </summary>
		private void CmbPathLeft_LostFocus(object sender, RoutedEventArgs e) {
			this.pathCurrent = null;
			if (this.exploredLeft) {
				ApplyComboBoxPathChange(this.filesLeft, true, false);
			}
		}

		private void CmbPathRight_LostFocus(object sender, RoutedEventArgs e) {
			this.pathCurrent = null;
			if (this.exploredRight) {
				ApplyComboBoxPathChange(this.filesRight, true, false);
			}
		}

		private void CmbPathLeft_KeyDown(object sender, KeyEventArgs e) {
			CmbPath_KeyDown(this.filesLeft, e);
		}

		private void CmbPathRight_KeyDown(object sender, KeyEventArgs e) {
			CmbPath_KeyDown(this.filesRight, e);
		}

		/// <summary>
		/// Only Enter applies a typed path, and it then moves focus into the grid.
		/// </summary>
		private void CmbPath_KeyDown(FilePanel panel, KeyEventArgs e) {
			if (e.Key != Key.Enter) {
				return;
			}
			ApplyComboBoxPathChange(panel, false, true);
		}

		/// <summary>
		/// Toolbar buttons replay their shortcut keys through OnKeyDown, so a click passes the same
		/// focus checks as a key press.
		/// </summary>
		private void BtnSelect_Click(object sender, RoutedEventArgs e) {
			OnKeyDown(Key.Space, ModifierKeys.None, e);
		}

		private void BtnSelectAll_Click(object sender, RoutedEventArgs e) {
			OnKeyDown(Key.A, ModifierKeys.Control, e);
		}

		private void BtnSelectPlus_Click(object sender, RoutedEventArgs e) {
			OnKeyDown(Key.Add, ModifierKeys.None, e);
		}

		private void BtnSelectMinus_Click(object sender, RoutedEventArgs e) {
			OnKeyDown(Key.Subtract, ModifierKeys.None, e);
		}

		private void BtnCopy_Click(object sender, RoutedEventArgs e) {
			OnKeyDown(Key.F5, ModifierKeys.None, e);
		}

		private void BtnRestore_Click(object sender, RoutedEventArgs e) {
			OnKeyDown(Key.F5, ModifierKeys.Shift, e);
		}

		private void BtnMkDir_Click(object sender, RoutedEventArgs e) {
			OnKeyDown(Key.F7, ModifierKeys.None, e);
		}

		private void BtnRefresh_Click(object sender, RoutedEventArgs e) {
			OnKeyDown(Key.R, ModifierKeys.Control, e);
		}

		private void RestorePage_PreviewKeyDown(object sender, KeyEventArgs e) {
			OnKeyDown(e.Key, Keyboard.Modifiers, e);
		}

		/// <summary>
		/// Guards the command dispatcher. An exception that need not be rethrown is logged, shown,
		/// and marks the event handled so no later handler acts on the key.
		/// </summary>
		private void OnKeyDown(Key key, ModifierKeys modifiers, RoutedEventArgs e) {
			try {
				_OnKeyDown(key, modifiers, e);
			} catch (Exception ex) {
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
					throw;
				}
				TaskManager.CheckLogException(ex);
				UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Tab always switches panels. Any other key is acted on only when a panel is current, no
		/// path box is being edited and that panel's grid holds keyboard focus. A key that reaches
		/// a command branch is marked handled.
		/// </summary>
		private void _OnKeyDown(Key key, ModifierKeys modifiers, RoutedEventArgs e) {
			Boolean shift = (modifiers & ModifierKeys.Shift) != 0;
			Boolean control = (modifiers & ModifierKeys.Control) != 0;
			Boolean alt = (modifiers & ModifierKeys.Alt) != 0;

			Boolean enter = (key == Key.Enter);
			Boolean copy = (key == Key.F5);
			Boolean up = (key == Key.Up);
			Boolean down = (key == Key.Down);
			Boolean pageUp = (key == Key.PageUp);
			Boolean pageDown = (key == Key.PageDown);
			Boolean home = (key == Key.Home);
			Boolean end = (key == Key.End);
			Boolean space = (key == Key.Space);
			Boolean insert = (key == Key.Insert);
			Boolean plus = (key == Key.Add);
			Boolean minus = (key == Key.Subtract);

			// With no current panel Tab goes to the left one. Focus lands on the grid, or on the
			// path box while the grid is hidden because the panel isn't explored.
			if (key == Key.Tab) {
				this.filesPrevious = this.filesCurrent;
				this.filesCurrent = (this.filesCurrent != null && this.filesCurrent.IsLeft ? this.filesRight : this.filesLeft);
				Control elem = (!this.filesCurrent.DataGrid.IsVisible ?
					(Control)this.filesCurrent.ComboBox :
					this.filesCurrent.DataGrid);
				BakExPage.SetCtrlFocus(elem, false);
				e.Handled = true;
				return;
			}

			// Return the control to the DataGrid from last control that got focus (combo box) in case there's none.
			if (this.pathCurrent == null && this.filesCurrent == null && this.filesPrevious != null) {
				this.filesCurrent = this.filesPrevious;
				BakExPage.SetCtrlFocus(this.filesCurrent.DataGrid, false);
			}

			if (this.pathCurrent != null || this.filesCurrent == null) {
				return;
			}

			// Do not process keys defined in this method if editing path.
			if (filesCurrent.ComboBox.IsFocused || filesCurrent.ComboBox.IsKeyboardFocused || filesCurrent.ComboBox.IsKeyboardFocusWithin) {
				return;
			}

			// Do not try to process keys if the DataGrid has no focus.
			if (!this.filesCurrent.DataGrid.IsFocused && !this.filesCurrent.DataGrid.IsKeyboardFocused && !this.filesCurrent.DataGrid.IsKeyboardFocusWithin) {
				return;
			}

			// Enter and F5 share one selection step. They use the checked rows; if none are
			// checked, F5 or any Shift combination falls back to the focused row. A plain Enter
			// with nothing checked opens the focused row instead.
			if (enter || copy) {
				Boolean inZip = false;
				List<FileData> selFiles = null;
				List<FileData> allFiles = (List<FileData>)filesCurrent.DataGrid.ItemsSource;
				for (Int32 idx = 0; idx < allFiles.Count; idx = checked(idx + 1)) {
					FileData fd = allFiles[idx];
					// inZip turns true at the first row that comes from an archive entry and stays
					// true. It is passed on to the copy or restore.
					if (!inZip) {
						inZip = (fd.ZipEntry != null);
					}
					if (fd.IsSelected) {
						if (selFiles == null) {
							// The capacity is the number of rows left from here, which bounds how
							// many more can still be checked.
							selFiles = new List<FileData>(checked(allFiles.Count - idx));
						}
						selFiles.Add(fd);
					}
				}
				if (selFiles != null || copy || shift) {
					Boolean focusedItem = false;
					if (selFiles == null) {	// No item is selected
						selFiles = new List<FileData>(1);
						Int32 selIdx = this.filesCurrent.DataGrid.SelectedIndex;
						if (selIdx >= 0) {
							selFiles.Add(allFiles[selIdx]);
							focusedItem = true;
						}
					}
					if (selFiles.Count > 0) {
						// Shift restores and plain F5 copies. Both target GetMirrorPath, and the
						// other panel is refreshed afterwards so the result shows there.
						if (shift) {
							filesCurrent.RestoreSelectedFiles(selFiles, focusedItem, GetMirrorPath(filesCurrent), inZip);
						} else {
							filesCurrent.CopySelectedFiles(selFiles, focusedItem, GetMirrorPath(filesCurrent), inZip);
						}
						(filesCurrent == this.filesRight ? this.filesLeft : this.filesRight).Refresh(filesCurrent.Path);
					}
				} else if (enter) {
					OnDataGridRowDoubleClick(this.filesCurrent, null);
				}
				e.Handled = true;
			} else if (key == Key.F7 && !shift && !control && !alt && filesCurrent != null) {
				if (filesCurrent.SubPath != null) {
					UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Restore_errNoMkDirInZip"));
					e.Handled = true;
					return;
				}
				if (!Directory.Exists(filesCurrent.Path)) {
					UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Restore_errParentNotFolder", filesCurrent.Path));
					e.Handled = true;
					return;
				}
				DlgMakeDirectory dlg = new DlgMakeDirectory();
				dlg.SetData(filesCurrent.Path);
				if (UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg)) {
					try {
						// The dialog's path must be absolute before the folder is created. Any
						// failure is logged and shown, and the refresh below still runs.
						if (!Win32Path.IsAbsolutePath_FileLevel(dlg.FolderPath)) {
							throw new IOException(String.Format(BakExApplication.GetLocStr("Page_Restore_errInvalidPath"), dlg.FolderPath));
						}
						Directory.CreateDirectory(dlg.FolderPath);
					} catch (Exception ex) {
						if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
							throw;
						}
						TaskManager.CheckLogException(ex);
						UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
					}
				}
				this.filesRight.Refresh(this.filesLeft.Path);
				this.filesLeft.Refresh(this.filesRight.Path);
				e.Handled = true;
			} else if (key == Key.Delete && !control && !alt && filesCurrent != null) {
				if (filesCurrent.SubPath != null) {
					UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Restore_errNoDeleteFromZip"));
					e.Handled = true;
					return;
				}
				List<FileData> deleteFiles = null;
				List<FileData> allFiles = (List<FileData>)filesCurrent.DataGrid.ItemsSource;
				for (Int32 idx = 0; idx < allFiles.Count; idx = checked(idx + 1)) {
					FileData fd = allFiles[idx];
					if (fd != null && fd.IsSelected && !fd.IsParentDirectory) {
						if (deleteFiles == null) {
							deleteFiles = new List<FileData>(checked(allFiles.Count - idx));
						}
						deleteFiles.Add(fd);
					}
				}
				if (deleteFiles == null) {	// No item is selected
					FileData fd = this.filesCurrent.DataGrid.SelectedItem as FileData;
					if (fd != null && !fd.IsParentDirectory) {
						deleteFiles = new List<FileData>(1);
						deleteFiles.Add(fd);
					}
				}
				// With no row left to delete, an error is shown and nothing else runs.
				if (deleteFiles.SafeCount() <= 0) {
					UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Restore_errNothingToDelete"));
					e.Handled = true;
					return;
				}
				// Shift is passed to the dialog as the mode choice. The loop below reads the same
				// flag to decide between permanent deletion and the Recycle Bin.
				DlgDeleteFiles dlg = new DlgDeleteFiles();
				// Shift passes through to the dialog and selects permanent deletion with Pelreto
				// item classes; without Shift, items go to the Recycle Bin.
				dlg.SetData(shift);
				if (UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg)) {
					// The arguments are swapped, so the order of PelretoItemInfo.ComparePathsByLen
					// is reversed.
					deleteFiles.Sort((FileData fd1, FileData fd2) => {
						return (PelretoItemInfo.ComparePathsByLen(fd2.FullPath, fd1.FullPath));
					});
					List<DlgFailedFiles.FailedFile>  failedFiles = null;
					for (Int32 idx = 0; idx < deleteFiles.Count; idx = checked(idx + 1)) {
						FileData fd = deleteFiles[idx];
						// Parent-directory rows were already filtered out, so this branch is only
						// a guard.
						if (fd.IsParentDirectory) {
							DebugAssert.TestCode(false, "ACAN");
							continue;
						}
						try {
							// With Shift, items are deleted through PelretoFolderInfo or
							// PelretoFileInfo using the dialog's force mode. Without it, the
							// Visual Basic FileSystem moves them to the Recycle Bin and shows only
							// error dialogs.
							if (shift) {
								if (fd.IsFolder) {
									new PelretoFolderInfo(fd.FullPath).Delete(null, dlg.IsForceMode);
								} else {
									new PelretoFileInfo(fd.FullPath).Delete(null, dlg.IsForceMode);
								}
							} else {
								if (fd.IsFolder) {
									Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(fd.FullPath,
										Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
										Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
								} else {
									Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(fd.FullPath,
										Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
										Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
								}
							}
						} catch (Exception ex) {
							if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
								throw;
							}
							// Each failure is recorded with its exception type and message and the
							// loop goes on, so one failed item doesn't stop the rest. All failures
							// are listed together in one dialog.
							if (failedFiles == null) {
								failedFiles = new List<DlgFailedFiles.FailedFile>(16);
							}
							failedFiles.Add(new DlgFailedFiles.FailedFile(fd.FullPath,
								String.Format("{0}: {1}", ex.GetType().Name, ex.Message), fd.IsFolder));
						}
					}
					if (failedFiles.SafeCount() > 0) {
						DlgFailedFiles failedDlg = new DlgFailedFiles();
						failedDlg.SetData(failedFiles);
						UiUtil.ShowDialog(UiUtil.GetWindow(this), failedDlg);
					}
				}
				this.filesRight.Refresh(this.filesLeft.Path);
				this.filesLeft.Refresh(this.filesRight.Path);
				e.Handled = true;
			} else if (key == Key.Back) {
				// Backspace moves the current panel to the parent of its location.
				this.filesCurrent.ApplyParentPath();
				e.Handled = true;
			} else if (up || down || pageUp|| pageDown|| home || end || space || insert) {
				if (this.filesCurrent != null) {
					List<FileData> items = (List<FileData>)this.filesCurrent.DataGrid.ItemsSource;
					Int32 oldIndex = this.filesCurrent.DataGrid.SelectedIndex;
					Int32 newIndex = oldIndex;
					// With no focused row (index -1) both flags are false, so movement keys change
					// nothing.
					Boolean canGoUp = (oldIndex > 0);
					Boolean canGoDown = (oldIndex >= 0 && oldIndex < items.Count - 1);

					if (up && canGoUp) {
						newIndex = oldIndex - 1;
					} else if (pageUp && canGoUp) {
						DataGrid dataGrid = this.filesCurrent.DataGrid;
						// A page is the number of rows that fit below the column header, minus
						// one. Example: grid 420, header 20 and row 20 give 20 rows, so Page Up
						// moves 19. If the row isn't generated or measuring throws, 16 rows are
						// used.
						DataGridRow row = (dataGrid.ItemContainerGenerator.ContainerFromIndex(oldIndex) as DataGridRow);
						if (row != null) {
							try {
								Double rowH = row.ActualHeight;
								var headersPresenter = UiUtil.FindVisualChild<System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter>(dataGrid);
								newIndex = oldIndex - (Int32)((dataGrid.ActualHeight - headersPresenter.ActualHeight) / rowH) + 1;
							} catch (Exception ex) {
								if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
									throw;
								}
								newIndex = oldIndex - (2 * 8);
							}
						} else {
							newIndex = oldIndex - (2 * 8);
						}
						// Overshooting above the first row lands on row 0.
						if (newIndex > oldIndex || newIndex < 0) {
							newIndex = 0;
						}
					} else if (home && canGoUp) {
						newIndex = 0;
					} else if (down && canGoDown) {
						newIndex = oldIndex + 1;
					} else if (pageDown && canGoDown) {
						DataGrid dataGrid = this.filesCurrent.DataGrid;
						DataGridRow row = (dataGrid.ItemContainerGenerator.ContainerFromIndex(oldIndex) as DataGridRow);
						if (row != null) {
							try {
								Double rowH = row.ActualHeight;
								var headersPresenter =
									UiUtil.FindVisualChild<System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter>(dataGrid);
								newIndex = oldIndex + (Int32)((dataGrid.ActualHeight - headersPresenter.ActualHeight) / rowH) - 1;
							} catch (Exception ex) {
								if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
									throw;
								}
								newIndex = oldIndex + (2 * 8);
							}
						} else {
							newIndex = oldIndex + (2 * 8);
						}
						// Overshooting past the last row lands on the last row.
						if (newIndex < oldIndex || newIndex >= items.Count) {
							newIndex = items.Count - 1;
						}
					} else if (end && canGoDown) {
						newIndex = items.Count - 1;
					} else if ((space || insert) && (oldIndex >= 0) && (oldIndex < items.Count)) {	// Toggle current focused row
						items[oldIndex].ToggleSelection();
						if (insert && canGoDown) {
							newIndex = oldIndex + 1;
						}
					}
					// The final clamp keeps the index inside the list. Selection and scrolling
					// change only when the index actually moved.
					newIndex = Math.Max(0, Math.Min(items.Count - 1, newIndex));
					if (newIndex != oldIndex && newIndex < items.Count) {
						filesCurrent.DataGrid.SelectedIndex = newIndex;
						filesCurrent.DataGrid.ScrollIntoView(items[newIndex], null);
					}
				}
				e.Handled = true;
			} else if (plus || minus) {
				// Plus checks and minus unchecks every row whose name matches the entered pattern.
				// Rows that don't match keep their state.
				if (this.filesCurrent != null) {
					DlgMatchFiles    dlg = new DlgMatchFiles();
					dlg.SetData(PageRestore.matchPattern, plus, false);
					if (UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg)) {
						PageRestore.matchPattern = dlg.FilePattern;
						String regexMatchTxt =  PageRestore.matchPattern;
						String regexSubfolderMatchTxt = null;
						// A wildcard pattern with path or reserved characters is rejected.
						// Otherwise it becomes a regex anchored at the start: "." is escaped, "*"
						// becomes ".*" and "?" becomes ".". With no end anchor, a matching prefix
						// is enough.
						if (!dlg.IsRegex) {
							if ((regexMatchTxt.IndexOf('\\') >= 0) || (regexMatchTxt.IndexOf('/') >= 0)
								|| (regexMatchTxt.IndexOf(':') >= 0) || (regexMatchTxt.IndexOf('|') >= 0)
								|| (regexMatchTxt.IndexOf('\"') >= 0) || (regexMatchTxt.IndexOf('<') >= 0)
								|| (regexMatchTxt.IndexOf('>') >= 0)) {
								UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Restore_errInvalidFilePattern"));
								e.Handled = true;
								return;
							}

							regexMatchTxt = ("^" + regexMatchTxt);
							// A pattern ending in ".*" also gets a second regex without that
							// ending, so names with no dot still match. Example: "*.*" gives
							// "^.*\..*" and also "^.*". "data.*" gives "^data\..*" and "^data".
							if (regexMatchTxt.EndsWith(".*", StringComparison.Ordinal) && (regexMatchTxt.Length > 2)) {
								regexSubfolderMatchTxt = regexMatchTxt.Substring(0, checked(regexMatchTxt.Length - 2));
								regexSubfolderMatchTxt = regexSubfolderMatchTxt.Replace(".", @"\.").Replace("*", ".*").Replace('?', '.');
							}
							regexMatchTxt = regexMatchTxt.Replace(".", @"\.").Replace("*", ".*").Replace('?', '.');
						}
						try {
							Regex    regexSubfolderMatch = null;
							Regex    regexMatch = new Regex(regexMatchTxt, RegexOptions.IgnoreCase
								| RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(60.0d));
							if (regexSubfolderMatchTxt != null) {
								regexSubfolderMatch = new Regex(regexSubfolderMatchTxt, RegexOptions.IgnoreCase
									| RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(60.0d));
							}
							// Each name test may run at most 60 seconds. After more than five
							// timeouts the scan stops, and later rows keep their state.
							Int32 timeoutCount = 0;
							List<FileData> allFiles = (List<FileData>)filesCurrent.DataGrid.ItemsSource;
							for (Int32 idx = 0; idx < allFiles.Count; idx = checked(idx + 1)) {
								Boolean matches = false;
								try {
									matches = (((regexSubfolderMatch != null) && regexSubfolderMatch.IsMatch(allFiles[idx].Name))
										|| regexMatch.IsMatch(allFiles[idx].Name));
								} catch (RegexMatchTimeoutException) {
									matches = false;
									timeoutCount = checked(timeoutCount + 1);
									if (timeoutCount > 5) {
										break;
									}
								}
								if (matches) {
									allFiles[idx].IsSelected = plus;
								}
							}							
						} catch (Exception ex) {
							if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
								throw;
							}
							TaskManager.CheckLogException(ex);
							UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
						}
					}
				}
				e.Handled = true;
			} else if (key == Key.A && control && !shift && !alt) {	// Ctrl + A
				// Ctrl+A checks every listed row of the current panel.
				if (this.filesCurrent != null) {
					List<FileData> items = (List<FileData>)this.filesCurrent.DataGrid.ItemsSource;
					for (Int32 idx = 0; idx < items.Count; idx = checked(idx + 1)) {
						items[idx].IsSelected = true;
					}
				}
				e.Handled = true;
			} else if (key == Key.R && control && !shift && !alt) {	// Ctrl + R
				// Ctrl+R refreshes both panels, each given the other panel's path.
				this.filesRight.Refresh(this.filesLeft.Path);
				this.filesLeft.Refresh(this.filesRight.Path);
				e.Handled = true;
			} else if (key == Key.Left || key == Key.Right) {	// Just block them, since triggers could destroy flow
				e.Handled = true;
			}
		}

		private void DataGridRowLeft_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			DataGridRow_MouseDoubleClick(this.filesLeft, sender as DataGridRow, e);
		}

		private void DataGridRowRight_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			DataGridRow_MouseDoubleClick(this.filesRight, sender as DataGridRow, e);
		}

		/// <summary>
		/// The double click is marked handled, so the grid doesn't process it again.
		/// </summary>
		private void DataGridRow_MouseDoubleClick(FilePanel panel, DataGridRow row, MouseButtonEventArgs e) {
			OnDataGridRowDoubleClick(panel, row);
			e.Handled = true;
		}

		/// <summary>
		/// Guard around the path-box apply. Errors are logged and shown instead of leaving the
		/// event handler.
		/// </summary>
		private void ApplyComboBoxPathChange(FilePanel panel, Boolean updateComboBox, Boolean forceApplyFocus) {
			try {
				_ApplyComboBoxPathChange(panel, updateComboBox, forceApplyFocus);
			} catch (Exception ex) {
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
					throw;
				}
				TaskManager.CheckLogException(ex);
				UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
			}
		}

		/// <summary>
		/// On a panel's first navigation this shows its grid, hides Explore, marks it explored and
		/// recomputes the layout. It then splits the box text at an optional "|" into path and
		/// sub-path, validates them and applies them if they differ from what the panel shows.
		/// </summary>
		private void _ApplyComboBoxPathChange(FilePanel panel, Boolean updateComboBox, Boolean forceApplyFocus) {
			// The local flag is read before the field is set, so on the first explore it stays
			// false. The unchanged-path shortcut is then skipped and ApplyPathChange is forced.
			Boolean explored = (panel.IsLeft ? this.exploredLeft : this.exploredRight);
			if (!explored) {
				explored = false;
				panel.DataGrid.Visibility = Visibility.Visible;
				panel.BtnExplore.Visibility = Visibility.Collapsed;
				panel.SetIsInitialized(true, null, null);
				if (updateComboBox) {
					panel.UpdateComboBoxText();
				}
				if (panel.IsLeft) {
					this.exploredLeft = true;
				} else {
					this.exploredRight = true;
				}
				OnPageSizeChanged(null);
			}

			String newSubPath = null;
			String newTxt = panel.ComboBox.Text;
			// Empty text falls back to the selected history item, and that item's text is written
			// back into the box.
			if (String.IsNullOrEmpty(newTxt)) {	// Allow selecting empty items (just for styling)
				newTxt = (panel.ComboBox.SelectedItem as String ?? String.Empty);
				if (!String.IsNullOrEmpty(newTxt)) {
					panel.ComboBox.Text = newTxt;
				}
			}
			// At most one "|" is allowed, and not as the first or last character. Example:
			// "D:\b.zip|docs" splits into "D:\b.zip" and "docs". "D:\b.zip|" or "a|b|c" go to
			// OnException, which collapses the panel.
			Int32 firstIdx = newTxt.IndexOf('|');
			Int32 lastIdx = (firstIdx >= 0 ? newTxt.LastIndexOf('|') : firstIdx);
			if (firstIdx != lastIdx || firstIdx == 0 || firstIdx == checked(newTxt.Length - 1)) {
				((FilePanel.IErrorHandler)this).OnException(panel, new InvalidDataException(newTxt), false);
				return;
			}
			if (firstIdx >= 0) {
				newSubPath = newTxt.Substring(checked(firstIdx + 1));
				newTxt = newTxt.Substring(0, firstIdx);
			}

			// The same path and sub-path on an explored panel do nothing but move focus when
			// asked.
			if (explored && String.Equals(newTxt, panel.Path, StringComparison.Ordinal) &&
				String.Equals(newSubPath, panel.SubPath, StringComparison.Ordinal)) {
				if (forceApplyFocus) {
					BakExPage.SetCtrlFocus(panel.DataGrid, false);
				}
				return;
			}

			// The path is made absolute, must then pass the absolute check and must exist.
			// Otherwise a localized error goes through OnException and the panel collapses.
			try {
				newTxt = PathUtils.Windows.GetAbsolutePath(newTxt, false);
			} catch (Exception ex) {
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
					throw;
				}
				((FilePanel.IErrorHandler)this).OnException(panel, ex, false);
				return;
			}
			String errRes = null;
			if (!PathUtils.Windows.IsAbsolutePath(newTxt)) {
				errRes = "Page_Restore_errNeedsAbsolutePath";
			} else if (!PelretoItemInfo.TryGetItemInfo(newTxt).Exists()) {
				errRes = "Page_Restore_errFileNotFound";
			}
			if (errRes != null) {
				((FilePanel.IErrorHandler)this).OnException(panel, new FileNotFoundException(
					String.Format(BakExApplication.GetLocStr(errRes), newTxt)), false);
				return;
			}
			// After a successful apply, the panel's resulting Path is added to history. This is
			// the panel's own value, which may differ from the text entered.
			ApplyPathChange(panel, newTxt, newSubPath, !explored, false, forceApplyFocus);
			((FilePanel.IErrorHandler)this).AddPathToHistory(panel, panel.Path);
		}

		/// <summary>
		/// Target folder for copy and restore. Inside an archive, the other panel's Path is the
		/// archive itself, so its containing directory is used.
		/// </summary>
		private String GetMirrorPath(FilePanel panel) {
			FilePanel mirrorPanel = (panel == this.filesLeft ? this.filesRight : this.filesLeft);
			if (mirrorPanel.SubPath != null) {
				return Path.GetDirectoryName(mirrorPanel.Path);
			} else {
				return mirrorPanel.Path;
			}
		}

		private void ApplyPathChange(FilePanel panel, String newPath, String newSubPath,
		Boolean forceApplyPath, Boolean forceApplySubPath, Boolean forceApplyFocus) {
			try {
				_ApplyPathChange(panel, newPath, newSubPath, forceApplyPath, forceApplySubPath, forceApplyFocus);
			} catch (Exception ex) {
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
					throw;
				}
				TaskManager.CheckLogException(ex);
				UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
			}
		}

		/// <summary>
		/// A null panel falls back to the current one. When ApplyNewPath returns a non-empty name,
		/// its directory is compared with both panels' paths using PathUtils.WindowsComparison, and
		/// each matching panel is refreshed.
		/// </summary>
		private void _ApplyPathChange(FilePanel panel, String newPath, String newSubPath,
		Boolean forceApplyPath, Boolean forceApplySubPath, Boolean forceApplyFocus) {
			panel = panel ?? this.filesCurrent;
			if (panel == null) {
				return;
			}
			String mirrorPath = GetMirrorPath(panel);
			String filename = panel.ApplyNewPath(newPath, newSubPath, mirrorPath, forceApplyPath, forceApplySubPath);
			if (!String.IsNullOrEmpty(filename)) {
				String dir = Path.GetDirectoryName(filename);
				if (String.Equals(dir, this.filesLeft.Path, PathUtils.WindowsComparison)) {
					this.filesLeft.Refresh(this.filesRight.Path);
				}
				if (String.Equals(dir, this.filesRight.Path, PathUtils.WindowsComparison)) {
					this.filesRight.Refresh(this.filesLeft.Path);
				}
			}
			if (forceApplyFocus) {
				SetCtrlFocus(panel.DataGrid, false);
			}
		}

		private void OnDataGridRowDoubleClick(FilePanel panel, DataGridRow row) {
			try {
				_OnDataGridRowDoubleClick(panel, row);
			} catch (Exception ex) {
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
					throw;
				}
				TaskManager.CheckLogException(ex);
				UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
			}
		}

		/// <summary>
		/// Enter passes no row, so the grid's selected item is used. A non-folder row is applied as
		/// a path: an archive entry (BasePath set) opens as BasePath with FullPath as its sub-path,
		/// and any other file opens by its full path.
		/// </summary>
		private void _OnDataGridRowDoubleClick(FilePanel panel, DataGridRow row) {
			FileData item = null;
			if (row == null) {
				item = (panel.DataGrid.SelectedItem as FileData);
			} else {
				item = (FileData)row.Item;
			}
			if (item == null) {
				return;
			}
			if (!item.IsFolder) {
				Boolean inZip = (item.BasePath != null);
				ApplyPathChange(panel, (inZip ? item.BasePath : item.FullPath),
					(inZip ? item.FullPath : null), true, false, true);
				return;
			}
			String    newPath = null, newSubPath = null;
			// The parent row goes up one level. Inside an archive, the folder name is appended to
			// the sub-path. Otherwise it is joined to the panel's directory.
			if (item.IsParentDirectory) {
				this.filesCurrent.ApplyParentPath();
				BakExPage.SetCtrlFocus(panel.DataGrid, false);
				return;
			} else if (panel.SubPath != null) {	// Zip subfolders
				newPath = panel.Path;
				newSubPath = (String.IsNullOrEmpty(panel.SubPath) ? item.Name : PathUtils.ZipWindows.PermissiveSafeConcat(
					panel.SubPath, item.Name));
				// Windows separators from the concatenation are replaced with the archive's
				// separator character.
				newSubPath = newSubPath.Replace(PathUtils.Windows.SepMainChar, PathUtils.ZipWindows.SepMainChar);
			} else {	// Expand file system item
				newPath = PathUtils.Windows.SafeConcat(panel.Path, item.Name);
				newSubPath = null;
			}
			ApplyPathChange(panel, newPath, newSubPath, true, false, true);
		}

		/// <summary>
		/// Returns false and shows nothing before the page has loaded. Only UserException and
		/// ContentException messages are shown as they are; any other error gets a localized text
		/// with its type and message. Unless an encrypted file was being opened, the panel is reset
		/// to unexplored, its grid is hidden, Explore is shown and the layout is recomputed.
		/// </summary>
		bool FilePanel.IErrorHandler.OnException(FilePanel panel, Exception ex, Boolean openingEncFile) {
			if (!base.IsPageLoaded) {
				return false;
			}
			PelretoException exPelreto = (ex as PelretoException);
			if (!(exPelreto is UserException) && !(exPelreto is ContentException)) {
				exPelreto = null;
			}
			Window parent = UiUtil.GetWindow(this);
			String msg = (exPelreto != null ? exPelreto.Message : null);
			if (msg == null) {
				msg = String.Format(BakExApplication.GetLocStr("Page_Restore_errPanelNav"), ex.GetType().Name, ex.Message);
			}
			UiUtil.MsgBoxError(parent, msg);
			if (!openingEncFile) {
				panel.SetIsInitialized(false, null, null);
				panel.UpdateComboBoxText();
				panel.DataGrid.Visibility = Visibility.Collapsed;
				panel.BtnExplore.Visibility = Visibility.Visible;
				if (panel.IsLeft) {
					this.exploredLeft = false;
				} else {
					this.exploredRight = false;
				}
				OnPageSizeChanged(null);
			}
			return true;
		}

		/// <summary>
		/// Rejects empty or over-long paths and a path already at the top. If the combo items have
		/// drifted from the list, they are rebuilt from it and the typed text is kept. The path
		/// then goes to the front of both. Example: [C:\a, C:\b] plus C:\b gives [C:\b, C:\a].
		/// </summary>
		void FilePanel.IErrorHandler.AddPathToHistory(FilePanel sender, String filePath) {
			if (!Util.IsStrLenBetween(filePath, 1, PageRestore.MaxLen_HistoryItem)) {
				return;
			}
			List<String>    lstHistH = (sender.IsLeft ? this.histLeft : this.histRight);
			if (lstHistH.Count > 0 && String.Equals(filePath, lstHistH[0], PathUtils.WindowsComparison)) {
				return;
			}
			ItemCollection    lstHistItems = sender.ComboBox.Items;
			Boolean    equal = (lstHistH.Count == lstHistItems.Count);
			if (equal) {
				for (Int32 idx = 0; idx < lstHistH.Count; idx = checked(idx + 1)) {
					if (!String.Equals(lstHistH[idx], lstHistItems[idx] as String, StringComparison.Ordinal)) {
						equal = false;
						break;
					}
				}
			}
			if (!equal) {
				String    sel = sender.ComboBox.Text;
				lstHistItems.Clear();
				for (Int32 idx = 0; idx < lstHistH.Count; idx = checked(idx + 1)) {
					lstHistItems.Add(lstHistH[idx]);
				}
				sender.ComboBox.Text = sel;
			}
			lstHistH.Insert(0, filePath);
			lstHistItems.Insert(0, filePath);
			// Walks backward and stops before index 0. The newly inserted entry survives, and
			// removals don't shift indexes still to be visited.
			for (Int32 idx = checked(lstHistH.Count - 1); idx > 0; idx = checked(idx - 1)) {
				if (String.Equals(filePath, lstHistH[idx], PathUtils.WindowsComparison)) {
					lstHistH.RemoveAt(idx);
					lstHistItems.RemoveAt(idx);
				}
			}
			// Drops entries past MaxLen_History from the end of both the list and the combo items,
			// keeping them the same length.
			for (Int32 idx = checked(lstHistH.Count - 1); idx >= PageRestore.MaxLen_History; idx = checked(idx - 1)) {
				lstHistH.RemoveAt(idx);
				lstHistItems.RemoveAt(idx);
			}
		}

		/// <summary>
		/// Maps the stored null sentinel back to null. Any other value, empty included, is returned
		/// unchanged.
		/// </summary>
		private static String FixSettingsPathValue(String pathValue) {
			if (String.Equals(pathValue, PageRestore.propValue_None, StringComparison.Ordinal)) {
				return null;
			}
			return pathValue;
		}

		/// <summary>
		/// A missing or empty property gives an empty list, which Page_Loaded fills with the root.
		/// Otherwise the value is split on the separator, empty pieces and entries outside 2 to
		/// MaxLen_HistoryItem characters are dropped, and the first MaxLen_History entries are
		/// kept.
		/// </summary>
		private static List<String> HistListFromAppProperty(AppLocalSettings appSettings, String propName) {
			String value = appSettings.TryReadProperty<String>(propName, null);
			if (String.IsNullOrEmpty(value)) {
				return new List<String>(1);
			}
			List<String>    items = new List<String>(value.Split(rgHistItemSeparators, StringSplitOptions.RemoveEmptyEntries));
			for (Int32 idx = checked(items.Count - 1); idx >= 0; idx = checked(idx - 1)) {
				if (items[idx].Length < 2 || items[idx].Length > PageRestore.MaxLen_HistoryItem) {
					items.RemoveAt(idx);
				}
			}
			if (items.Count > PageRestore.MaxLen_History) {
				items.RemoveRange(PageRestore.MaxLen_History, checked(items.Count - PageRestore.MaxLen_History));
			}
			return items;
		}

		/// <summary>
		/// Applies the same length limits as loading and also skips entries that contain the
		/// separator. At most MaxLen_History entries are written, with 192 characters per item
		/// reserved up front.
		/// </summary>
		private static String AppPropertyFromHistList(List<String> lstrItems) {
			StringBuilder    sb = new StringBuilder(checked(lstrItems.SafeCount() * 192));
			Int32    writtenCount = 0;
			for (Int32 idx = 0; idx < lstrItems.Count; idx = checked(idx + 1)) {
				String item = lstrItems[idx];
				if (item != null && item.Length >= 2 && item.Length <= PageRestore.MaxLen_HistoryItem
				&& item.IndexOf(PageRestore.HistoryItemSeparator) < 0) {
					if (sb.Length > 0) {
						sb.Append(PageRestore.HistoryItemSeparator);
					}
					sb.Append(item);
					writtenCount = checked(writtenCount + 1);
					if (writtenCount >= PageRestore.MaxLen_History) {
						break;
					}
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Brushes for checked grid rows, looked up in the resources on every read.
		/// </summary>
		public static SolidColorBrush DgvCheckedFore {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return (SolidColorBrush)BakExResources.Get(BakExResourceId.Brush_Fore_DgvChecked);
			}
		}
		public static SolidColorBrush DgvCheckedBack {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return (SolidColorBrush)BakExResources.Get(BakExResourceId.Brush_Back_DgvChecked);
			}
		}
	}
}
