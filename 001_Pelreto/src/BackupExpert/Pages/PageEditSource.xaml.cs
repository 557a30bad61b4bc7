/*
 * Edits a backup source: its name, description, file and folder backup details, and a list of
 * source paths, which it stores in the current settings. The flow matches the list editor: the
 * object is looked up by id on navigation, the controls are filled on load before the change
 * handlers are attached, and OnSave writes the result back. Each path row has a simulate button
 * that expands that path against the drives and the current settings and shows the resulting items
 * in a dialog. OnSave first builds every path and then checks the name. It runs needs warnings for
 * the flags and for each path before updating the source in place or storing a new Settings
 * object.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.TaskManagement;
using static Pelreto.BackupExpert.UI.UiWarnings;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using Microsoft.Win32;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class PageEditSource : BakExPage
    {
        /// <summary>
        /// The limit handed to the simulation results dialog together with the results.
        /// </summary>
        private const int MaxSimResults = 1000;

        /// <summary>
        /// The source being edited, or null when the page creates a new one.
        /// </summary>
        private BackupSource srcParam;

        public PageEditSource()
        {
            InitializeComponent();
            FixContent();
            bakDetailsFiles.Initialize(true, CtrlBackupFileDetails.Mode.BackupSource, bakDetailsFolders);
            // Each details control receives the other as its last argument, and the first argument
            // is true only for the files control.
            bakDetailsFolders.Initialize(false, CtrlBackupFileDetails.Mode.BackupSource, bakDetailsFiles);

            // larger font
            BakExResources.SetLargerFont(lblGeneral, lblName);

            // darker colors
            BakExResources.SetDeepColorsCtrl(brdGeneral);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // A new source starts with LockWhenReading turned on; every other detail keeps the
            // control's default.
            if (srcParam != null)
            {
                tbName.Text = srcParam.Name;
                tbDescription.Text = srcParam.Description;
                bakDetailsFiles.PersonalData = srcParam.PersonalData;
                bakDetailsFiles.LockWhenReading = srcParam.LockWhenReading;
                bakDetailsFiles.BackupFlags = srcParam.FlagsFiles;
                bakDetailsFolders.BackupFlags = srcParam.FlagsFolders;
            }
            else
            {
                // other default values
                bakDetailsFiles.LockWhenReading = true;
            }

            lstPaths.Clear();
            // For a new source, srcParam?.Paths gives null, so the path list opens with no rows.
            lstPaths.Initialize(typeof(CtrlPath), null,
                "Page_Source_txtPaths", "Page_Source_txtNoPaths", "Page_Source_txtBtnAddPath",
                srcParam?.Paths.TryGetIList());

            // add on_changed eventhandler
            tbName.TextChanged += BakExPage_Changed;
            tbDescription.TextChanged += BakExPage_Changed;
            bakDetailsFiles.Changed += BakExPage_Changed;
            bakDetailsFolders.Changed += BakExPage_Changed;
            lstPaths.ItemsChanged += BakExPage_Changed;
            lstPaths.ItemContentChanged += BakExPage_Changed;
            // A row's simulate button reaches BtnPathSimulate_Click with that row's CtrlPath as
            // the sender, which the handler casts.
            lstPaths.ItemBtnSimulateClick += BtnPathSimulate_Click;

            IsPageLoaded = true;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            srcParam = (BackupSource)GetNavParameter(e);
            // The source is taken as the settings this page loaded hold it: after "No" to the
            // list page's save prompt an unsaved copy is not there, and the page opens as for a
            // new source instead of on an object its Save cannot replace.
            srcParam = SettingsCurrent.TryGetObjectById<BackupSource>(srcParam?.InternalId ?? 0);
            // Only a new source, with no stored object behind it, is marked as always discardable.
            canDiscardAlways = srcParam == null;
            CheckEnableDiscardButton();
        }

        private void BtnPathSimulate_Click(object sender, RoutedEventArgs e)
        {
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) return;

            try
            {
                // build backup path
                SourcePath srcPath = ((CtrlPath)sender).TryBuildCurrentPath();
                // A row that cannot build a path yields null, and the simulation stops without
                // showing a dialog.
                if (srcPath == null) return;

                // simulate
                List<PelretoItemInfo> results = new List<PelretoItemInfo>(16 * 1024);
                DriveScanner.LazyResult<DriveScanner.Result> scanResults = DriveScanner.BuildLazyResult();
                BackupFlags bakFolderFlags = bakDetailsFolders.BackupFlags;
                // The simulation uses the folder flags, the current time and the current settings,
                // and it collects the matched items into results; the return value is not used.
                _ = WildPath.ProcessWildPath(PathUtils.Windows, null, srcPath.BuildFullPath(), srcPath.Subfolders,
                    bakFolderFlags.HasFlag_UseBakFileFormat, bakFolderFlags.HasFlag_EmptyWhenMissing,
                    DateTimePair.Now, scanResults, SettingsCurrent, results, FilePos.None);

                // restore pointer
                RestorePointer();

                // show results
                DlgSingleSimResults dlg = new DlgSingleSimResults();
                dlg.SetData(results, MaxSimResults);
                _ = UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg);
            }
            catch (Exception ex)
            {
                // Exceptions that the helper reports as needing a rethrow propagate; any other
                // exception is shown to the user in a message box.
                if (Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw;
                UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
            }
        }

        internal override bool OnSave()
        {
            // load current data
            SourcePath[] paths = new SourcePath[lstPaths.ItemCount];
            for (int i = 0; i < paths.Length; ++i)
            {
                paths[i] = ((CtrlPath)lstPaths.GetItem(i)).TryBuildCurrentPath();
                // A row that cannot build a path aborts the save with false before the name or any
                // other field is checked.
                if (paths[i] == null) return false;
            }
            string name = tbName.Text;
            string desc = tbDescription.Text;

            // check name
            if (!Util.IsIdValid(name, 1))
            {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Item_errInvalidNameDetails"), BakExApplication.GetLocStr("Page_Source_errInvalidName"));
                SetCtrlFocus(tbName, true);
                return false;
            }

            if (!IsUiTextOk(tbName, name, 1, SettingsNamedObject.MaxLen_Name, lblName) ||
                !IsUiTextOk(tbDescription, desc, 0, SettingsNamedObject.MaxLen_Description, lblDescription)) return false;

            // check for existing name
            Settings settings = SettingsCurrent;
            if (settings.AllObjectsByName.TryGetValue(name, out SettingsNamedObject oldInDict) && oldInDict != null)
            {
                // A name held by another object blocks the save; the source's own entry passes
                // because its InternalId matches.
                if (srcParam == null || srcParam.InternalId != oldInDict.InternalId)
                {
                    UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Source_errDuplicateName"), BakExApplication.GetLocStr("Page_Source_errInvalidName"));
                    SetCtrlFocus(tbName, true);
                    return false;
                }
            }

            // load other data
            bool personalData = bakDetailsFiles.PersonalData;
            bool lockWhenReading = bakDetailsFiles.LockWhenReading;
            BackupFlags bakFilesFlags = bakDetailsFiles.BackupFlags;
            BackupFlags bakFoldersFlags = bakDetailsFolders.BackupFlags;

            // check needs
            UiNeeds lastUiNeeds = UiNeeds.NONE;
            // The same lastUiNeeds is passed by ref through every call, in this order: file flags,
            // folder flags, then each path's folder and file pattern. No result of these calls
            // stops the save.
            UiThreadWarnings.CheckShowNeedsSomething(null, this, null, null, bakFilesFlags, OverwritePolicy.DoNotOverwrite, false, false, ref lastUiNeeds);
            UiThreadWarnings.CheckShowNeedsSomething(null, this, null, null, bakFoldersFlags, OverwritePolicy.DoNotOverwrite, false, false, ref lastUiNeeds);
            foreach (SourcePath srcPath in paths)
            {
                UiThreadWarnings.CheckShowNeedsSomething(null, this, srcPath.FolderPath, null, BackupFlags.None, OverwritePolicy.DoNotOverwrite, false, false, ref lastUiNeeds);
                UiThreadWarnings.CheckShowNeedsSomething(null, this, srcPath.FilePattern, null, BackupFlags.None, OverwritePolicy.DoNotOverwrite, false, false, ref lastUiNeeds);
            }

            // save
            if (srcParam != null)
            {
                BackupSource newInList = srcParam.SetData(name, desc, false, personalData, lockWhenReading, bakFilesFlags, bakFoldersFlags, new RoArr<SourcePath>(paths));
                // When SetData returns the same object, the source was updated in place, so
                // base.OnSave is skipped. A different object replaces the old one by id in a new
                // Settings.
                if (srcParam == newInList)
                {
                    // same object (which was already updated)
                    UpdateChangedStateAndButtons();
                    return true;
                }
                else
                {
                    // replace
                    settings = settings.ReplaceSourceById(newInList, srcParam.InternalId);
                }
            }
            else
            {
                // A new source takes its id from the settings' UniqueIdManager before being added
                // to a new Settings object.
                settings = settings.AddSource(new BackupSource(settings.UniqueIdManager, name, desc, false, personalData, lockWhenReading, bakFilesFlags, bakFoldersFlags, new RoArr<SourcePath>(paths)));
            }

            // set updated settings
            SettingsCurrent = settings;

            return base.OnSave();
        }

    }
}
