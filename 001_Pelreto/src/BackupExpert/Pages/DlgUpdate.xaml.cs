/*
 * Lets the user pick an update, download its installer and optionally start it. CheckForUpdates
 * asks BakExWeb for update entries. If any come back, it builds this dialog, passes the entries to
 * SetData and shows it modally. SetData fills the combo box and keeps the full array in the
 * updates field, which DoDownload later searches to confirm the selection. The primary button
 * downloads and launches, the secondary only downloads, and the close button cancels. The dialog
 * result is true only when an installer was started, and CheckForUpdates returns that result.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using Pelreto;
using Pelreto.Shared;
using Pelreto.BackupExpert;
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.Pages;

using Microsoft.Win32;

namespace Pelreto.BackupExpert.Pages {
    public sealed partial class DlgUpdate : BakExWindow {

        public DlgUpdate() {
            this.InitializeComponent();
            this.InitializeBakExWnd();
        }

        private void ContentDialog_Loaded(object sender, RoutedEventArgs e) {
            BakExPage.SetCtrlFocus(cmbUpdates, false);
        }

        /// <summary>
        /// Full list as received, including removed entries; DoDownload matches the selected combo
        /// item against it by reference.
        /// </summary>
        private Pelreto.Shared.RoArr<BakExWeb.UpdateInfo> updates;
        /// <summary>
        /// Entries flagged removed are not shown, and the last shown entry that is not a preview is
        /// selected. Example: [release A, preview B, removed C, release D] shows A, B, D and
        /// selects D at index 2, while [preview B, removed C] shows only B and selects it because
        /// no release exists.
        /// </summary>
        internal void SetData(Pelreto.Shared.RoArr<BakExWeb.UpdateInfo> _updates) {
            this.updates = _updates;
            this.cmbUpdates.Items.Clear();
            if (this.updates.Length > 0) {
                // -1 means no release seen yet; each later release overwrites it, so the last one
                // wins.
                int idx_release = -1;
                for (int i = 0; i < this.updates.Length; ++i) {
                    if (!this.updates[i].Is_Removed) {
                        this.cmbUpdates.Items.Add(this.updates[i]);
                        if (!this.updates[i].Is_Preview) {
                            // This is an index into the combo box, not into updates, because
                            // skipped removed entries make the two indices differ.
                            idx_release = this.cmbUpdates.Items.Count - 1;
                        }
                    }
                }
                if (idx_release >= 0) {
                    this.cmbUpdates.SelectedIndex = idx_release;
                } else {
                    if (this.cmbUpdates.Items.Count > 0) {
                        this.cmbUpdates.SelectedIndex = (this.cmbUpdates.Items.Count - 1);
                    }
                }
            }
        }

        private bool TryDownloadFile(string url, string path) {
            try {
                // SystemDefault leaves the choice of TLS version to the operating system.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;
                using (System.Net.WebClient webClient = new System.Net.WebClient()) {
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;
                    // CacheIfAvailable allows a cached copy to be returned instead of a fresh
                    // download.
                    webClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable);
                    webClient.DownloadFile(url, path);
                    return true;
                }
            } catch (Exception exc) {
                if (Pelreto.Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc)) {
                    throw;
                }
                UiUtil.MsgBoxException(this, exc);
            }
            return false;
        }

        private void ContentDialog_PrimaryButtonClick(object sender, RoutedEventArgs e) {
            this.DoDownload(true);
        }

        private void ContentDialog_SecondaryButtonClick(object sender, RoutedEventArgs e) {
            this.DoDownload(false);
        }

        /// <summary>
        /// launch true downloads and then starts the installer with switches; false only downloads.
        /// Every early return leaves the dialog open so the user can retry or cancel.
        /// </summary>
        private void DoDownload(bool launch) {
            int idx_found = -1;
            // Only an object that was passed to SetData is accepted; nothing happens when the
            // selection is empty.
            BakExWeb.UpdateInfo selectedItem = this.cmbUpdates.SelectedItem as BakExWeb.UpdateInfo;
            for (int i = 0; i < this.updates.Length; ++i) {
                if (object.ReferenceEquals(selectedItem, this.updates[i])) {
                    idx_found = i;
                    break;
                }
            }
            if(selectedItem == null || idx_found < 0) {
                return;
            }
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.DefaultExt = ".exe";
            // The default file name is the URL text after the last separator the helper finds;
            // Math.Max turns any negative index into -1, so the whole URL is used. Example: index
            // 20 gives the substring starting at 21.
            sfd.FileName = selectedItem.Url.Substring(Math.Max(Pelreto.Shared.FileSystem.PathUtils.Windows.GetIndexOfLastSeparator(selectedItem.Url), -1) + 1);
            sfd.CheckPathExists = true;
            sfd.OverwritePrompt = true;
            sfd.ValidateNames = true;
            sfd.RestoreDirectory = false;
            sfd.Title = BakExApplication.GetLocStr("Dlg_Update_Save");
            sfd.Filter = BakExApplication.GetLocStr("Files_Exe_Filter");
            // Cancelling the save dialog, or a failed download whose error was already shown, ends
            // here with the dialog still open.
            if(sfd.ShowDialog(this) != true || !this.TryDownloadFile(selectedItem.Url, sfd.FileName)) {
                return;
            }
            if(launch) {
                // Elevation is wanted whenever the process is not elevated. It is dropped only if
                // the running assembly is outside Program Files but below the InstallLocation read
                // from a per-user Uninstall registry entry.
                bool runElevated = !Pelreto.Shared.Win32.IsUserElevated();
                string currFile = this.GetType().Assembly.Location;
                if(runElevated) {
                    if(!Pelreto.Shared.FileSystem.PathUtils.Windows.HasParentFolder(currFile, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))) {
                        try {
                            using (RegistryKey myRegKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\SoldaVex Server", RegistryKeyPermissionCheck.ReadWriteSubTree)) {
                                if (myRegKey?.GetValue("InstallLocation", RegistryValueOptions.DoNotExpandEnvironmentNames) is string key_location) {
                                    if (Pelreto.Shared.FileSystem.PathUtils.Windows.HasParentFolder(currFile, key_location)) {
                                        runElevated = false;
                                    }
                                }
                            }
                        } catch (Exception exc) {
                            if(Pelreto.Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc)) {
                                throw;
                            }
                        }
                    }
                }
                // Example: with only Is_Wipeout_License set the arguments become "/updating
                // /overwrite /woLicense" once the trailing space is trimmed.
                StringBuilder sb = new StringBuilder(256);
                sb.Append("/updating ");
                sb.Append("/overwrite ");
                if (selectedItem.Is_Wipeout_Product) {
                    sb.Append("/woProduct ");
                }
                if (selectedItem.Is_Wipeout_License) {
                    sb.Append("/woLicense ");
                }
                if (selectedItem.Is_Wipeout_Settings) {
                    sb.Append("/woSettings ");
                }
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(sfd.FileName, sb.ToString().Trim());
                // The runas verb only takes effect through the shell, so shell execution is
                // enabled exactly when elevation is wanted.
                psi.UseShellExecute = runElevated;
                psi.Verb = runElevated ? "runas" : "open";
                try {
                    // The Process object is disposed at once; the installer keeps running and is
                    // not waited for.
                    using(var proc = System.Diagnostics.Process.Start(psi)) {
                    }
                } catch (Exception exc) {
                    if (Pelreto.Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc)) {
                        throw;
                    }
                    // A start failure, such as a declined elevation prompt, is shown and the
                    // dialog stays open.
                    UiUtil.MsgBoxException(this, exc);
                    return;
                }
            }
            // True tells the caller the installer was started; a download-only finish closes with
            // false.
            this.DialogResult = launch;
            this.Close();
        }

        private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// silentIfUpToDate suppresses both the error box and the no-updates message; the other two
        /// flags go straight to BakExWeb.CheckForUpdates. Returns the dialog's result when entries
        /// exist, otherwise false.
        /// </summary>
        internal static bool CheckForUpdates(bool silentIfUpToDate, bool forceCheck, bool forceNoCache) {
            Pelreto.Shared.RoArr<BakExWeb.UpdateInfo> updateInfos = default;
            try {
                updateInfos = BakExWeb.CheckForUpdates(true, true, silentIfUpToDate, forceCheck, forceNoCache);
            } catch (Exception exc) {
                if (Pelreto.Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc)) {
                    throw;
                }
                if (!silentIfUpToDate) {
                    UiUtil.MsgBoxException(UiUtil.GetActiveWindow(), exc);
                }
                return false;
            }
            if (updateInfos.SafeLength > 0) {
                var cd = new DlgUpdate();
                cd.SetData(updateInfos);
                return UiUtil.ShowDialog(UiUtil.GetActiveWindow(), cd);
            }
            if (!silentIfUpToDate) {
                Pelreto.Shared.UiUtil.MsgBoxOk(Pelreto.Shared.UiUtil.GetActiveWindow(), BakExApplication.GetLocStr("App_updateNoneAvailable"));
            }
            return false;
        }
    }
}
