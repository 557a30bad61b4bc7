/*
 * Lists the configured SFTP servers as editable item controls and supports adding, connection
 * tests, deleting and saving. Changes to the item set or to any item's content are reported
 * through BakExPage_Changed. Saving builds a server from every editor and replaces the whole
 * server set in the settings before the base save runs. Deleting a server that tasks use needs the
 * user's consent. It clears the server's id from those tasks, then removes the control and the
 * server's settings entry.
 */
namespace Pelreto.BackupExpert.Pages
{
	using Pelreto.BackupExpert.Data;
	using Pelreto.Shared;
	using System;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;

	public sealed partial class PageAllSftpServers : BakExPage
	{
		public PageAllSftpServers() {
			InitializeComponent();
			FixContent();

			lstServers.ItemsChanged += this.BakExPage_Changed;
			lstServers.ItemContentChanged += this.BakExPage_Changed;
			lstServers.ItemBtnTestClick += this.BtnSftpServerTest_Click;
			lstServers.ItemBtnDeleteClick += this.BtnSftpServerDelete_Click;
		}

		private void Page_Loaded(object sender, RoutedEventArgs e) {
			this.ShowCustomButton1("Page_SftpServers_txtBtnAddSftpServer", true);

			// Emptied first so a repeated load does not add the servers a second time.
			lstServers.Clear();
			lstServers.Initialize(
				typeof(CtrlSftpServer),
				"Page_SftpServers_txtInfo",
				null,
				null,
				"Page_SftpServers_txtBtnAddSftpServer",
				SettingsCurrent.SftpServers);

			IsPageLoaded = true;
		}

		// Builds every item from its editor, stores the whole list in the settings and saves.
		internal override bool OnSave() {
			// The && short-circuits, so base.OnSave runs only when SetAllFromEditors returns true.
			// Otherwise OnSave reports false.
			return SetAllFromEditors<SftpServer, CtrlSftpServer>(lstServers, (ctrl, names) => ctrl.TryBuildCurrentSftpServer(names), (settings, items) => settings.SetAllSftpServers(items))
				&& base.OnSave();
		}

		protected override void OnCustom1Click()
		{
			lstServers.Fire_AddItem(this, this.BuildEventArgs(this, null));
		}

		private void BtnSftpServerTest_Click(object sender, RoutedEventArgs e)
		{
			// Stops when the routed event was already handled, so one click runs one test.
			if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
				return;
			}

			try {
				CtrlSftpServer currentServerCtrl = (CtrlSftpServer)sender;
				currentServerCtrl.TestCurrentSftpServer();
				// The success box is reached only if TestCurrentSftpServer returns without
				// throwing.
				UiUtil.MsgBoxOk(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_SftpServers_msgConnectionOk_Content"), BakExApplication.GetLocStr("Page_SftpServers_msgConnectionOk_Title"));
			}
			catch (Exception ex) {
				// ex is passed by ref, so the type name and message shown below may come from an
				// exception the helper put in its place.
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
					// A bare throw rethrows the originally caught exception with its stack trace,
					// not any replacement stored in ex.
					throw;
				}
				else {
					UiUtil.MsgBoxError(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("SFTP_errorContent"), ex.GetType().Name, ex.Message), BakExApplication.GetLocStr("SFTP_errorTitle"));
				}
			}
		}

		private void BtnSftpServerDelete_Click(object sender, RoutedEventArgs e)
		{
			if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
				return;
			}

			CtrlSftpServer sftpServerCtrl = (CtrlSftpServer)sender;

			Settings currentSettings = this.SettingsCurrent;

			// delete sftp server from used backup tasks
			if (sftpServerCtrl.OriginalObject != null) {
				ulong containingTaskCount = 0; // not used here

				// useCount is the number the confirmation text shows. It is formatted with group
				// separators in the current UI culture, for example 1234 becomes "1,234" in en-US.
				int useCount = currentSettings.GetDbObjectUseCount(sftpServerCtrl.OriginalObject.InternalId, out containingTaskCount);

				if (useCount > 0) {
					if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("Page_SftpServers_msgUsed_Content"), useCount.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture)), BakExApplication.GetLocStr("Page_SftpServers_msgUsed_Title"))) {
						return;
					}

					List<BackupTask> allBakTasks = new List<BackupTask>(currentSettings.Tasks);

					for (int taskIndex = 0; taskIndex < allBakTasks.Count; taskIndex++) {
						// Every task goes through ClearDbObjectIdIfUsed, and the returned task is
						// stored back in the copied list.
						allBakTasks[taskIndex] = allBakTasks[taskIndex].ClearDbObjectIdIfUsed(sftpServerCtrl.OriginalObject);
					}

					// Returns new settings that the deletion below builds on, so both changes
					// reach SettingsCurrent together.
					currentSettings = currentSettings.SetAllTasks(allBakTasks);
				}
			}

			// remove sftp server from UI
			lstServers.RemoveItem(sftpServerCtrl);

			// remove sftp server from settings
			if (sftpServerCtrl.OriginalObject != null) {
				// The delete only runs when the server's id is still present in AllObjectsById.
				if (currentSettings.AllObjectsById.ContainsKey(sftpServerCtrl.OriginalObject.InternalId)) {
					this.SettingsCurrent = currentSettings.DeleteSftpServerById(sftpServerCtrl.OriginalObject.InternalId);
				}
			}
		}
	}
}
