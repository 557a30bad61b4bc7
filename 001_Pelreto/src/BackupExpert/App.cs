/*
 * Sets up the WPF application process and lets a second launch hand its work to the instance
 * already running. The constructor forces every static constructor to run, picks the UI culture
 * from local settings, and opens a named mutex plus a shared memory map of five 64-bit slots. The
 * first instance stores its window handle in slot 0 through SetHwnd. A later instance reads that
 * handle in App_Startup, may write a task uid into slots 1 to 4 for GetSharedTaskUid, posts a
 * message and shuts down. Unhandled dispatcher exceptions are logged, reported and may lead to a
 * settings reset, and Exit releases everything in a fixed order.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Forms = System.Windows.Forms;
using System.Windows.Threading;
using Pelreto.BackupExpert.Data;
using static Pelreto.BackupExpert.Data.Timing;
using Pelreto.BackupExpert.Nmssl;
using Pelreto.BackupExpert.TaskManagement;
using static Pelreto.BackupExpert.TaskManagement.TaskRun;
using Pelreto.Shared;
using Pelreto.Shared.FileSystem;

namespace Pelreto.BackupExpert
{
	public sealed partial class App : Application
	{
		/// <summary>
		/// WM_APP is the start of the range of window messages an application may define for
		/// itself, so the two messages below cannot clash with system messages.
		/// </summary>
		private const int WM_APP = 32768;

		/// <summary>
		/// Posted by a second instance in App_Startup: msgOpenTask when a task uid was written to
		/// the map, msgOpen otherwise.
		/// </summary>
		internal const int msgOpen =		WM_APP + 1;
		internal const int msgOpenTask =	WM_APP + 2;

		/// <summary>
		/// Keys read through appSettLocal; propNameLang holds a culture name such as "en-US".
		/// </summary>
		internal const string propNameLang				= "appCulture";
		internal const string propNameMinUpdCheck		= "minLastUpdCheck";

		/// <summary>
		/// objSyncThreads guards lstWorkerThreads, while lstArgs is locked on itself.
		/// </summary>
		private readonly object objSyncThreads = new object();
		private readonly List<Thread> lstWorkerThreads = new List<Thread>(16);
		/// <summary>
		/// Overwritten by the Mutex constructor's createdNew output, so it is true only in the
		/// process that created the named mutex.
		/// </summary>
		private readonly bool isFirstInstance = true;
		/// <summary>
		/// Queue filled by App_Startup and drained oldest-first by GetArgs.
		/// </summary>
		private volatile List<AppArgs> lstArgs = new List<AppArgs>(16);
		private readonly AppLocalSettings appSettLocal = new AppLocalSettings(false);
		private readonly AppLocalSettings appSettRoaming = new AppLocalSettings(true);
		/// <summary>
		/// Static so the static watchdog can see it; App_Exit sets it before anything is disposed.
		/// </summary>
		private static volatile bool inShutdown;
		internal volatile bool startMinimized;

		/// <summary>
		/// The map holds 5 × 8 = 40 bytes: slot 0 is the window handle, slots 1 to 4 are the four
		/// parts of a task uid.
		/// </summary>
		private readonly Mutex mtxWinHandle;
		private readonly MemoryMappedFile mmfWinHandle;
		private readonly MemoryMappedViewAccessor mmfWinHandleAcc;

		public App() : base()
		{
			Win32.CheckContext();
			AppCenter.Start("<appcenter-app-secret>",
				typeof(Analytics), typeof(Crashes));

			Thread.MemoryBarrier();
			GC.KeepAlive(CommonData.WildPathTagSplitter); // not at all necessary, but all other are (so their cctor is executed before anything else is called)
			GC.KeepAlive(RoArrs<String>.Dummy);
			GC.KeepAlive(RoArrs<Interval>.Dummy);
			GC.KeepAlive(RoArrs<BackupSource>.Dummy);
			GC.KeepAlive(RoArrs<BackupTask>.Dummy);
			GC.KeepAlive(RoArrs<PreDefList>.Dummy);
			GC.KeepAlive(RoArrs<FtpConnection>.Dummy);
			GC.KeepAlive(RoArrs<AwsS3Bucket>.Dummy);
			GC.KeepAlive(RoArrs<AzureStorage>.Dummy);
			GC.KeepAlive(RoArrs<SftpServer>.Dummy);
			GC.KeepAlive(RoArrs<EmailAccount>.Dummy);
			GC.KeepAlive(RoArrs<NmsslLicense>.Dummy);
			GC.KeepAlive(RoArrs<TargetRun>.Dummy);
			GC.KeepAlive(RoArrs<PelretoFileInfo>.Dummy);
			GC.KeepAlive(RoArrs<PelretoFolderInfo>.Dummy);
			// Running the static constructor of every type in the assembly here means none of them
			// runs for the first time later on another thread; types already initialized by the
			// lines above are not initialized again.
			Type[] types = typeof(App).Assembly.GetTypes();
			for (Int32 i =0; i < types.Length; ++i)
				System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(types[i].TypeHandle);
			Thread.MemoryBarrier();
			Util.AssertBasicAssumptions();

			StringLoader.SetLoaderFunc(BakExApplication.GetLocStr);
			{
				// The stored name is tried first, then "en-US". An empty name, or one that
				// GetCultureInfo rejects, falls through to the second try, and only exceptions the
				// helper marks for rethrow escape.
				String langName = appSettLocal.TryReadProperty(propNameLang, "en-US");
				CultureInfo langCi = null;
				try
				{ langCi = !String.IsNullOrEmpty(langName) ? CultureInfo.GetCultureInfo(langName) : null; }
				catch (Exception ex)
				{
					if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
						throw;
					langCi = null;
				}
				if (langCi == null)
				{
					try
					{ langCi = CultureInfo.GetCultureInfo("en-US"); }
					catch (Exception ex)
					{
						if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
							throw;
						langCi = null;
					}
				}
				if (langCi != null)
				{
					// The culture becomes the default for threads created later and is also set on
					// the current thread, then the resource manager is reset so strings are looked
					// up again in that culture.
					Thread currThread = Thread.CurrentThread;
					CultureInfo.DefaultThreadCurrentCulture = langCi;
					CultureInfo.DefaultThreadCurrentUICulture = langCi;
					CultureInfo.CurrentCulture = langCi;
					CultureInfo.CurrentUICulture = langCi;
					currThread.CurrentCulture = langCi;
					currThread.CurrentUICulture = langCi;
					Pelreto.Shared.UiUtil.ResetResourceManager();
				}
			}
			Forms.Application.EnableVisualStyles();
			Forms.Application.SetCompatibleTextRenderingDefault(false);

			DispatcherUnhandledException += App_DispatcherUnhandledException;
			Startup += App_Startup;
			Exit += App_Exit;

			// The mutex is created unowned; the out argument sets isFirstInstance.
			mtxWinHandle = new Mutex(false, BakExAppBuild.GetMutexName(), out isFirstInstance);
			// Each pass first tries to create the map and, when that fails because it already
			// exists, to open it. If both fail, it sleeps 1, 3, 5 … 199 ms, at most 10,000 ms over
			// all 100 passes.
			for (Int32 i = 0; i < 100; ++i)
			{
				try { mmfWinHandle = MemoryMappedFile.CreateNew(BakExAppBuild.GetMapFileName(), sizeof(UInt64) * 5); }
				catch (Exception ex) { mmfWinHandle  = null; if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw; }
				if (mmfWinHandle != null)
					break;
				try { mmfWinHandle = MemoryMappedFile.OpenExisting(BakExAppBuild.GetMapFileName()); }
				catch (Exception ex) { mmfWinHandle  = null; if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw; }
				if (mmfWinHandle != null)
					break;
				System.Threading.Thread.Sleep(i * 2 + 1);
			}
			mmfWinHandleAcc = mmfWinHandle.CreateViewAccessor();

			BakExResources.InitResources(BakExResources.GetLoadedThemeId());

			Thread.MemoryBarrier();
		}

		/// <summary>
		/// A second instance hands its first /startTask: uid to the running instance through the
		/// shared map and posts msgOpenTask (msgOpen when no task is given) to its main window, then
		/// quits without a window. The first instance keeps its arguments for
		/// BakExApplication.ProcessArguments, which runs once the settings are loaded.
		/// </summary>
		private void App_Startup(object sender, StartupEventArgs e)
		{
			// Arguments are parsed before the instance check because both branches need them.
			AppArgs args = new AppArgs(e.Args);
			if (!isFirstInstance)
			{
				Int32 msg = msgOpen;
				IntPtr hwnd = IntPtr.Zero;
				try
				{
					// Waits up to one second for the other instance to finish any write under the
					// same mutex.
					mtxWinHandle.WaitOne(1000);
					hwnd = new IntPtr(mmfWinHandleAcc.ReadInt64(0));
					// Only StartTasks[0] is forwarded; further tasks in the arguments are not
					// passed on.
					if (args.StartTasks.SafeLength > 0)
					{
						// The same slots GetSharedTaskUid reads, at byte offsets 8, 16, 24 and 32.
						BackupTask.Uid uid = new BackupTask.Uid(args.StartTasks[0], 0);
						mmfWinHandleAcc.Write(1 * sizeof(UInt64), uid.ul00);
						mmfWinHandleAcc.Write(2 * sizeof(UInt64), uid.ul01);
						mmfWinHandleAcc.Write(3 * sizeof(UInt64), uid.ul10);
						mmfWinHandleAcc.Write(4 * sizeof(UInt64), uid.ul11);
						msg = msgOpenTask;
					}
				}
				finally
				{
					Util.SafeReleaseMutex(mtxWinHandle);
				}
				// Lets the running instance bring its window to the front (-1 is ASFW_ANY).
				Win32.AllowSetForegroundWindow(-1);
				Win32.PostMessage(hwnd, (UInt32)msg, IntPtr.Zero, IntPtr.Zero);
				// No main window is made for this instance: the start-up navigation to StartupUri
				// is cancelled.
				Navigating += (s, ne) => ne.Cancel = true;
				Shutdown();
				return;
			}
			// Only the first instance reaches here, so only it queues arguments and records the
			// minimized start flag.
			startMinimized = args.StartMinimized;
			lock (lstArgs)
				lstArgs.Add(args);
		}

		/// <summary>
		/// Returns at once during shutdown; otherwise the check runs on the thread pool so the
		/// caller does not wait for the dispatcher.
		/// </summary>
		internal static void MainWindowWatchDog()
		{
			if (inShutdown) return;
			try { Task.Run(_MainWindowWatchDog); }
			catch (Exception ex) { if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw; }
		}

		/// <summary>
		/// On the dispatcher, the main window is made visible only when it exists, is not already
		/// visible and the tray agent is not showing. A TaskCanceledException ends the check
		/// quietly.
		/// </summary>
		private static void _MainWindowWatchDog()
		{
			try
			{
				UiUtil.InvokeOnDispatcherIfNeeded(UiUtil.SafeGetDispatcher(null), () =>
				{
					try
					{
						MainWindow wnd = Current?.MainWindow as MainWindow;
						if (wnd == null || wnd.Visibility == Visibility.Visible || wnd.IsSysTrayAgentVisible) return;
						wnd.Visibility = Visibility.Visible;
					}
					catch (Exception ex)
					{
						if (ex is TaskCanceledException) return;
						if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw;
					}
				});
			}
			catch (Exception ex)
			{
				if (ex is TaskCanceledException) return;
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw;
			}
		}

		internal static void DumpException(Exception ex, Window window, Boolean warnUser)
		{
		}
		/// <summary>
		/// The full exception text goes into the task log only when VerboseErrorInfo is set,
		/// otherwise just the message. The error is then reported and the dialog is shown on the UI
		/// thread.
		/// </summary>
		private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			Exception ex = e?.Exception;
			if (ex != null)
			{
				if (TaskManager.HasLog)
				{
					Settings lockedSettings = BakExApplication.SettingsProvider?.Settings_Locked;
					Boolean verbose = lockedSettings != null && lockedSettings.VerboseErrorInfo;
					TaskManager.AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.Error, null, ex.GetType().Name + ": " + (verbose ? ex.ToString() : ex.Message)), false);
				}
			}
			BakExWeb.SafeReportException(ex, true);

			UiUtil.InvokeOnDispatcherIfNeeded(UiUtil.SafeGetDispatcher(null), () => _App_DispatcherUnhandledException(ex));
		}

		private void _App_DispatcherUnhandledException(Exception ex)
		{
			// When the lookup gives back the key itself, the built-in English text below is used
			// instead.
			String type = BakExApplication.GetLocStr("App_Error_Fatal");
			String warn = BakExApplication.GetLocStr("App_Error_ConfirmReset");
			if (String.Equals(type, "App_Error_Fatal", StringComparison.InvariantCultureIgnoreCase))
				type = "Fatal error.\r\nDo you want to reset all settings?";
			if (String.Equals(warn, "App_Error_ConfirmReset", StringComparison.InvariantCultureIgnoreCase))
				warn = "All seetings (including backup sources, tasks and targets) will be reset!\r\nAre you sure you want to proceed?";
			MessageBoxResult ret = MessageBoxResult.No;
			Window window = MainWindow;
			if (window != null)
				ret = MessageBox.Show(window, type, "SoldaVex", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
			else
				ret = MessageBox.Show(type, "SoldaVex", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
			// A reset needs two Yes answers, and both dialogs default to No. The pause of 700 ms
			// comes between them.
			if (ret == MessageBoxResult.Yes)
			{
				Thread.Sleep(700);
				ret = MessageBoxResult.No;
				if (window != null)
					ret = MessageBox.Show(window, warn, "SoldaVex", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
				else
					ret = MessageBox.Show(warn, "SoldaVex", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
				if (ret == MessageBoxResult.Yes)
				{
					// Each reset step is tried on its own and failures are ignored, so the second
					// runs even if the first throws.
					try { AppLocalSettings.ClearAll(); } catch { /* ignored */ }
					try { BakExApplication.SettingsProvider.ResetSettingsFile(); } catch { /* ignored */ }
				}
			}
		}

		private void App_Exit(object sender, ExitEventArgs e)
		{
			inShutdown = true;
			// The readonly fields are copied into locals because VerySafeDispose takes its
			// argument by ref.
			MemoryMappedViewAccessor accessor = mmfWinHandleAcc; Util.VerySafeDispose(ref accessor);
			MemoryMappedFile mapWinHandle = mmfWinHandle; Util.VerySafeDispose(ref mapWinHandle);
			Mutex mutexWinHandle = mtxWinHandle; Util.VerySafeDispose(ref mutexWinHandle);
			// Task work is stopped before worker threads are let go. Settings are saved last,
			// after the window is closed.
			try { TaskManager.Stop(); } catch (Exception ex) { if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw; }
			UiUtil.InvokeOnDispatcherIfNeeded(UiUtil.SafeGetDispatcher(null), () => Current?.MainWindow?.Close());
			ForcefullyTerminateAllUnFinishedWorkerThreads();
			try { appSettLocal.Save(true); appSettRoaming.Save(true); } catch (Exception ex) { if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw; }
		}

		internal void SetHwnd(IntPtr hwnd)
		{
			// A second instance never writes its handle, so the handle in slot 0 is always the
			// first instance's.
			if (!isFirstInstance) return; // before/other than Startup event

			try
			{
				mtxWinHandle.WaitOne(1000);
				mmfWinHandleAcc.Write(0, hwnd.ToInt64());
			}
			finally
			{
				Util.SafeReleaseMutex(mtxWinHandle);
			}
		}

		/// <summary>
		/// Reads the four parts in the same order App_Startup writes them and rebuilds the uid.
		/// </summary>
		internal BackupTask.Uid GetSharedTaskUid()
		{
			UInt64 v0 = mmfWinHandleAcc.ReadUInt64(1 * sizeof(UInt64));
			UInt64 v1 = mmfWinHandleAcc.ReadUInt64(2 * sizeof(UInt64));
			UInt64 v2 = mmfWinHandleAcc.ReadUInt64(3 * sizeof(UInt64));
			UInt64 v3 = mmfWinHandleAcc.ReadUInt64(4 * sizeof(UInt64));
			return new BackupTask.Uid(v0, v1, v2, v3);
		}

		/// <summary>
		/// Dead threads are pruned on every add, so the list holds only threads alive at the last
		/// add plus the new one.
		/// </summary>
		internal void AddWorkerThread(Thread thread)
		{
			lock (objSyncThreads)
			{
				FilterOutFinishedWorkerThreads();
				lstWorkerThreads.Add(thread);
			}
		}

		private void FilterOutFinishedWorkerThreads()
		{
			lock (objSyncThreads)
			{
				// Walks backwards so RemoveAt does not shift an unchecked entry into the current
				// index.
				for (Int32 i = lstWorkerThreads.Count - 1; i >= 0; --i)
				{
					Thread thread = lstWorkerThreads[i];
					if (thread == null || !thread.IsAlive)
						lstWorkerThreads.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Thread.Abort is not supported on .NET 5 and later, so every live thread is made a
		/// background thread instead, which ends with the process rather than keeping it alive. The
		/// list is then emptied. Only the last exception that must be rethrown is kept, and it is
		/// thrown after the lock is released.
		/// </summary>
		private void ForcefullyTerminateAllUnFinishedWorkerThreads()
		{
			Exception retEx = null;
			lock (objSyncThreads)
			{
				FilterOutFinishedWorkerThreads();
				for (Int32 i = 0; i < lstWorkerThreads.Count; ++i)
				{
					Thread thread = lstWorkerThreads[i];
					if (thread != null && thread.IsAlive)
					{
						try { thread.IsBackground = true; }
						catch (Exception ex)
						{
							if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
								retEx = ex;
						}
					}
				}
				lstWorkerThreads.Clear();
			}
			if (retEx != null)
				throw retEx;
		}

		/// <summary>
		/// When Current is not an App, a new settings object is built on each call (false for
		/// local, true for roaming), so changes to it are not shared.
		/// </summary>
		internal static AppLocalSettings AppSettLocal { get { return (Current as App)?.appSettLocal ?? new AppLocalSettings(false); } }
		internal static AppLocalSettings AppSettRoaming { get { return (Current as App)?.appSettRoaming ?? new AppLocalSettings(true); } }

		/// <summary>
		/// Returns the oldest queued arguments and removes them, or null when the queue is empty.
		/// </summary>
		internal AppArgs GetArgs()
		{
			AppArgs args = null;
			lock (lstArgs)
			{
				if (lstArgs.Count > 0)
				{
					args = lstArgs[0];
					lstArgs.RemoveAt(0);
				}
			}
			return args;
		}
	}
}
