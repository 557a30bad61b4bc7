using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using Pelreto.BackupExpert.Data;
using static Pelreto.BackupExpert.Data.TaskAction;
using static Pelreto.BackupExpert.Data.Timing;
using Pelreto.BackupExpert.UI;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;

// WARNING TWO-WAY-BINDING: This screen does NOT do two-way binding since it does not relate to actual
//   parameters as a regular dialog, but applies a local copy (backup task) and only uses that on OnApply,
//   so we copy parameters manually here in the UI events (and in code behind too mostly cancel and such).

namespace Pelreto.BackupExpert.Pages {
  /// <summary>Interaction logic for PageEditTask.xaml</summary>
  public sealed partial class PageEditTask : BakExPage {
    #region Page

    private enum Tab {
      All,
      General,
      Sources,
      ActBefore,
      Targets,
      ActAfter,
      Schedule,
    }

    // Reused for all simulations.
    private static DateTime dtSimStart;
    private static DateTime dtSimStop;

    private Tab tabActive;

    private readonly Action dlgTab_General;
    private readonly Action dlgTab_Sources;
    private readonly Action dlgTab_ActBefore;
    private readonly Action dlgTab_Targets;
    private readonly Action dlgTab_ActAfter;
    private readonly Action dlgTab_Schedule;

    // Old and updated copy inside an Undo/Redo Stack for this dialog.
    private BackupTask taskParam;

    /// <summary>
    /// This is null when a new task is being created.
    /// </summary>
    internal BackupTask TaskParam {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return taskParam; }
    }
    
    public PageEditTask() {
      // GUI events...
      InitializeComponent();

      // UI fixes...
      FixContent();
      BakExResources.SetLargerFont(lblGeneral, lblName);
      BakExResources.SetDeepColorsCtrl(brdGeneral); // Color slightly different inside the panel (not root page)

      // Item builders call these delegates on invalid input so that the tab holding the bad item
      // becomes visible.
      dlgTab_General = () => EnsureTabVisible(Tab.General);
      dlgTab_Sources = () => EnsureTabVisible(Tab.Sources);
      dlgTab_ActBefore = () => EnsureTabVisible(Tab.ActBefore);
      dlgTab_Targets = () => EnsureTabVisible(Tab.Targets);
      dlgTab_ActAfter = () => EnsureTabVisible(Tab.ActAfter);
      dlgTab_Schedule = () => EnsureTabVisible(Tab.Schedule);

      // Custom buttons in lower right (Simulate is the same everywhere, so manage it once here)...
      lstSchedule.Custom1 += BtnSimulate_Click;
      // The simulate button belongs to the whole schedule list, so it is wired once here and not
      // for each item.
      lstSchedule.ShowCustomButtons(BakExApplication.GetLocStr("Page_Task_txtBtnSimulate"), null);
    }

