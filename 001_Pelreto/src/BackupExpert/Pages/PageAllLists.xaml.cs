/*
 * Shows the configured lists as item controls and handles deleting one. Loading fills the list
 * control from the lists in the current settings. The list control is pointed at the edit-list
 * page for adding and editing. Deleting a list that sources use needs the user's consent. It first
 * strips every source path that uses the list, then removes the control, then deletes the list
 * from the settings by its internal id.
 */
namespace Pelreto.BackupExpert.Pages
{
	using Pelreto.BackupExpert.Data;
	using Pelreto.Shared;
	using System.Collections.Generic;
	using System.Windows;

	public sealed partial class PageAllLists : BakExPage
	{
        public PageAllLists() {
			InitializeComponent();
			FixContent();

			lstLists.ItemBtnDeleteClick += this.BtnListDelete_Click;
			lstLists.AddAndEditNavigationTarget = typeof(PageEditList);
			}

		private void Page_Loaded(object sender, RoutedEventArgs e) {
			this.ShowCustomButton1("Page_Lists_txtBtnAddList", true);

			// Page_Loaded can run more than once for the same page instance, so the control is
			// emptied before it is refilled.
			lstLists.Clear();
			lstLists.Initialize(
				typeof(CtrlList),
				"Page_Lists_txtInfo",
				null,
				null,
				"Page_Lists_txtBtnAddList",
				SettingsCurrent.Lists);

			IsPageLoaded = true;
		}

		protected override void OnCustom1Click() {
			lstLists.Fire_AddItem(this, this.BuildEventArgs(this, null));
		}

		private void BtnListDelete_Click(object sender, RoutedEventArgs e) {
			// Returns when another handler already marked this routed event handled, so one click
			// deletes once.
			if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
				return;
			}

			CtrlList listCtrl = (CtrlList)sender;

			// SetAllSources and DeleteListById return new settings that are chained through this
			// local. SettingsCurrent is assigned only at the end.
			Settings currentSettings = this.SettingsCurrent;

			// remove list from the paths of the backup sources using it
			if (listCtrl.OriginalObject != null) {
				ulong containingSourceCount = 0; // not used here
				ulong containingTaskCount = 0; // not used here

				int useCount = currentSettings.GetListUseCountByName(listCtrl.OriginalObject.Name, out containingSourceCount, out containingTaskCount);

				if (useCount > 0) {
					// Declining aborts the whole delete and leaves both the UI and the settings
					// untouched.
					if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("Page_Lists_msgUsedDelete_Content"), useCount.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture)), BakExApplication.GetLocStr("Page_Lists_msgUsed_Title"))) {
						return;
					}

					// The copy lets each affected source be replaced by index with the result of
					// SetPaths.
					List<BackupSource> allBakSources = new List<BackupSource>(currentSettings.Sources);

					for (int jobIndex = 0; jobIndex < allBakSources.Count; jobIndex++) {
						BackupSource currentJob = allBakSources[jobIndex];

						if (currentJob.IsListUsed(listCtrl.OriginalObject.Name)) {
							var jobPathsTmp = new List<SourcePath>(currentJob.Paths);
							// Walks backwards so RemoveAt does not shift paths still to be
							// checked. For example, removing index 2 of 4 leaves indices 0 and 1
							// where they were.
							for (int pathIndex = jobPathsTmp.Count - 1; pathIndex >= 0; pathIndex--) {
								if (jobPathsTmp[pathIndex].IsListUsed(listCtrl.OriginalObject.Name)) {
									jobPathsTmp.RemoveAt(pathIndex);
								}
							}
							allBakSources[jobIndex] = currentJob.SetPaths(new RoArr<SourcePath>(jobPathsTmp));
						}
					}

					currentSettings = currentSettings.SetAllSources(allBakSources);
				}
			}

			// remove list from UI
			lstLists.RemoveItem(listCtrl);

			// remove list from settings
			if (listCtrl.OriginalObject != null) {
				// The settings are only changed when the list's id is present in AllObjectsById.
				if (currentSettings.AllObjectsById.ContainsKey(listCtrl.OriginalObject.InternalId)) {
					this.SettingsCurrent = currentSettings.DeleteListById(listCtrl.OriginalObject.InternalId);
				}
			}
		}
	}
}
