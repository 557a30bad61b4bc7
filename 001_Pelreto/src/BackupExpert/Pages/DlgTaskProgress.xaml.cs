/*
 * Blocks a UI caller until a Task, a Thread, or a FileTask finishes, and then rethrows any failure
 * on the caller's thread. The static Show overloads first wait up to msWait milliseconds. If the
 * work has already ended, they return or rethrow without creating a window. Otherwise they create
 * the dialog, call SetData and show it modally. A 200 ms DispatcherTimer updates the FileTask's
 * progress bars and closes the dialog once the work ends. Window_Closing refuses to close while
 * work is still running and asks the FileTask to stop. After ShowDialog returns,
 * CheckRethrowException surfaces the failure, checking the FileTask first, then the task, then the
 * thread.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Threading;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class DlgTaskProgress : BakExWindow
    {
        /// <summary>
        /// Work sources set by SetData. Task and thread are never both set; fileTask may accompany
        /// either one.
        /// </summary>
        private Task task;
        private Thread thread;
        private FileTask fileTask;
        private readonly DispatcherTimer timer;

        public DlgTaskProgress()
        {
            InitializeComponent();
            InitializeBakExWnd();

            // Ticks are dispatched on the UI dispatcher, so they run only once the thread pumps
            // messages. In Show that happens during ShowDialog, after SetData has filled the
            // fields.
            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(200.0), DispatcherPriority.Normal, Timer_Tick, UiUtil.SafeGetDispatcher(this));
            timer.Start();
        }

        private void ContentDialog_Loaded(object sender, RoutedEventArgs e)
        {
        }

        internal void SetWaitText(string text)
        {
            txtPleaseWait.Text = text;
        }

        private void Timer_Tick(object sender, object e)
        {
            // Precedence is fileTask, then task, then thread. Only a FileTask has progress values
            // to show.
            if (fileTask != null)
            {
                pbarCurrent.Value = fileTask.ProgressCurrent;
                pbarTotal.Value = fileTask.ProgressTotal;
                if (!fileTask.IsCompleted)
                {
                    return;
                }
            }
            else if (task != null)
            {
                if (!task.IsCompleted)
                {
                    return;
                }
            }
            else if (thread != null && thread.IsAlive)
            {
                return;
            }

            // This point is reached once no source is still running, including the case where all
            // three are null. The dialog then closes with DialogResult false.
            this.timer.Stop();
            ForceClose(true, false);
        }

        private void CheckRethrowException()
        {
            // Uses the same precedence as Timer_Tick, so the exception comes from the source whose
            // completion closed the dialog.
            if (this.fileTask != null)
            {
                DlgTaskProgress.CheckRethrowUserException(this.fileTask.Exception);
                return;
            }
            if (this.task != null)
            {
                DlgTaskProgress.CheckRethrowUserException(this.task.Exception);
                return;
            }
            if (this.thread != null)
            {
                // Exceptions from a plain thread are surfaced through FileTask's guarded-thread
                // helper.
                FileTask.CheckRethrowGuardedThreadException(this.thread);
            }
        }

        private void ForceClose(bool setResult, bool? dialogResult = null)
        {
            if (setResult)
            {
                DialogResult = dialogResult;
            }
            Close();
        }

        /// <summary>
        /// Rethrows the most meaningful exception. Null returns and a non-aggregate exception is
        /// thrown as it is. For an AggregateException, the first inner UserException or
        /// ContentException wins, then the first inner exception, then InnerException, then the
        /// aggregate itself. Example: an aggregate of an IOException and a UserException throws the
        /// UserException.
        /// </summary>
        private static void CheckRethrowUserException(Exception exOrig)
        {
            if (exOrig == null)
            {
                return;
            }
            AggregateException ex = exOrig as AggregateException;
            if (ex == null)
            {
                throw exOrig;
            }

            if (ex.InnerExceptions != null)
            {
                foreach (Exception ex2 in ex.InnerExceptions)
                {
                    if (ex2 is UserException || ex2 is ContentException)
                    {
                        throw ex2;
                    }
                }
                if (ex.InnerExceptions.Count > 0)
                {
                    throw ex.InnerExceptions[0];
                }
            }

            if (ex.InnerException != null)
            {
                throw ex.InnerException;
            }

            throw ex;
        }

        private void ContentDialog_Unloaded(object sender, RoutedEventArgs e)
        {
            this.timer.Stop();
        }

        internal void SetData(Task _task, Thread _thread, FileTask _fileTask)
        {
            // At least one source is required, and a task and a thread cannot both be given.
            Pelreto.Shared.ErrorHandling.ShipAssert.TestCode(_task != null || _thread != null || _fileTask != null, "AASY");
            Pelreto.Shared.ErrorHandling.ShipAssert.TestCode(_task == null || _thread == null, "ABYQ");

            task = _task;
            thread = _thread;
            fileTask = _fileTask;

            // Without a FileTask there is no progress to report. The bars and buttons are hidden
            // and the title bar is removed, leaving only the wait text.
            if (fileTask == null)
            {
                txtCurrent.Visibility = Visibility.Hidden;
                txtTotal.Visibility = Visibility.Hidden;
                pbarCurrent.Visibility = Visibility.Hidden;
                pbarTotal.Visibility = Visibility.Hidden;
                txtPleaseWait.Visibility = Visibility.Visible;
                pnlDlgButtons.Visibility = Visibility.Hidden;
                WindowStyle = WindowStyle.None;
            }
        }

        private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs args)
        {
            // Only a FileTask can be asked to stop; for a bare task or thread this does nothing.
            fileTask?.SignalStop();
        }

        internal static T Show<T>(Window owner, Task<T> task, FileTask fileTask, int msWait, string waitText = null)
        {
            Pelreto.Shared.ErrorHandling.ShipAssert.TestCode(task != null, "ABYP");

            Show(owner, task, null, fileTask, msWait, waitText);

            // Show returns only after the work completed or its exception was rethrown, so reading
            // Result does not block here.
            Pelreto.Shared.ErrorHandling.ShipAssert.TestCode(task.IsCompleted, "ABQR");
            return task.Result;
        }

        internal static void Show(Window owner, Thread thread, FileTask fileTask, int msWait, string waitText = null)
        {
            Pelreto.Shared.ErrorHandling.ShipAssert.TestCode(thread != null, "ABYO");

            Show(owner, null, thread, fileTask, msWait, waitText);

            Pelreto.Shared.ErrorHandling.DebugAssert.TestCode(!thread.IsAlive, "ABYN");
        }

        /// <summary>
        /// Passing msWait 0 skips the initial wait, so a window appears unless the task has already
        /// completed.
        /// </summary>
        internal static void Show(Window owner, Task task) => Show(owner, task, null, null, 0);

        internal static void Show(Window owner, Task task, Thread thread, FileTask fileTask, int msWait, string waitText = null)
        {
            Pelreto.Shared.ErrorHandling.ShipAssert.TestCode((msWait >= 0), "AAFX");
            Pelreto.Shared.ErrorHandling.ShipAssert.TestCode(task != null || thread != null || fileTask != null, "ABYM");
            Pelreto.Shared.ErrorHandling.ShipAssert.TestCode(task == null || thread == null, "ABYL");

            // Example: with msWait 500 and a task that ends after 100 ms, Wait returns early and
            // the completed branch below returns without creating a window.
            if (msWait > 0)
            {
                task?.Wait(msWait);
                thread?.Join(msWait);
            }

            if (task != null && task.IsCompleted)
            {
                // Full memory fence before reading state written by the worker thread.
                Thread.MemoryBarrier();
                CheckRethrowUserException(task.Exception);
                return;
            }

            if (thread != null && !thread.IsAlive)
            {
                Thread.MemoryBarrier();
                FileTask.CheckRethrowGuardedThreadException(thread);
                return;
            }

            // The FileTask is handed the task or thread before its own IsCompleted is checked.
            fileTask?.SetData(task, thread);
            if (fileTask != null && fileTask.IsCompleted)
            {
                Thread.MemoryBarrier();
                CheckRethrowUserException(fileTask.Exception);
                return;
            }

            DlgTaskProgress dlg = null;
            try
            {
                dlg = new DlgTaskProgress();

                dlg.SetData(task, thread, fileTask);
                if (waitText != null)
                {
                    dlg.SetWaitText(waitText);
                }

                // Blocks until the timer closes the dialog once the work has finished.
                UiUtil.ShowDialog(owner, dlg);
                dlg.CheckRethrowException();
            }
            catch (Exception)
            {
                // On failure the dialog is closed without setting DialogResult. Exceptions from
                // closing are swallowed unless Util says they must propagate, and the original
                // exception is rethrown afterwards.
                try
                {
                    dlg?.ForceClose(false);
                }
                catch (Exception e2)
                {
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref e2))
                    {
                        throw;
                    }
                }
                throw;
            }
            finally
            {
                Thread.MemoryBarrier();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Example: clicking the close box during a FileTask cancels the close and signals a
            // stop; a later tick sees completion and closes the dialog.
            bool cancel = ((fileTask != null) && !fileTask.IsCompleted) ||
                          ((task != null) && !task.IsCompleted) ||
                          ((thread != null) && thread.IsAlive);
            if (cancel)
            {
                e.Cancel = true;
            }

            // The stop request is sent whether or not the close was cancelled.
            ContentDialog_CloseButtonClick(null, null);
        }
    }
}
