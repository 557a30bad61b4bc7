/*
 * Defines six modal settings and file dialogs that share one life cycle. The caller builds the
 * window, optionally fills it through SetData, shows it, and then reads the result properties when
 * DialogResult is true. In each dialog the primary button saves the control values into those
 * properties and closes with true, and the close button closes with false. The match-files,
 * delete-files and make-directory dialogs also reset their results on close. The export and import
 * dialogs write or read the parent page's settings through a password-encrypted stream before
 * closing.
 */
#nullable enable

using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;

using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;

namespace Pelreto.BackupExpert.Pages
{
    /// <summary>
    ///     Interaction logic for DlgMatchFiles.xaml
    /// </summary>
    public sealed partial class DlgMatchFiles : BakExWindow
    {
        /// <summary>
        /// Backing fields for the results; they are written only by the button handlers, and the
        /// caller reads them through the read-only properties below.
        /// </summary>
        internal string? filePattern;
        /// <summary>
        /// Set from SetData; in this class it only decides which localized title and prompt texts
        /// are shown.
        /// </summary>
        internal bool selectMode;
        internal bool isRegex;


        internal string? FilePattern => filePattern;
        internal bool    IsRegex     => isRegex;


        public DlgMatchFiles()
        {
            InitializeComponent();

            InitializeBakExWnd();
        }

        private void ContentDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts the caret in the pattern box as soon as the window appears, so the user can
            // type at once.
            BakExPage.SetCtrlFocus(tbFilePatten, false);
        }

        internal void SetData(string? _filePattern, bool _selectMode, bool _isRegex)
        {
            tbFilePatten.Text = _filePattern;
            selectMode = _selectMode;

            // Only the initial checkbox state is set here; isRegex itself stays unchanged until
            // the primary button copies the checkbox back.
            cbRegex.SafeSetChecked(_isRegex);

            Title = BakExApplication.GetLocStr(_selectMode ? "Dlg_MatchFiles_Select" : "Dlg_MatchFiles_Unselect");
            txtFilePattern.Text = BakExApplication.GetLocStr(_selectMode ? "Dlg_MatchFiles_txtFilePattern_Select" : "Dlg_MatchFiles_txtFilePattern_Unselect");
        }

        private void ContentDialog_PrimaryButtonClick(object sender, RoutedEventArgs args)
        {
            // The pattern is taken unvalidated from the text box, so an empty string is a possible
            // result when DialogResult is true.
            filePattern = tbFilePatten.Text;
            isRegex     = cbRegex.SafeGetChecked(false);

            DialogResult = true;
            Close();
        }

