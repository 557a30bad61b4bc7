/*
 * Shows every backup task in a list and keeps each item's run status and progress current while
 * the page is displayed. Item buttons start, pause, resume, stop, delete, simulate or open logs
 * for a task through TaskManager, and each returned status is written straight back onto the item.
 * RefreshTaskStatuses is driven from two places on the UI thread: a one-second DispatcherTimer,
 * and a background thread that wakes on TaskManager.eventTaskFinish and queues a forced refresh
 * through the dispatcher. OnNavigatedTo creates the thread and the timer. Page_Unloaded, also
 * reached from OnNavigatedFrom and OnLeave, stops both and saves the list state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.TaskManagement;
using Pelreto.Shared;
using Pelreto.Shared.FileSystem;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class PageAllTasks : BakExPage
    {
        /// <summary>
        /// Caps how many simulated items reach the results dialog. The full count is still gathered
        /// so the dialog can be told the list was cut.
        /// </summary>
        private const int MaxSimResults = 1000;
        private System.Windows.Threading.DispatcherTimer timer;
        /// <summary>
        /// Counts timer ticks, and its value decides which ticks force a full refresh. It is not
        /// reset on navigation.
        /// </summary>
        private uint uiTimerTickCount = 0;
        /// <summary>
        /// Last TaskManager.TaskChangeMarker seen, so a refresh can tell whether tasks changed
        /// since the previous call.
        /// </summary>
        private ulong ulTaskChangeMarker = 0;

        // Signaled when the page is closing.
        private volatile EventWaitHandle eventPageClosing = new EventWaitHandle(false, EventResetMode.ManualReset);

        // Tells the task-finish notification thread to stop.
        private volatile bool stopNotifThread;

        // Reference to the task-finish notification thread.
        private volatile Thread threadNotification;

        /// <summary>
        /// Bit register that keeps refreshes going after a change. Each call shifts it left by one
        /// and refreshes every item while it is nonzero. From 255 it drains to zero after eight
        /// calls (255, 254, 252, ... 128, 0). After a detected change sets it to 1, the next eight
        /// calls (1, 2, 4, ... 128) refresh every item again.
        /// </summary>
        private byte lastTimeNeededRefresh = 255;
        /// <summary>
        /// Progress and run status by task id from the previous refresh. dicNextStatuses receives
        /// the current one, and the two are swapped after each refresh so neither is reallocated.
        /// </summary>
        private Dictionary<ulong, (float, TaskRunStatus)> dicPrevStatuses = new Dictionary<ulong, (float, TaskRunStatus)>(1027);
        private Dictionary<ulong, (float, TaskRunStatus)> dicNextStatuses = new Dictionary<ulong, (float, TaskRunStatus)>(1027);

        /// <summary>
        /// Wires the per-item button and list-change events to this page's handlers and sets the
        /// page opened for adding or editing a task.
        /// </summary>
        public PageAllTasks()
        {
            InitializeComponent();
            FixContent();

            lstBakTasks.ItemBtnStartClick += BtnTaskStart_Click;
            lstBakTasks.ItemBtnPauseClick += BtnTaskPause_Click;
            lstBakTasks.ItemBtnResumeClick += BtnTaskResume_Click;
            lstBakTasks.ItemBtnStopClick += BtnTaskStop_Click;
            lstBakTasks.ItemBtnLogsClick += BtnTaskLogs_Click;
            lstBakTasks.ItemBtnSimulateClick += BtnTaskSimulate_Click;
            lstBakTasks.ItemBtnDeleteClick += BtnTaskDelete_Click;
            lstBakTasks.ItemsChanged += LstBakTasks_ItemsChanged;
            lstBakTasks.AddAndEditNavigationTarget = typeof(PageEditTask);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Custom button 1 adds a task, 2 expands all items and 3 collapses them.
            ShowCustomButton1("Page_Tasks_txtBtnAddTask", true);
            ShowCustomButton2("Ctrl_ItemList_btnExpandAll_Text", true);
            ShowCustomButton3("Ctrl_ItemList_btnCollapseAll_Text", true);

            lstBakTasks.Clear();
            lstBakTasks.Initialize(typeof(CtrlTask), null, null, null, "Page_Tasks_txtBtnAddTask", SettingsCurrent.Tasks);
            RestorePageStatus(lstBakTasks, true);

            IsPageLoaded = true;

            // A forced refresh writes every item's status right after the list is rebuilt.
            RefreshTaskStatuses(true);
            // Runs the tick logic now instead of waiting a second. If no tick has run yet, this
            // counts as tick one, which forces another full refresh.
            Timer_Tick(null, null);
        }

        protected override void OnCustom1Click()
        {
            lstBakTasks.Fire_AddItem(this, BuildEventArgs(this, null));
        }

        protected override void OnCustom2Click()
        {
            lstBakTasks.Fire_ExpandAll(this, BuildEventArgs(this, null));
        }

        protected override void OnCustom3Click()
        {
            lstBakTasks.Fire_CollapseAll(this, BuildEventArgs(this, null));
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // The event is manual-reset, so it stays set from a previous close until reset here;
            // otherwise the new thread would exit on its first wait. A previous close disposed it,
            // so the same instance coming back through the journal needs a new one.
            eventPageClosing = eventPageClosing ?? new EventWaitHandle(false, EventResetMode.ManualReset);
            eventPageClosing.Reset();
            stopNotifThread = false;

            // The thread is registered with the application before it starts. It exits when
            // eventPageClosing is set or stopNotifThread is raised.
            var thread = threadNotification = new Thread(NotificationThreadProc);
            ((App)Application.Current).AddWorkerThread(thread);
            thread.Start();

            // Polls task statuses once a second on the UI thread. Ticks with no change return
            // early in RefreshTaskStatuses.
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1000);
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Leaving by navigation shuts down the same way as an unload.
            Page_Unloaded(null, null);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Saves the list state, then stops the notification thread and the timer. This can run
            // more than once per visit, so the timer field is cleared and later calls skip it.
            SavePageStatus(lstBakTasks);
            StopTaskFinishNotificationsThread();
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }
        }

        #region Task-Manipulation Handlers

        // Raised when the backup tasks we're showing has changed.
        private void LstBakTasks_ItemsChanged(object sender, RoutedEventArgs e)
        {
            RefreshTaskStatuses(true);
            // Expand-all and collapse-all are enabled only while the list has items.
            var b = lstBakTasks.ItemCount > 0;
            EnableCustom2Button(b);
            EnableCustom3Button(b);
        }

        // Starts a backup task, or resumes it when it is paused.
        private void BtnTaskStart_Click(object sender, RoutedEventArgs e)
        {
            // Marks the event handled so the same click is not processed again by another handler.
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e))
                return;

            CtrlTask ctrlBakTask = (CtrlTask)sender;
            // The status returned by TaskManager is shown at once, without waiting for the next
            // refresh.
            ctrlBakTask.SetTaskStatus(TaskManager.StartTask(ctrlBakTask.OriginalObject.InternalId, true, 400).Status, true);
        }

        // Pauses a backup task's thread.
        private void BtnTaskPause_Click(object sender, RoutedEventArgs e)
        {
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e))
                return;

            CtrlTask ctrlBakTask = (CtrlTask)sender;
            ctrlBakTask.SetTaskStatus(TaskManager.PauseTask(ctrlBakTask.OriginalObject.InternalId, 400).Status, true);
        }

        // Resumes a backup task's thread.
        private void BtnTaskResume_Click(object sender, RoutedEventArgs e)
        {
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e))
                return;

            CtrlTask ctrlBakTask = (CtrlTask)sender;
            ctrlBakTask.SetTaskStatus(TaskManager.ResumeTask(ctrlBakTask.OriginalObject.InternalId, 400).Status, true);
        }

        // Stops a backup task's thread.
        private void BtnTaskStop_Click(object sender, RoutedEventArgs e)
        {
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e))
                return;

            CtrlTask ctrlBakTask = (CtrlTask)sender;
            ctrlBakTask.SetTaskStatus(TaskManager.StopTask(ctrlBakTask.OriginalObject.InternalId, 400).Status, true);
        }

        // Raised when the user clicks the logs button on a task item.
        private void BtnTaskLogs_Click(object sender, RoutedEventArgs e)
        {
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e))
                return;

            try
            {
                var bakTask = (BackupTask)((CtrlTask)sender).OriginalObject;
                // Without Shift, the current run's log is flushed so the logs page sees its latest
                // lines. With Shift, Windows Search opens on the run log folder instead.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
                {
                    TaskManager.GetTaskStatus(bakTask.InternalId, out TaskPair p);
                    if (p.TaskRun != null)
                        p.TaskRun.Log?.Flush();
                    NavigateTo(new PageLogs(bakTask), bakTask);
                }
                else
                {
                    string taskRunLogFolder = BakExApplication.GetTasksRunLogFolderInfo(SettingsCurrent, true).FullPath;
                    // The search is launched only for an absolute folder path.
                    if (PathUtils.Windows.IsAbsolutePath(taskRunLogFolder))
                    {
                        // Builds a search-ms query whose filename filter is task-, a fixed pattern
                        // of ? wildcards, this task's log file id and .log, located in the run log
                        // folder. The variable pieces are URL-encoded because they go into the
                        // query string.
                        ProcessStartInfo psi = new ProcessStartInfo("search-ms:crumb=filename%3A~" + WebUtility.UrlEncode("task-") + "????-??-??-??-??-??-" + WebUtility.UrlEncode(bakTask.GetLogFileId()) + ".log&crumb=location:" + WebUtility.UrlEncode(taskRunLogFolder));
                        psi.UseShellExecute = true;
                        psi.Verb = "open";
                        // Process.Start can return null when no new process is started, hence the
                        // conditional Dispose.
                        Process.Start(psi)?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions that must propagate are re-thrown. The rest are shown in a message
                // box owned by this page's window.
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;
                UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
            }
        }

        // Raised when the user clicks the simulate button on a task item.
        private void BtnTaskSimulate_Click(object sender, RoutedEventArgs e)
        {
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e))
                return;

            try
            {
                var bakTask = (BackupTask)((CtrlTask)sender).OriginalObject;
                var allItems = new List<KeyValuePair<string, string>>(16384);
                var shownItems = new List<KeyValuePair<string, string>?>(16384);
                // Each source is passed through TaskRun.PreProcessSource with the current time,
                // and every resulting item is paired with that source's subfolder.
                for (int i1 = 0; i1 < bakTask.Sources.Length; i1++)
                {
                    BackupTask.Source src = bakTask.Sources[i1];
                    BackupSource bakSource = src.TryGetBackupSource(SettingsCurrent);
                    var simItems = TaskRun.PreProcessSource(SettingsCurrent, bakTask, bakSource, DateTimePair.Now);
                    for (int i2 = 0; i2 < simItems.Count; i2++)
                    {
                        KeyValuePair<string, string> kvp = new KeyValuePair<string, string>(src.Subfolder, simItems[i2].FullPath);
                        allItems.Add(kvp);
                        // Only the first MaxSimResults items are kept for display. With 2500 items
                        // in all, 1000 are shown, and because 2500 != 1000 the dialog is told the
                        // list is truncated.
                        if (shownItems.Count < MaxSimResults)
                            shownItems.Add(kvp);
                    }
                }
                RestorePointer();
                var dlg = new DlgTaskSimResults();
                dlg.SetData(shownItems, allItems.Count != shownItems.Count);
                UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg);
            }
            catch (Exception ex)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;
                UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
            }
        }

        // Removes a backup task.
        private void BtnTaskDelete_Click(object sender, RoutedEventArgs e)
        {
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e))
                return;

            CtrlTask ctrlBakTask = (CtrlTask)sender;
            // The other tasks' run-task actions that start this task are removed first, as the
            // other pages do for the objects they delete.
            List<BackupTask> allBakTasks = new List<BackupTask>(SettingsCurrent.Tasks);
            // ClearDbObjectIdIfUsed returns a task that is written back into the copy. The cleaned
            // tasks enter settings through SetAllTasks before the task itself is deleted by id.
            for (int taskIndex = 0; taskIndex < allBakTasks.Count; taskIndex++)
                allBakTasks[taskIndex] = allBakTasks[taskIndex].ClearDbObjectIdIfUsed(ctrlBakTask.OriginalObject);
            lstBakTasks.RemoveItem(ctrlBakTask);
            SettingsCurrent = SettingsCurrent.SetAllTasks(allBakTasks).DeleteTaskById(ctrlBakTask.OriginalObject.InternalId);
        }
        #endregion

        #region Task-Status-Refresh Functions

        // Timer event function.
        private void Timer_Tick(object sender, object e)
        {
            uiTimerTickCount++;
            // Ticks 1, 8, 16, 24 and so on force a full refresh, about every eight seconds at the
            // one-second interval. Other ticks refresh only on change.
            RefreshTaskStatuses(uiTimerTickCount == 1 || (uiTimerTickCount % 8) == 0);
        }

        // Refreshes the UI's task statuses.
        private void RefreshTaskStatuses(bool forceRefresh)
        {
            // Every caller in this page runs on the UI thread (dispatcher timer, dispatcher-queued
            // action, UI events), so both dictionaries are used without locking. While the
            // register is nonzero this call refreshes every item.
            var incRefreshRate = (lastTimeNeededRefresh != 0);
            if (incRefreshRate)
                lastTimeNeededRefresh <<= 1;
            ulong ulNext = TaskManager.TaskChangeMarker;
            // A changed marker means tasks changed in TaskManager since the last call.
            var inclVerChange = !(ulNext == ulTaskChangeMarker);
            ulTaskChangeMarker = ulNext;
            // When nothing is forced, no refresh window is open and the marker is unchanged, the
            // status query is skipped.
            if (!forceRefresh && !incRefreshRate && !inclVerChange)
                return;
            TaskManager.FilterOutCompletedTasks();
            TaskManager.GetAllTaskStatuses(dicNextStatuses);
            // When not forced and the counts match, every entry is compared with the previous
            // snapshot. A missing id or a changed progress or status ends the check.
            if (!forceRefresh && dicNextStatuses.Count == dicPrevStatuses.Count)
            {
                bool bEq = true;
                foreach (var kvp in dicNextStatuses)
                {
                    (float, TaskRunStatus) pairPrev = default;
                    if (!dicPrevStatuses.TryGetValue(kvp.Key, out pairPrev) || pairPrev.Item1 != kvp.Value.Item1 || pairPrev.Item2 != kvp.Value.Item2)
                    {
                        bEq = false;
                        break;
                    }
                }
                if (bEq)
                {
                    // Identical snapshots return only when no refresh window is open.
                    if (!incRefreshRate)
                        return;
                }
            }
            // A real change outside a refresh window sets the register to 1, so the next eight
            // calls refresh every item.
            if (!incRefreshRate)
                lastTimeNeededRefresh |= 1;
            int iItemCount = lstBakTasks.ItemCount;
            // An item is updated when the refresh is forced, inside a refresh window, when its
            // snapshot entry changed, or when it still shows a different progress or status than
            // the new snapshot.
            for (int i = 0; i < iItemCount; i++)
            {
                CtrlTask ctt = (CtrlTask)lstBakTasks.GetItem(i);
                ulong ul = ctt.OriginalObject.InternalId;
                // A task missing from a snapshot counts as the default pair: zero progress and a
                // status whose byte value is zero.
                if (!dicPrevStatuses.TryGetValue(ul, out (float, TaskRunStatus) pairPrev))
                    pairPrev = default;
                if (!dicNextStatuses.TryGetValue(ul, out (float, TaskRunStatus) pairNext))
                    pairNext = default;
                if (forceRefresh || incRefreshRate || pairNext.Item1 != pairPrev.Item1 || pairNext.Item2 != pairPrev.Item2 || pairNext.Item1 != ctt.LastProgress || pairNext.Item2 != ctt.LastStatus)
                {
                    // A status whose byte value is zero, as for tasks absent from the snapshot, is
                    // shown as NotRunning.
                    var newStatus = unchecked((byte)pairNext.Item2) != 0 ? pairNext.Item2 : TaskRunStatus.NotRunning;
                    ctt.SetTaskStatus(newStatus, forceRefresh | incRefreshRate);
                    ctt.SetTaskProgress(newStatus, pairNext.Item1, forceRefresh | incRefreshRate);
                }
            }
            // The swap makes this snapshot the previous one and reuses the old dictionary as the
            // next call's buffer.
            var swap = dicPrevStatuses;
            dicPrevStatuses = dicNextStatuses;
            dicNextStatuses = swap;
        }

        // Thread function.
        private void NotificationThreadProc()
        {
            // Counts loop passes and is never reset. From the fourth pass on, every pass,
            // including each 5-second timeout, calls App.MainWindowWatchDog.
            uint uiWatchDogLastCount = 0;
            // Index 0 is the task-finish event and index 1 the page-closing event. WaitAny's
            // result is checked against these indexes.
            var waitHandles = new EventWaitHandle[] { TaskManager.eventTaskFinish, eventPageClosing };
            Action action = () =>
            {
                // The queued refresh may run after a stop request, so it re-checks the flag before
                // touching the page.
                if (stopNotifThread)
                    return;
                RefreshTaskStatuses(true);
            };
            while (!stopNotifThread)
            {
                uiWatchDogLastCount++;
                int i;
                WaitHandle[] handles = waitHandles;
                // Waits at most 5000 ms. A timeout returns WaitHandle.WaitTimeout, which matches
                // neither index, so the loop simply continues.
                i = WaitHandle.WaitAny(handles, 5000);
                if (i == 1 || stopNotifThread)
                    break;
                if (uiWatchDogLastCount > 3)
                    App.MainWindowWatchDog();
                if (i == 0)
                {
                    // A forced refresh is queued to the page's dispatcher without waiting. If no
                    // dispatcher is available, the thread ends.
                    var disp = UiUtil.SafeGetDispatcher(this);
                    if (disp == null)
                        break;
                    disp.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
        }

        // Requests the backup task finish notification thread to stop.
        private void StopTaskFinishNotificationsThread()
        {
            // The flag and the event both end the thread. The flag covers a thread between waits,
            // and the event wakes one blocked in WaitAny.
            stopNotifThread = true;
            var evt = eventPageClosing;
            evt?.Set();
            // Polls every millisecond for the thread to end, measuring elapsed time with wrapping
            // unsigned tick arithmetic. After 60000 ms it returns without disposing the event.
            uint uiStart = unchecked((uint)Environment.TickCount);
            while (true)
            {
                Thread.Sleep(1);
                if (!threadNotification.IsAlive)
                    break;
                if (unchecked((uint)Environment.TickCount - uiStart) <= 60000)
                    continue;
                return;
            }
            // The event is disposed and nulled only after the thread has ended, and OnNavigatedTo
            // creates a new one on the next visit.
            Util.VerySafeDispose(ref evt);
            eventPageClosing = null;
        }
        #endregion

        // Called when the current navigation frame must be hidden.
        internal override bool OnLeave()
        {
            // Stops the timer and the notification thread only when the base class allows leaving.
            // Otherwise the page keeps running.
            if (base.OnLeave())
            {
                Page_Unloaded(null, null);
                return true;
            }
            return false;
        }
    }
}