    // WARNING: Values are loaded from the actual storable classes when ANY of the tabs are activated,
    //   including the options that are not visible when asking for a different tab.
    private void Page_Loaded(object sender, RoutedEventArgs e) {
      // Enum based combos...
      cmbDateAndTime.Items.Clear();

      // ReSharper disable JoinDeclarationAndInitializer
      // ReSharper disable ConvertToConstant.Local
      // ReSharper disable RedundantExplicitParamsArrayCreation // (or unnecessary allocation message)
      var choCurrent = new UiObjectWrapper<DtChoice>(DtChoice.Current, BakExApplication.GetLocStr("Page_TaskAction_DntCurrent"));
      var choPrevious = new UiObjectWrapper<DtChoice>(DtChoice.Previous, BakExApplication.GetLocStr("Page_TaskAction_DntPrevious"));
      var choFirst = new UiObjectWrapper<DtChoice>(DtChoice.First, BakExApplication.GetLocStr("Page_TaskAction_DntFirst"));
      var choForce = new UiObjectWrapper<DtChoice>(DtChoice.ForceFirstOnAll, BakExApplication.GetLocStr("Page_TaskAction_DntForceFirst"));

      cmbDateAndTime.Items.Add(choCurrent);
      cmbDateAndTime.Items.Add(choPrevious);
      cmbDateAndTime.Items.Add(choFirst);
      cmbDateAndTime.Items.Add(choForce);
      // ReSharper restore RedundantExplicitParamsArrayCreation
      // ReSharper restore ConvertToConstant.Local
      // ReSharper restore JoinDeclarationAndInitializer

      if (taskParam != null) {
        // Since the user is editing an existing item, only show the general tab...
        ActivateTab(Tab.General);

        // Basic values that are directly copied...
        tbName.Text = taskParam.Name;
        tbDescription.Text = taskParam.Description;
        tbMaxFailCount.Text = taskParam.MaxFailCount.ToString("N0", CultureInfo.CurrentUICulture);

        // Still basic values, but nullable CheckBox...
        cbNotifyOnStart.SafeSetChecked(taskParam.NotifOnStart.WillShowToastAlways);
        cbNotifyOnFinish.SafeSetChecked(taskParam.NotifOnFinish.WillShowToastAlways);
        cbEnabled.SafeSetChecked(taskParam.Enabled);
        cbInJumpList.SafeSetChecked(taskParam.InJumpList);
        cbDeleteAfterBackup.SafeSetChecked(taskParam.DeleteAfterBackup);
        cbAccurateProgress.SafeSetChecked(taskParam.AccurateProgress);

        // Escoger origen de Date And Time...
        switch (taskParam.DateAndTime) {
          case DtChoice.Current: cmbDateAndTime.SelectedItem = choCurrent; break;
          case DtChoice.Previous: cmbDateAndTime.SelectedItem = choPrevious; break;
          case DtChoice.First: cmbDateAndTime.SelectedItem = choFirst; break;
          case DtChoice.ForceFirstOnAll: cmbDateAndTime.SelectedItem = choForce; break;
          default:
            throw new CodeException("AATA");
        }
      }
      else {
        // Defaults if not editing, OnApply will just save btnOk for a NEW task... 
        ActivateTab(Tab.All);

        // A new task starts with a failure count of 10000, formatted the same way it is parsed on
        // save.
        tbMaxFailCount.Text = 10000.ToString("N0", CultureInfo.CurrentUICulture);
        cmbDateAndTime.SelectedItem = choCurrent;
      }

      // List of backup sources...
      lstSources.Clear();
      lstSources.Initialize(
        typeof(CtrlTaskSource), null, "Page_Task_txtSources", "Page_Task_txtNoSources", "Page_Task_btnAddSource",
        taskParam?.Sources.TryGetIList()
      );

      // List of actions to perform before/after...
      lstActionsBefore.Clear();
      lstActionsBefore.Initialize(
        typeof(CtrlTaskAction), null, "Page_Task_txtActionsBefore", "Page_Task_txtNoActionsBefore", "Page_Task_btnAddActionBefore",
        taskParam?.ActionsBefore.TryGetIList()
      );

      lstActionsAfter.Clear();
      lstActionsAfter.Initialize(
        typeof(CtrlTaskAction), null, "Page_Task_txtActionsAfter", "Page_Task_txtNoActionsAfter", "Page_Task_btnAddActionAfter",
        taskParam?.ActionsAfter.TryGetIList()
      );

      // Where to send the sources processed via before actions and backup sources...
      lstTargets.Clear();
      lstTargets.Initialize(
        typeof(CtrlTaskTarget), null, "Page_Task_txtTargets", "Page_Task_txtNoTargets", "Page_Task_btnAddTarget",
        taskParam?.Targets.TryGetIList()
      );

      // Times at which to do the backup...
      lstSchedule.Clear();
      lstSchedule.Initialize(
        typeof(CtrlScheduledRun), null, "Page_Task_txtSchedule", "Page_Task_txtNoSchedule", "Page_Task_txtBtnAddScheduledRun",
        taskParam?.Timing.Intervals.TryGetIList()
      );

      // Automatically set from the source list if there is more than one...
      ApplyNeedsSubfolder();

      // Automatically set from action lists...
      ApplyForceDt();

      // Warnings especial to this page, change title header if dialog changes...
      // Hook parent events after OnNavigatedTo (assumed always executed before Page_Loaded), set in XAML.
      tbName.TextChanged += BakExPage_Changed;
      tbDescription.TextChanged += BakExPage_Changed;
      tbMaxFailCount.TextChanged += BakExPage_Changed;
      cmbDateAndTime.SelectionChanged += CmbDateAndTime_SelectionChanged;
      cbEnabled.AddEventHandlers(BakExPage_Changed);
      cbNotifyOnStart.AddEventHandlers(BakExPage_Changed);
      cbNotifyOnFinish.AddEventHandlers(BakExPage_Changed);
      cbInJumpList.AddEventHandlers(BakExPage_Changed);
      cbDeleteAfterBackup.AddEventHandlers(BakExPage_Changed);
      cbAccurateProgress.AddEventHandlers(BakExPage_Changed);

      lstSources.ItemsChanged += Sources_Changed;
      lstSources.ItemContentChanged += BakExPage_Changed;
      lstSources.ItemBtnSimulateClick += BtnSourceSimulate_Click;

      lstActionsBefore.ItemsChanged += Actions_Changed;
      lstActionsBefore.ItemContentChanged += BakExPage_Changed;

      lstActionsAfter.ItemsChanged += Actions_Changed;
      lstActionsAfter.ItemContentChanged += BakExPage_Changed;

      lstTargets.ItemsChanged += BakExPage_Changed;
      lstTargets.ItemContentChanged += BakExPage_Changed;

      lstSchedule.ItemsChanged += BakExPage_Changed;
      lstSchedule.ItemContentChanged += BakExPage_Changed;
      lstSchedule.ItemBtnSimulateClick += BtnScheduledRunSimulate_Click;

      IsPageLoaded = true;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e) {
      base.OnNavigatedTo(e);
      // A null parameter means a new task is being created. Page_Loaded relies on this having run
      // first.
      taskParam = (BackupTask) GetNavParameter(e);
      // The task is taken as the settings this page loaded hold it: after "No" to the task list's
      // save prompt an unsaved copy is not there, and the page opens as for a new task instead of
      // on an object its Save cannot replace.
      taskParam = SettingsCurrent.TryGetObjectById<BackupTask>(taskParam?.InternalId ?? 0);
      // A new task, with no navigation parameter, can always be discarded.
      canDiscardAlways = taskParam == null;
      CheckEnableDiscardButton();
    }

