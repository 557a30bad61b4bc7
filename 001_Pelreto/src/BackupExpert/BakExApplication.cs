/*
 * Loads settings under a lock, and can then start the task manager and run tasks named on the
 * command line. It reacts to settings changes by restarting the task-manager logger, refreshing
 * the tray menu and rebuilding the Windows jump list. Temp and log folders come from settings or
 * fall back to subfolders of the local application data directory, and old files in those default
 * folders are pruned once in the background. Task-manager state is kept in an encrypted file. Its
 * AES key and IV are made once, wrapped with DPAPI for the current user, stored beside the
 * settings and cached in static fields. It also provides localized string lookup and HRESULT
 * message text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Shell;
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.SettingsProviders;
using Pelreto.BackupExpert.TaskManagement;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using Pelreto.Shared.Threading;
using Util = Pelreto.Shared.Util;

namespace Pelreto.BackupExpert
{
    internal static class BakExApplication
    {
        /// <summary>
        /// The one provider whose Load, UnInitialize and delayed change event this class drives;
        /// Init hands it to TaskManager.Start.
        /// </summary>
        internal static readonly SettingsProvider SettingsProvider = new SettingsProvider_Folder_User();
        internal static volatile bool CheckWarnUserLogin;
        /// <summary>
        /// Relative names that GetDefaultAppFolderInfo appends to the local application folder.
        /// </summary>
        internal const string TempFolder = "temp";
        internal const string LogFolder_BakExApp = "logm";
        internal const string LogFolder_TasksRun = "logt";
        internal const string LogPrefix_TaskMgr = "bkex-";
        internal const string LogPrefix_TaskRun = "task-";
        /// <summary>
        /// The final state file is only ever replaced by renaming the temp file over it, so a
        /// failed save leaves the previous state intact.
        /// </summary>
        internal const string TaskManagerStateFileNameFinal = "bakex.taskmgr.state";
        internal const string TaskManagerStateFileNameTemp = "bakex.taskmgr.temp";
        /// <summary>
        /// Holds the DPAPI-wrapped key and IV used to encrypt the state file; losing it makes the
        /// state file unreadable.
        /// </summary>
        internal const string TaskManagerStateInfoFileName = "bakex.taskmgr.info";

        internal static bool IsInitialized_Settings
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => SettingsProvider.IsInitialized;
        }

        /// <summary>
        /// After the null key is turned into an empty string, the result can't be null: a missing
        /// resource falls back to defaultValue, then to the key text itself.
        /// </summary>
        internal static string TryGetLocStr(string key, string defaultValue = null)
        {
            key = key ?? string.Empty;
            return BakExAppBuild.FixAppString(Shared.UiUtil.ResLoader.GetString(key), false) ?? defaultValue ?? key;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static string GetLocStr(string key)
        {
            // With no default, a missing resource returns the key, so an untranslated entry shows
            // up as its key name rather than an empty string.
            return TryGetLocStr(key, null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static string GetLocStr(string key, string param1)
        {
            // Unused placeholder slots are passed as null to SafeFormatSimpleString.
            return Util.SafeFormatSimpleString(GetLocStr(key), param1, null, null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static string GetLocStr(string key, string param1, string param2)
        {
            return Util.SafeFormatSimpleString(GetLocStr(key), param1, param2, null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static string GetLocStr(string key, string param1, string param2, string param3)
        {
            return Util.SafeFormatSimpleString(GetLocStr(key), param1, param2, param3);
        }

        /// <summary>
        /// Serializes Init and UnInitSettings so that settings loading, task-manager start and
        /// uninitialization never overlap.
        /// </summary>
        private static readonly MtCriticalSection mtcsInitApp = new MtCriticalSection(null);

        private static void InitSettings(string password)
        {
            // Removing the handler before adding it keeps exactly one subscription when Init runs
            // more than once.
            SettingsProvider.SettingsChangedDelayed -= SettingsChanged;
            SettingsProvider.SettingsChangedDelayed += SettingsChanged;
            SettingsProvider.Load(password);
        }

        internal static void Init(string password, bool initSettings, bool startTaskManager, bool processArguments)
        {
            // Starting the task manager or processing arguments is only allowed in a call that
            // also loads settings.
            ShipAssert.TestCode(initSettings || !startTaskManager, "AAAH");
            ShipAssert.TestCode(initSettings || !processArguments, "AAAG");

            // Enter fills the helper, and Dispose in the finally block releases the lock even if
            // Load or TaskManager.Start throws.
            var helper = default(MtCriticalSection.Helper);
            try
            {
                mtcsInitApp.Enter(ref helper);

                if (initSettings)
                {
                    InitSettings(password);
                    // A failed load, such as one with a wrong password, returns here. This skips
                    // the task manager, argument processing and the old-file cleanup below, though
                    // the finally block still releases the lock.
                    if (!IsInitialized_Settings)
                        return;

                    // The main window may not exist yet during early startup, in which case the
                    // tray menu is left for SettingsChanged to update.
                    var mw = Application.Current?.MainWindow as MainWindow;
                    mw?.UpdateSysTrayMenu(SettingsProvider.Settings_Locked);
                }

                if (startTaskManager)
                    TaskManager.Start(SettingsProvider);

                if (processArguments)
                    ProcessArguments();
            }
            finally
            {
                helper.Dispose();
            }

            // Runs outside the lock. The flag is set before the cleanup is queued, so later Init
            // calls on this thread skip it.
            if (IsInitialized_Settings && !deletedOldFiles)
            {
                var _settings = SettingsProvider.Settings_Locked;
                if (_settings != null)
                {
                    deletedOldFiles = true;
                    Task.Run(() => DeleteAppOlderFiles(_settings));
                }
            }
        }

        /// <summary>
        /// The provider returns a callback, which is invoked only after the init lock is released
        /// so it doesn't run while holding it.
        /// </summary>
        internal static void UnInitSettings()
        {
            Action postUninitCallback = null;
            var helper = default(MtCriticalSection.Helper);
            try
            {
                mtcsInitApp.Enter(ref helper);
                postUninitCallback = SettingsProvider.UnInitialize();
            }
            finally
            {
                helper.Dispose();
            }
            postUninitCallback?.Invoke();
        }

        /// <summary>
        /// Handles the provider's delayed change event. Either argument can be null.
        /// </summary>
        internal static void SettingsChanged(Settings settingsNew, Settings settingsOld)
        {
            var p1 = settingsNew?.TaskMgrLogPath;
            var p2 = settingsOld?.TaskMgrLogPath;
            // The logger is only restarted when the task-manager log path actually changes. A
            // change to null just stops it.
            if (!string.Equals(p1, p2, PathUtils.WindowsComparison))
            {
                TaskManager.CheckStopLogger();
                if (p1 != null)
                    TaskManager.CheckStartLogger();
            }

            // The tray menu is refreshed only when closing to the tray is enabled. The update is
            // queued on the UI dispatcher without waiting, because this handler may run on another
            // thread.
            if (settingsNew != null && settingsNew.MoveToSysTrayOnClose)
            {
                UiUtil.ScheduleRunOnDispatcherAndDontWait(UiUtil.SafeGetDispatcher(null), () =>
                {
                    var mw = Application.Current?.MainWindow as MainWindow;
                    mw?.UpdateSysTrayMenu(settingsNew);
                });
            }

            if (settingsNew != null)
            {
                // Rebuilding the jump list is queued on the thread pool so this handler returns
                // right away.
                Task.Run(async () => await UpdateJumpListAsync(settingsNew));
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static PelretoFolderInfo GetAppTempFolderInfo(Settings settings, bool mustExist)
        {
            return GetAppFolderInfo(settings, BakExAppFolder.BackupTemp, mustExist, "App_errTempFolderIsNotAvailable");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static PelretoFolderInfo GetBakExAppLogFolderInfo(Settings settings, bool mustExist)
        {
            return GetAppFolderInfo(settings, BakExAppFolder.BakExAppLog, mustExist, "App_errAppLogFolderIsNotAvailable");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static PelretoFolderInfo GetTasksRunLogFolderInfo(Settings settings, bool mustExist)
        {
            return GetAppFolderInfo(settings, BakExAppFolder.TasksRunLog, mustExist, "App_errTaskLogFolderIsNotAvailable");
        }

        /// <summary>
        /// A null temp path means "use the default", so it becomes empty. A null log path means
        /// logging is off, and the result is a null folder info unless mustExist demands an
        /// exception. Any empty path maps to the default folder, and other paths are made absolute.
        /// For example, TaskRunLogPath null with mustExist false returns
        /// default(PelretoFolderInfo), which callers must check with IsNull.
        /// </summary>
        private static PelretoFolderInfo GetAppFolderInfo(Settings settings, BakExAppFolder folder, bool mustExist, string errResName)
        {
            ShipAssert.TestCode(settings != null, "AANP");

            string path = null;
            if (folder == BakExAppFolder.BackupTemp)
                path = settings.TempFolderPath;
            else if (folder == BakExAppFolder.BakExAppLog)
                path = settings.TaskMgrLogPath;
            else if (folder == BakExAppFolder.TasksRunLog)
                path = settings.TaskRunLogPath;
            else
                throw new CodeException("AAAB");

            if (path == null)
            {
                if (folder == BakExAppFolder.BackupTemp)
                    path = string.Empty;
                else
                {
                    if (mustExist)
                        throw new UserException(GetLocStr(errResName));
                    return default(PelretoFolderInfo);
                }
            }

            var diApp = default(PelretoFolderInfo);
            if (string.IsNullOrEmpty(path))
            {
                diApp = GetDefaultAppFolderInfo(folder);
            }
            else
            {
                path = PathUtils.Windows.GetAbsolutePath(path, false);
                ShipAssert.TestCode(Win32Path.IsAbsolutePath_FileLevel(path), "AANO");
                diApp = new PelretoFolderInfo(path);
            }

            // A failed TryCreate isn't reported here; only the mustExist check below turns a
            // missing folder into a user-visible error.
            if (!diApp.IsNull && !diApp.Exists())
                diApp.TryCreate();
            if (mustExist && !diApp.Exists())
                throw new UserException(GetLocStr(errResName));

            return diApp;
        }

        /// <summary>
        /// Yields a folder under the local application folder, such as its "logt" subfolder for
        /// task-run logs, and doesn't create it.
        /// </summary>
        internal static PelretoFolderInfo GetDefaultAppFolderInfo(BakExAppFolder folder)
        {
            string path = null;
            if (folder == BakExAppFolder.BackupTemp)
                path = TempFolder;
            else if (folder == BakExAppFolder.BakExAppLog)
                path = LogFolder_BakExApp;
            else if (folder == BakExAppFolder.TasksRunLog)
                path = LogFolder_TasksRun;
            else
                throw new CodeException("AANN");

            return GetLocalAppFolderInfo().CreateFolderInfo(path);
        }

        /// <summary>
        /// Retention is the configured keep time plus a two-day margin, or one day plus the margin
        /// when that log is off. For example, TaskRunLogKeep of 7 days deletes task-run logs older
        /// than 9 days, and a disabled log gives 3 days. Temp files are kept 4 days. Only the
        /// default folders are scanned.
        /// </summary>
        private static void DeleteAppOlderFiles(Settings settings)
        {
            var tsTaskMgr = (settings.TaskMgrLogPath != null ? settings.TaskMgrLogKeep : TimeSpan.FromDays(1)) + TimeSpan.FromDays(2);
            var tsTaskRun = (settings.TaskRunLogPath != null ? settings.TaskRunLogKeep : TimeSpan.FromDays(1)) + TimeSpan.FromDays(2);

            DeleteOlderFiles(GetDefaultAppFolderInfo(BakExAppFolder.BackupTemp), TimeSpan.FromDays(4));
            DeleteOlderFiles(GetDefaultAppFolderInfo(BakExAppFolder.BakExAppLog), tsTaskMgr);
            DeleteOlderFiles(GetDefaultAppFolderInfo(BakExAppFolder.TasksRunLog), tsTaskRun);
        }

        private static void DeleteOlderFiles(PelretoFolderInfo folder, TimeSpan tsMaxAge)
        {
            if (!folder.Exists())
                return;

            // Files written at or after this cutoff are kept.
            var dtMax = DateTime.UtcNow - tsMaxAge;
            foreach (var fi in folder.GetFilesInfo(true))
            {
                if (fi.GetLastWriteTimeUtc(null) >= dtMax)
                    continue;
                
                // A failed delete is skipped so that one locked file doesn't stop the sweep,
                // unless the exception is one that must be rethrown.
                try
                {
                    fi.TryDelete(null, true);
                }
                catch (Exception exc)
                {
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                        throw;
                }
            }
        }

        internal static PelretoFolderInfo GetLocalAppFolderInfo()
        {
            string dir = null;

            // The Create option makes the special folder exist; the application subfolder appended
            // below is not created here.
            dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            dir = PathUtils.Windows.SafeConcat(dir, "SoldaVexServer");
            ShipAssert.TestCode(PathUtils.Windows.IsAbsolutePath(dir), "ABOD");
            return new PelretoFolderInfo(dir);
        }

        /// <summary>
        /// Passed to both Protect and Unprotect; the same bytes must be used for both or unwrapping
        /// fails.
        /// </summary>
        private static readonly byte[] protectedTaskMgrStateEntropy = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, };

        /// <summary>
        /// Returns the existing final state file when reading, or a null info if there is none.
        /// When writing, it returns an info for the temp or final name. A non-file item occupying
        /// the final name, such as a directory, is deleted first so the later rename can't collide
        /// with it.
        /// </summary>
        private static PelretoFileInfo GetTaskManagerStateFile(bool forReading, bool temp)
        {
            var di = TaskManager.SettingsProvider.GetSettingsFolder();
            var fi_ = di.TryGetItemInfo(TaskManagerStateFileNameFinal);
            var fi = fi_.TryAsFile;
            if (!fi_.IsNull && fi.IsNull)
                fi_.TryDelete(null, false);
            if (forReading)
                return fi;

            return di.CreateFileInfo(temp ? TaskManagerStateFileNameTemp : TaskManagerStateFileNameFinal);
        }

        /// <summary>
        /// Cached after the first successful load or creation, so later calls skip the file and
        /// DPAPI.
        /// </summary>
        private static volatile byte[] rgTaskMgrStateKey;
        private static volatile byte[] rgTaskMgrStateIV;

        /// <summary>
        /// The info file is expected to unwrap to exactly 48 bytes: a 32-byte AES-256 key followed
        /// by a 16-byte IV. A missing file, an unwrap failure or a wrong length all fall through to
        /// making a new pair. That new pair overwrites the info file, so an existing state file can
        /// then no longer be decrypted, and LoadTaskManagerState resets the state.
        /// </summary>
        private static KeyValuePair<byte[], byte[]> GetTaskManagerStateKeyAndIv(bool forceReload)
        {
            if (!forceReload && rgTaskMgrStateKey != null && rgTaskMgrStateIV != null)
                return new KeyValuePair<byte[], byte[]>(rgTaskMgrStateKey, rgTaskMgrStateIV);

            var di = TaskManager.SettingsProvider.GetSettingsFolder();
            var fi_ = di.TryGetItemInfo(TaskManagerStateInfoFileName);
            var fi = fi_.TryAsFile;

            byte[] rgProtectedKeyIV = null;
            byte[] rgKey = null;
            byte[] rgIV = null;

            try
            {
                if (!fi.IsNull)
                {
                    using (var s = fi.OpenStreamForReading(null, true))
                    {
                        var su = new StreamUtil();
                        rgProtectedKeyIV = su.ReadByteArray(s);
                        // CurrentUser scope means only the same Windows user on this machine can
                        // unwrap the blob.
                        rgProtectedKeyIV = ProtectedData.Unprotect(rgProtectedKeyIV, protectedTaskMgrStateEntropy, DataProtectionScope.CurrentUser);
                        if (rgProtectedKeyIV.Length == 48)
                        {
                            rgKey = new byte[32];
                            rgIV = new byte[16];
                            Array.Copy(rgProtectedKeyIV, 0, rgKey, 0, 32);
                            Array.Copy(rgProtectedKeyIV, 32, rgIV, 0, 16);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref e))
                    throw;
                // Partial results are discarded so that a half-read pair is never used.
                rgKey = null;
                rgIV = null;
            }

            if (rgKey != null && rgIV != null)
            {
                rgTaskMgrStateKey = rgKey;
                rgTaskMgrStateIV = rgIV;
                return new KeyValuePair<byte[], byte[]>(rgKey, rgIV);
            }

            // A new random key and IV are wrapped and persisted before being cached, so the cache
            // never holds a pair that wasn't written.
            var enc = EncUtil.Singleton;
            rgKey = new byte[32];
            rgIV = new byte[16];
            rgProtectedKeyIV = new byte[48];
            enc.RandBytes(rgKey);
            enc.RandBytes(rgIV);
            Array.Copy(rgKey, 0, rgProtectedKeyIV, 0, 32);
            Array.Copy(rgIV, 0, rgProtectedKeyIV, 32, 16);
            rgProtectedKeyIV = ProtectedData.Protect(rgProtectedKeyIV, protectedTaskMgrStateEntropy, DataProtectionScope.CurrentUser);
            fi = di.CreateFileInfo(TaskManagerStateInfoFileName);
            Stream stream = null;
            try
            {
                using (stream = fi.CreateNewStream(null, OverwritePolicy.Overwrite_All_All, false, false, true))
                {
                    var su = new StreamUtil();
                    su.WriteByteArray(stream, rgProtectedKeyIV);
                }
            }
            catch (Exception)
            {
                // A partly written info file is removed, and the cache is left unchanged because
                // the exception propagates before the assignments below.
                if (stream != null)
                    fi.TryDelete(null, false);
                throw;
            }

            rgTaskMgrStateKey = rgKey;
            rgTaskMgrStateIV = rgIV;
            return new KeyValuePair<byte[], byte[]>(rgKey, rgIV);
        }

        /// <summary>
        /// A missing state file resets the state. Any read or decrypt failure also resets it before
        /// an exception may be rethrown, so the state is never left half-loaded.
        /// </summary>
        internal static void LoadTaskManagerState(TaskManagerState state)
        {
            var fi = GetTaskManagerStateFile(true, false);

            if (fi.IsNull)
            {
                state.Reset();
                return;
            }

            var rgKeyIV = GetTaskManagerStateKeyAndIv(false);

            try
            {
                using (var s = fi.OpenStreamForReading(null, true))
                using (var encs = EncStream.OpenForRead(null, s, false, rgKeyIV.Key, rgKeyIV.Value))
                {
                    state.Load(encs, new StreamUtil());
                }
            }
            catch (Exception e)
            {
                state.Reset();
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref e))
                    throw;
            }
        }

        internal static void SaveTaskManagerState(TaskManagerState state, bool encryptedByTheOs)
        {
            // The second call discards its result; it is made to clear a non-file item at the
            // final name before the rename.
            var fiTemp = GetTaskManagerStateFile(false, true);
            GetTaskManagerStateFile(false, false);
            // The key is fetched before any writing, so a key-file failure leaves both state files
            // untouched.
            var rgKeyIV = GetTaskManagerStateKeyAndIv(false);

            Stream stream = null;
            try
            {
                using (stream = fiTemp.CreateNewStream(null, OverwritePolicy.Overwrite_All_All, encryptedByTheOs, false, true))
                using (var encs = EncStream.CreateNew(null, EncStream.Encryption.AES256, EncStream.Hashing.SHA2_256, stream, rgKeyIV.Key, rgKeyIV.Value))
                {
                    state.Save(encs, new StreamUtil());
                }
            }
            catch (Exception)
            {
                // Only the temp file is removed on failure; the previous final file stays valid.
                if (stream != null)
                    fiTemp.TryDelete(null, false);
                throw;
            }

            // OS encryption is applied again after the rename, to the file now under the final
            // name.
            fiTemp = fiTemp.RenameIfNotNull(TaskManagerStateFileNameFinal, true);
            fiTemp.EncryptByTheOs(encryptedByTheOs);
        }

        /// <summary>
        /// Rebuilds the jump list so it holds only the tasks marked for it, sorted by name without
        /// regard to case. Each entry launches this executable with "/startTask:" and the task UID,
        /// which ProcessArguments later resolves.
        /// </summary>
        internal static async Task UpdateJumpListAsync(Settings settings)
        {
            JumpList jumpList = null;
            var oldJumpList = JumpList.GetJumpList(Application.Current);
            // The old items are copied and then cleared, so no earlier entries survive the
            // rebuild.
            jumpList = new JumpList(oldJumpList?.JumpItems ?? new List<JumpItem>(1), false, false);
            jumpList.JumpItems.Clear();

            var tasks = new List<BackupTask>(64);
            for (int i = 0; i < settings.Tasks.Length; ++i)
            {
                var task = settings.Tasks[i];
                if (task.InJumpList)
                    tasks.Add(task);
            }
            tasks.Sort((BackupTask task1, BackupTask task2) => string.Compare(task1.Name, task2.Name, StringComparison.InvariantCultureIgnoreCase));

            for (int i = 0; i < tasks.Count; ++i)
            {
                var task = tasks[i];
                var jumpTask = new JumpTask();
                var pathOwn = Environment.ProcessPath;
                jumpTask.ApplicationPath = pathOwn;
                jumpTask.Arguments = ("/startTask:" + task.TaskUid.ToString());
                jumpTask.Title = task.Name;
                jumpTask.WorkingDirectory = Path.GetDirectoryName(pathOwn);
                jumpTask.IconResourcePath = pathOwn;
                // The localized format receives the task name as {0}.
                jumpTask.Description = string.Format(GetLocStr("App_JumpListDetails"), task.Name);
                jumpList.JumpItems.Add(jumpTask);
            }

            // Makes up to four attempts. Failures after attempts 1, 2 and 3 sleep 100, 200 and 300
            // ms, and a failure on attempt 4 ends the loop with no further report.
            for (int tryNo = 0; tryNo < 4; ++tryNo)
            {
                try
                {
                    UiUtil.InvokeOnDispatcherIfNeeded(UiUtil.SafeGetDispatcher(null), () =>
                           {
                               JumpList.SetJumpList(Application.Current, jumpList);
                           });
                }
                catch (Exception e)
                {
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref e))
                        throw;
                    if (tryNo < 3)
                        System.Threading.Thread.Sleep((tryNo + 1) * 100);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Takes one settings snapshot, then drains queued argument sets until GetArgs returns
        /// null, which also picks up arguments that arrive while earlier ones are being handled.
        /// </summary>
        private static void ProcessArguments()
        {
            ShipAssert.TestCode(IsInitialized_Settings, "AAAA");

            var settings = TaskManager.SettingsProvider.Settings_Locked;
            var app = Application.Current as App;
            
            for (var args = app?.GetArgs(); args != null; args = app?.GetArgs())
            {
                for (int i = 0; i < args.StartTasks.SafeLength; ++i)
                {
                    // Command-line UIDs are built with a zero second part before lookup; UIDs not
                    // found in the current settings are ignored.
                    var uid = new BackupTask.Uid(args.StartTasks[i], 0);
                    BackupTask task = null;
                    if (settings.TasksByUid.TryGetValue(uid, out task))
                    {
                        TaskManager.StartTask(task.InternalId, true, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Set once the background cleanup has been queued by Init.
        /// </summary>
        private static volatile bool deletedOldFiles;

        /// <summary>
        /// Enum names with an underscore look up "App_HRESULT_" plus the name, and use the
        /// known-message format only when that text is non-blank. Other names, such as the plain
        /// number ToString gives for an undefined value, get the generic unrecognized text.
        /// </summary>
        internal static string GetHResultText(HResults hresult)
        {
            string strType = hresult.ToString();
            string strFormat = "App_HRESULT_FormatMessageUnknown";
            string param2 = null;
            if (strType.IndexOf('_') >= 0)
            {
                param2 = TryGetLocStr("App_HRESULT_" + strType, string.Empty);
                if (!string.IsNullOrWhiteSpace(param2))
                    strFormat = "App_HRESULT_FormatMessageKnown";
            }
            else
            {
                param2 = GetLocStr("App_HRESULT_PELRETO_BAKEX_E_UNRECOGNIZED");
            }

            strFormat = GetLocStr(strFormat);
            // The int-to-uint cast keeps the bit pattern, so a value of -2147467259 prints as
            // "80004005", always eight hex digits.
            return string.Format(strFormat, ((uint)(int)hresult).ToString("x8"), strType, param2);
        }
    }
}
