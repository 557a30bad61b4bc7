namespace Pelreto.BackupExpert.Pages
{
    using Microsoft.Win32;
    using Pelreto.BackupExpert.Data;
    using Pelreto.Shared;
    using Pelreto.Shared.ErrorHandling;
    using Renci.SshNet;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Windows;

    /// <summary>
    /// Editor of one SFTP server target, listed by PageAllSftpServers. It logs on with a password
    /// or with a private key loaded from a file.
    /// </summary>
    public sealed partial class CtrlSftpServer : CtrlItemBase
    {
        /// <summary>
        /// The loaded private key in the single-line form SftpServer stores; null while none is
        /// loaded.
        /// </summary>
        private string strPrivateKey = null;

        public CtrlSftpServer()
        {
            this.BottomButtons = ButtonIds.Duplicate | ButtonIds.Test | ButtonIds.Delete | ButtonIds.ALL_MOVE;
            this.InitializeComponent();
            this.FixContent();
        }
        protected override void Initialize()
        {
            this.ShipAssertInitializeCalledCorrectly(typeof(SftpServer));
            var sftp = (SftpServer)this.OriginalObject;
            bool isPrivateKey = sftp?.IsPrivateKey ?? false;
            this.tbName.Text = sftp?.Name ?? string.Empty;
            this.tbDescription.Text = sftp?.Description ?? string.Empty;
            this.tbServerUrl.Text = sftp?.ServerUrl ?? string.Empty;
            // A new entry defaults to the SSH port.
            this.tbServerPort.Text = sftp != null ? sftp.ServerPort.ToStringInvariant() : "22";
            this.tbUserName.Text = sftp?.UserName ?? string.Empty;
            // A stored key is kept as it is and never shown in the password box.
            this.tbUserPassword.Password = isPrivateKey ? string.Empty : (sftp?.UserPassword ?? string.Empty);
            this.strPrivateKey = isPrivateKey ? sftp.UserPassword : null;
            this.cbIsPrivateKey.SafeSetChecked(isPrivateKey);
            this.cbIsCaseSensitive.SafeSetChecked(sftp?.IsCaseSensitive ?? true);
            this.cbAcceptsBackSlashToo.SafeSetChecked(sftp?.AcceptsBackSlashToo ?? false);
            // Handlers are attached only after the fields are filled, so loading the stored values
            // does not count as a change.
            this.tbName.TextChanged += this.Content_Changed;
            this.tbDescription.TextChanged += this.Content_Changed;
            this.tbServerUrl.TextChanged += this.Content_Changed;
            this.tbServerPort.TextChanged += this.Content_Changed;
            this.tbUserName.TextChanged += this.Content_Changed;
            this.tbUserPassword.PasswordChanged += this.Content_Changed;
            this.cbIsPrivateKey.AddEventHandlers(this.Content_Changed);
            this.cbIsCaseSensitive.AddEventHandlers(this.Content_Changed);
            this.cbAcceptsBackSlashToo.AddEventHandlers(this.Content_Changed);
        }
        protected override void CopyData(CtrlItemBase originalItemCtrl, string newName)
        {
            this.ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlSftpServer));
            var originalServer = (CtrlSftpServer)originalItemCtrl;
            this.tbName.Text = newName;
            this.tbDescription.Text = originalServer.tbDescription.Text;
            this.tbServerUrl.Text = originalServer.tbServerUrl.Text;
            this.tbServerPort.Text = originalServer.tbServerPort.Text;
            this.tbUserName.Text = originalServer.tbUserName.Text;
            this.tbUserPassword.Password = originalServer.tbUserPassword.Password;
            this.strPrivateKey = originalServer.strPrivateKey;
            this.cbIsPrivateKey.SafeSetChecked(originalServer.cbIsPrivateKey.SafeGetChecked());
            this.cbIsCaseSensitive.SafeSetChecked(originalServer.cbIsCaseSensitive.SafeGetChecked());
            this.cbAcceptsBackSlashToo.SafeSetChecked(originalServer.cbAcceptsBackSlashToo.SafeGetChecked());
        }
        internal override string CurrentNameInEditor {
            get {
                return this.tbName.Text;
            }
        }
        private void BtnLoadPrivateKey_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.CheckFileExists = true;
            if (dlg.ShowDialog(UiUtil.GetWindow(this)) != true) {
                return;
            }
            try {
                var strKey = SftpServer.PrivateKeyToPassword(File.ReadAllText(dlg.FileName));
                // The key is parsed once here, so a file that holds no usable key is refused now
                // and not at the first backup.
                using (SftpServer.ConvertPasswordToPrivateKey(strKey)) { }
                this.strPrivateKey = strKey;
                this.cbIsPrivateKey.SafeSetChecked(true);
                this.Content_Changed(sender, e);
            } catch (Exception ex) {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
                    throw;
                }
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("SFTP_errorContent"), ex.GetType().Name, ex.Message), BakExApplication.GetLocStr("SFTP_errorTitle"));
            }
        }
        /// <summary>
        /// Connects with the entered values as the task run does and lists the start folder, which
        /// changes nothing on the server. Errors are left to the caller; the port is parsed as the
        /// FTP test does, so non-numeric text throws here.
        /// </summary>
        internal void TestCurrentSftpServer()
        {
            bool isPrivateKey = this.cbIsPrivateKey.SafeGetChecked();
            if (isPrivateKey && this.strPrivateKey == null) {
                throw new UserException(BakExApplication.GetLocStr("Ctrl_SftpServer_errNoPrivateKey"));
            }
            int port = int.Parse(this.tbServerPort.Text, CultureInfo.CurrentUICulture);
            using (var pkFile = isPrivateKey ? SftpServer.ConvertPasswordToPrivateKey(this.strPrivateKey) : null)
            using (var client = pkFile != null
                ? new SftpClient(this.tbServerUrl.Text, port, this.tbUserName.Text, pkFile)
                : new SftpClient(this.tbServerUrl.Text, port, this.tbUserName.Text, this.tbUserPassword.Password)) {
                client.Connect();
                client.ListDirectory(".");
            }
        }
        /// <summary>
        /// Returns null after showing an error and focusing the offending field; otherwise returns
        /// the entry to store. Names already in dicPreviousNames are rejected as duplicates.
        /// </summary>
        internal SftpServer TryBuildCurrentSftpServer(Dictionary<string, bool> dicPreviousNames)
        {
            var strNameTest = this.tbName.Text;
            var strDescriptionTest = this.tbDescription.Text;
            var strServerUrl = this.tbServerUrl.Text;
            var strUserName = this.tbUserName.Text;
            bool isPrivateKey = this.cbIsPrivateKey.SafeGetChecked();
            if (!Util.IsIdValid(strNameTest, 1)) {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Item_errInvalidNameDetails"), BakExApplication.GetLocStr("Ctrl_SftpServer_errInvalidName"));
                BakExPage.SetCtrlFocus(this.tbName, true);
                return null;
            }
            if (!BakExPage.IsUiTextOk(this.tbName, strNameTest, 1, SettingsNamedObject.MaxLen_Name, this.lblName)
                || !BakExPage.IsUiTextOk(this.tbDescription, strDescriptionTest, 0, SettingsNamedObject.MaxLen_Description, this.lblDescription)
                || !BakExPage.IsUiTextOk(this.tbServerUrl, strServerUrl, 1, SftpServer.MaxLen_ServerUrl, this.lblServerUrl)
                || !BakExPage.IsUiTextOk(this.tbUserName, strUserName, 1, SftpServer.MaxLen_UserName, this.lblUserName)
                || !isPrivateKey && !BakExPage.IsUiTextOk(this.tbUserPassword, this.tbUserPassword.Password, 0, SftpServer.MaxLen_UserPassword, this.lblUserPassword)
                ) {
                return null;
            }
            if (isPrivateKey && this.strPrivateKey == null) {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_SftpServer_errNoPrivateKey"), BakExApplication.GetLocStr("Ctrl_SftpServer_errInvalidPrivateKey"));
                BakExPage.SetCtrlFocus(this.btnLoadPrivateKey, true);
                return null;
            }
            if (dicPreviousNames.ContainsKey(strNameTest)) {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_SftpServer_errDuplicateName"), BakExApplication.GetLocStr("Ctrl_SftpServer_errInvalidName"));
                BakExPage.SetCtrlFocus(this.tbName, true);
                return null;
            }
            // With no edits, the same original instance is returned, so callers can detect that
            // nothing changed by reference.
            if (!this.HasChanges && this.OriginalObject != null) {
                return (SftpServer)this.OriginalObject;
            }
            int port = -1;
            // Ports outside 0..65535 are refused.
            if (!int.TryParse(this.tbServerPort.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out port) || port < 0 || port > 65535) {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_SftpServer_errInvalidPortDetails"), BakExApplication.GetLocStr("Ctrl_SftpServer_errInvalidPort"));
                BakExPage.SetCtrlFocus(this.tbServerPort, true);
                return null;
            }
            var strPassword = isPrivateKey ? this.strPrivateKey : this.tbUserPassword.Password;
            if (this.OriginalObject == null) {
                return new SftpServer(((BakExPage)UiUtil.GetPage(this)).SettingsCurrent.UniqueIdManager, strNameTest, strDescriptionTest, strServerUrl, port, strUserName, strPassword, isPrivateKey, this.cbIsCaseSensitive.SafeGetChecked(), this.cbAcceptsBackSlashToo.SafeGetChecked());
            } else {
                return ((SftpServer)this.OriginalObject).SetData(strNameTest, strDescriptionTest, strServerUrl, port, strUserName, strPassword, isPrivateKey, this.cbIsCaseSensitive.SafeGetChecked(), this.cbAcceptsBackSlashToo.SafeGetChecked());
            }
        }
    }
}
