/*
 * Runs a modal dialog that either confirms the current settings password or replaces it with a new
 * one. SetData must be called before the dialog is shown, because it stores the parent page and
 * the mode that the primary-button handler reads. On the primary button, the entered old password
 * is checked through the parent page's settings provider first. After that the dialog either just
 * reports success or validates and stores the new password. Validation failures show a message in
 * the error border and keep the dialog open. Success sets both ResultOk and DialogResult to true.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class DlgSettingsPassword : BakExWindow
    {
        /// <summary>
        /// Supplies both the current settings and the provider that checks and stores the password;
        /// it stays null until SetData runs.
        /// </summary>
        private BakExPage parentPage;
        private bool justConfirmCurrentPassword;
        private bool resultOk;

        internal bool ResultOk
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return resultOk; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private set { resultOk = value; }
        }

        public DlgSettingsPassword()
        {
            InitializeComponent();
            InitializeBakExWnd();
        }

        internal void SetData(BakExPage _parentPage, bool _isForSetFirstPassword, bool _justConfirmCurrentPassword)
        {
            parentPage = _parentPage;
            // The old-password box accepts input only when the current settings are marked
            // EncryptedByBakEx.
            tbPasswordOld.IsEnabled = _parentPage.SettingsCurrent.EncryptedByBakEx;
            txtWarningPassword.Visibility = _justConfirmCurrentPassword ? Visibility.Collapsed : Visibility.Visible;
            pnlPasswordOld.Visibility = _isForSetFirstPassword ? Visibility.Collapsed : Visibility.Visible;
            pnlPasswordEnter.Visibility = _justConfirmCurrentPassword ? Visibility.Collapsed : Visibility.Visible;
            pnlPasswordConfirm.Visibility = _justConfirmCurrentPassword ? Visibility.Collapsed : Visibility.Visible;
            // Hidden rather than Collapsed keeps the error border's layout space reserved, so the
            // dialog does not resize when an error appears.
            brdPasswordError.Visibility = Visibility.Hidden;
            txtPasswordError.Text = string.Empty;
            tbPasswordOld.Password = string.Empty;
            tbPasswordEnter.Password = string.Empty;
            tbPasswordConfirm.Password = string.Empty;
            justConfirmCurrentPassword = _justConfirmCurrentPassword;
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void DlgPassword_PrimaryButtonClick(object sender, RoutedEventArgs args)
        {
            // This check runs in every mode. In first-password mode the old panel is collapsed, so
            // the box still holds the empty string set in SetData.
            if (!parentPage.SettingsProvider.CheckSettingsPassword(tbPasswordOld.Password))
            {
                txtPasswordError.Text = BakExApplication.GetLocStr("Page_Settings_PwdError_Old");
                brdPasswordError.Visibility = Visibility.Visible;
                return;
            }

            if (justConfirmCurrentPassword)
            {
                ResultOk = true;
            }
            else
            {
                string pwd1 = tbPasswordEnter.Password;
                // Ordinal comparison makes the confirmation case-sensitive and
                // culture-independent. Mismatch is tested before length, so two empty boxes pass
                // this check and are then rejected by the length check below.
                if (!string.Equals(pwd1, tbPasswordConfirm.Password, StringComparison.Ordinal))
                {
                    txtPasswordError.Text = BakExApplication.GetLocStr("Page_Settings_PwdError_Match");
                    brdPasswordError.Visibility = Visibility.Visible;
                    return;
                }

                if (pwd1.SafeLength() < 1)
                {
                    txtPasswordError.Text = BakExApplication.GetLocStr("Page_Settings_PwdError_Short");
                    brdPasswordError.Visibility = Visibility.Visible;
                    return;
                }

                // The password is stored only after every check above has passed.
                parentPage.SettingsProvider.SetSettingsPassword(pwd1);
                ResultOk = true;
            }

            DialogResult = true;
            Close();
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs e)
        {
            // Cancelling leaves ResultOk at false, so callers can rely on either flag.
            DialogResult = false;
            Close();
        }
    }
}
