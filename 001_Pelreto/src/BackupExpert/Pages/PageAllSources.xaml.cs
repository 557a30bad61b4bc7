/*
 * Lists the backup sources as item controls with simulate and delete actions, and sends adding and
 * editing to the edit-source page. Simulating preprocesses one source against the current settings
 * and the current time. It then shows the resulting items in a dialog given MaxSimResults as its
 * limit. Deleting a source that tasks use needs the user's consent. It clears the source from
 * those tasks, then removes the control and the settings entry.
 */
namespace Pelreto.BackupExpert.Pages
{
	using Pelreto.BackupExpert.Data;
	using Pelreto.BackupExpert.TaskManagement;
	using Pelreto.Shared;
	using Pelreto.Shared.FileSystem;
	using System;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;

	public sealed partial class PageAllSources : BakExPage
	{
		/// <summary>
		/// Limit handed to the results dialog's SetData together with the simulated items.
		/// </summary>
		private const int MaxSimResults = 1000; // 1.000

		public PageAllSources() {
			InitializeComponent();
			FixContent();

			lstBakSources.ItemBtnSimulateClick += this.BtnSourceSimulate_Click;
			lstBakSources.ItemBtnDeleteClick += this.BtnSourceDelete_Click;
			lstBakSources.AddAndEditNavigationTarget = typeof(PageEditSource);
		}


		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			this.ShowCustomButton1("Page_Sources_txtBtnAddSource", true);

			lstBakSources.Clear();
			lstBakSources.Initialize(
				typeof(CtrlSource),
				null,
				null,
				null,
				"Page_Sources_txtBtnAddSource",
				SettingsCurrent.Sources);

			IsPageLoaded = true;
		}

		protected override void OnCustom1Click()
		{
			lstBakSources.Fire_AddItem(this, this.BuildEventArgs(this, null));
		}


		/// <summary>
		/// Static and internal, so any BakExPage host can run the same simulation for a source.
		/// Failures are shown as an exception box unless the Util check says they must propagate.
		/// </summary>
		internal static void SimulateSource(BakExPage pageHost, BackupSource source)
		{
			try {
				// Uses the host's current settings, no task (null) and DateTimePair.Now, so each
				// call can yield different items as time passes.
				List<PelretoItemInfo> simItems = TaskRun.PreProcessSource(pageHost.SettingsCurrent, null, source, DateTimePair.Now);
				// Runs after preprocessing finishes and before the modal dialog opens. It is
				// skipped when preprocessing throws.
				pageHost.RestorePointer();
				DlgSingleSimResults dlg = new DlgSingleSimResults();
				dlg.SetData(simItems, MaxSimResults);
				UiUtil.ShowDialog(UiUtil.GetWindow(pageHost), dlg);
			}
			catch (Exception ex) {
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
					throw;
				}
				else {
					UiUtil.MsgBoxException(UiUtil.GetWindow(pageHost), ex);
				}
			}
		}

		private void BtnSourceSimulate_Click(object sender, RoutedEventArgs e)
		{
			if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
				return;
			}

			// Simulates the object the control was created from. If OriginalObject is null, the
			// cast yields null, and that null is passed on.
			BackupSource currentSource = (BackupSource)((CtrlSource)sender).OriginalObject;

			SimulateSource(this, currentSource);
		}

		private void BtnSourceDelete_Click(object sender, RoutedEventArgs e)
		{
			if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
				return;
			}

			CtrlSource sourceCtrl = (CtrlSource)sender;

			Settings currentSettings = this.SettingsCurrent;

			// delete source from used backup tasks
			if (sourceCtrl.OriginalObject != null) {
				ulong containingTaskCount = 0; // not used here

				// Gives the number of uses reported in the confirmation prompt, which is formatted
				// N0 in the current UI culture.
				int useCount = currentSettings.GetDbObjectUseCount(sourceCtrl.OriginalObject.InternalId, out containingTaskCount);

				if (useCount > 0) {
					if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("Page_Sources_msgUsed_Content"), useCount.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture)), BakExApplication.GetLocStr("Page_Sources_msgUsed_Title"))) {
						return;
					}

					List<BackupTask> allBakTasks = new List<BackupTask>(currentSettings.Tasks);

					for (int taskIndex = 0; taskIndex < allBakTasks.Count; taskIndex++) {
						// Each task is replaced by the result of ClearDbObjectIdIfUsed for this
						// source.
						allBakTasks[taskIndex] = allBakTasks[taskIndex].ClearDbObjectIdIfUsed(sourceCtrl.OriginalObject);
					}

					currentSettings = currentSettings.SetAllTasks(allBakTasks);
				}
			}

			// remove source from UI
			lstBakSources.RemoveItem(sourceCtrl);

			// remove source from settings
			if (sourceCtrl.OriginalObject != null) {
				// SettingsCurrent, including the task changes above, is only assigned when the
				// source's id is present in AllObjectsById.
				if (currentSettings.AllObjectsById.ContainsKey(sourceCtrl.OriginalObject.InternalId)) {
					this.SettingsCurrent = currentSettings.DeleteSourceById(sourceCtrl.OriginalObject.InternalId);
				}
			}
		}
	}
}
