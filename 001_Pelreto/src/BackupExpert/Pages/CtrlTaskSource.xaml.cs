/*
 * Edits one source entry of a backup task, either as a reference to a named backup source picked
 * from a list (complex mode) or as a single folder path and file pattern built inline (simple
 * mode). Initialize fills the controls from the original task source and the page's current
 * settings, then wires the change handlers. CopyData clones another instance's control state for a
 * duplicate. TryBuildCurrentTaskSource validates the controls and builds a new task source, or
 * returns the original when nothing was edited. The complex checkbox decides which of the two
 * panels is shown.
 */
namespace Pelreto.BackupExpert.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using Data;
    using Pelreto.Shared;
    using Pelreto.Shared.ErrorHandling;
    using Pelreto.Shared.FileSystem;
    using UI;

    public sealed partial class CtrlTaskSource : CtrlItemBase
    {
        public CtrlTaskSource()
        {
            BottomButtons = ButtonIds.Duplicate | ButtonIds.Simulate | ButtonIds.Delete | ButtonIds.ALL_MOVE;
            InitializeComponent();
            FixContent();
            // The files and folders detail controls are each handed the other as a partner, with a
            // different boolean and the same mode, so both must be set up here before either is
            // used.
            bakDetailsFiles.Initialize(true, CtrlBackupFileDetails.Mode.BackupSource, bakDetailsFolders);
            bakDetailsFolders.Initialize(false, CtrlBackupFileDetails.Mode.BackupSource, bakDetailsFiles);
        }

        protected override void Initialize()
        {
            // Checks the original object's type before the cast below; OriginalObject can still be
            // null for a new item, which the null checks further down handle.
            this.ShipAssertInitializeCalledCorrectly(typeof(BackupTask.Source));
            var source = (BackupTask.Source)OriginalObject;
            var settings = ParentList.ParentPage.SettingsCurrent;

            // Every configured source is wrapped and sorted by name ignoring case, so the combo
            // box lists them alphabetically, e.g. "beta" and "Alpha" appear as Alpha, beta.
            List<UiItemWrapper<BackupSource>> sortedSources = new List<UiItemWrapper<BackupSource>>(settings.Sources.Length);
            for (int i = 0; i < settings.Sources.Length; i++)
                sortedSources.Add(new UiItemWrapper<BackupSource>(settings.Sources[i]));
            sortedSources.Sort((s1, s2) => string.Compare(s1.Value.Name, s2.Value.Name, StringComparison.InvariantCultureIgnoreCase));

            // Stays -1 when there is no original source or none of the listed sources has its
            // SourceId.
            int selectedIndex = -1;
            for (int i = 0; i < sortedSources.Count; i++)
            {
                var source2 = sortedSources[i];
                cmbSources.Items.Add(source2);
                if (source != null && source.SourceId == source2.Value.InternalId)
                    selectedIndex = i;
            }

            //  fill in UI
            if (source != null)
            {
                if (!source.IsSimplePath)
                {
                    // A complex task source must point at one of the listed sources, so a missing
                    // match is treated as a failed assertion rather than shown as an empty
                    // selection.
                    ShipAssert.TestCode(selectedIndex >= 0, "AAFV");

                    //  complex
                    this.cmbSources.SelectedIndex = selectedIndex;
                }
                else
                {
                    //  simple
                    var item = source.TryGetBackupSource(settings);
                    // The text boxes are filled only when the resolved source has exactly one
                    // path; no source, no paths or several paths leave both boxes empty.
                    if (item != null && item.Paths.SafeCount == 1)
                    {
                        tbFolderPath.Text = item.Paths[0].FolderPath;
                        tbFilePattern.Text = item.Paths[0].FilePattern;
                    }
                    else
                    {
                        tbFolderPath.Text = string.Empty;
                        tbFilePattern.Text = string.Empty;
                    }
                }

                cbComplex.SafeSetChecked(!source.IsSimplePath);

                tbSubfolder.Text = source.Subfolder;

                //  more options

                var item2 = source.BkSource;
                // The subfolders box mirrors the Subfolders flag of the single path only in simple
                // mode with exactly one path; in every other case it is unchecked.
                cbSubfolders.SafeSetChecked((source.IsSimplePath && item2 != null && item2.Paths.SafeLength == 1)
                    ? item2.Paths[0].Subfolders : false);

                // Detail values come from the embedded source; without one, only LockWhenReading
                // gets a default of true and the other detail values keep the controls' own
                // defaults.
                if (item2 != null)
                {
                    bakDetailsFiles.PersonalData = item2.PersonalData;
                    bakDetailsFiles.LockWhenReading = item2.LockWhenReading;

                    bakDetailsFiles.BackupFlags = item2.FlagsFiles;
                    bakDetailsFolders.BackupFlags = item2.FlagsFolders;
                }
                else
                {
                    // Defaults:
                    bakDetailsFiles.LockWhenReading = true;
                }
            }
            else
            {
                //  defaults
                cbComplex.SafeSetChecked(false);
                // A new item starts in simple mode with subfolders included.
                cbSubfolders.SafeSetChecked(true);

                //  defaults
                bakDetailsFiles.LockWhenReading = true;
            }

            //  register ChangedHandlers
            this.cmbSources.SelectionChanged += Content_Changed;
            // The handlers are attached only after the controls are filled, so the assignments
            // above do not raise Content_Changed.
            this.tbFolderPath.TextChanged += Content_Changed;
            this.tbFilePattern.TextChanged += Content_Changed;
            this.tbSubfolder.TextChanged += Content_Changed;
            this.bakDetailsFiles.Changed += Content_Changed;
            this.bakDetailsFolders.Changed += Content_Changed;
            cbSubfolders.AddEventHandlers(Content_Changed);

            //  special handling for 'complex'
            cbComplex.AddEventHandlers(CbComplex_CheckedChanged);

            // The folder path menu offers all tag options, while the file pattern and subfolder
            // menus share the same narrower set of main, escape, local time, UTC time and file
            // extension tags.
            ctrlTagMenuFolder.Initialize(tbFolderPath, CtrlTagMenuOptions.AllOptions);
            ctrlTagMenuFiles.Initialize(
                tbFilePattern,
                CtrlTagMenuOptions.Tags_Main
                | CtrlTagMenuOptions.Tags_Escape
                | CtrlTagMenuOptions.Tags_LocalTime
                | CtrlTagMenuOptions.Tags_UtcTime
                | CtrlTagMenuOptions.Tags_FileExtenstions);

            ctrlTagMenuSubFolder.Initialize(
                tbSubfolder,
                CtrlTagMenuOptions.Tags_Main
                | CtrlTagMenuOptions.Tags_Escape
                | CtrlTagMenuOptions.Tags_LocalTime
                | CtrlTagMenuOptions.Tags_UtcTime
                | CtrlTagMenuOptions.Tags_FileExtenstions);

            //  apply changes manually, since we did not call handler for this
            CbComplex_CheckedChanged(null, null);
        }

        /// <summary>
        /// Shows exactly one of the two panels, treating an unset checkbox as unchecked, and marks
        /// the item changed.
        /// </summary>
        private void CbComplex_CheckedChanged(object sender, RoutedEventArgs e)
        {
            var visibleIfComplex = cbComplex.SafeGetChecked(false) ? Visibility.Visible : Visibility.Collapsed;
            var visibleIfNotComplex = cbComplex.SafeGetChecked(false) ? Visibility.Collapsed : Visibility.Visible;

            this.pnlSimple.Visibility = visibleIfNotComplex;
            this.pnlComplex.Visibility = visibleIfComplex;

            this.SetChanged();
        }

        /// <summary>
        /// Copies every value Initialize loads: the source selection, the three text boxes, the
        /// checkboxes and the file details.
        /// </summary>
        protected override void CopyData(CtrlItemBase originalItemCtrl, string newName)
        {
            // Checks that the original control is of this type before the cast below.
            this.ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlTaskSource));
            var original = (CtrlTaskSource)originalItemCtrl;

            //  fill in UI
            cmbSources.SelectedIndex = original.cmbSources.SelectedIndex;
            tbFolderPath.Text = original.tbFolderPath.Text;
            tbFilePattern.Text = original.tbFilePattern.Text;
            tbSubfolder.Text = original.tbSubfolder.Text;
            cbComplex.SafeSetChecked(original.cbComplex.SafeGetChecked(false));
            cbSubfolders.SafeSetChecked(original.cbSubfolders.SafeGetChecked(false));
            bakDetailsFiles.CopyData(original.bakDetailsFiles);
            bakDetailsFolders.CopyData(original.bakDetailsFolders);
            // The flags are set again so the source values win over what the checkbox sync in
            // CopyData changed.
            bakDetailsFiles.BackupFlags = original.bakDetailsFiles.BackupFlags;
            bakDetailsFolders.BackupFlags = original.bakDetailsFolders.BackupFlags;
        }

        /// <summary>
        /// Returns the original object when there are no edits and an original exists; otherwise it
        /// validates and builds a fresh Source. On any invalid input it shows an error or lets
        /// IsUiTextOk report, moves focus to the offending control and returns null.
        /// </summary>
        internal BackupTask.Source TryBuildCurrentTaskSource(Action dlgShowTab)
        {
            if (!HasChanges && OriginalObject != null)
                return (BackupTask.Source)OriginalObject;

            var isComplex = cbComplex.SafeGetChecked(false);

            //  fix, do not allow trailing separator for complex or simple path
            string folderPath = (isComplex ? null : tbFolderPath.Text) ?? string.Empty;
            // In complex mode both strings end up empty, because the text boxes do not take part
            // in a complex source.
            string filePattern = (isComplex ? null : tbFilePattern.Text) ?? string.Empty;
            // A trailing separator is removed, e.g. "C:\Data\" becomes "C:\Data".
            folderPath = PathUtils.Windows.FastTrimSepEnd(folderPath);

            //  check UI
            var complexItem = isComplex ? ((UiItemWrapper<BackupSource>)cmbSources.SelectedItem) : null;
            if (isComplex)
            {
                //  <complex> - search for selected source, this must be set
                if (complexItem == null)
                {
                    UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_TaskSource_errInvalidSourceDetails"), BakExApplication.GetLocStr("Ctrl_TaskSource_errInvalidSource"));
                    BakExPage.SetCtrlFocus(cmbSources, true);
                    return null;
                }
            }
            else
            {
                //  <simple> - check values. 
                if (!BakExPage.IsUiTextOk(tbFolderPath, folderPath, 1, SourcePath.MaxLen_FolderPath, txtFolderPath, dlgShowTab, null)
                    || !BakExPage.IsUiTextOk(tbFilePattern, filePattern, 0, SourcePath.MaxLen_FilePattern, txtFilePattern, dlgShowTab, null))
                {
                    // Reached when either text fails the bounds passed above: the folder path
                    // needs at least one character, while the file pattern may be empty, and each
                    // has its own maximum length.
                    return null;
                }
            }

            //  additional options
            var personalData = bakDetailsFiles.PersonalData;
            // These detail values are read in both modes but only end up in the inline source
            // built for simple mode.
            var lockWhenReading = bakDetailsFiles.LockWhenReading;
            var backupFlagsFiles = bakDetailsFiles.BackupFlags;
            var backupFlagsFolders = bakDetailsFolders.BackupFlags;

            //  basic options
            BackupSource simpleBackupSource = null;
            // Simple mode wraps exactly one SourcePath, holding the trimmed folder, the pattern
            // and the subfolders choice, in a new BackupSource that carries the detail values.
            if (!isComplex)
            {
                // build just one path
                var simplePathItem = new SourcePath(
                    ((BakExPage)UiUtil.GetPage(this)).SettingsCurrent.UniqueIdManager,
                    folderPath,
                    filePattern,
                    cbSubfolders.SafeGetChecked(false),
                    true,
                    false,
                    false);

                simpleBackupSource = new BackupSource(
                    ((BakExPage)UiUtil.GetPage(this)).SettingsCurrent.UniqueIdManager,
                    false,
                    personalData,
                    lockWhenReading,
                    backupFlagsFiles,
                    backupFlagsFolders,
                    new RoArr<SourcePath>(new SourcePath[] { simplePathItem }));
            }

            //  common options
            var subfolder = tbSubfolder.Text;
            // The subfolder is checked in both modes and only after the path checks, so path
            // errors are reported first.
            if (!BackupTask.Source.IsSubfolderValid(subfolder))
            {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_TaskSource_errInvalidSubfolderDetails"), BakExApplication.GetLocStr("Ctrl_TaskSource_errInvalidSubfolder"));
                BakExPage.SetCtrlFocus(tbSubfolder, true);
                return null;
            }

            // Complex mode stores the selected source's id and no inline source; simple mode
            // stores id 0 and the inline source.
            return new BackupTask.Source(
                ((BakExPage)UiUtil.GetPage(this)).SettingsCurrent.UniqueIdManager,
                isComplex ? complexItem.Value.InternalId : 0,
                isComplex ? null : simpleBackupSource,
                subfolder);
        }

        /// <summary>
        /// The subfolder label, text box and tag menu are shown or hidden together.
        /// </summary>
        internal void SetNeedsSubfolder(bool needsSubfolder)
        {
            txtSubfolder.Visibility = tbSubfolder.Visibility = ctrlTagMenuSubFolder.Visibility = needsSubfolder ? Visibility.Visible : Visibility.Collapsed;

            // Hiding also clears the text, so a value the user can no longer see is not carried
            // into the built source.
            if (!needsSubfolder)
                tbSubfolder.Text = string.Empty;
        }
    }
}
