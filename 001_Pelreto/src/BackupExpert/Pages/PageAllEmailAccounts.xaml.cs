/*
 * Edits the e-mail accounts stored in the settings. It uses the same list handling as the other
 * connection pages but has no test button. Page_Loaded fills the list from
 * SettingsCurrent.EmailAccounts and OnSave writes every editor back. Deleting an account that
 * tasks still use asks first, clears those task references, then removes the account from both the
 * list and the settings.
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
    public sealed partial class PageAllEmailAccounts : BakExPage {

        public PageAllEmailAccounts() {
            this.InitializeComponent();
            this.FixContent();
            // Both list changes and edits inside an item mark the page as changed.
            this.lstEmails.ItemsChanged += new RoutedEventHandler(this.BakExPage_Changed);
            this.lstEmails.ItemContentChanged += new RoutedEventHandler(this.BakExPage_Changed);
            this.lstEmails.ItemBtnDeleteClick += new RoutedEventHandler(this.BtnEmailDelete_Click);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            this.ShowCustomButton1("Page_Emails_txtBtnAddEmailAccount", true);
            // Cleared before Initialize so a repeated load does not keep old items.
            this.lstEmails.Clear();
            // No info text key is passed here, unlike the storage and bucket pages.
            this.lstEmails.Initialize(typeof(CtrlEmailAccount), null, null, null, "Page_Emails_txtBtnAddEmailAccount", this.SettingsCurrent.EmailAccounts);
            this.IsPageLoaded = true;
        }

        // Builds every item from its editor, stores the whole list in the settings and saves.
        internal override bool OnSave() {
            return this.SetAllFromEditors<EmailAccount, CtrlEmailAccount>(this.lstEmails, (ctrl, names) => ctrl.TryBuildCurrentEmail(names), (settings, items) => settings.SetAllEmailAccounts(items))
                && base.OnSave();
        }

        protected override void OnCustom1Click() {
            this.lstEmails.Fire_AddItem(this, this.BuildEventArgs(this, null));
        }

        private void BtnEmailDelete_Click(object sender, RoutedEventArgs e) {
            // Returns early when the helper reports the event as already handled.
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
                return;
            }
            CtrlEmailAccount emailAccountCtrl = (CtrlEmailAccount)sender;
            Settings sett_rev = this.SettingsCurrent;
            // An account without OriginalObject has nothing in the settings to check and is only
            // removed from the list.
            if (emailAccountCtrl.OriginalObject != null) {
                ulong object_id = 0;
                int cnt_usage = sett_rev.GetDbObjectUseCount(emailAccountCtrl.OriginalObject.InternalId, out object_id);
                if (cnt_usage > 0) {
                    // The prompt shows the use count with culture digit grouping; answering No
                    // cancels the whole delete.
                    if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("Page_Emails_msgUsed_Content"), cnt_usage.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture)), BakExApplication.GetLocStr("Page_Emails_msgUsed_Title"))) {
                        return;
                    } else {
                        // Each task is replaced by the value ClearDbObjectIdIfUsed returns for
                        // this account, and the new list goes into a new Settings via SetAllTasks.
                        List<BackupTask> tasks = new List<BackupTask>(sett_rev.Tasks);
                        for (int i = 0; i < tasks.Count; ++i) {
                            tasks[i] = tasks[i].ClearDbObjectIdIfUsed(emailAccountCtrl.OriginalObject);
                        }
                        sett_rev = sett_rev.SetAllTasks(tasks);
                    }
                }
            }
            this.lstEmails.RemoveItem(emailAccountCtrl);
            if (emailAccountCtrl.OriginalObject != null) {
                // The settings are changed only while the id is still present; otherwise
                // SettingsCurrent is left as it was.
                if (sett_rev.AllObjectsById.ContainsKey(emailAccountCtrl.OriginalObject.InternalId)) {
                    SettingsCurrent = sett_rev.DeleteEmailAccountById(emailAccountCtrl.OriginalObject.InternalId);
                }
            }
        }
    }
}
