/*
 * Edits the FTP connections stored in the settings. The constructor routes list and item changes
 * to BakExPage_Changed and each item's test and delete buttons to the handlers here. Page_Loaded
 * rebuilds the list from SettingsCurrent.FtpConnections, and OnSave writes every editor back. Test
 * tries the connection as currently entered. Delete asks before removing a connection that tasks
 * still use and clears their references first.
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
    public sealed partial class PageAllFtpConnections : BakExPage {

        public PageAllFtpConnections() {
            this.InitializeComponent();
            this.FixContent();
            this.lstFtps.ItemsChanged += new RoutedEventHandler(this.BakExPage_Changed);
            // Edits inside an item mark the page as changed as well as adding or removing items.
            this.lstFtps.ItemContentChanged += new RoutedEventHandler(this.BakExPage_Changed);
            this.lstFtps.ItemBtnTestClick += new RoutedEventHandler(this.BtnFtpTest_Click);
            this.lstFtps.ItemBtnDeleteClick += new RoutedEventHandler(this.BtnFtpDelete_Click);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            this.ShowCustomButton1("Page_Ftps_txtBtnAddFtpConnection", true);
            // Cleared before Initialize so a repeated load does not keep old items.
            this.lstFtps.Clear();
            this.lstFtps.Initialize(typeof(CtrlFtpConnection), null, null, null, "Page_Ftps_txtBtnAddFtpConnection", this.SettingsCurrent.FtpConnections);
            this.IsPageLoaded = true;
        }

        // Builds every item from its editor, stores the whole list in the settings and saves.
        internal override bool OnSave() {
            return this.SetAllFromEditors<FtpConnection, CtrlFtpConnection>(this.lstFtps, (ctrl, names) => ctrl.TryBuildCurrentFtp(names), (settings, items) => settings.SetAllFtpConnections(items))
                && base.OnSave();
        }

        /// <summary>
        /// The custom button labelled in Page_Loaded adds an item through the list.
        /// </summary>
        protected override void OnCustom1Click() {
            this.lstFtps.Fire_AddItem(this, this.BuildEventArgs(this, null));
        }

        private void BtnFtpTest_Click(object sender, RoutedEventArgs e) {
            // Returns early when the helper reports the event as already handled, so one click is
            // acted on once.
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
                return;
            }
            try {
                CtrlFtpConnection ftpConnectionCtrl = (CtrlFtpConnection)sender;
                // Throws when the connection fails, so the OK message appears only on success.
                ftpConnectionCtrl.TestCurrentFtpConnection();
                UiUtil.MsgBoxOk(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Ftps_msgConnectionOk_Content"), BakExApplication.GetLocStr("Page_Ftps_msgConnectionOk_Title"));
            } catch (Exception exc) {
                if (Pelreto.Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc)) {
                    throw;
                }
                // The failure text receives the exception's type name and its message as the two
                // format arguments.
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("Page_Ftps_msgConnectionFail_Content"), exc.GetType().Name, exc.Message), BakExApplication.GetLocStr("Page_Ftps_msgConnectionFail_Title"));
            }
        }

        private void BtnFtpDelete_Click(object sender, RoutedEventArgs e) {
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
                return;
            }
            CtrlFtpConnection ftpConnectionCtrl = (CtrlFtpConnection)sender;
            Settings sett_rev = this.SettingsCurrent;
            // A connection without OriginalObject has nothing in the settings to check and is only
            // removed from the list.
            if (ftpConnectionCtrl.OriginalObject != null) {
                ulong object_id = 0;
                // Counts uses of this connection's InternalId; the out id is not used. The count
                // is shown with culture digit grouping, e.g. 1234 as "1,234".
                int cnt_usage = sett_rev.GetDbObjectUseCount(ftpConnectionCtrl.OriginalObject.InternalId, out object_id);
                if (cnt_usage > 0) {
                    if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("Page_Ftps_msgUsed_Content"), cnt_usage.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture)), BakExApplication.GetLocStr("Page_Ftps_msgUsed_Title"))) {
                        // Answering No leaves both the list and the settings untouched.
                        return;
                    } else {
                        // Each task is replaced by what ClearDbObjectIdIfUsed returns for this
                        // connection; SetAllTasks yields a new Settings kept in sett_rev.
                        List<BackupTask> tasks = new List<BackupTask>(sett_rev.Tasks);
                        for (int i = 0; i < tasks.Count; ++i) {
                            tasks[i] = tasks[i].ClearDbObjectIdIfUsed(ftpConnectionCtrl.OriginalObject);
                        }
                        sett_rev = sett_rev.SetAllTasks(tasks);
                    }
                }
            }
            this.lstFtps.RemoveItem(ftpConnectionCtrl);
            if (ftpConnectionCtrl.OriginalObject != null) {
                // The entry is deleted only while its id is still present, and SettingsCurrent is
                // replaced only in this branch.
                if (sett_rev.AllObjectsById.ContainsKey(ftpConnectionCtrl.OriginalObject.InternalId)) {
                    SettingsCurrent = sett_rev.DeleteFtpConnectionById(ftpConnectionCtrl.OriginalObject.InternalId);
                }
            }
        }
    }
}
