/*
 * Lets the user edit one TaskAction item: Initialize fills the combos with wrapped enum values and
 * with the other tasks from the current settings, loads the original action's values (or defaults
 * when there is none), and only then attaches the change handlers. The handlers switch the task,
 * exe and max-run-time panels and mark the item changed. TryBuildCurrentTaskAction reads the
 * controls back, validates text lengths, the max run time and the task choice, and returns the
 * unchanged original, a new TaskAction or the original's SetData result, or null after an error.
 * CopyData fills a duplicate from another instance, and SetForceFirstOnAll lets a caller lock the
 * date choice to First.
 */
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.UI;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Pelreto.BackupExpert.Pages
{

    /// <summary>
    /// Interaction logic for CtrlTaskAction.xaml
    /// </summary>
    public sealed partial class CtrlTaskAction : CtrlItemBase
    {
        /// <summary>
        /// Upper bound for the typed max run time, in whatever unit is selected. The converted time
        /// is checked again below against TaskAction.MaxDays_MaxRunTime, which large minute, hour or
        /// day values pass this check but exceed.
        /// </summary>
        private const double maxRunTimeValue = 2e9;

        /// <summary>
        /// Kept beyond Initialize because SetForceFirstOnAll must select this exact wrapper
        /// instance; the other wrappers stay local since only Initialize's switches need them.
        /// </summary>
        private UiObjectWrapper<TaskAction.DtChoice> itemDtFirst;

        public CtrlTaskAction()
        {
            // Chooses the base control's bottom buttons for this item: duplicate, delete and
            // ALL_MOVE, combined as flags.
            this.BottomButtons = ButtonIds.Duplicate | ButtonIds.Delete | ButtonIds.ALL_MOVE;
            this.InitializeComponent();
            this.FixContent();
        }


        protected override void Initialize()
        {
            // OriginalObject is null for an action that has no saved data yet; the null checks and
            // the else branch below handle that case.
            this.ShipAssertInitializeCalledCorrectly(typeof(TaskAction));

            TaskAction taskAction = (TaskAction)this.OriginalObject;

            // Each combo is cleared and refilled with fresh wrappers that pair an enum value with
            // its localized text; the wrapper references are kept so the switches further down can
            // select by instance.
            this.cmbActionType.Items.Clear();
            UiObjectWrapper<TaskAction.ActType> itemActRunTask = new UiObjectWrapper<TaskAction.ActType>(TaskAction.ActType.Task, BakExApplication.GetLocStr("Ctrl_TaskAction_RunTask"));
            UiObjectWrapper<TaskAction.ActType> itemActRunExe = new UiObjectWrapper<TaskAction.ActType>(TaskAction.ActType.Exe, BakExApplication.GetLocStr("Ctrl_TaskAction_RunExe"));
            UiObjectWrapper<TaskAction.ActType> itemActRunFile = new UiObjectWrapper<TaskAction.ActType>(TaskAction.ActType.File, BakExApplication.GetLocStr("Ctrl_TaskAction_RunFile"));
            this.cmbActionType.Items.Add(itemActRunTask);
            this.cmbActionType.Items.Add(itemActRunExe);
            this.cmbActionType.Items.Add(itemActRunFile);

            this.cmbDateAndTime.Items.Clear();
            UiObjectWrapper<TaskAction.DtChoice> itemDtCurrent = new UiObjectWrapper<TaskAction.DtChoice>(TaskAction.DtChoice.Current, BakExApplication.GetLocStr("Ctrl_TaskAction_DntCurrent"));
            UiObjectWrapper<TaskAction.DtChoice> itemDtPrevious = new UiObjectWrapper<TaskAction.DtChoice>(TaskAction.DtChoice.Previous, BakExApplication.GetLocStr("Ctrl_TaskAction_DntPrevious"));
            this.itemDtFirst = new UiObjectWrapper<TaskAction.DtChoice>(TaskAction.DtChoice.First, BakExApplication.GetLocStr("Ctrl_TaskAction_DntFirst"));
            this.cmbDateAndTime.Items.Add(itemDtCurrent);
            this.cmbDateAndTime.Items.Add(itemDtPrevious);
            this.cmbDateAndTime.Items.Add(this.itemDtFirst);

            this.cmbBeforeRun.Items.Clear();
            UiObjectWrapper<TaskAction.PreChoice> itemPreWaitRestart = new UiObjectWrapper<TaskAction.PreChoice>(TaskAction.PreChoice.IfRunning_WaitAndRestart, BakExApplication.GetLocStr("Ctrl_TaskAction_PreWaitRestart"));
            UiObjectWrapper<TaskAction.PreChoice> itemPreWaitDontRestart = new UiObjectWrapper<TaskAction.PreChoice>(TaskAction.PreChoice.IfRunning_WaitAndDontRestart, BakExApplication.GetLocStr("Ctrl_TaskAction_PreWaitDontRestart"));
            UiObjectWrapper<TaskAction.PreChoice> itemPreSkip = new UiObjectWrapper<TaskAction.PreChoice>(TaskAction.PreChoice.IfRunning_Skip, BakExApplication.GetLocStr("Ctrl_TaskAction_PreSkip"));
            UiObjectWrapper<TaskAction.PreChoice> itemPreStopRestart = new UiObjectWrapper<TaskAction.PreChoice>(TaskAction.PreChoice.IfRunning_StopAndRestart, BakExApplication.GetLocStr("Ctrl_TaskAction_PreStopRestart"));
            UiObjectWrapper<TaskAction.PreChoice> itemPreStopDontRestart = new UiObjectWrapper<TaskAction.PreChoice>(TaskAction.PreChoice.IfRunning_StopAndDontRestart, BakExApplication.GetLocStr("Ctrl_TaskAction_PreStopDontRestart"));
            this.cmbBeforeRun.Items.Add(itemPreWaitRestart);
            this.cmbBeforeRun.Items.Add(itemPreWaitDontRestart);
            this.cmbBeforeRun.Items.Add(itemPreSkip);
            this.cmbBeforeRun.Items.Add(itemPreStopRestart);
            this.cmbBeforeRun.Items.Add(itemPreStopDontRestart);

            this.cmbAfterRun.Items.Clear();
            UiObjectWrapper<TaskAction.PostChoice> itemPostDontWait = new UiObjectWrapper<TaskAction.PostChoice>(TaskAction.PostChoice.DontWait, BakExApplication.GetLocStr("Ctrl_TaskAction_PostDontWait"));
            UiObjectWrapper<TaskAction.PostChoice> itemPostWaitTillDone = new UiObjectWrapper<TaskAction.PostChoice>(TaskAction.PostChoice.WaitTillDone, BakExApplication.GetLocStr("Ctrl_TaskAction_PostWaitTillDone"));
            UiObjectWrapper<TaskAction.PostChoice> itemPostWaitMaxTimeAndStop = new UiObjectWrapper<TaskAction.PostChoice>(TaskAction.PostChoice.WaitMaxTimeAndStop, BakExApplication.GetLocStr("Ctrl_TaskAction_PostWaitMaxTimeStop"));
            UiObjectWrapper<TaskAction.PostChoice> itemPostWaitMaxTimeAndIgnore = new UiObjectWrapper<TaskAction.PostChoice>(TaskAction.PostChoice.WaitMaxTimeAndIgnore, BakExApplication.GetLocStr("Ctrl_TaskAction_PostWaitMaxTimeIgnore"));
            this.cmbAfterRun.Items.Add(itemPostDontWait);
            this.cmbAfterRun.Items.Add(itemPostWaitTillDone);
            this.cmbAfterRun.Items.Add(itemPostWaitMaxTimeAndStop);
            this.cmbAfterRun.Items.Add(itemPostWaitMaxTimeAndIgnore);

            this.cmbMaxRunTimeUnit.Items.Clear();
            UiObjectWrapper<TaskAction.PostUnit> itemMrtUnitSecond = new UiObjectWrapper<TaskAction.PostUnit>(TaskAction.PostUnit.Second, BakExApplication.GetLocStr("Ctrl_ScheduledRun_UnitPlural_Second"));
            UiObjectWrapper<TaskAction.PostUnit> itemMrtUnitMinute = new UiObjectWrapper<TaskAction.PostUnit>(TaskAction.PostUnit.Minute, BakExApplication.GetLocStr("Ctrl_ScheduledRun_UnitPlural_Minute"));
            UiObjectWrapper<TaskAction.PostUnit> itemMrtUnitHour = new UiObjectWrapper<TaskAction.PostUnit>(TaskAction.PostUnit.Hour, BakExApplication.GetLocStr("Ctrl_ScheduledRun_UnitPlural_Hour"));
            UiObjectWrapper<TaskAction.PostUnit> itemMrtUnitDay = new UiObjectWrapper<TaskAction.PostUnit>(TaskAction.PostUnit.Day, BakExApplication.GetLocStr("Ctrl_ScheduledRun_UnitPlural_Day"));
            this.cmbMaxRunTimeUnit.Items.Add(itemMrtUnitSecond);
            this.cmbMaxRunTimeUnit.Items.Add(itemMrtUnitMinute);
            this.cmbMaxRunTimeUnit.Items.Add(itemMrtUnitHour);
            this.cmbMaxRunTimeUnit.Items.Add(itemMrtUnitDay);

            // The id of the task being edited, or 0 when the parent page is not a PageEditTask or
            // has no TaskParam. The loop skips that task, so an action cannot point to its own
            // task; with id 0, only tasks whose InternalId is 0 are skipped.
            ulong taskInternalId = ((this.ParentList.ParentPage as PageEditTask)?.TaskParam?.InternalId) ?? 0;
            Settings settings = this.ParentList.ParentPage.SettingsCurrent;
            List<UiItemWrapper<BackupTask>> lst = new List<UiItemWrapper<BackupTask>>(settings.Tasks.Length);
            for (int i = 0; i < settings.Tasks.Length; i++)
            {
                BackupTask task = settings.Tasks[i];
                if (task.InternalId != taskInternalId)
                {
                    lst.Add(new UiItemWrapper<BackupTask>(task));
                }
            }
            // Sorted by name, ignoring case, with the invariant culture so the order does not
            // depend on the user's locale; for example 'beta' and 'Alpha' list as 'Alpha', 'beta'.
            lst.Sort((t1, t2) => string.Compare(t1.Value.Name, t2.Value.Name, StringComparison.InvariantCultureIgnoreCase));
            // ix stays -1 when the saved TaskId matches no listed task, leaving cmbTask with no
            // selection; TryBuildCurrentTaskAction then rejects a Task action until a task is
            // picked.
            int ix = -1;
            cmbTask.Items.Clear();
            for (int i = 0; i < lst.Count; i++)
            {
                UiItemWrapper<BackupTask> taskItem = lst[i];
                cmbTask.Items.Add(taskItem);
                if ((taskAction != null) && (taskAction.TaskId == taskItem.Value.InternalId))
                {
                    ix = i;
                }
            }
            if (ix >= 0)
            {
                this.cmbTask.SelectedIndex = ix;
            }

            // Reset first so a Task action, whose exe fields are not loaded below, shows blank
            // boxes.
            this.tbCommand.Text = string.Empty;
            this.tbArguments.Text = string.Empty;
            this.tbEnvVariables.Text = string.Empty;
            this.tbUserName.Text = string.Empty;
            this.tbUserPassword.Password = string.Empty;

            if (taskAction != null)
            {
                // Task actions show the task picker panel and hide the exe panel, Exe and File
                // actions the reverse; the max run time panel appears only for the two
                // wait-max-time choices, the same rules the handlers at the end apply.
                bool showActCtrls = taskAction.ActionType == TaskAction.ActType.Task;
                bool showMaxRunTime = (taskAction.AfterRun == TaskAction.PostChoice.WaitMaxTimeAndStop) || (taskAction.AfterRun == TaskAction.PostChoice.WaitMaxTimeAndIgnore);
                this.pnlTask.Visibility = showActCtrls ? Visibility.Visible : Visibility.Collapsed;
                this.pnlExe.Visibility = showActCtrls ? Visibility.Collapsed : Visibility.Visible;
                this.pnlMaxRunTime.Visibility = showMaxRunTime ? Visibility.Visible : Visibility.Collapsed;

                // Each switch maps a stored enum to its wrapper; a value outside the listed cases
                // throws a CodeException rather than leaving the combo without a selection, which
                // TryBuildCurrentTaskAction's casts rely on.
                switch (taskAction.ActionType)
                {
                    case TaskAction.ActType.Task:
                        this.cmbActionType.SelectedItem = itemActRunTask;
                        break;
                    case TaskAction.ActType.Exe:
                        this.cmbActionType.SelectedItem = itemActRunExe;
                        break;
                    case TaskAction.ActType.File:
                        this.cmbActionType.SelectedItem = itemActRunFile;
                        break;
                    default:
                        throw new CodeException("AASW");
                }

                // Exe and File actions share these fields; for a Task action they keep the empty
                // values set above.
                if (taskAction.ActionType != TaskAction.ActType.Task)
                {
                    this.tbCommand.Text = taskAction.Command;
                    this.tbArguments.Text = taskAction.Arguments;
                    this.tbEnvVariables.Text = taskAction.EnvVariables;
                    this.tbUserName.Text = taskAction.UserName;
                    this.tbUserPassword.Password = taskAction.UserPassword;
                }

                switch (taskAction.DateAndTime)
                {
                    case TaskAction.DtChoice.Current:
                        this.cmbDateAndTime.SelectedItem = itemDtCurrent;
                        break;
                    case TaskAction.DtChoice.Previous:
                        this.cmbDateAndTime.SelectedItem = itemDtPrevious;
                        break;
                    case TaskAction.DtChoice.First:
                        this.cmbDateAndTime.SelectedItem = this.itemDtFirst;
                        break;
                    default:
                        throw new CodeException("AASV");
                }

                switch (taskAction.BeforeRun)
                {
                    case TaskAction.PreChoice.IfRunning_WaitAndRestart:
                        this.cmbBeforeRun.SelectedItem = itemPreWaitRestart;
                        break;
                    case TaskAction.PreChoice.IfRunning_WaitAndDontRestart:
                        this.cmbBeforeRun.SelectedItem = itemPreWaitDontRestart;
                        break;
                    case TaskAction.PreChoice.IfRunning_Skip:
                        this.cmbBeforeRun.SelectedItem = itemPreSkip;
                        break;
                    case TaskAction.PreChoice.IfRunning_StopAndRestart:
                        this.cmbBeforeRun.SelectedItem = itemPreStopRestart;
                        break;
                    case TaskAction.PreChoice.IfRunning_StopAndDontRestart:
                        this.cmbBeforeRun.SelectedItem = itemPreStopDontRestart;
                        break;
                    default:
                        throw new CodeException("AASU");
                }

                switch (taskAction.AfterRun)
                {
                    case TaskAction.PostChoice.DontWait:
                        this.cmbAfterRun.SelectedItem = itemPostDontWait;
                        break;
                    case TaskAction.PostChoice.WaitTillDone:
                        this.cmbAfterRun.SelectedItem = itemPostWaitTillDone;
                        break;
                    case TaskAction.PostChoice.WaitMaxTimeAndStop:
                        this.cmbAfterRun.SelectedItem = itemPostWaitMaxTimeAndStop;
                        break;
                    case TaskAction.PostChoice.WaitMaxTimeAndIgnore:
                        this.cmbAfterRun.SelectedItem = itemPostWaitMaxTimeAndIgnore;
                        break;
                    default:
                        throw new CodeException("AAST");
                }

                // A zero or negative stored time is shown as '0' instead of being converted.
                if (taskAction.MaxRunTime > TimeSpan.Zero)
                {
                    double timeVal = 0;
                    // Expresses the stored TimeSpan as a count of the saved unit; for example 90
                    // seconds with unit Minute gives TotalMinutes 1.5.
                    switch (taskAction.AfterUnit)
                    {
                        case TaskAction.PostUnit.Second:
                            timeVal = taskAction.MaxRunTime.TotalSeconds;
                            break;
                        case TaskAction.PostUnit.Minute:
                            timeVal = taskAction.MaxRunTime.TotalMinutes;
                            break;
                        case TaskAction.PostUnit.Hour:
                            timeVal = taskAction.MaxRunTime.TotalHours;
                            break;
                        case TaskAction.PostUnit.Day:
                            timeVal = taskAction.MaxRunTime.TotalDays;
                            break;
                        default:
                            throw new CodeException("AASS");
                    }
                    // Rounds to two decimals: 100 seconds in minutes is 1.6667, times 100 plus 0.5
                    // is 167.17, truncated to 167, times 0.01 is 1.67. The checked cast throws
                    // OverflowException if the scaled value exceeds long. 'N' uses the UI
                    // culture's group separator and decimal digits, and TryBuildCurrentTaskAction
                    // parses with the same culture and NumberStyles.Number, which accepts that
                    // separator.
                    this.tbMaxRunTime.Text = ((checked((long)(timeVal * 100 + 0.5)) * 0.01).ToString("N", CultureInfo.CurrentUICulture));
                }
                else
                {
                    this.tbMaxRunTime.Text = "0";
                }

                // The unit is selected whether or not the time is positive, so a zero time still
                // keeps its saved unit.
                switch (taskAction.AfterUnit)
                {
                    case TaskAction.PostUnit.Second:
                        this.cmbMaxRunTimeUnit.SelectedItem = itemMrtUnitSecond;
                        break;
                    case TaskAction.PostUnit.Minute:
                        this.cmbMaxRunTimeUnit.SelectedItem = itemMrtUnitMinute;
                        break;
                    case TaskAction.PostUnit.Hour:
                        this.cmbMaxRunTimeUnit.SelectedItem = itemMrtUnitHour;
                        break;
                    case TaskAction.PostUnit.Day:
                        this.cmbMaxRunTimeUnit.SelectedItem = itemMrtUnitDay;
                        break;
                    default:
                        throw new CodeException("AASR");
                }
            }
            else
            {
                // Defaults for a new action: run a task, DtChoice.Current, wait and restart, wait
                // till done, seconds and a time of '0'. No task is selected, so a Task action can
                // only be saved once one is picked.
                this.pnlTask.Visibility = Visibility.Visible;
                this.pnlExe.Visibility = Visibility.Collapsed;
                this.pnlMaxRunTime.Visibility = Visibility.Collapsed;
                this.cmbActionType.SelectedItem = itemActRunTask;
                this.cmbDateAndTime.SelectedItem = itemDtCurrent;
                this.cmbBeforeRun.SelectedItem = itemPreWaitRestart;
                this.cmbAfterRun.SelectedItem = itemPostWaitTillDone;
                this.cmbMaxRunTimeUnit.SelectedItem = itemMrtUnitSecond;
                this.tbMaxRunTime.Text = "0";
            }

            // Handlers are attached only after all values are set, so the selections and text
            // assignments above do not run them; the two selection handlers would otherwise call
            // SetChanged during loading.
            this.cmbActionType.SelectionChanged += this.CmbActionType_SelectionChanged;
            this.cmbTask.SelectionChanged += this.Content_Changed;
            this.cmbDateAndTime.SelectionChanged += this.Content_Changed;
            this.cmbBeforeRun.SelectionChanged += this.Content_Changed;
            this.cmbAfterRun.SelectionChanged += this.CmbAfterRun_SelectionChanged;
            this.cmbMaxRunTimeUnit.SelectionChanged += this.Content_Changed;
            this.tbMaxRunTime.TextChanged += this.Content_Changed;
            this.tbCommand.TextChanged += this.Content_Changed;
            this.tbArguments.TextChanged += this.Content_Changed;
            this.tbEnvVariables.TextChanged += this.Content_Changed;
            this.tbUserName.TextChanged += this.Content_Changed;
            this.tbUserPassword.PasswordChanged += this.Content_Changed;

            // Attaches the tag menu to the command box with the AllOptions_NoFolder options.
            this.ctrlTagMenuCommand.Initialize(this.tbCommand, CtrlTagMenuOptions.AllOptions_NoFolder);
        }


        /// <summary>
        /// Copies every value Initialize loads, so a duplicate equals the original.
        /// </summary>
        protected override void CopyData(CtrlItemBase originalItemCtrl, string newName)
        {
            // Copies by SelectedIndex rather than SelectedItem because each control owns its own
            // wrapper instances; this relies on both controls having filled their combos in the
            // same order, including the same filtered and sorted task list.
            this.ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlTaskAction));

            CtrlTaskAction ct = (CtrlTaskAction)originalItemCtrl;
            this.cmbActionType.SelectedIndex = ct.cmbActionType.SelectedIndex;
            this.cmbTask.SelectedIndex = ct.cmbTask.SelectedIndex;
            this.cmbDateAndTime.SelectedIndex = ct.cmbDateAndTime.SelectedIndex;
            this.cmbBeforeRun.SelectedIndex = ct.cmbBeforeRun.SelectedIndex;
            this.cmbAfterRun.SelectedIndex = ct.cmbAfterRun.SelectedIndex;
            this.cmbMaxRunTimeUnit.SelectedIndex = ct.cmbMaxRunTimeUnit.SelectedIndex;
            this.tbMaxRunTime.Text = ct.tbMaxRunTime.Text;
            this.tbCommand.Text = ct.tbCommand.Text;
            this.tbArguments.Text = ct.tbArguments.Text;
            this.tbEnvVariables.Text = ct.tbEnvVariables.Text;
            this.tbUserName.Text = ct.tbUserName.Text;
            this.tbUserPassword.Password = ct.tbUserPassword.Password;
        }


        internal void SetForceFirstOnAll(bool doForce)
        {
            // When doForce is true, selects First and disables both the label and the combo so the
            // choice cannot be changed; when false, it only re-enables them and keeps the current
            // selection, which stays First if it was forced earlier.
            if (doForce)
            {
                this.cmbDateAndTime.SelectedItem = this.itemDtFirst;
            }

            this.txtDateAndTime.IsEnabled = !doForce;
            this.cmbDateAndTime.IsEnabled = !doForce;
        }


        internal TaskAction TryBuildCurrentTaskAction(Action dlgShowTab)
        {
            // These casts assume each of the five combos has a selection, which Initialize always
            // sets; cmbTask may have none, hence the null-conditional read below.
            TaskAction.ActType actType = ((UiObjectWrapper<TaskAction.ActType>)this.cmbActionType.SelectedItem).Value;
            TaskAction.DtChoice dtChoice = ((UiObjectWrapper<TaskAction.DtChoice>)this.cmbDateAndTime.SelectedItem).Value;
            TaskAction.PreChoice preChoice = ((UiObjectWrapper<TaskAction.PreChoice>)this.cmbBeforeRun.SelectedItem).Value;
            TaskAction.PostChoice postChoice = ((UiObjectWrapper<TaskAction.PostChoice>)this.cmbAfterRun.SelectedItem).Value;
            TaskAction.PostUnit punit = ((UiObjectWrapper<TaskAction.PostUnit>)this.cmbMaxRunTimeUnit.SelectedItem).Value;

            string maxRunTime = this.tbMaxRunTime.Text;
            BackupTask tskTask = ((UiItemWrapper<BackupTask>)this.cmbTask.SelectedItem)?.Value;
            string command = this.tbCommand.Text;
            string arguments = this.tbArguments.Text;
            string envVariables = this.tbEnvVariables.Text;
            string userName = this.tbUserName.Text;
            string userPassword = this.tbUserPassword.Password;

            // Only Exe and File actions need a command. The checks short-circuit, so validation
            // stops at the first failing field and returns null; dlgShowTab is passed along with
            // the field and its label.
            int minCommandLength = (actType == TaskAction.ActType.Task) ? 0 : 1;
            if ((!BakExPage.IsUiTextOk(this.tbCommand, command, minCommandLength, TaskAction.MaxLen_Command, this.txtCommand, dlgShowTab)) ||
                (!BakExPage.IsUiTextOk(this.tbArguments, arguments, 0, TaskAction.MaxLen_Arguments, this.txtArguments, dlgShowTab))  ||
                (!BakExPage.IsUiTextOk(this.tbEnvVariables, envVariables, 0, TaskAction.MaxLen_EnvVariables, this.txtEnvVariables, dlgShowTab)) ||
                (!BakExPage.IsUiTextOk(this.tbUserName, userName, 0, TaskAction.MaxLen_UserName, this.txtUserName, dlgShowTab)) ||
                (!BakExPage.IsUiTextOk(this.tbUserPassword, userPassword, 0, TaskAction.MaxLen_UserPassword, this.txtUserPassword, dlgShowTab)))
            {
                return null;
            }

            // An unchanged existing action is returned as is, but only after the length checks
            // above have passed; the max run time and task checks below are skipped in this case.
            if ((!this.HasChanges) && (this.OriginalObject != null))
            {
                return (TaskAction)this.OriginalObject;
            }

            // Stays zero for the DontWait and WaitTillDone choices, so any text left in the hidden
            // max run time box is dropped.
            TimeSpan maxRunTimeObj = TimeSpan.Zero;
            if ((postChoice == TaskAction.PostChoice.WaitMaxTimeAndStop) || (postChoice == TaskAction.PostChoice.WaitMaxTimeAndIgnore))
            {
                double maxRunTimeD = 0;
                // Rejects unparsable, negative or above-maxRunTimeValue input, measured in the
                // typed unit; for example '1.5' with unit Hour passes here and becomes 90 minutes
                // below.
                if ((!double.TryParse(maxRunTime, NumberStyles.Number, CultureInfo.CurrentUICulture, out maxRunTimeD)) || (maxRunTimeD < 0) || (maxRunTimeD > maxRunTimeValue))
                {
                    UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_TaskAction_errInvalidMaxRunTimeDetails"), BakExApplication.GetLocStr("Ctrl_TaskAction_errInvalidMaxRunTime"));
                    BakExPage.SetCtrlFocus(dlgShowTab, this.tbMaxRunTime, true);
                    return null;
                }

                // A huge value such as 2e9 days overflows TimeSpan; the catch turns it into
                // TimeSpan.MaxValue so the day-limit check below rejects it with the same error
                // message.
                try
                {
                    switch (punit)
                    {
                        case TaskAction.PostUnit.Second:
                            maxRunTimeObj = TimeSpan.FromSeconds(maxRunTimeD);
                            break;
                        case TaskAction.PostUnit.Minute:
                            maxRunTimeObj = TimeSpan.FromMinutes(maxRunTimeD);
                            break;
                        case TaskAction.PostUnit.Hour:
                            maxRunTimeObj = TimeSpan.FromHours(maxRunTimeD);
                            break;
                        case TaskAction.PostUnit.Day:
                            maxRunTimeObj = TimeSpan.FromDays(maxRunTimeD);
                            break;
                        default:
                            throw new CodeException("AASQ");
                    }
                }
                catch (OverflowException)
                {
                    maxRunTimeObj = TimeSpan.MaxValue;
                }
                // The limit is compared after conversion because the unit decides the real length;
                // a minute value can pass maxRunTimeValue yet still exceed MaxDays_MaxRunTime
                // here.
                if (maxRunTimeObj > TimeSpan.FromDays(TaskAction.MaxDays_MaxRunTime))
                {
                    UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_TaskAction_errInvalidMaxRunTimeDetails"), BakExApplication.GetLocStr("Ctrl_TaskAction_errInvalidMaxRunTime"));
                    BakExPage.SetCtrlFocus(dlgShowTab, this.tbMaxRunTime, true);
                    return null;
                }
            }

            // Only Task actions require a chosen task; Exe and File actions pass with an empty
            // task combo.
            if ((actType == TaskAction.ActType.Task) && (tskTask == null))
            {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_TaskAction_errInvalidTaskDetails"), BakExApplication.GetLocStr("Ctrl_TaskAction_errInvalidTask"));
                BakExPage.SetCtrlFocus(dlgShowTab, this.cmbTask, true);
                return null;
            }

            // taskId comes from any selected task, even for Exe and File actions, and is 0 only
            // when cmbTask has no selection. Command and user fields are likewise passed as typed
            // for every action type, hidden or not.
            ulong taskId = (tskTask == null) ? 0 : tskTask.InternalId;

            // A new action takes its id from the settings' UniqueIdManager; an existing one is
            // updated through SetData, and its return value becomes the result.
            if (this.OriginalObject == null)
            {
                return new TaskAction(this.ParentList.ParentPage.SettingsCurrent.UniqueIdManager, actType, dtChoice, preChoice, postChoice, punit, maxRunTimeObj, taskId, command, arguments, envVariables, userName, userPassword);
            }
            else
            {
                TaskAction originalObject = (TaskAction)this.OriginalObject;
                return originalObject.SetData(actType, dtChoice, preChoice, postChoice, punit, maxRunTimeObj, taskId, command, arguments, envVariables, userName, userPassword);
            }
        }


        /// <summary>
        /// Keeps the panels in step with the chosen action type, as Initialize does, and marks the
        /// item changed.
        /// </summary>
        private void CmbActionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool showActCtrls = ((UiObjectWrapper<TaskAction.ActType>)this.cmbActionType.SelectedItem).Value == TaskAction.ActType.Task;
            this.pnlTask.Visibility = showActCtrls ? Visibility.Visible : Visibility.Collapsed;
            this.pnlExe.Visibility = showActCtrls ? Visibility.Collapsed : Visibility.Visible;
            this.SetChanged();
        }


        /// <summary>
        /// Shows the max run time panel only for the two wait-max-time choices; the typed value is
        /// kept while hidden but ignored by TryBuildCurrentTaskAction.
        /// </summary>
        private void CmbAfterRun_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TaskAction.PostChoice postChoice = ((UiObjectWrapper<TaskAction.PostChoice>)this.cmbAfterRun.SelectedItem).Value;
            this.pnlMaxRunTime.Visibility = ((postChoice == TaskAction.PostChoice.WaitMaxTimeAndStop) || (postChoice == TaskAction.PostChoice.WaitMaxTimeAndIgnore)) ? Visibility.Visible : Visibility.Collapsed;
            this.SetChanged();
        }
    }
}
