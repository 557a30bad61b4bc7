/*
 * Edits one AwsS3Bucket entry: name, description, access key name and secret, region and bucket.
 * Initialize fills the region box from the SDK's region list, loads the stored values, then hooks
 * the change handlers; choosing a region also reloads the bucket list with the keys as entered.
 * Region and bucket come from the selected item when there is one, otherwise from the typed text,
 * both when the service is called and when the entry is built. TryBuildCurrentS3Bucket checks the
 * fields and returns null, the unchanged original, a new entry or the updated one.
 */
namespace Pelreto.BackupExpert.Pages
{
    using Amazon;
    using Amazon.S3;
    using Amazon.S3.Model;
    using Pelreto.BackupExpert.Data;
    using Pelreto.BackupExpert.UI;
    using Pelreto.Shared;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;

    public sealed partial class CtrlS3Bucket : CtrlItemBase
    {
        public CtrlS3Bucket()
        {
            this.BottomButtons = ButtonIds.Duplicate | ButtonIds.Test | ButtonIds.Delete | ButtonIds.ALL_MOVE;
            this.InitializeComponent();
            this.FixContent();
        }
        protected override void Initialize()
        {
            this.ShipAssertInitializeCalledCorrectly(typeof(AwsS3Bucket));
            var s3Bkt = (AwsS3Bucket)this.OriginalObject;
            // The stored region is matched by its SystemName with an ordinal, case-sensitive
            // comparison. When nothing matches, rgEndpoint stays null.
            UiObjectWrapper<RegionEndpoint> rgEndpoint = null;
            foreach (var region in RegionEndpoint.EnumerableAllRegions) {
                var regionItem = new UiObjectWrapper<RegionEndpoint>(region, region.DisplayName);
                this.cmbRegion.Items.Add(regionItem);
                if (s3Bkt!=null && string.Equals(s3Bkt.RegionName, region.SystemName, StringComparison.Ordinal)) {
                    rgEndpoint = regionItem;
                }
            }
            this.tbName.Text = s3Bkt?.Name ?? string.Empty;
            this.tbDescription.Text = s3Bkt?.Description ?? string.Empty;
            this.tbKeyName.Text = s3Bkt?.KeyName ?? string.Empty;
            this.tbKeySecret.Password = s3Bkt?.KeySecret ?? string.Empty;
            this.cmbBucket.Text = s3Bkt?.BucketName ?? string.Empty;
            // A stored region missing from the SDK's list is kept as typed text, so
            // GetSelectedRegion still returns it unchanged.
            if (rgEndpoint != null) {
                this.cmbRegion.SelectedItem = rgEndpoint;
            } else if (s3Bkt != null) {
                this.cmbRegion.Text = s3Bkt.RegionName;
            }
            // Handlers are attached only after the fields are filled, so loading the stored values
            // does not count as an edit.
            this.tbName.TextChanged += this.Content_Changed;
            this.tbDescription.TextChanged += this.Content_Changed;
            this.tbKeyName.TextChanged += this.Content_Changed;
            this.tbKeySecret.PasswordChanged += this.Content_Changed;
            this.cmbBucket.SelectionChanged += this.Content_Changed;
            // A name typed into either editable box raises no SelectionChanged, so the text change
            // of its edit box marks the entry changed as well. Their templates are applied first,
            // because applying one copies the loaded text into the edit box.
            this.cmbBucket.ApplyTemplate();
            this.cmbRegion.ApplyTemplate();
            this.cmbBucket.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler(this.Content_Changed));
            this.cmbRegion.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler(this.Content_Changed));
            // Choosing a region both reloads the bucket list and marks the entry changed.
            this.cmbRegion.SelectionChanged += this.CmbRegion_SelectionChanged;
        }
        private void CmbRegion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The finally marks the entry changed even when the refresh throws one of the
            // exceptions it rethrows.
            try {
                this.OnRefreshBucketList();
            } finally {
                this.Content_Changed(sender, e);
            }
        }
        protected override void CopyData(CtrlItemBase originalItemCtrl, string newName)
        {
            this.ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlS3Bucket));
            var originalS3Bucket = (CtrlS3Bucket)originalItemCtrl;
            // The copy gets newName. The other fields, the secret included, are taken from the
            // duplicated control's current inputs, unsaved edits included.
            this.tbName.Text = newName;
            this.tbDescription.Text = originalS3Bucket.tbDescription.Text;
            this.tbKeyName.Text = originalS3Bucket.tbKeyName.Text;
            this.tbKeySecret.Password = originalS3Bucket.tbKeySecret.Password;
            // Region is copied as text, not as the selected item.
            this.cmbRegion.Text = originalS3Bucket.cmbRegion.Text;
            this.cmbBucket.Text = originalS3Bucket.cmbBucket.Text;
        }
        internal override string CurrentNameInEditor {
            get {
                return this.tbName.Text;
            }
        }
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            this.OnRefreshBucketList();
        }
        private void OnRefreshBucketList()
        {
            var strRegion = this.GetSelectedRegion();
            try {
                // The client is built from the key name and secret as entered, not as saved, so a
                // refresh uses the current inputs.
                using (var s3 = new AmazonS3Client(this.tbKeyName.Text, this.tbKeySecret.Password, RegionEndpoint.GetBySystemName(strRegion))) {
                    // Only the async form is offered on .NET; the call waits for it as the synchronous one did.
                    var lstS3Buckets = s3.ListBucketsAsync().GetAwaiter().GetResult().Buckets;
                    // The list is cleared only after the call returns, so a failed call leaves the
                    // previous bucket names in place.
                    this.cmbBucket.Items.Clear();
                    for (int iRun = 0; iRun < lstS3Buckets.Count; ++iRun) {
                        this.cmbBucket.Items.Add(lstS3Buckets[iRun].BucketName);
                    }
                }
            } catch (Exception ex) {
                // ex is passed by reference, so the message below reports whatever exception the
                // helper leaves in it. throw; rethrows the exception that was first caught.
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
                    throw;
                }
                UiUtil.MsgBoxError(
                    UiUtil.GetWindow(this),
                    string.Format(BakExApplication.GetLocStr("Amazon_S3_errorContent"), ex.GetType().Name, ex.Message),
                    BakExApplication.GetLocStr("Amazon_S3_errorTitle")
                );
            }
        }
        /// <summary>
        /// Exceptions are not caught here, so the caller learns from success or failure whether the
        /// keys, region and bucket work. MaxKeys of 1 limits the listing to at most one object, and
        /// the result is discarded.
        /// </summary>
        internal void TestCurrentS3Bucket()
        {
            var strRegion = this.GetSelectedRegion();
            var strBucket = this.GetSelectedBucket();
            using (var s3 = new AmazonS3Client(this.tbKeyName.Text, this.tbKeySecret.Password, RegionEndpoint.GetBySystemName(strRegion))) {
                s3.ListObjectsV2Async(new ListObjectsV2Request() { BucketName = strBucket, MaxKeys = 1 }).GetAwaiter().GetResult();
            }
        }
        /// <summary>
        /// When a check fails, this shows an error, focuses the field and returns null. The checks
        /// run in order: valid id, then field lengths, then name clash. Name, key name and secret
        /// need at least one character, while description, region and bucket may be empty.
        /// </summary>
        internal AwsS3Bucket TryBuildCurrentS3Bucket(Dictionary<string, bool> dicPreviousNames)
        {
            var strNameTest = this.tbName.Text;
            var strDescriptionTest = this.tbDescription.Text;
            var strKeyName = this.tbKeyName.Text;
            var strKeySecret = this.tbKeySecret.Password;
            var strRegion = this.GetSelectedRegion();
            var strBucket = this.GetSelectedBucket();
            if (!Util.IsIdValid(strNameTest, 1)) {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Item_errInvalidNameDetails"), BakExApplication.GetLocStr("Ctrl_S3Bucket_errInvalidName"));
                BakExPage.SetCtrlFocus(this.tbName, true);
                return null;
            }
            if (!BakExPage.IsUiTextOk(this.tbName, strNameTest, 1, SettingsNamedObject.MaxLen_Name, this.txtName)
                || !BakExPage.IsUiTextOk(this.tbDescription, strDescriptionTest, 0, SettingsNamedObject.MaxLen_Description, this.txtDescription)
                || !BakExPage.IsUiTextOk(this.tbKeyName, strKeyName, 1, AwsS3Bucket.MaxLen_KeyName, this.txtKeyName)
                || !BakExPage.IsUiTextOk(this.tbKeySecret, strKeySecret, 1, AwsS3Bucket.MaxLen_KeySecret, this.txtKeySecret)
                || !BakExPage.IsUiTextOk(this.cmbRegion, strRegion, 0, AwsS3Bucket.MaxLen_RegionName, this.txtRegion)
                || !BakExPage.IsUiTextOk(this.cmbBucket, strBucket, 0, AwsS3Bucket.MaxLen_BucketName, this.txtBucket)
                ) {
                return null;
            }
            // Only the keys of dicPreviousNames are checked, and their bool values play no part.
            if (dicPreviousNames.ContainsKey(strNameTest)) {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_S3Bucket_errDuplicateName"), BakExApplication.GetLocStr("Ctrl_S3Bucket_errInvalidName"));
                BakExPage.SetCtrlFocus(this.tbName, true);
                return null;
            }
            if (!this.HasChanges && this.OriginalObject != null) {
                // No changes (and original object is not null), return original unchanged object
                return (AwsS3Bucket)this.OriginalObject;
            }
            // A new entry gets its id from the UniqueIdManager of the settings held by the page
            // that hosts this control.
            if (this.OriginalObject == null) {
                // Create the object
                return new AwsS3Bucket(((BakExPage)UiUtil.GetPage(this)).SettingsCurrent.UniqueIdManager, strNameTest, strDescriptionTest, strKeyName, strKeySecret, strRegion, strBucket, true);
            } else {
                // Update the object
                return ((AwsS3Bucket)this.OriginalObject).SetData(strNameTest, strDescriptionTest, strKeyName, strKeySecret, strRegion, strBucket, true);
            }
        }
        private string GetSelectedRegion()
        {
            // When an item is selected, its SystemName is returned instead of the box text.
            // Otherwise the typed text is returned as it is, possibly empty.
            var strRegion = this.cmbRegion.Text;
            var selectedItem = this.cmbRegion.SelectedItem as UiObjectWrapper<RegionEndpoint>;
            if (selectedItem!=null) {
                strRegion = selectedItem.Value.SystemName;
            }
            return strRegion;
        }
        private string GetSelectedBucket()
        {
            // A bucket name selected from the refreshed list wins. Otherwise the typed text is
            // used, which may be empty.
            var strBucket = this.cmbBucket.Text;
            var strItem = this.cmbBucket.SelectedItem as string;
            if (strItem != null) {
                strBucket = strItem;
            }
            return strBucket;
        }
    }
}