        private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs args)
        {
            // Cancel clears both results, so a caller that ignores DialogResult still sees a null
            // pattern rather than stale text.
            filePattern = null;
            isRegex     = false;

            DialogResult = false;
            Close();
        }
    }


    /// <summary>
    ///     Interaction logic for DlgDeleteFiles.xaml
    /// </summary>
    public sealed partial class DlgDeleteFiles : BakExWindow
    {
        /// <summary>
        /// Is true only if the dialog was confirmed with the force checkbox ticked; cancel always
        /// leaves it false.
        /// </summary>
        internal bool IsForceMode { get; private set; }


        public DlgDeleteFiles()
        {
            InitializeComponent();

            InitializeBakExWnd();
        }

        private void ContentDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The checkbox is reset on every load so that a reused window does not start in force
            // mode, and focus goes to the close button rather than the confirm button.
            cbForce.SafeSetChecked(false);
            BakExPage.SetCtrlFocus(btnClose, false);
        }

        internal void SetData(bool dontRecycle)
        {
            // A permanent delete (dontRecycle true) gets its own warning text, and only in that
            // case is the force option shown; otherwise it is collapsed and stays unchecked.
            txtDoDelete.Text = BakExApplication.GetLocStr(dontRecycle ? "Dlg_DeleteFiles_Permanent" : "Dlg_DeleteFiles_txtDoDelete.Text");
            cbForce.Visibility = dontRecycle ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ContentDialog_PrimaryButtonClick(object sender, RoutedEventArgs args)
        {
            IsForceMode = cbForce.SafeGetChecked(false);

            DialogResult = true;
            Close();
        }

        private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs args)
        {
            IsForceMode = false;

            DialogResult = false;
            Close();
        }
    }


    /// <summary>
    ///     Interaction logic for DlgMakeDirectory.xaml
    /// </summary>
    public sealed partial class DlgMakeDirectory : BakExWindow
    {
        /// <summary>
        /// The full path typed by the user, or null after cancel; it is not checked for validity
        /// here.
        /// </summary>
        internal string? FolderPath { get; private set; }


        public DlgMakeDirectory()
        {
            InitializeComponent();

            InitializeBakExWnd();
        }

        private void ContentDialog_Loaded(object sender, RoutedEventArgs e)
        {
            BakExPage.SetCtrlFocus(tbFolderName, false);
        }

        internal void SetData(string parentPath)
        {
            // Proposes a new subfolder of the given parent as the default name.
            parentPath = PathUtils.Windows.PermissiveSafeConcat(parentPath, "NewFolder");

            tbFolderName.Text = parentPath;
            // Selects the last nine characters, which is the length of "NewFolder", so typing
            // replaces only the proposed folder name. For example, if the result is
            // C:\Data\NewFolder, only NewFolder ends up highlighted.
            tbFolderName.Select(parentPath.Length - 9, 9);

            // Focus is set here as well as in Loaded, so the selection just made is what the user
            // sees first.
            BakExPage.SetCtrlFocus(tbFolderName, false);
        }

        private void ContentDialog_PrimaryButtonClick(object sender, RoutedEventArgs args)
        {
            FolderPath = tbFolderName.Text;

            DialogResult = true;
            Close();
        }

        private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs args)
        {
            FolderPath = null;

            DialogResult = false;
            Close();
        }
    }


    /// <summary>
    ///     Interaction logic for DlgScheduleSimInput.xaml
    /// </summary>
    public sealed partial class DlgScheduleSimInput : BakExWindow
    {
        /// <summary>
        /// Start and Stop are assembled from separate date and time pickers; nothing here checks
        /// that Start lies before Stop.
        /// </summary>
        internal DateTime Start { get; private set; }
        internal DateTime Stop  { get; private set; }


        public DlgScheduleSimInput()
        {
            InitializeComponent();

            InitializeBakExWnd();
        }

        internal void SetData(DateTime dtSimStart, DateTime dtSimStop)
        {
            // The date pickers get only the date part and the time pickers only the time of day;
            // the primary handler joins them again.
            dateStart.SelectedDate = dtSimStart.Date;
            dateStop.SelectedDate  =  dtSimStop.Date;

            timeStart.SelectedTime = dtSimStart.TimeOfDay;
            timeStop.SelectedTime  =  dtSimStop.TimeOfDay;
        }

        private void ContentDialog_PrimaryButtonClick(object sender, RoutedEventArgs args)
        {
            // A missing date shows an error, focuses the empty picker and keeps the dialog open.
            if (dateStart.SelectedDate == null)
            {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Dlg_ScheduleSimInput_errStart"));
                BakExPage.SetCtrlFocus(dateStart, true);
                return;
            }
            if (dateStop.SelectedDate == null)
            {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Dlg_ScheduleSimInput_errStop"));
                BakExPage.SetCtrlFocus(dateStop, true);
                return;
            }

            bool isBad     = false;
            // When either time cannot be built, isBad makes the handler return, so the dialog
            // stays open and Start and Stop keep their previous values.
            var  timeStart = this.timeStart.TryBuildTimeSpan(true, out isBad);
            if (isBad) return;

            var timeStop = this.timeStop.TryBuildTimeSpan(true, out isBad);
            if (isBad) return;

            // DateTime plus TimeSpan adds the time of day to midnight of the selected date; for
            // example, a date of the 5th plus 14:30 gives 14:30 on the 5th.
            Start = dateStart.SelectedDate.Value + timeStart;
            Stop  = dateStop.SelectedDate.Value  + timeStop;

            DialogResult = true;
            Close();
        }

        private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs args)
        {
            DialogResult = false;
            Close();
        }
    }


    /// <summary>
    ///     Interaction logic for DlgSettingsExport.xaml
    /// </summary>
    public sealed partial class DlgSettingsExport : BakExWindow
    {
        /// <summary>
        /// Set by SetData; the export handler reads the current settings from it, so SetData must
        /// be called before the user confirms.
        /// </summary>
        private BakExPage parentPage;


        public DlgSettingsExport()
        {
            InitializeComponent();

            InitializeBakExWnd();
        }

        internal void SetData(BakExPage _parentPage)
        {
            parentPage = _parentPage;
        }

        private void BtnExportBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog();
            var fileToSave = tbExportFile.Text;
            // Falls back to a default file name when the text box is empty.
            if (string.IsNullOrEmpty(fileToSave)) fileToSave = "exported.bakex-settings";

            dlg.DefaultExt     = ".bakex-settings";
            dlg.FileName       = fileToSave;
            dlg.CheckPathExists    = true;
            dlg.OverwritePrompt    = true;
            dlg.ValidateNames      = true;
            dlg.RestoreDirectory   = false;

            dlg.Title              = BakExApplication.GetLocStr("Page_Settings_SelectExportFile");
            dlg.Filter             = BakExApplication.GetLocStr("Files_ExternalSettings_Filter");


            // Show save file dialog box
            var result = dlg.ShowDialog(this) ?? false;
            // ShowDialog returns a nullable bool, and null is treated as cancel; the text box
            // changes only when a file was chosen.
            var selectedFile = result ? new PelretoFileInfo(dlg.FileName) : default;

            // Process save file dialog box results
            if (!selectedFile.IsNull) tbExportFile.Text = selectedFile.FullPath;
        }

        private void DlgExport_PrimaryButtonClick(object sender, RoutedEventArgs args)
        {
            var pwd1 = tbExportPassword1.Password;
            var pwd2 = tbExportPassword2.Password;

            // Both password boxes must match exactly (ordinal, case-sensitive) before anything is
            // written.
            if (!string.Equals(pwd1, pwd2, StringComparison.Ordinal))
            {
                txtExportError.Text    = BakExApplication.GetLocStr("Page_Settings_PwdError_Match");
                brdExportError.Visibility = Visibility.Visible;
                BakExPage.SetCtrlFocus(tbExportPassword1, true);
                return;
            }
            if (string.IsNullOrEmpty(pwd1))
            {
                // An empty password is accepted only after the user confirms the warning;
                // answering No keeps the dialog open.
                if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Settings_PwdWarning_Empty"))) return;
            }

            try
            {
                var filePath = tbExportFile.Text;
                // Only absolute paths are accepted, and the chosen error text tells the user
                // whether the path was empty or relative.
                if (string.IsNullOrEmpty(filePath) || !PathUtils.Windows.IsAbsolutePath(filePath))
                {
                    txtExportError.Text    = BakExApplication.GetLocStr(string.IsNullOrEmpty(filePath) ? "Page_Settings_ErrNoFile" : "Page_Settings_ErrPathNotAbsolute");
                    brdExportError.Visibility = Visibility.Visible;
                    BakExPage.SetCtrlFocus(tbExportFile, true);
                    return;
                }

                var file = new PelretoFileInfo(filePath);
                Stream? stream = null;
                try
                {
                    // Creates or overwrites the target file; the stream is assigned before the
                    // using block runs, so the catch below can tell that a file was actually
                    // created.
                    using (stream = file.CreateNewStream(null, OverwritePolicy.Overwrite_All_Wr, false, false, true))
                    {
                        // The same four salts must be passed on import in the same order, or the
                        // file cannot be decrypted there.
                        using (var encStream = EncStream.CreateNew(null, EncStream.Encryption.AES256, EncStream.Hashing.SHA2_256, stream
                                , pwd1, EncSalting.GetSalt(3238237477506648368ul), EncSalting.GetSalt(2477628046588556305ul), EncSalting.GetSalt(16124095124643459342ul), EncSalting.GetSalt(8263987443829520301ul)))
                        {
                            // The exported copy has its EncryptedByBakEx flag set to false; the
                            // import handler replaces that flag with the current setting's value.
                            var newSettings = parentPage.SettingsCurrent
                                .SetEncryptedByBakEx(false);
                            newSettings.Save(encStream, new StreamUtil());
                        }
                    }
                }
                catch (Exception)
                {
                    // Delete output file in case of error
                    if (stream != null) file.TryDelete(null, false);
                    // The partial file is removed before the exception is rethrown, and the outer
                    // catch turns it into the visible error message.
                    throw;
                }

                UiUtil.MsgBoxOk(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Settings_Exported"));
            }
            catch (Exception ex0)
            {
                // The helper may replace ex0 with an interpreted exception; the exceptions it
                // flags are rethrown, and all others are shown in the error border with their type
                // name and message.
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex0)) throw;

                txtExportError.Text    = string.Format(BakExApplication.GetLocStr("Page_Settings_ExportError"), ex0.GetType().Name, ex0.Message);
                brdExportError.Visibility = Visibility.Visible;
                BakExPage.SetCtrlFocus(tbExportFile, true);
                return;
            }

            // Reached only after a successful write and the confirmation box; every error path
            // returns earlier and keeps the dialog open.
            DialogResult = true;
            Close();
        }

        private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }


    /// <summary>
    ///     Interaction logic for DlgSettingsImport.xaml
    /// </summary>
    public sealed partial class DlgSettingsImport : BakExWindow
    {
        /// <summary>
        /// Supplies SettingsCurrent and SettingsProvider to the import handler; SetData must run
        /// before confirmation.
        /// </summary>
        private BakExPage parentPage;


        public DlgSettingsImport()
        {
            InitializeComponent();

            InitializeBakExWnd();
        }

        internal void SetData(BakExPage _parentPage)
        {
            parentPage = _parentPage;
        }

        private void BtnImportBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();
            var fileToOpen = tbImportFile.Text;
            if (string.IsNullOrEmpty(fileToOpen)) fileToOpen = "exported.bakex-settings";

            dlg.DefaultExt     = ".bakex-settings";
            dlg.FileName       = fileToOpen;
            dlg.CheckPathExists    = true;
            // Unlike export, the chosen file must already exist, and only one file can be picked.
            dlg.CheckFileExists    = true;
            dlg.Multiselect        = false;
            dlg.ValidateNames      = true;
            dlg.RestoreDirectory   = false;

            dlg.Title              = BakExApplication.GetLocStr("Page_Settings_SelectImportFile");
            dlg.Filter             = BakExApplication.GetLocStr("Files_ExternalSettings_Filter");


            // Show open file dialog box
            var result = dlg.ShowDialog(this) ?? false;
            var selectedFile = result ? new PelretoFileInfo(dlg.FileName) : default;

            // Process open file dialog box results
            if (!selectedFile.IsNull) tbImportFile.Text = selectedFile.FullPath;
        }

        private void DlgImport_PrimaryButtonClick(object sender, RoutedEventArgs args)
        {
            try
            {
                var filePath = tbImportFile.Text;
                if (string.IsNullOrEmpty(filePath) || !PathUtils.Windows.IsAbsolutePath(filePath))
                {
                    txtImportError.Text    = BakExApplication.GetLocStr(string.IsNullOrEmpty(filePath) ? "Page_Settings_ErrNoFile" : "Page_Settings_ErrPathNotAbsolute");
                    brdImportError.Visibility = Visibility.Visible;
                    BakExPage.SetCtrlFocus(tbImportFile, true);
                    return;
                }

                var file = new PelretoFileInfo(filePath);
                // The file stream and the decrypting stream are disposed in reverse order after
                // the settings are read; a wrong password surfaces as an exception from this
                // block.
                using (var fileInputS = file.OpenStreamForReading(null, true))
                using (var encStream  = EncStream.OpenForRead(null, fileInputS, tbImportPassword.Password
                        , EncSalting.GetSalt(3238237477506648368ul), EncSalting.GetSalt(2477628046588556305ul), EncSalting.GetSalt(16124095124643459342ul), EncSalting.GetSalt(8263987443829520301ul)))
                {
                    // Settings are parsed from the decrypted stream, and the FilePos records the
                    // source path. The current EncryptedByBakEx flag is kept rather than the one
                    // stored in the file, and the provider then saves the new settings in place of
                    // the old ones.
                    var newSettings = new Settings(encStream, new StreamUtil(), new FilePos(filePath))
                        .SetEncryptedByBakEx(parentPage.SettingsCurrent.EncryptedByBakEx);
                    parentPage.SettingsProvider.UpdateAndSaveSettings(newSettings, null);
                }

                UiUtil.MsgBoxOk(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Settings_Imported"));
            }
            catch (Exception ex0)
            {
                var interpretedEx = ex0;
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref interpretedEx)) throw;

                // The original exception's type decides whether the password-specific message is
                // used, since a cryptographic failure or a stream that ends too early points to a
                // wrong password. The displayed type name and message come from the interpreted
                // exception.
                var impMsgKey = ex0 is System.Security.Cryptography.CryptographicException
                                 || ex0 is EndOfStreamException
                    ? "Page_Settings_ImportError_Password"
                    : "Page_Settings_ImportError";

                txtImportError.Text    = string.Format(BakExApplication.GetLocStr(impMsgKey), interpretedEx.GetType().Name, interpretedEx.Message);
                brdImportError.Visibility = Visibility.Visible;
                BakExPage.SetCtrlFocus(tbImportFile, true);
                return;
            }

            // The dialog closes with true only after the import succeeded and the confirmation was
            // shown.
            DialogResult = true;
            Close();
        }

        private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