    #endregion

    #region Tabs

    private void BtnProps_All_Click(object sender, RoutedEventArgs e) {
      ActivateTab(Tab.All);
    }

    private void BtnProps_General_Click(object sender, RoutedEventArgs e) {
      ActivateTab(Tab.General);
    }

    private void BtnProps_Sources_Click(object sender, RoutedEventArgs e) {
      ActivateTab(Tab.Sources);
    }

    private void BtnProps_ActBefore_Click(object sender, RoutedEventArgs e) {
      ActivateTab(Tab.ActBefore);
    }

    private void BtnProps_Targets_Click(object sender, RoutedEventArgs e) {
      ActivateTab(Tab.Targets);
    }

    private void BtnProps_ActAfter_Click(object sender, RoutedEventArgs e) {
      ActivateTab(Tab.ActAfter);
    }

    private void BtnProps_Schedule_Click(object sender, RoutedEventArgs e) {
      ActivateTab(Tab.Schedule);
    }

    /// <summary>
    /// This sets the selected header background and the visibility of each panel. An unknown tab
    /// throws.
    /// </summary>
    private void ActivateTab(Tab tab) {
      tabActive = tab;

      // Deselect all tabs at once visually, then show the selected one...
      var brushSel = (Brush) BakExResources.Get(BakExResourceId.Brush_Back_HeaderSelect);
      // Every panel is collapsed unless All is chosen. The switch below then shows the one that
      // belongs to the chosen tab.
      var visBase = tab == Tab.All ? Visibility.Visible : Visibility.Collapsed;

      pnlGeneral.Visibility = visBase;
      lstSources.Visibility = visBase;
      lstActionsBefore.Visibility = visBase;
      lstTargets.Visibility = visBase;
      lstActionsAfter.Visibility = visBase;
      lstSchedule.Visibility = visBase;

      brdProps_All.Background = null;
      brdProps_General.Background = null;
      brdProps_Sources.Background = null;
      brdProps_ActBefore.Background = null;
      brdProps_Targets.Background = null;
      brdProps_ActAfter.Background = null;
      brdProps_Schedule.Background = null;
      switch (tab) {
        // All is only shown when creating a new item...
        case Tab.All: {
          brdProps_All.Background = brushSel;
          break;
        }

        case Tab.General: {
          brdProps_General.Background = brushSel;
          pnlGeneral.Visibility = Visibility.Visible;
          break;
        }

        case Tab.Sources: {
          brdProps_Sources.Background = brushSel;
          lstSources.Visibility = Visibility.Visible;
          break;
        }

        case Tab.ActBefore: {
          brdProps_ActBefore.Background = brushSel;
          lstActionsBefore.Visibility = Visibility.Visible;
          break;
        }

        case Tab.Targets: {
          brdProps_Targets.Background = brushSel;
          lstTargets.Visibility = Visibility.Visible;
          break;
        }

        case Tab.ActAfter: {
          brdProps_ActAfter.Background = brushSel;
          lstActionsAfter.Visibility = Visibility.Visible;
          break;
        }

        case Tab.Schedule: {
          brdProps_Schedule.Background = brushSel;
          lstSchedule.Visibility = Visibility.Visible;
          break;
        }

        default:
          throw new CodeException("ABOK");
      }
    }

