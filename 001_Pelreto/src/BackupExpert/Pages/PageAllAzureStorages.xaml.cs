/*
 * Edits the list of Azure storage connections held in the settings. The constructor routes list
 * and item changes to BakExPage_Changed, and each item's test and delete buttons to the handlers
 * here. Page_Loaded rebuilds the list from SettingsCurrent.AzureStorages on every load. OnSave
 * writes every editor's connection back. Deleting an item can clear its references from backup
 * tasks and replaces SettingsCurrent with a revision that lacks it.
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
    public sealed partial class PageAllAzureStorages : BakExPage {

        public PageAllAzureStorages() {
            this.InitializeComponent();
            this.FixContent();
            // Adding or removing items and editing an item's fields both mark the page as changed.
            this.lstStorage.ItemsChanged += new RoutedEventHandler(this.BakExPage_Changed);
            this.lstStorage.ItemContentChanged += new RoutedEventHandler(this.BakExPage_Changed);
            this.lstStorage.ItemBtnTestClick += new RoutedEventHandler(this.BtnAzureStorageTest_Click);
            this.lstStorage.ItemBtnDeleteClick += new RoutedEventHandler(this.BtnAzureStorageDelete_Click);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            this.ShowCustomButton1("Page_AzureStorages_txtBtnAddAzureStorage", true);
            // The list is cleared before Initialize so a repeated load does not keep old items.
            this.lstStorage.Clear();
            this.lstStorage.Initialize(typeof(CtrlAzureStorage), "Page_AzureStorages_txtInfo", null, null, "Page_AzureStorages_txtBtnAddAzureStorage", this.SettingsCurrent.AzureStorages);
            this.IsPageLoaded = true;
        }

        // Builds every item from its editor, stores the whole list in the settings and saves.
        internal override bool OnSave() {
            return this.SetAllFromEditors<AzureStorage, CtrlAzureStorage>(this.lstStorage, (ctrl, names) => ctrl.TryBuildCurrentAzureStorage(names), (settings, items) => settings.SetAllAzureStorages(items))
                && base.OnSave();
        }

        /// <summary>
        /// The custom button labelled in Page_Loaded adds an item through the list.
        /// </summary>
        protected override void OnCustom1Click() {
            this.lstStorage.Fire_AddItem(this, this.BuildEventArgs(this, null));
        }

        private void BtnAzureStorageTest_Click(object sender, RoutedEventArgs e) {
            // Returns early when the helper reports the event as already handled, so one click is
            // acted on once.
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
                return;
            }
            try {
                CtrlAzureStorage azureStorageCtrl = (CtrlAzureStorage)sender;
                // The test throws on failure, so the OK message is reached only on success; the
                // error box shows the exception's type name and message.
                azureStorageCtrl.TestCurrentAzureStorage();
                UiUtil.MsgBoxOk(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_AzureStorages_msgConnectionOk_Content"), BakExApplication.GetLocStr("Page_AzureStorages_msgConnectionOk_Title"));
            } catch (Exception exc) {
                if (Pelreto.Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc)) {
                    throw;
                }
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("Microsoft_AzureStorage_errorContent"), exc.GetType().Name, exc.Message), BakExApplication.GetLocStr("Microsoft_AzureStorage_errorTitle"));
            }
        }

        private void BtnAzureStorageDelete_Click(object sender, RoutedEventArgs e) {
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
                return;
            }
            CtrlAzureStorage azureStorageCtrl = (CtrlAzureStorage)sender;
            Settings sett_rev = this.SettingsCurrent;
            // An item without OriginalObject has nothing in the settings to check and is only
            // removed from the list.
            if (azureStorageCtrl.OriginalObject != null) {
                ulong object_id = 0;
                // The number of uses of this storage's InternalId is shown in the prompt with
                // culture grouping, e.g. 1234 as "1,234" under an English UI culture; the out id
                // is not used here.
                int cnt_usage = sett_rev.GetDbObjectUseCount(azureStorageCtrl.OriginalObject.InternalId, out object_id);
                if (cnt_usage > 0) {
                    if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("Page_AzureStorages_msgUsed_Content"), cnt_usage.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture)), BakExApplication.GetLocStr("Page_AzureStorages_msgUsed_Title"))) {
                        // Answering No leaves both the list and the settings untouched.
                        return;
                    } else {
                        // Each task is replaced by what ClearDbObjectIdIfUsed returns for this
                        // storage. SetAllTasks then yields a new Settings that is kept in
                        // sett_rev.
                        List<BackupTask> tasks = new List<BackupTask>(sett_rev.Tasks);
                        for (int i = 0; i < tasks.Count; ++i) {
                            tasks[i] = tasks[i].ClearDbObjectIdIfUsed(azureStorageCtrl.OriginalObject);
                        }
                        sett_rev = sett_rev.SetAllTasks(tasks);
                    }
                }
            }
            this.lstStorage.RemoveItem(azureStorageCtrl);
            if (azureStorageCtrl.OriginalObject != null) {
                // The entry is deleted only while its id is still present, and SettingsCurrent is
                // replaced only in this branch.
                if (sett_rev.AllObjectsById.ContainsKey(azureStorageCtrl.OriginalObject.InternalId)) {
                    SettingsCurrent = sett_rev.DeleteAzureStorageById(azureStorageCtrl.OriginalObject.InternalId);
                }
            }
        }
    }
}
