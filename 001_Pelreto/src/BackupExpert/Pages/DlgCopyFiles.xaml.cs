/*
 * A dialog that collects a source path, a target path, a lock flag for each and an overwrite
 * policy for a copy or extract, and hands them back through its properties. SetData must be called
 * before the dialog is shown; it fills the boxes and hides the source panel when no source is
 * given. The primary button validates the paths and runs the needs checks, and closes with
 * DialogResult true only when every check passes; otherwise the dialog stays open. The close
 * button resets every result property to its default.
 */
using Pelreto.Shared;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using System.Windows;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class DlgCopyFiles
    {
        /// <summary>
        /// Supplies SettingsCurrent for path validation; it is set only by SetData, so the primary
        /// button depends on SetData having run.
        /// </summary>
        private BakExPage parentPage;

        internal string SourcePath { get; private set; } = null;

        internal string TargetPath { get; private set; } = null;

        internal bool SourceLock { get; private set; } = true;

        internal bool TargetLock { get; private set; } = true;

        internal OverwritePolicy OverwritePolicy { get; private set; } = OverwritePolicy.DoNotOverwrite;

        public DlgCopyFiles()
        {
            InitializeComponent();
            InitializeBakExWnd();
            ctrlTagMenuSrc.Initialize(tbSourcePath, CtrlTagMenuOptions.AllOptions);
            ctrlTagMenuTrg.Initialize(tbTargetPath, CtrlTagMenuOptions.AllOptions);
        }

        private void ContentDialog_Loaded(object sender, RoutedEventArgs e)
        {
            BakExPage.SetCtrlFocus(tbTargetPath, false);
        }

        internal void SetData(BakExPage _parentPage, string _sourcePath, string _targetPath, bool _extracting, OverwritePolicy _overwritePolicy)
        {
            // An empty source hides the source panel, so the primary button then validates only
            // the target.
            if (string.IsNullOrEmpty(_sourcePath))
            {
                _sourcePath = string.Empty;
                pnlSource.Visibility = Visibility.Collapsed;
            }
            else
            {
                pnlSource.Visibility = Visibility.Visible;
            }

            parentPage = _parentPage;
            tbSourcePath.Text = _sourcePath;
            tbTargetPath.Text = _targetPath;
            ctrlOverwritePolicy.OverwritePolicy = _overwritePolicy;

            if (_extracting)
            {
                Title = BakExApplication.GetLocStr("Dlg_CopyFiles_TitleExtract");
                txtTargetPath.Text = BakExApplication.GetLocStr("Dlg_CopyFiles_txtTargetPath_Extract");
            }

            // Both locks start checked; the source lock can only be changed when there is a source
            // and the dialog is not extracting.
            cbLockTarget.SafeSetChecked(true);
            cbLockSource.SafeSetChecked(true);
            cbLockSource.IsEnabled = !string.IsNullOrEmpty(_sourcePath) && !_extracting;
        }

        private void ContentDialog_PrimaryButtonClick(object sender, RoutedEventArgs e)
        {
            OverwritePolicy = ctrlOverwritePolicy.OverwritePolicy;

            if (pnlSource.Visibility == Visibility.Visible)
            {
                SourceLock = cbLockSource.SafeGetChecked(true);
                SourcePath = BakExPage.UiThreadWarnings.CheckUiFullPath(this, parentPage.SettingsCurrent, tbSourcePath, false, false);
                // An empty result means validation rejected the source; returning here keeps the
                // dialog open.
                if (string.IsNullOrEmpty(SourcePath)) return;
            }

            TargetLock = cbLockTarget.SafeGetChecked(true);
            TargetPath = BakExPage.UiThreadWarnings.CheckUiFullPath(this, parentPage.SettingsCurrent, tbTargetPath, false, true);

            // Clears the source results that may have been set above, so a rejected target leaves
            // no half-filled source behind.
            if (string.IsNullOrEmpty(TargetPath))
            {
                SourcePath = null;
                SourceLock = true;
                return;
            }

            // NeedsExtras starts at ALL and passes by ref through both checks, first with source
            // and target as given and then swapped; the dialog only closes if it still holds ALL
            // afterwards.
            var NeedsPelretoPro = UI.UiWarnings.UiNeeds.PELRETO_UFS_URL;
            var NeedsExtras = UI.UiWarnings.UiNeeds.ALL;
            BakExPage.UiThreadWarnings.CheckShowNeedsSomething(this, null, SourcePath, TargetPath, BackupFlags.None, OverwritePolicy, false, false, ref NeedsPelretoPro, ref NeedsExtras);
            BakExPage.UiThreadWarnings.CheckShowNeedsSomething(this, null, TargetPath, SourcePath, BackupFlags.None, OverwritePolicy, false, true, ref NeedsPelretoPro, ref NeedsExtras);
            if (!NeedsExtras.HasALL) return;
            DialogResult = true;
            Close();
        }

        private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs e)
        {
            // Resets every result to its initial value, so a caller reading them after a cancel
            // gets no paths.
            SourcePath = null;
            TargetPath = null;
            SourceLock = true;
            TargetLock = true;
            OverwritePolicy = OverwritePolicy.DoNotOverwrite;
            DialogResult = false;
            Close();
        }
    }
}