    private void EnsureTabVisible(Tab tab) {
      // While All is shown, every panel is already visible, so the page does not switch to a
      // single tab.
      if (tabActive == Tab.All || tabActive == tab) {
        return;
      }

      ActivateTab(tab);
    }

    #endregion

    #region Events on sources and actions to manage other settings

    /// <summary>
    /// Every source is told whether it needs a subfolder, which is true only when there are two or
    /// more sources.
    /// </summary>
    private void ApplyNeedsSubfolder() {
      var items = lstSources.ItemCount;
      var need = items > 1;
      for (var ix = 0; ix < items; ix++) {
        ((CtrlTaskSource) lstSources.GetItem(ix)).SetNeedsSubfolder(need);
      }
    }

    /// <summary>
    /// Every before and after action gets the same force-first flag, taken from the date and time
    /// choice.
    /// </summary>
    private void ApplyForceDt() {
      // This cast relies on a selected item. Page_Loaded always selects one in both branches
      // before it first calls this method, or it throws.
      var force = ((UiObjectWrapper<DtChoice>) cmbDateAndTime.SelectedItem).Value == DtChoice.ForceFirstOnAll;
      var items = lstActionsBefore.ItemCount;
      for (var ix = 0; ix < items; ix++) {
        ((CtrlTaskAction) lstActionsBefore.GetItem(ix)).SetForceFirstOnAll(force);
      }

      items = lstActionsAfter.ItemCount;
      for (var ix = 0; ix < items; ix++) {
        ((CtrlTaskAction) lstActionsAfter.GetItem(ix)).SetForceFirstOnAll(force);
      }
    }

