namespace Pelreto.BackupExpert.Pages
{
    using Microsoft.Azure.Storage;
    using Microsoft.Azure.Storage.Auth;
    using Microsoft.Azure.Storage.Blob;
    using Microsoft.Azure.Storage.File;
    using Pelreto.BackupExpert.Data;
    using Pelreto.Shared;
    using System.Collections.Generic;

    /// <summary>
    /// Editor of one Azure storage target (a file share or a blob container), listed by
    /// PageAllAzureStorages.
    /// </summary>
    public sealed partial class CtrlAzureStorage : CtrlItemBase
    {
        public CtrlAzureStorage()
        {
            this.BottomButtons = ButtonIds.Duplicate | ButtonIds.Test | ButtonIds.Delete | ButtonIds.ALL_MOVE;
            this.InitializeComponent();
            this.FixContent();
        }
        protected override void Initialize()
        {
            this.ShipAssertInitializeCalledCorrectly(typeof(AzureStorage));
            var azStorage = (AzureStorage)this.OriginalObject;
            this.tbName.Text = azStorage?.Name ?? string.Empty;
            this.tbDescription.Text = azStorage?.Description ?? string.Empty;
            this.tbAccountName.Text = azStorage?.AccountName ?? string.Empty;
            this.tbKeyName.Text = azStorage?.KeyName ?? string.Empty;
            this.tbKeyValue.Password = azStorage?.KeyValue ?? string.Empty;
            this.tbShareName.Text = azStorage?.ShareName ?? string.Empty;
            this.cbIsBlob.SafeSetChecked(azStorage?.IsBlob ?? false);
            this.cbIsCaseSensitive.SafeSetChecked(azStorage?.IsCaseSensitive ?? false);
            // Handlers are attached only after the fields are filled, so loading the stored values
            // does not count as a change.
            this.tbName.TextChanged += this.Content_Changed;
            this.tbDescription.TextChanged += this.Content_Changed;
            this.tbAccountName.TextChanged += this.Content_Changed;
            this.tbKeyName.TextChanged += this.Content_Changed;
            this.tbKeyValue.PasswordChanged += this.Content_Changed;
            this.tbShareName.TextChanged += this.Content_Changed;
            this.cbIsBlob.AddEventHandlers(this.Content_Changed);
            this.cbIsCaseSensitive.AddEventHandlers(this.Content_Changed);
        }
        protected override void CopyData(CtrlItemBase originalItemCtrl, string newName)
        {
            this.ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlAzureStorage));
            var originalStorage = (CtrlAzureStorage)originalItemCtrl;
            this.tbName.Text = newName;
            this.tbDescription.Text = originalStorage.tbDescription.Text;
            this.tbAccountName.Text = originalStorage.tbAccountName.Text;
            this.tbKeyName.Text = originalStorage.tbKeyName.Text;
            this.tbKeyValue.Password = originalStorage.tbKeyValue.Password;
            this.tbShareName.Text = originalStorage.tbShareName.Text;
            this.cbIsBlob.SafeSetChecked(originalStorage.cbIsBlob.SafeGetChecked());
            this.cbIsCaseSensitive.SafeSetChecked(originalStorage.cbIsCaseSensitive.SafeGetChecked());
        }
        internal override string CurrentNameInEditor {
            get {
                return this.tbName.Text;
            }
        }
        /// <summary>
        /// Signs in with the entered values as the task run does and asks whether the share or
        /// container exists, which needs valid credentials but changes nothing. SDK errors are left
        /// to the caller.
        /// </summary>
        internal void TestCurrentAzureStorage()
        {
            var credentials = string.IsNullOrEmpty(this.tbKeyName.Text)
                ? new StorageCredentials(this.tbAccountName.Text, this.tbKeyValue.Password)
                : new StorageCredentials(this.tbAccountName.Text, this.tbKeyValue.Password, this.tbKeyName.Text);
            var account = new CloudStorageAccount(credentials, true);
            if (this.cbIsBlob.SafeGetChecked()) {
                new CloudBlobClient(account.BlobStorageUri, credentials).GetContainerReference(this.tbShareName.Text).Exists();
            } else {
                new CloudFileClient(account.FileStorageUri, credentials).GetShareReference(this.tbShareName.Text).Exists();
            }
        }
        internal AzureStorage TryBuildCurrentAzureStorage(Dictionary<string, bool> dicPreviousNames)
        {
            var strNameTest = this.tbName.Text;
            var strDescriptionTest = this.tbDescription.Text;
            var strAccountName = this.tbAccountName.Text;
            var strKeyName = this.tbKeyName.Text;
            var strKeyValue = this.tbKeyValue.Password;
            var strShareName = this.tbShareName.Text;
            if (!Util.IsIdValid(strNameTest, 1)) {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Item_errInvalidNameDetails"), BakExApplication.GetLocStr("Ctrl_AzureStorage_errInvalidName"));
                BakExPage.SetCtrlFocus(this.tbName, true);
                return null;
            }
            // The key name is optional: without one the account key alone signs the requests.
            if (!BakExPage.IsUiTextOk(this.tbName, strNameTest, 1, SettingsNamedObject.MaxLen_Name, this.txtName)
                || !BakExPage.IsUiTextOk(this.tbDescription, strDescriptionTest, 0, SettingsNamedObject.MaxLen_Description, this.txtDescription)
                || !BakExPage.IsUiTextOk(this.tbAccountName, strAccountName, 1, AzureStorage.MaxLen_AccountName, this.txtAccountName)
                || !BakExPage.IsUiTextOk(this.tbKeyName, strKeyName, 0, AzureStorage.MaxLen_KeyName, this.txtKeyName)
                || !BakExPage.IsUiTextOk(this.tbKeyValue, strKeyValue, 1, AzureStorage.MaxLen_KeyValue, this.txtKeyValue)
                || !BakExPage.IsUiTextOk(this.tbShareName, strShareName, 1, AzureStorage.MaxLen_ShareName, this.txtShareName)
                ) {
                return null;
            }
            if (dicPreviousNames.ContainsKey(strNameTest)) {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_AzureStorage_errDuplicateName"), BakExApplication.GetLocStr("Ctrl_AzureStorage_errInvalidName"));
                BakExPage.SetCtrlFocus(this.tbName, true);
                return null;
            }
            // With no edits, the same original instance is returned, so callers can detect that
            // nothing changed by reference.
            if (!this.HasChanges && this.OriginalObject != null) {
                return (AzureStorage)this.OriginalObject;
            }
            if (this.OriginalObject == null) {
                return new AzureStorage(((BakExPage)UiUtil.GetPage(this)).SettingsCurrent.UniqueIdManager, strNameTest, strDescriptionTest, strAccountName, strKeyName, strKeyValue, strShareName, this.cbIsCaseSensitive.SafeGetChecked(), this.cbIsBlob.SafeGetChecked());
            } else {
                return ((AzureStorage)this.OriginalObject).SetData(strNameTest, strDescriptionTest, strAccountName, strKeyName, strKeyValue, strShareName, this.cbIsCaseSensitive.SafeGetChecked(), this.cbIsBlob.SafeGetChecked());
            }
        }
    }
}
