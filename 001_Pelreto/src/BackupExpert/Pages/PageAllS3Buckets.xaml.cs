/*
 * Edits the Amazon S3 buckets stored in the settings. The constructor routes list and item changes
 * to BakExPage_Changed and each item's test and delete buttons to the handlers here. Page_Loaded
 * rebuilds the list from SettingsCurrent.AwsS3Buckets, and OnSave writes every editor back. Test
 * tries the bucket as currently entered. Delete asks before removing a bucket that tasks still use
 * and clears their references first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Pelreto;
using Pelreto.Shared;
using Pelreto.BackupExpert;
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.Pages;

using Microsoft.Win32;

namespace Pelreto.BackupExpert.Pages {
    public sealed partial class PageAllS3Buckets : BakExPage {

        public PageAllS3Buckets() {
            this.InitializeComponent();
            this.FixContent();
            this.lstBuckets.ItemsChanged += new RoutedEventHandler(this.BakExPage_Changed);
            // Edits inside an item mark the page as changed, not only adding or removing items.
            this.lstBuckets.ItemContentChanged += new RoutedEventHandler(this.BakExPage_Changed);
            this.lstBuckets.ItemBtnTestClick += new RoutedEventHandler(this.BtnS3BucketTest_Click);
            this.lstBuckets.ItemBtnDeleteClick += new RoutedEventHandler(this.BtnS3BucketDelete_Click);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            this.ShowCustomButton1("Page_S3Buckets_txtBtnAddS3Bucket", true);
            // Cleared before Initialize so a repeated load does not keep old items.
            this.lstBuckets.Clear();
            this.lstBuckets.Initialize(typeof(CtrlS3Bucket), "Page_S3Buckets_txtInfo", null, null, "Page_S3Buckets_txtBtnAddS3Bucket", this.SettingsCurrent.AwsS3Buckets);
            this.IsPageLoaded = true;
        }

        // Builds every item from its editor, stores the whole list in the settings and saves.
        internal override bool OnSave() {
            return this.SetAllFromEditors<AwsS3Bucket, CtrlS3Bucket>(this.lstBuckets, (ctrl, names) => ctrl.TryBuildCurrentS3Bucket(names), (settings, items) => settings.SetAllAwsS3Buckets(items))
                && base.OnSave();
        }

        /// <summary>
        /// The custom button labelled in Page_Loaded adds an item through the list.
        /// </summary>
        protected override void OnCustom1Click() {
            this.lstBuckets.Fire_AddItem(this, this.BuildEventArgs(this, null));
        }

        private void BtnS3BucketTest_Click(object sender, RoutedEventArgs e) {
            // Returns early when the helper reports the event as already handled, so one click is
            // acted on once.
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
                return;
            }
            try {
                CtrlS3Bucket s3BucketCtrl = (CtrlS3Bucket)sender;
                // Throws when the bucket cannot be reached, so the OK message appears only on
                // success.
                s3BucketCtrl.TestCurrentS3Bucket();
                UiUtil.MsgBoxOk(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_S3Buckets_msgConnectionOk_Content"), BakExApplication.GetLocStr("Page_S3Buckets_msgConnectionOk_Title"));
            } catch (Exception exc) {
                if (Pelreto.Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc)) {
                    throw;
                }
                // The error text receives the exception's type name and its message as the two
                // format arguments.
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("Amazon_S3_errorContent"), exc.GetType().Name, exc.Message), BakExApplication.GetLocStr("Amazon_S3_errorTitle"));
            }
        }

        private void BtnS3BucketDelete_Click(object sender, RoutedEventArgs e) {
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
                return;
            }
            CtrlS3Bucket s3BucketCtrl = (CtrlS3Bucket)sender;
            Settings sett_rev = this.SettingsCurrent;
            // A bucket without OriginalObject has nothing in the settings to check and is only
            // removed from the list.
            if (s3BucketCtrl.OriginalObject != null) {
                ulong object_id = 0;
                // Counts uses of this bucket's InternalId; the out id is not used. The count is
                // shown with culture digit grouping, e.g. 1234 as "1,234".
                int cnt_usage = sett_rev.GetDbObjectUseCount(s3BucketCtrl.OriginalObject.InternalId, out object_id);
                if (cnt_usage > 0) {
                    if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("Page_S3Buckets_msgUsed_Content"), cnt_usage.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture)), BakExApplication.GetLocStr("Page_S3Buckets_msgUsed_Title"))) {
                        // Answering No leaves both the list and the settings untouched.
                        return;
                    } else {
                        // Each task is replaced by what ClearDbObjectIdIfUsed returns for this
                        // bucket; SetAllTasks yields a new Settings kept in sett_rev.
                        List<BackupTask> tasks = new List<BackupTask>(sett_rev.Tasks);
                        for (int i = 0; i < tasks.Count; ++i) {
                            tasks[i] = tasks[i].ClearDbObjectIdIfUsed(s3BucketCtrl.OriginalObject);
                        }
                        sett_rev = sett_rev.SetAllTasks(tasks);
                    }
                }
            }
            this.lstBuckets.RemoveItem(s3BucketCtrl);
            if (s3BucketCtrl.OriginalObject != null) {
                // The entry is deleted only while its id is still present, and SettingsCurrent is
                // replaced only in this branch.
                if (sett_rev.AllObjectsById.ContainsKey(s3BucketCtrl.OriginalObject.InternalId)) {
                    SettingsCurrent = sett_rev.DeleteAwsS3BucketById(s3BucketCtrl.OriginalObject.InternalId);
                }
            }
        }
    }
}