    private void CmbDateAndTime_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      ApplyForceDt();
      BakExPage_Changed(sender, e);
    }

    private void Sources_Changed(object sender, RoutedEventArgs e) {
      ApplyNeedsSubfolder();
      BakExPage_Changed(sender, e);
    }

    private void Actions_Changed(object sender, RoutedEventArgs e) {
      ApplyForceDt();
      BakExPage_Changed(sender, e);
    }

    private void BtnSourceSimulate_Click(object sender, RoutedEventArgs e) {
      if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
        return;
      }

      // A null result means the builder has already reported the problem and switched to the
      // Sources tab.
      var itemSrc = ((CtrlTaskSource) sender).TryBuildCurrentTaskSource(dlgTab_Sources);
      if (itemSrc == null) {
        // TryBuild... already opened the required dialog...
        return;
      }

      // Create a simulation object, get correct simulation type based on parameter and simulate...
      var bs = itemSrc.TryGetBackupSource(SettingsCurrent);
      if (bs != null) {
        // This adds a respective single page to the undo/redo navigation stack...
        PageAllSources.SimulateSource(this, bs);
      }
      else {
        // Although AFAIK TryBuild...() should take care of this alone...
        UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Task_errInvalidBackupSource"));
      }
    }

    #endregion

    #region Simulation

    private void ResetSimDlgDataIfNeeded() {
      // Check if this is the first simulation ever, then use now plus a week...
      if (dtSimStart.Equals(default(DateTime))) {
        dtSimStart = DateTime.Now;
        dtSimStop = dtSimStart.AddDays(7);

        // Start from zeroed seconds, up to previous minute...
        dtSimStart = new DateTime(dtSimStart.Year, dtSimStart.Month, dtSimStart.Day, dtSimStart.Hour, dtSimStart.Minute, 0);
        dtSimStop = new DateTime(dtSimStop.Year, dtSimStop.Month, dtSimStop.Day, dtSimStop.Hour, dtSimStop.Minute, 0);
      }
    }

    private void BtnSimulate_Click(object sender, RoutedEventArgs e) {
      if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
        return;
      }

      try {
        ResetSimDlgDataIfNeeded();

        // The dialog shows a single date, this combines both...
        var dlg = new DlgScheduleSimInput();
        dlg.SetData(dtSimStart, dtSimStop);
        // When the dialog is not accepted, nothing is simulated and the stored dates stay
        // unchanged.
        if (!UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg)) {
          return; // Probably a cancel click on inputting the start and stop of the result...
        }

        // The dates are stored only after the dialog is accepted, so a cancel keeps the previous
        // window for the next simulation.
        dtSimStart = dlg.Start;
        dtSimStop = dlg.Stop;

        var intervalCount = lstSchedule.ItemCount;
        var interval = new Interval[intervalCount];
        for (var ix = 0; ix < intervalCount; ix++) {
          // One interval that cannot be built stops the whole simulation. The delegate lets the
          // item switch to the Schedule tab so the error can be seen.
          var intItem = ((CtrlScheduledRun) lstSchedule.GetItem(ix)).TryBuildCurrentInterval(dlgTab_Schedule);
          if (intItem == null) {
            return;
          }

          interval[ix] = intItem;
        }

        // Do the simulation... (show up to 1000 results)
        var lstRuns = new List<DateTime>(1024);

        var tsSlotSize = TimeSpan.FromMinutes(1.0);
        // Starting every entry at DateTime.MinValue means no interval has run before the simulated
        // window begins.
        var lastExecution = new DateTime[interval.Length];
        for (var ix = 0; ix < interval.Length; ix++) {
          lastExecution[ix] = DateTime.MinValue;
        }

        var dtSimPoint = dtSimStart;
        // Each pass checks the one-minute slot ending at dtSimPoint, from dtSimPoint minus a
        // minute up to dtSimPoint, against every interval. A start of 10:00 and a stop of 10:03
        // give four points, 10:00, 10:01, 10:02 and 10:03, because the stop is inclusive. A hit
        // records the slot end, not the aligned start that the interval returned.
        while (dtSimPoint <= dtSimStop && lstRuns.Count <= 1000) {
          for (var ixInterval = 0; ixInterval < interval.Length; ixInterval++) {
            // Get the slot ending at dtSimPoint, and check if the interval has a run inside it...
            var lastSlotStart = dtSimPoint - tsSlotSize;

            // Each interval keeps its own last execution, so two intervals that hit the same slot
            // add the same time to the list twice.
            // As in TaskManager's timing thread, an interval with UtcStart gets the slot in UTC;
            // its last execution stays on that clock, and the run is listed in local time.
            var curStart = interval[ixInterval].UtcStart
              ? interval[ixInterval].GetNextAlignedStart(lastExecution[ixInterval], lastSlotStart.ToUniversalTime(), dtSimPoint.ToUniversalTime())
              : interval[ixInterval].GetNextAlignedStart(lastExecution[ixInterval], lastSlotStart, dtSimPoint);
            if (curStart != null) {
              lastExecution[ixInterval] = (DateTime) curStart;
              lstRuns.Add(dtSimPoint);
              // The check comes after the Add, so the list can hold 1001 entries at this point.
              // The initial capacity of 1024 keeps the list from growing, and ShowSimResults
              // passes 1000 as the limit.
              if (lstRuns.Count > 1000) {
                break;
              }
            }
          }

          dtSimPoint += tsSlotSize;
        }

        // Show results...
        ShowSimResults(lstRuns);
      }
      catch (Exception ex) {
        if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
          throw;
        }

        UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
      }
    }

    private void BtnScheduledRunSimulate_Click(object sender, RoutedEventArgs e) {
      if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) {
        return;
      }

      try {
        ResetSimDlgDataIfNeeded();

        // The dialog shows a single date, this combines both...
        var dlg = new DlgScheduleSimInput();
        dlg.SetData(dtSimStart, dtSimStop);

        if (!UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg)) {
          return; // Probably a cancel click on inputting the start and stop of the result...
        }

        dtSimStart = dlg.Start;
        dtSimStop = dlg.Stop;

        var interval = ((CtrlScheduledRun) sender).TryBuildCurrentInterval(dlgTab_Schedule);
        if (interval == null) {
          return;
        }

        // Do the simulation... (show up to 1000 results)
        var lstRuns = new List<DateTime>(1024);

        var tsSlotSize = TimeSpan.FromMinutes(1.0);
        var lastExecution = DateTime.MinValue;
        var dtSimPoint = dtSimStart;

        // This is the same one-minute slot walk as the whole-schedule simulation, but for the
        // single interval that raised the event.
        while (dtSimPoint <= dtSimStop) {
          // Get the slot ending at dtSimPoint, and check if the interval has a run inside it...
          var lastSlotStart = dtSimPoint - tsSlotSize;

          var curStart = interval.UtcStart
            ? interval.GetNextAlignedStart(lastExecution, lastSlotStart.ToUniversalTime(), dtSimPoint.ToUniversalTime())
            : interval.GetNextAlignedStart(lastExecution, lastSlotStart, dtSimPoint);
          if (curStart != null) {
            lastExecution = (DateTime) curStart;
            lstRuns.Add(dtSimPoint);
            if (lstRuns.Count > 1000) {
              break;
            }
          }

          dtSimPoint += tsSlotSize;
        }

        // Show results...
        ShowSimResults(lstRuns);
      }
      catch (Exception ex) {
        if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
          throw;
        }

        UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
      }
    }

    private void ShowSimResults(List<DateTime> lstRuns) {
      var dlg = new DlgSingleSimResults();
      dlg.SetData(lstRuns, 1000);
      UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg);
    }

    #endregion

    #region Internal events

    /// <summary>
    /// This returns false and moves focus to the first invalid control. Validation stops at the
    /// first failure.
    /// </summary>
    internal override bool OnSave() {
      // General tab...
      var reNameValue = tbName.Text;
      var reDescValue = tbDescription.Text;

      // Shareable functions to check a name is valid and does not exist already with at least 1 character...
      if (!Util.IsIdValid(reNameValue, 1)) {
        UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Item_errInvalidNameDetails"), BakExApplication.GetLocStr("Page_Task_errInvalidName"));
        SetCtrlFocus(dlgTab_General, tbName, true);
        return false;
      }
      // The name must be 1 to 256 characters long and the description 0 to 1024.
      if (!IsUiTextOk(tbName, reNameValue, 1, SettingsNamedObject.MaxLen_Name, lblName, dlgTab_General, null) ||
          !IsUiTextOk(tbDescription, reDescValue, 0, SettingsNamedObject.MaxLen_Description, lblDescription, dlgTab_General, null)) {
        return false; 
      }

      var settingsTmp = SettingsCurrent;
      // A name that already exists is allowed only when it belongs to the task being edited,
      // matched by InternalId. A new task, where taskParam is null, always fails on a name that
      // already exists.
      if (settingsTmp.AllObjectsByName.TryGetValue(reNameValue, out var bnoOther) && bnoOther != null) {
        // Another object with the same name exists, check if it is the object being edited (parameter would be non-null),
        //   in case the UI is not yet finished updating the name while we edit all the time (test lags somewhere else).
        if (taskParam == null || taskParam.InternalId != bnoOther.InternalId) {
          // Duplicate name error, do the usual...
          UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Task_errDuplicateName"), BakExApplication.GetLocStr("Page_Task_errInvalidName"));
          SetCtrlFocus(dlgTab_General, tbName, true);
          return false;
        }
      }

      var enumDnt = ((UiObjectWrapper<DtChoice>) cmbDateAndTime.SelectedItem).Value;
      ShipAssert.TestCode(
        enumDnt == DtChoice.Current || enumDnt == DtChoice.Previous ||
        enumDnt == DtChoice.First || enumDnt == DtChoice.ForceFirstOnAll,
        "AASZ"
      );

      // All sources, actions, targets tabs...
      var nSrcCount = lstSources.ItemCount;
      var arrSrc = new BackupTask.Source[nSrcCount];
      for (var ixSource = 0; ixSource < nSrcCount; ixSource++) {
        var itmSource = ((CtrlTaskSource) lstSources.GetItem(ixSource)).TryBuildCurrentTaskSource(dlgTab_Sources);
        if (itmSource == null) {
          return false; // The method already shows an error dialog...
        }

        arrSrc[ixSource] = itmSource;
      }

      // Hide subfolder copying if only one source...
      if (arrSrc.Length == 1) {
        // A single source gets an empty subfolder. This matches ApplyNeedsSubfolder, which asks
        // for a subfolder only when there is more than one source.
        arrSrc[0] = arrSrc[0].SetSubfolder(string.Empty);
      }

      // Action lists, copy them...
      var nActCount = lstActionsBefore.ItemCount;
      var arrActBefore = new TaskAction[nActCount];
      for (var ixAction = 0; ixAction < nActCount; ixAction++) {
        var itmAction = ((CtrlTaskAction) lstActionsBefore.GetItem(ixAction)).TryBuildCurrentTaskAction(dlgTab_ActBefore);
        if (itmAction == null) {
          return false; // The method already shows an error dialog...
        }

        arrActBefore[ixAction] = itmAction;
      }

      nActCount = lstActionsAfter.ItemCount;
      var arrActAfter = new TaskAction[nActCount];
      for (var ixAction = 0; ixAction < nActCount; ixAction++) {
        var itmAction = ((CtrlTaskAction) lstActionsAfter.GetItem(ixAction)).TryBuildCurrentTaskAction(dlgTab_ActAfter);
        if (itmAction == null) {
          return false; // The method already shows an error dialog...
        }

        arrActAfter[ixAction] = itmAction;
      }

      // Copy targets list from UI to new object...
      var nTargetCount = lstTargets.ItemCount;
      var arrTgt = new TaskTarget[nTargetCount];
      for (var ixTarget = 0; ixTarget < nTargetCount; ixTarget++) {
        var itmTarget = ((CtrlTaskTarget) lstTargets.GetItem(ixTarget)).TryBuildCurrentTaskTarget(dlgTab_Targets);
        if (itmTarget == null) {
          return false; // The method already shows an error dialog...
        }

        arrTgt[ixTarget] = itmTarget;
      }

      // Copy schedule from UI to the new object...
      var intervalCount = lstSchedule.ItemCount;
      var interval = new Interval[intervalCount];
      for (var ix = 0; ix < intervalCount; ix++) {
        interval[ix] = ((CtrlScheduledRun) lstSchedule.GetItem(ix)).TryBuildCurrentInterval(dlgTab_Schedule);
        if (interval[ix] == null) {
          return false;
        }
      }

      uint msKeepTryingFile = BackupTask.Default_RetryFile; // retries wait at most four seconds per file, 30 seconds in total
      uint msKeepTryingTotal = BackupTask.Default_RetryTotal;

      // The count is parsed with the same culture that Page_Loaded uses to format it with "N0".
      // NumberStyles.Number accepts the group separators, so text like "10,000" round-trips.
      // Negative values are rejected and zero is accepted.
      if (!long.TryParse(tbMaxFailCount.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var maxFail) || maxFail < 0) {
        UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Task_errInvalidMaxFailCountDetails"), BakExApplication.GetLocStr("Page_Task_errInvalidMaxFailCount"));
        SetCtrlFocus(dlgTab_General, tbMaxFailCount, true);
        return false;
      }

      var enabled = cbEnabled.SafeGetChecked(false);
      var showNotifyOnStart = cbNotifyOnStart.SafeGetChecked(false);
      var showNotifyOnFinish = cbNotifyOnFinish.SafeGetChecked(false);
      var inJumpList = cbInJumpList.SafeGetChecked(false);
      var deleteAfterBackup = cbDeleteAfterBackup.SafeGetChecked(false);
      var accurateProgress = cbAccurateProgress.SafeGetChecked(false);

      // Create/assign parameters and run or show error...
      var newScheduleData = new Timing(settingsTmp.UniqueIdManager, new RoArr<Interval>(interval));

      var newNotifOnStart = new BackupTask.Notification(showNotifyOnStart ? BackupTask.NotificationFlags.AllTheTime : BackupTask.NotificationFlags.Never, BackupTask.NotificationFlags.Never, BackupTask.NotificationFlags.Never, 0L, string.Empty, string.Empty, string.Empty, string.Empty);
      var newNotifOnError = new BackupTask.Notification(showNotifyOnFinish ? BackupTask.NotificationFlags.AllTheTime : BackupTask.NotificationFlags.Never, BackupTask.NotificationFlags.Never, BackupTask.NotificationFlags.Never, 0L, string.Empty, string.Empty, string.Empty, string.Empty);

      var reJumpCat = new[] {"/"};

      // Check if there are problems with source Paths, which we do not want to load/check earlier, since
      //   they have to be created on task execution, and maybe not even exist...
      var warn = UiWarnings.UiNeeds.NONE;
      // Only simple sources are checked, and only their first path, once for the folder and once
      // for the file pattern. The warn flags accumulate through ref across all calls.
      foreach (var sourceX in arrSrc) {
        if (sourceX.IsSimplePath) { // Only simple sources...
          BakExPage.UiThreadWarnings.CheckShowNeedsSomething(null, this, sourceX.BkSource.Paths[0].FolderPath, null, sourceX.BkSource.FlagsFolders, OverwritePolicy.DoNotOverwrite, false, false, ref warn);
          BakExPage.UiThreadWarnings.CheckShowNeedsSomething(null, this, sourceX.BkSource.Paths[0].FilePattern, null, sourceX.BkSource.FlagsFiles, OverwritePolicy.DoNotOverwrite, false, false, ref warn);
        }
      }

      foreach (var target in arrTgt) {
        // Only file system targets get path warnings, using each target's own overwrite policy.
        if (target.TargetType == TargetType.FileSystem) {
          BakExPage.UiThreadWarnings.CheckShowNeedsSomething(null, this, target.PathFolder, null, target.FlagsFolders, target.OverwritePolicy, target.EncryptedOrCompressed, true, ref warn);
          BakExPage.UiThreadWarnings.CheckShowNeedsSomething(null, this, target.PathFile, null, target.FlagsFiles, target.OverwritePolicy, target.EncryptedOrCompressed, true, ref warn);
        }
      }
      

      if (taskParam != null) {
        // Undo/Redo aware...
        var taskNew = taskParam.SetData(
          reNameValue, reDescValue, enumDnt,
          msKeepTryingFile, msKeepTryingTotal, maxFail, enabled,
          inJumpList, deleteAfterBackup, accurateProgress,
          newScheduleData, newNotifOnStart, newNotifOnError, new RoArr<string>(reJumpCat),
          new RoArr<BackupTask.Source>(arrSrc),
          new RoArr<TaskAction>(arrActBefore), new RoArr<TaskAction>(arrActAfter), new RoArr<TaskTarget>(arrTgt)
        );

        // SetData returns the same instance when nothing differs, so the settings are left
        // untouched and only the change state is refreshed.
        if (ReferenceEquals(taskParam, taskNew)) {
          // Nothing really changed...
          UpdateChangedStateAndButtons();
          return true;
        }

        // Editing must keep the task's identity, because the replacement is looked up by the old
        // InternalId.
        ShipAssert.TestCode(taskParam.TaskUid.Equals(taskNew.TaskUid), "AAFY");
        settingsTmp = settingsTmp.ReplaceTaskById(taskNew, taskParam.InternalId);
      }
      else {
        // This could generate an unlikely random duplicate, check
        BackupTask newTask = null;
        // A new task is built again until its TaskUid does not collide with any existing task.
        do {
          newTask = new BackupTask(
            settingsTmp.UniqueIdManager,
            reNameValue, reDescValue, enumDnt,
            msKeepTryingFile, msKeepTryingTotal, maxFail, enabled,
            inJumpList, deleteAfterBackup, accurateProgress,
            newScheduleData, newNotifOnStart, newNotifOnError, new RoArr<string>(reJumpCat),
            new RoArr<BackupTask.Source>(arrSrc),
            new RoArr<TaskAction>(arrActBefore), new RoArr<TaskAction>(arrActAfter), new RoArr<TaskTarget>(arrTgt)
          );
        } while (settingsTmp.TasksByUid.ContainsKey(newTask.TaskUid));

        settingsTmp = settingsTmp.AddTask(newTask);
      }

      // The settings are replaced only here, after every check has passed. Each early return false
      // leaves SettingsCurrent as it was.
      SettingsCurrent = settingsTmp;
      return base.OnSave();
    }

    #endregion
  }
}
