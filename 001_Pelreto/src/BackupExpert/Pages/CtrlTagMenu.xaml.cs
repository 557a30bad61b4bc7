/*
 * Writes path placeholders into a target TextBox through a drop-down menu, lets the user browse
 * for a file or folder into that box, and test-resolves what the box holds. The constructor tags
 * the fixed menu items once. Initialize must run next: it binds the TextBox and shows only the
 * groups that the option flags allow, and every click handler works on that TextBox. Each button
 * click rebuilds the list, volume and drive submenus from the lazily built drive scan and then
 * opens the menu at the mouse. Clicking an item inserts its Tag at the caret, or its Header when
 * no string Tag is set, and the same drive result is handed to the path resolver when simulating.
 */
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.FileSystem;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class CtrlTagMenu : UserControl
    {
        /// <summary>
        /// Upper limit handed to the results dialog together with the resolved actions when a
        /// simulation runs.
        /// </summary>
        private const int MaxSimResults = 1000;
        /// <summary>
        /// Target of every insertion and browse result. It stays null until Initialize stores it,
        /// so every handler below expects Initialize to have run first.
        /// </summary>
        private TextBox tbPath;
        /// <summary>
        /// One drive scan result shared by the menu builder and by the simulation, which passes it
        /// on to the path resolver; 120000 goes to BuildLazyResult unchanged.
        /// </summary>
        private readonly DriveScanner.LazyResult<DriveScanner.Result> drives = DriveScanner.BuildLazyResult(120000);

        public CtrlTagMenu() : base()
        {
            // Must come first, because it creates the named menu items that the following lines
            // tag.
            InitializeComponent();

            // The fixed items insert the placeholder their header names, as the items built on
            // opening do: Windows folders are the Wf* placeholders, Store folders the Metro* ones,
            // and file types insert their extension.
            SetPlaceholderTags(itemTags_Main, string.Empty);
            SetPlaceholderTags(itemTags_Escape, string.Empty);
            SetPlaceholderTags(itemTags_LocalTime, string.Empty);
            SetPlaceholderTags(itemTags_UtcTime, string.Empty);
            // With prefix "Wf", an item headed "Desktop" would get the tag of the placeholder
            // named "WfDesktop", if one with that name exists.
            SetPlaceholderTags(itemTags_WindowsFolders, "Wf");
            SetPlaceholderTags(itemTags_WinMetroFolders, "Metro");
            // The file-type items take the extension values directly as tags; MenuItemTag_Click
            // uses a tag only when it is a string, and otherwise falls back to the header.
            menuItemTag_Archive.Tag = FileExtensions.Archive;
            menuItemTag_DecryptedFile.Tag = FileExtensions.DecryptedFile;
            menuItemTag_EncryptedFile.Tag = FileExtensions.EncryptedFile;
            menuItemTag_RawBakFile.Tag = FileExtensions.RawBakFile;
            menuItemTag_RawBakFolder.Tag = FileExtensions.RawBakFolder;
            menuItemTag_LogicalLgDrive.Tag = FileExtensions.LogicalLgDrive;
            menuItemTag_LogicalExDrive.Tag = FileExtensions.LogicalExDrive;
            menuItemTag_LogicalVssDrive.Tag = FileExtensions.LogicalVssDrive;
            menuItemTag_LogicalPhDrive.Tag = FileExtensions.LogicalPhDrive;
            menuItemTag_PhysicalDrive.Tag = FileExtensions.PhysicalDrive;
            menuItemTag_BakExSettings.Tag = FileExtensions.BakExSettings;
        }

        /// <summary>
        /// Gives each item of the group the tag of the placeholder named namePrefix + its header.
        /// An item whose header names no placeholder keeps no tag and inserts its header.
        /// </summary>
        private static void SetPlaceholderTags(MenuItem group, string namePrefix)
        {
            // The foreach casts each child to MenuItem and each header to string, so the group
            // must hold only MenuItems with text or null headers. Names are compared with the
            // placeholders' own StrComparison, and the inner loop does not stop at a match, so if
            // two placeholders match, the last one's tag is the one kept.
            foreach (MenuItem mi in group.Items)
                foreach (WildPath.Placeholder p in WildPath.Placeholders.AllPlaceholders)
                    if (string.Equals(p.Name, namePrefix + (string)mi.Header, WildPath.Placeholders.StrComparison))
                        mi.Tag = p.NoWsInstance;
        }

        internal void Initialize(TextBox _tbPath, CtrlTagMenuOptions _options)
        {
            // Stored for all later handlers; calling Initialize again rebinds the menu to another
            // TextBox and re-evaluates every visibility.
            tbPath = _tbPath;
            itemBrowseFile.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.BrowseFile);
            itemBrowseFolder.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.BrowseFolder);
            itemTags_Main.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_Main);
            itemTags_Escape.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_Escape);
            // The Lists group has no flag of its own and shows or hides with Tags_Main.
            itemTags_Lists.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_Main);
            itemTags_LocalTime.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_LocalTime);
            itemTags_UtcTime.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_UtcTime);
            itemTags_WindowsFolders.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_WindowsFolders);
            itemTags_WinMetroFolders.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_WinMetroFolders);
            // Each volume and drive group shares one flag with its By* submenus, so a group and
            // its submenus always show or hide together.
            itemTags_RootOfVolumes.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_RootOfVolumes);
            itemTags_RootOfVolumesByLabel.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_RootOfVolumes);
            itemTags_RootOfVolumesByFolder.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_RootOfVolumes);
            itemTags_LogicalVolumes.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_LogicalVolumes);
            itemTags_LogicalVolumesByLetter.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_LogicalVolumes);
            itemTags_LogicalVolumesByLabel.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_LogicalVolumes);
            itemTags_LogicalVolumesByFolder.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_LogicalVolumes);
            itemTags_LogicalVolumesEx.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_LogicalVolumesEx);
            itemTags_LogicalVolumesExByLetter.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_LogicalVolumesEx);
            itemTags_LogicalVolumesExByLabel.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_LogicalVolumesEx);
            itemTags_LogicalVolumesExByFolder.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_LogicalVolumesEx);
            itemTags_PhysicalVolumes.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_PhysicalVolumes);
            itemTags_PhysicalVolumesByLetter.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_PhysicalVolumes);
            itemTags_PhysicalVolumesByLabel.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_PhysicalVolumes);
            itemTags_PhysicalVolumesByFolder.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_PhysicalVolumes);
            itemTags_VscOfVolumes.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_VscOfVolumes);
            itemTags_VscOfVolumesByLetter.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_VscOfVolumes);
            itemTags_VscOfVolumesByLabel.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_VscOfVolumes);
            itemTags_VscOfVolumesByFolder.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_VscOfVolumes);
            itemTags_PhysicalDrives.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_PhysicalDrives);
            itemTags_PhysicalDrivesByIndex.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_PhysicalDrives);
            itemTags_PhysicalDrivesByLetter.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_PhysicalDrives);
            itemTags_PhysicalDrivesByLabel.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_PhysicalDrives);
            itemTags_PhysicalDrivesByFolder.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_PhysicalDrives);
            itemTags_FileExtensions.Visibility = GetMenuItemVisibility(_options, CtrlTagMenuOptions.Tags_FileExtenstions);
        }

        private static Visibility GetMenuItemVisibility(CtrlTagMenuOptions _options, CtrlTagMenuOptions _item)
        {
            // An item shows only when every bit of its flag is set in the options. With BrowseFile
            // | Tags_Main, for example, itemTags_Main is Visible while itemTags_Escape is
            // Collapsed.
            return (_options & _item) == _item ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnTagMenu_Click(object _sender, RoutedEventArgs _e)
        {
            // The dynamic submenus are emptied first because each click adds fresh items; without
            // this, every opening would append another copy of each list, volume and drive entry.
            itemTags_Lists.Items.Clear();
            itemTags_RootOfVolumesByLabel.Items.Clear();
            itemTags_RootOfVolumesByFolder.Items.Clear();
            itemTags_LogicalVolumesByLetter.Items.Clear();
            itemTags_LogicalVolumesByLabel.Items.Clear();
            itemTags_LogicalVolumesByFolder.Items.Clear();
            itemTags_LogicalVolumesExByLetter.Items.Clear();
            itemTags_LogicalVolumesExByLabel.Items.Clear();
            itemTags_LogicalVolumesExByFolder.Items.Clear();
            itemTags_PhysicalVolumesByLetter.Items.Clear();
            itemTags_PhysicalVolumesByLabel.Items.Clear();
            itemTags_PhysicalVolumesByFolder.Items.Clear();
            itemTags_VscOfVolumesByLetter.Items.Clear();
            itemTags_VscOfVolumesByLabel.Items.Clear();
            itemTags_VscOfVolumesByFolder.Items.Clear();
            itemTags_PhysicalDrivesByIndex.Items.Clear();
            itemTags_PhysicalDrivesByLetter.Items.Clear();
            itemTags_PhysicalDrivesByLabel.Items.Clear();
            itemTags_PhysicalDrivesByFolder.Items.Clear();
            // The drive result is reached through two Get calls, on the shared lazy result and
            // then on its Drives member.
            DriveScanner.DrvResult dRs = drives.Get().Drives.Get();
            // Labels and Roots are copied into new lists so they can be sorted for display without
            // reordering the scan result itself.
            var lvLabels = new List<KeyValuePair<string, PelretoFolderInfo>>(dRs.Labels);
            var lvRoots = new List<KeyValuePair<string, PelretoFolderInfo>>(dRs.Roots);
            DriveScanner.LogicalVolume[] lvs = dRs.LogicalVolumes.GetValues();
            DriveScanner.PhysicalDrive[] drs = dRs.PhysicalDrives.GetValues();
            // Label and root entries are ordered by the full path of the folder they point to,
            // using the Windows path comparer, not by their key.
            lvLabels.Sort((KeyValuePair<string, PelretoFolderInfo> k1, KeyValuePair<string, PelretoFolderInfo> k2) => { return PathUtils.WindowsComparer.Compare(k1.Value.FullPath, k2.Value.FullPath); });
            lvRoots.Sort((KeyValuePair<string, PelretoFolderInfo> k1, KeyValuePair<string, PelretoFolderInfo> k2) => { return PathUtils.WindowsComparer.Compare(k1.Value.FullPath, k2.Value.FullPath); });
            // Subtracting two chars gives an int whose sign follows letter order, so 'C' sorts
            // before 'D' (67 - 68 = -1).
            Array.Sort(lvs, (DriveScanner.LogicalVolume v1, DriveScanner.LogicalVolume v2) => { return v1.Letter - v2.Letter; });
            // Physical drives are listed in ascending index order.
            Array.Sort(drs, (DriveScanner.PhysicalDrive d1, DriveScanner.PhysicalDrive d2) => { return d1.Index - d2.Index; });

            // The first Lists entry is the generic list placeholder itself, with no list name
            // attached.
            var miListZws = new MenuItem();
            miListZws.Header = WildPath.Placeholders.list.NoWsInstance;
            miListZws.Click += MenuItemTag_Click;
            itemTags_Lists.Items.Add(miListZws);
            // Settings come from the hosting BakExPage. Outside such a page, settings is null and
            // the Lists submenu holds only the generic entry.
            var settings = (UiUtil.GetPage(this) as BakExPage)?.SettingsCurrent;
            if (settings != null)
            {
                var lists = settings.Lists;
                for (int i = 0; i < lists.SafeLength; ++i)
                {
                    PreDefList lst = lists[i];
                    var miList = new MenuItem();
                    // The header is the list opening text, a space, the name and ">", so a list
                    // named Docs gives the opening text followed by " Docs>". A null entry gives
                    // an empty name rather than being skipped.
                    miList.Header = WildPath.Placeholders.list.NoWsOpening + " " + (lst?.Name ?? string.Empty) + ">";
                    miList.Click += MenuItemTag_Click;
                    itemTags_Lists.Items.Add(miList);
                }
            }

            // Each label yields one item in each of the six By-label groups. All six share the
            // header "label (full path)", but each tag names a different placeholder.
            for (int i = 0; i < lvLabels.Count; ++i)
            {
                string vLabel = lvLabels[i].Key;
                PelretoFolderInfo va = lvLabels[i].Value;
                // The label goes through EncodePlaceholders only for the tag; the header shows it
                // as it stands.
                string tagInternal = WildPath.EncodePlaceholders(vLabel);
                string disp = vLabel + " (" + va.FullPath + ")";
                var menuRootOfVolumeByLabel = new MenuItem();
                var menuLogicalVolumeByLabel = new MenuItem();
                var menuLogicalVolumeExByLabel = new MenuItem();
                var menuPhysicalVolumeByLabel = new MenuItem();
                var menuVscOfVolumeByLabel = new MenuItem();
                var menuPhysicalDriveByLabel = new MenuItem();
                menuRootOfVolumeByLabel.Header = disp;
                menuLogicalVolumeByLabel.Header = disp;
                menuLogicalVolumeExByLabel.Header = disp;
                menuPhysicalVolumeByLabel.Header = disp;
                menuVscOfVolumeByLabel.Header = disp;
                menuPhysicalDriveByLabel.Header = disp;
                // Every tag follows the same pattern: the placeholder's opening text, a space, the
                // encoded argument and a closing ">".
                menuRootOfVolumeByLabel.Tag = WildPath.Placeholders.RootOfVolumeByLabel.NoWsOpening + " " + tagInternal + ">";
                menuLogicalVolumeByLabel.Tag = WildPath.Placeholders.LogicalVolumeByLabel.NoWsOpening + " " + tagInternal + ">";
                menuLogicalVolumeExByLabel.Tag = WildPath.Placeholders.LogicalVolumeExByLabel.NoWsOpening + " " + tagInternal + ">";
                menuPhysicalVolumeByLabel.Tag = WildPath.Placeholders.PhysicalVolumeByLabel.NoWsOpening + " " + tagInternal + ">";
                menuVscOfVolumeByLabel.Tag = WildPath.Placeholders.VscOfVolumeByLabel.NoWsOpening + " " + tagInternal + ">";
                menuPhysicalDriveByLabel.Tag = WildPath.Placeholders.PhysicalDriveByLabel.NoWsOpening + " " + tagInternal + ">";
                menuRootOfVolumeByLabel.Click += MenuItemTag_Click;
                menuLogicalVolumeByLabel.Click += MenuItemTag_Click;
                menuLogicalVolumeExByLabel.Click += MenuItemTag_Click;
                menuPhysicalVolumeByLabel.Click += MenuItemTag_Click;
                menuVscOfVolumeByLabel.Click += MenuItemTag_Click;
                menuPhysicalDriveByLabel.Click += MenuItemTag_Click;
                itemTags_RootOfVolumesByLabel.Items.Add(menuRootOfVolumeByLabel);
                itemTags_LogicalVolumesByLabel.Items.Add(menuLogicalVolumeByLabel);
                itemTags_LogicalVolumesExByLabel.Items.Add(menuLogicalVolumeExByLabel);
                itemTags_PhysicalVolumesByLabel.Items.Add(menuPhysicalVolumeByLabel);
                itemTags_VscOfVolumesByLabel.Items.Add(menuVscOfVolumeByLabel);
                itemTags_PhysicalDrivesByLabel.Items.Add(menuPhysicalDriveByLabel);
            }
            // Root folders fill the same six groups as labels, keyed by the root path instead of
            // the label.
            for (int i = 0; i < lvRoots.Count; ++i)
            {
                string vPath = lvRoots[i].Key;
                PelretoFolderInfo va = lvRoots[i].Value;
                // The path is encoded for the tag, just as the label is above, while the header
                // keeps it raw.
                string tagInternal = WildPath.EncodePlaceholders(vPath);
                string disp = vPath + " (" + va.FullPath + ")";
                var menuRootOfVolumeByFolder = new MenuItem();
                var menuLogicalVolumeByFolder = new MenuItem();
                var menuLogicalVolumeExByFolder = new MenuItem();
                var menuPhysicalVolumeByFolder = new MenuItem();
                var menuVscOfVolumeByFolder = new MenuItem();
                var menuPhysicalDriveByFolder = new MenuItem();
                menuRootOfVolumeByFolder.Header = disp;
                menuLogicalVolumeByFolder.Header = disp;
                menuLogicalVolumeExByFolder.Header = disp;
                menuPhysicalVolumeByFolder.Header = disp;
                menuVscOfVolumeByFolder.Header = disp;
                menuPhysicalDriveByFolder.Header = disp;
                menuRootOfVolumeByFolder.Tag = WildPath.Placeholders.RootOfVolumeByFolder.NoWsOpening + " " + tagInternal + ">";
                menuLogicalVolumeByFolder.Tag = WildPath.Placeholders.LogicalVolumeByFolder.NoWsOpening + " " + tagInternal + ">";
                menuLogicalVolumeExByFolder.Tag = WildPath.Placeholders.LogicalVolumeExByFolder.NoWsOpening + " " + tagInternal + ">";
                menuPhysicalVolumeByFolder.Tag = WildPath.Placeholders.PhysicalVolumeByFolder.NoWsOpening + " " + tagInternal + ">";
                menuVscOfVolumeByFolder.Tag = WildPath.Placeholders.VscOfVolumeByFolder.NoWsOpening + " " + tagInternal + ">";
                menuPhysicalDriveByFolder.Tag = WildPath.Placeholders.PhysicalDriveByFolder.NoWsOpening + " " + tagInternal + ">";
                menuRootOfVolumeByFolder.Click += MenuItemTag_Click;
                menuLogicalVolumeByFolder.Click += MenuItemTag_Click;
                menuLogicalVolumeExByFolder.Click += MenuItemTag_Click;
                menuPhysicalVolumeByFolder.Click += MenuItemTag_Click;
                menuVscOfVolumeByFolder.Click += MenuItemTag_Click;
                menuPhysicalDriveByFolder.Click += MenuItemTag_Click;
                itemTags_RootOfVolumesByFolder.Items.Add(menuRootOfVolumeByFolder);
                itemTags_LogicalVolumesByFolder.Items.Add(menuLogicalVolumeByFolder);
                itemTags_LogicalVolumesExByFolder.Items.Add(menuLogicalVolumeExByFolder);
                itemTags_PhysicalVolumesByFolder.Items.Add(menuPhysicalVolumeByFolder);
                itemTags_VscOfVolumesByFolder.Items.Add(menuVscOfVolumeByFolder);
                itemTags_PhysicalDrivesByFolder.Items.Add(menuPhysicalDriveByFolder);
            }
            // Logical volumes feed five By-letter groups; the root-of-volume group has no
            // by-letter variant, so it gets nothing here.
            for (int i = 0; i < lvs.Length; ++i)
            {
                DriveScanner.LogicalVolume lv = lvs[i];
                // The argument is the drive letter alone, as a one-character string, and unlike
                // labels and paths it is not passed through EncodePlaceholders.
                string v = new string(lv.Letter, 1);
                // The header shows the device id with the volume label in parentheses.
                string disp = lv.DeviceId + " (" + lv.Label + ")";
                var menuLogicalVolumeByLetter = new MenuItem();
                var menuLogicalVolumeExByLetter = new MenuItem();
                var menuPhysicalVolumeByLetter = new MenuItem();
                var menuVscOfVolumeByLetter = new MenuItem();
                var menuPhysicalDriveByLetter = new MenuItem();
                menuLogicalVolumeByLetter.Header = disp;
                menuLogicalVolumeExByLetter.Header = disp;
                menuPhysicalVolumeByLetter.Header = disp;
                menuVscOfVolumeByLetter.Header = disp;
                menuPhysicalDriveByLetter.Header = disp;
                menuLogicalVolumeByLetter.Tag = WildPath.Placeholders.LogicalVolumeByLetter.NoWsOpening + " " + v + ">";
                menuLogicalVolumeExByLetter.Tag = WildPath.Placeholders.LogicalVolumeExByLetter.NoWsOpening + " " + v + ">";
                menuPhysicalVolumeByLetter.Tag = WildPath.Placeholders.PhysicalVolumeByLetter.NoWsOpening + " " + v + ">";
                menuVscOfVolumeByLetter.Tag = WildPath.Placeholders.VscOfVolumeByLetter.NoWsOpening + " " + v + ">";
                menuPhysicalDriveByLetter.Tag = WildPath.Placeholders.PhysicalDriveByLetter.NoWsOpening + " " + v + ">";
                menuLogicalVolumeByLetter.Click += MenuItemTag_Click;
                menuLogicalVolumeExByLetter.Click += MenuItemTag_Click;
                menuPhysicalVolumeByLetter.Click += MenuItemTag_Click;
                menuVscOfVolumeByLetter.Click += MenuItemTag_Click;
                menuPhysicalDriveByLetter.Click += MenuItemTag_Click;
                itemTags_LogicalVolumesByLetter.Items.Add(menuLogicalVolumeByLetter);
                itemTags_LogicalVolumesExByLetter.Items.Add(menuLogicalVolumeExByLetter);
                itemTags_PhysicalVolumesByLetter.Items.Add(menuPhysicalVolumeByLetter);
                itemTags_VscOfVolumesByLetter.Items.Add(menuVscOfVolumeByLetter);
                itemTags_PhysicalDrivesByLetter.Items.Add(menuPhysicalDriveByLetter);
            }
            // Physical drives fill only the by-index group, one item per drive with header "index
            // (model)".
            for (int i = 0; i < drs.Length; ++i)
            {
                DriveScanner.PhysicalDrive drv = drs[i];
                // The drive index in text form is the placeholder argument, so drive 2 gives the
                // opening text followed by " 2>".
                string v = drv.Index.ToStringInvariant();
                var menuPhysicalDriveByIndex = new MenuItem();
                menuPhysicalDriveByIndex.Header = v + " (" + drv.Model + ")";
                menuPhysicalDriveByIndex.Click += MenuItemTag_Click;
                menuPhysicalDriveByIndex.Tag = WildPath.Placeholders.PhysicalDriveByIndex.NoWsOpening + " " + v + ">";
                itemTags_PhysicalDrivesByIndex.Items.Add(menuPhysicalDriveByIndex);
            }
            // The menu opens at the mouse pointer with no offset, and only after every submenu
            // above has been rebuilt.
            menuPath.Placement = PlacementMode.MousePoint;
            menuPath.HorizontalOffset = 0;
            menuPath.VerticalOffset = 0;
            menuPath.IsOpen = true;
        }

        private void MenuItemBrowseFile_Click(object _sender, RoutedEventArgs _e)
        {
            // Set up to return one file that must already exist; RestoreDirectory is left off.
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.CheckPathExists = true;
            dlg.CheckFileExists = true;
            dlg.Multiselect = false;
            dlg.ValidateNames = true;
            dlg.RestoreDirectory = false;
            bool? rs = dlg.ShowDialog(UiUtil.GetWindow(this));
            // ShowDialog returns null or false when the dialog is cancelled, and the TextBox
            // changes only on true.
            if ((rs != null) && (rs.Value == true))
                tbPath.Text = dlg.FileName;
        }

        private void MenuItemBrowseFolder_Click(object _sender, RoutedEventArgs _e)
        {
            // The folder picker comes from WinForms, and the using block disposes it once the
            // choice is read.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.RootFolder = System.Environment.SpecialFolder.MyComputer;
                dlg.ShowNewFolderButton = true;
                // Starts at the current text, so the dialog opens on a path the user has already
                // typed.
                dlg.SelectedPath = tbPath.Text;
                // The WPF window is wrapped in Win32Window because the WinForms ShowDialog takes
                // an IWin32Window owner.
                if (dlg.ShowDialog(new Win32Window(UiUtil.GetWindow(this))) == System.Windows.Forms.DialogResult.OK)
                    tbPath.Text = dlg.SelectedPath;
            }
        }

        private void MenuItemTag_Click(object _sender, RoutedEventArgs _e)
        {
            // The caret position is read before the replacement, because setting SelectedText
            // changes the selection.
            int pos = tbPath.SelectionStart;
            MenuItem mi = (MenuItem)_sender;
            // Tag wins over Header. List items carry no Tag, so their header text is inserted,
            // while the fixed items and the volume and drive items insert the placeholder stored
            // in Tag.
            string tx = mi.Tag as string ?? mi.Header as string;
            if (tx != null)
            {
                // Replaces the selected text, or inserts at the caret when nothing is selected.
                tbPath.SelectedText = tx;
                // The selection is collapsed before the caret moves past the insert. For example,
                // in "D:\" with the caret at 3, inserting six characters leaves the caret at 9, so
                // a second pick lands right after the first.
                tbPath.SelectionLength = 0;
                tbPath.SelectionStart = pos + tx.Length;
            }
        }

        private void MenuItemSimulate_Click(object _sender, RoutedEventArgs _e)
        {
            // The page supplies the settings and the owner window; when the control is not hosted
            // in a BakExPage, nothing happens.
            var page = UiUtil.GetPage(this) as BakExPage;
            if (page == null)
                return;
            try
            {
                // Resolves the current text once, using the current time pair, the shared drive
                // result and the page's settings, with FilePos.None as the position argument.
                var acts = WildPath.ResolveMultipleWildPath(tbPath.Text, TaskManagement.DateTimePair.Now, drives, page.SettingsCurrent, Pelreto.Shared.Context.FilePos.None);
                var diag = new DlgSingleSimResults();
                // The dialog receives every resolved action together with the cap of 1000.
                diag.SetData(acts, MaxSimResults);
                UiUtil.ShowDialog(UiUtil.GetWindow(page), diag);
            }
            catch (Exception ex)
            {
                // The helper takes ex by ref and decides whether it must be rethrown. "throw;"
                // rethrows the caught exception, while the message box shows ex as the helper left
                // it.
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;
                else
                    UiUtil.MsgBoxException(UiUtil.GetWindow(page), ex, null);
            }
        }
    }
}
