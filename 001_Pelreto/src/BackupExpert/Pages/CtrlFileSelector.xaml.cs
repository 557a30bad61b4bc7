/*
 * Edits one backup source or target location in a WPF control, either as a plain folder and file
 * name or as a placeholder tag whose inner value is typed on its own. SetPaths takes a stored
 * folder and file pair and asks ExtractTagString whether the folder is a single recognised tag. If
 * it is, SetPaths selects the matching type in the combo box and shows only the tag's value;
 * GetValues does the reverse and wraps the typed value back into tag text.
 * CmbType_SelectionChanged relabels the folder box and enables the file box only for the plain
 * path type, parking a wildcard file name in strShadowFile meanwhile. Initialize must be called
 * once before the path members are used, and type or text edits are forwarded through the Changed
 * event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.UI;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using static Pelreto.Shared.WildPath;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class CtrlFileSelector : UserControl
    {
        /// <summary>
        /// Localised "source" or "target" word set by Initialize and passed as the argument when
        /// CmbType_SelectionChanged builds the folder label text.
        /// </summary>
        string strType = string.Empty;
        /// <summary>
        /// Backing field of IsFolderOnly; with IsOneLine it decides whether a file part may exist
        /// at all.
        /// </summary>
        bool isFolderOnly = false;
        /// <summary>
        /// Chooses the source or target resources in Initialize, limits the warning setters to
        /// target controls, and makes BuildFullPath use SourcePath for two-line sources.
        /// </summary>
        bool isSource = false;
        /// <summary>
        /// Set at the end of Initialize; SetPaths and the path properties assert it, so they cannot
        /// be used before Initialize has run.
        /// </summary>
        bool isInitialized = false;
        /// <summary>
        /// When true, the file panel is collapsed, and SetPaths, OneLineText and FolderText work
        /// with the folder value alone.
        /// </summary>
        internal bool IsOneLine { get; private set; }

        /// <summary>
        /// File text held back while a placeholder type is selected, so it can be put into tbFile
        /// again when the plain path type is chosen. Only values accepted by CanIgnoreStrFile are
        /// stored here, and CmbType_SelectionChanged asserts this when restoring it.
        /// </summary>
        string strShadowFile = string.Empty;

        /// <summary>
        /// Combo box choices. Every value except NONE has exactly one item, and the numbers group
        /// the kinds in tens by name prefix. Win_Path is the only type that keeps the file box
        /// enabled.
        /// </summary>
        internal enum Type : byte
        {
            NONE = 0,
            Win_Path = 10,
            Win_VolLgByLetter = 20,
            Win_VolLgByLabel = 21,
            Win_VolLgByFolder = 22,
            Win_VolLgExByLetter = 30,
            Win_VolLgExByLabel = 31,
            Win_VolLgExByFolder = 32,
            Win_VolPhByLetter = 40,
            Win_VolPhByLabel = 41,
            Win_VolPhByFolder = 42,
            Win_VolVscByLetter = 50,
            Win_VolVscByLabel = 51,
            Win_VolVscByFolder = 52,
            Win_DrivePhByIndex = 60,
            Win_DrivePhByLetter = 61,
            Win_DrivePhByLabel = 62,
            Win_DrivePhByFolder = 63,
        }

        /// <summary>
        /// One wrapper per selectable type, created once in the constructor. SetPaths selects items
        /// by these same references.
        /// </summary>
        UiObjectWrapper<Type> cmbItemWin_Path;
        UiObjectWrapper<Type> cmbItemWin_VolLgByLetter;
        UiObjectWrapper<Type> cmbItemWin_VolLgByLabel;
        UiObjectWrapper<Type> cmbItemWin_VolLgByFolder;
        UiObjectWrapper<Type> cmbItemWin_VolLgExByLetter;
        UiObjectWrapper<Type> cmbItemWin_VolLgExByLabel;
        UiObjectWrapper<Type> cmbItemWin_VolLgExByFolder;
        UiObjectWrapper<Type> cmbItemWin_VolPhByLetter;
        UiObjectWrapper<Type> cmbItemWin_VolPhByLabel;
        UiObjectWrapper<Type> cmbItemWin_VolPhByFolder;
        UiObjectWrapper<Type> cmbItemWin_VolVscByLetter;
        UiObjectWrapper<Type> cmbItemWin_VolVscByLabel;
        UiObjectWrapper<Type> cmbItemWin_VolVscByFolder;
        UiObjectWrapper<Type> cmbItemWin_DrivePhByIndex;
        UiObjectWrapper<Type> cmbItemWin_DrivePhByLetter;
        UiObjectWrapper<Type> cmbItemWin_DrivePhByLabel;
        UiObjectWrapper<Type> cmbItemWin_DrivePhByFolder;

        public CtrlFileSelector()
        {
            this.InitializeComponent();

            this.cmbItemWin_Path = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_Path,
                                                                              BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_Path"));
            this.cmbItemWin_VolLgByLetter = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_VolLgByLetter,
                                                                                       BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_VolLgByLetter"));
            this.cmbItemWin_VolLgByLabel = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_VolLgByLabel,
                                                                                      BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_VolLgByLabel"));
            this.cmbItemWin_VolLgByFolder = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_VolLgByFolder,
                                                                                       BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_VolLgByFolder"));
            this.cmbItemWin_VolLgExByLetter = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_VolLgExByLetter,
                                                                                         BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_VolLgExByLetter"));
            this.cmbItemWin_VolLgExByLabel = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_VolLgExByLabel,
                                                                                        BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_VolLgExByLabel"));
            this.cmbItemWin_VolLgExByFolder = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_VolLgExByFolder,
                                                                                         BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_VolLgExByFolder"));
            this.cmbItemWin_VolPhByLetter = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_VolPhByLetter,
                                                                                       BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_VolPhByLetter"));
            this.cmbItemWin_VolPhByLabel = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_VolPhByLabel,
                                                                                      BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_VolPhByLabel"));
            this.cmbItemWin_VolPhByFolder = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_VolPhByFolder,
                                                                                       BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_VolPhByFolder"));
            this.cmbItemWin_VolVscByLetter = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_VolVscByLetter,
                                                                                        BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_VolVscByLetter"));
            this.cmbItemWin_VolVscByLabel = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_VolVscByLabel,
                                                                                       BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_VolVscByLabel"));
            this.cmbItemWin_VolVscByFolder = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_VolVscByFolder,
                                                                                        BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_VolVscByFolder"));
            this.cmbItemWin_DrivePhByIndex = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_DrivePhByIndex,
                                                                                        BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_DrivePhByIndex"));
            this.cmbItemWin_DrivePhByLetter = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_DrivePhByLetter,
                                                                                             BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_DrivePhByLetter"));
            this.cmbItemWin_DrivePhByLabel = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_DrivePhByLabel,
                                                                                            BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_DrivePhByLabel"));
            this.cmbItemWin_DrivePhByFolder = new UiObjectWrapper<CtrlFileSelector.Type>(CtrlFileSelector.Type.Win_DrivePhByFolder,
                                                                                             BakExApplication.GetLocStr("Ctrl_FileSelector_Type_Win_DrivePhByFolder"));

            // Items are added in enum order with Win_Path first, so index 0 below selects the
            // plain path type.
            this.cmbType.Items.Clear();
            this.cmbType.Items.Add(this.cmbItemWin_Path); // select default
            this.cmbType.Items.Add(this.cmbItemWin_VolLgByLetter);
            this.cmbType.Items.Add(this.cmbItemWin_VolLgByLabel);
            this.cmbType.Items.Add(this.cmbItemWin_VolLgByFolder);
            this.cmbType.Items.Add(this.cmbItemWin_VolLgExByLetter);
            this.cmbType.Items.Add(this.cmbItemWin_VolLgExByLabel);
            this.cmbType.Items.Add(this.cmbItemWin_VolLgExByFolder);
            this.cmbType.Items.Add(this.cmbItemWin_VolPhByLetter);
            this.cmbType.Items.Add(this.cmbItemWin_VolPhByLabel);
            this.cmbType.Items.Add(this.cmbItemWin_VolPhByFolder);
            this.cmbType.Items.Add(this.cmbItemWin_VolVscByLetter);
            this.cmbType.Items.Add(this.cmbItemWin_VolVscByLabel);
            this.cmbType.Items.Add(this.cmbItemWin_VolVscByFolder);
            this.cmbType.Items.Add(this.cmbItemWin_DrivePhByIndex);
            this.cmbType.Items.Add(this.cmbItemWin_DrivePhByLetter);
            this.cmbType.Items.Add(this.cmbItemWin_DrivePhByLabel);
            this.cmbType.Items.Add(this.cmbItemWin_DrivePhByFolder);

            // The selection handler is not attached yet, so this does not update the labels;
            // Initialize does that by calling the handler itself.
            this.cmbType.SelectedIndex = 0;

            // The folder box gets every tag menu option, while the file box gets only the main,
            // escape, local time, UTC time and file extension tags.
            this.ctrlTagMenuFolder.Initialize(this.tbFolder, CtrlTagMenuOptions.AllOptions);
            this.ctrlTagMenuFile.Initialize(this.tbFile,
                                            CtrlTagMenuOptions.Tags_Main |
                                            CtrlTagMenuOptions.Tags_Escape |
                                            CtrlTagMenuOptions.Tags_LocalTime |
                                            CtrlTagMenuOptions.Tags_UtcTime |
                                            CtrlTagMenuOptions.Tags_FileExtenstions);

            BakExResources.SetSmallerFont(this.txtWarningFolder, this.lblFolder);
            BakExResources.SetSmallerFont(this.txtWarningFile, this.lblFile);
        }
        
        /// <summary>
        /// Configures the control for a source or a target and for one-line or two-line use. It
        /// must be called exactly once, as the assertion on isInitialized enforces.
        /// </summary>
        internal void Initialize(bool _isSource, bool _isOneLine)
        {
            ShipAssert.TestCode(!this.isInitialized,
                                "ACDQ");

            this.isSource = _isSource;
            this.IsOneLine = _isOneLine;
            // strType has to be set before the handler call below, because the folder label is
            // formatted with it.
            this.strType = BakExApplication.GetLocStr((_isSource) ? "Ctrl_FileSelector_lbl_source" : "Ctrl_FileSelector_lbl_target");
            this.pnlFile.Visibility = (this.IsOneLine) ? Visibility.Collapsed : Visibility.Visible;
            this.lblType.Text = BakExApplication.GetLocStr((_isSource) ? "Ctrl_FileSelector_lblType_Source" : "Ctrl_FileSelector_lblType_Target");

            // Runs the type handler by hand for the Win_Path item selected in the constructor,
            // which sets the folder label and the file box state. The handler also raises Changed
            // with a null sender and null arguments.
            CmbType_SelectionChanged(null, null);

            // Attached only after the manual call; from here on every type change and every edit
            // of either text box raises Changed.
            this.cmbType.SelectionChanged += CmbType_SelectionChanged;
            this.tbFolder.TextChanged += Content_Changed;
            this.tbFile.TextChanged += Content_Changed;

            this.isInitialized = true;
        }

        /// <summary>
        /// Loads a stored folder and file into the control. When the file is empty or a match-all
        /// wildcard and the folder is one recognised placeholder tag, the matching type is selected
        /// and only the tag's inner value is shown. Otherwise Win_Path is selected and both strings
        /// are shown as given; for example, folder 'D:\Data' with file 'a.txt' stays a plain path.
        /// </summary>
        internal void SetPaths(string strFolder, string strFile)
        {
            ShipAssert.TestCode(this.isInitialized,
                                "ACDP");

            // A one-line or folder-only control has no usable file box, so callers must pass no
            // file name here.
            if (this.IsOneLine || this.isFolderOnly)
            {
                ShipAssert.TestCode(string.IsNullOrEmpty(strFile),
                                    "ACDO");
            }

            PlaceholderId plchId = PlaceholderId._INVALID;
            string folderValue = null;
            // Only a file part that matches everything (null, empty, '*' or '*.*') can be dropped,
            // so a tag is looked for only in that case. With a real file name the folder is always
            // shown as plain text.
            bool isFileIgnored = CanIgnoreStrFile(strFile);
            if (isFileIgnored)
            {
                folderValue = ExtractTagString(strFolder, strFile, out plchId);
            }

            UiObjectWrapper<Type> wrpChosenCmbItem = this.cmbItemWin_Path;
            // A null value means no tag was recognised, so the pair is shown as a plain path.
            if (folderValue == null)
            {
                // If this changes the selection, the type handler runs now and restores
                // strShadowFile into tbFile. Setting the texts afterwards makes the caller's
                // values the ones that remain.
                this.cmbType.SelectedItem = wrpChosenCmbItem;
                this.tbFolder.Text = strFolder ?? string.Empty;
                this.tbFile.Text = strFile ?? string.Empty;
            }
            else
            {
                // Maps the recognised placeholder id to its combo box item; an id with no item
                // here is treated as an internal error.
                switch (plchId)
                {
                    case PlaceholderId.LogicalVolumeByLetter:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_VolLgByLetter;
                        }
                        break;
                    case PlaceholderId.LogicalVolumeByLabel:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_VolLgByLabel;
                        }
                        break;
                    case PlaceholderId.LogicalVolumeByFolder:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_VolLgByFolder;
                        }
                        break;
                    case PlaceholderId.LogicalVolumeExByLetter:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_VolLgExByLetter;
                        }
                        break;
                    case PlaceholderId.LogicalVolumeExByLabel:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_VolLgExByLabel;
                        }
                        break;
                    case PlaceholderId.LogicalVolumeExByFolder:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_VolLgExByFolder;
                        }
                        break;
                    case PlaceholderId.VscOfVolumeByLetter:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_VolVscByLetter;
                        }
                        break;
                    case PlaceholderId.VscOfVolumeByLabel:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_VolVscByLabel;
                        }
                        break;
                    case PlaceholderId.VscOfVolumeByFolder:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_VolVscByFolder;
                        }
                        break;
                    case PlaceholderId.PhysicalVolumeByLetter:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_VolPhByLetter;
                        }
                        break;
                    case PlaceholderId.PhysicalVolumeByLabel:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_VolPhByLabel;
                        }
                        break;
                    case PlaceholderId.PhysicalVolumeByFolder:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_VolPhByFolder;
                        }
                        break;
                    case PlaceholderId.PhysicalDriveByIndex:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_DrivePhByIndex;
                        }
                        break;
                    case PlaceholderId.PhysicalDriveByLetter:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_DrivePhByLetter;
                        }
                        break;
                    case PlaceholderId.PhysicalDriveByLabel:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_DrivePhByLabel;
                        }
                        break;
                    case PlaceholderId.PhysicalDriveByFolder:
                        {
                            wrpChosenCmbItem = this.cmbItemWin_DrivePhByFolder;
                        }
                        break;
                    default:
                        {
                            throw new CodeException("ACDN");
                        }
                }

                // folderValue can only be non-null when ExtractTagString ran, and that happens
                // only for an ignorable file part.
                ShipAssert.TestCode(isFileIgnored,
                                    "ACEA");
                // The dropped wildcard file part is kept so it can be shown again if the user
                // switches to the plain path type.
                this.strShadowFile = strFile;
                this.tbFolder.Text = folderValue;
                this.tbFile.Text = string.Empty;
            }

            // Applies the chosen item. In the plain path branch it is the same item that was
            // already selected above.
            this.cmbType.SelectedItem = wrpChosenCmbItem;
        }

        /// <summary>
        /// Pass-through to the type label text, which Initialize also sets from the source or
        /// target resource.
        /// </summary>
        internal string TypeLabel
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.lblType.Text;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this.lblType.Text = value;
            }
        }

        /// <summary>
        /// Pass-through to the folder label. CmbType_SelectionChanged replaces this text on every
        /// type change.
        /// </summary>
        internal string FolderLabel
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.lblFolder.Text;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this.lblFolder.Text = value;
            }
        }

        /// <summary>
        /// Pass-through to the file label text. The type handler changes only its enabled state,
        /// not its text.
        /// </summary>
        internal string FileLabel
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.lblFile.Text;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this.lblFile.Text = value;
            }
        }

        /// <summary>
        /// Switches between folder-only use and folder-plus-file use by enabling or disabling, and
        /// showing or hiding, the file and type controls.
        /// </summary>
        internal bool IsFolderOnly
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.isFolderOnly;
            }
            set
            {
                // Returns early when the value is unchanged, so repeated assignments neither touch
                // the controls nor clear the file text.
                if (Util.EqualsBool(this.isFolderOnly, value))
                {
                    return;
                }
                this.isFolderOnly = value;

                this.pnlFile.IsEnabled = !value;
                this.lblFile.IsEnabled = !value;
                this.tbFile.IsEnabled = !value;
                this.ctrlTagMenuFile.IsEnabled = !value;
                // The type panel is hidden as well, so the user cannot change the current type
                // selection in folder-only mode.
                this.pnlType.Visibility = (value) ? Visibility.Collapsed : Visibility.Visible;
                this.pnlFile.Visibility = (value) ? Visibility.Collapsed : Visibility.Visible;

                // Clearing tbFile keeps the OneLineText and SetPaths rules, which expect an empty
                // file part in folder-only mode. Turning the mode off does not bring the text
                // back.
                if (value)
                {
                    this.tbFile.Text = string.Empty;
                }
            }
        }

        internal string OneLineText
        {
            // It can only be used if is Folder Only or if it's a one liner and
            // the File is empty.

            get
            {
                ShipAssert.TestCode(this.isInitialized && (this.IsOneLine || this.isFolderOnly) && string.IsNullOrEmpty(this.tbFile.Text),
                                    "ACDM");
                // Delegates to FolderText, so for a placeholder type the getter returns the
                // rebuilt tag text rather than the typed inner value.
                return this.FolderText;
            }
            set
            {
                ShipAssert.TestCode(this.isInitialized && (this.IsOneLine || this.isFolderOnly) && string.IsNullOrEmpty(this.tbFile.Text),
                                    "ACDZ");
                this.FolderText = value;
            }
        }

        /// <summary>
        /// Folder in its stored form: the raw folder text for Win_Path, or the full tag text
        /// rebuilt by GetValues for a placeholder type.
        /// </summary>
        internal string FolderText
        {
            get
            {
                ShipAssert.TestCode(this.isInitialized,
                                    "ACDY");
                GetValues(out string strFolder, out string strFile);
                return strFolder;
            }
            set
            {
                ShipAssert.TestCode(this.isInitialized,
                                    "ACDX");
                // Goes through SetPaths so that a tag in the new value is recognised again. In
                // two-line mode the current file text is passed along, and a non-wildcard file
                // switches the type to Win_Path.
                SetPaths(value, (this.IsOneLine || this.isFolderOnly) ? null : this.FileText);
            }
        }

        /// <summary>
        /// Only for two-line controls that are not folder-only, as both accessors assert.
        /// </summary>
        internal string FileText
        {
            get
            {
                ShipAssert.TestCode(this.isInitialized && !this.IsOneLine && !this.IsFolderOnly,
                                    "ACDW");
                GetValues(out string strFolder, out string strFile);
                return strFile;
            }
            set
            {
                ShipAssert.TestCode(this.isInitialized && !this.IsOneLine && !this.IsFolderOnly,
                                    "ACDV");
                // Reading FolderText first turns a selected placeholder back into its tag text so
                // SetPaths can detect it again. With a non-wildcard file, that tag text ends up as
                // literal folder text under Win_Path.
                SetPaths(this.FolderText, value);
            }
        }

        /// <summary>
        /// Shows or hides the folder warning; the setter is allowed only on an initialised target
        /// control.
        /// </summary>
        internal Visibility FolderWarningVisibility
        {
            get
            {
                return this.txtWarningFolder.Visibility;
            }
            set
            {
                ShipAssert.TestCode(this.isInitialized && !this.isSource,
                                    "ACDU");
                this.txtWarningFolder.Visibility = value;
            }
        }

        internal Visibility FileWarningVisibility
        {
            get
            {
                return this.txtWarningFile.Visibility;
            }
            set
            {
                ShipAssert.TestCode(this.isInitialized && !this.isSource,
                                    "ACDT");
                this.txtWarningFile.Visibility = value;
            }
        }

        /// <summary>
        /// Re-initialises the folder tag menu with a different option set from the one the
        /// constructor gave it.
        /// </summary>
        internal CtrlTagMenuOptions FolderMenuOptions
        {
            set
            {
                this.ctrlTagMenuFolder.Initialize(this.tbFolder, value);
            }
        }

        /// <summary>
        /// Re-initialises the file tag menu with a different option set from the one the
        /// constructor gave it.
        /// </summary>
        internal CtrlTagMenuOptions FileMenuOptions
        {
            set
            {
                this.ctrlTagMenuFile.Initialize(this.tbFile, value);
            }
        }

        /// <summary>
        /// Raised after a type change and after every edit of either text box, once Initialize has
        /// attached the handlers.
        /// </summary>
        internal event RoutedEventHandler Changed;

        internal void SetFocusFolder(bool showError)
        {
            BakExPage.SetCtrlFocus(this.tbFolder, showError);
        }

        internal void SetFocusFile(bool showError)
        {
            BakExPage.SetCtrlFocus(this.tbFile, showError);
        }

        internal TextBox TbFolder
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.tbFolder;
            }
        }

        internal TextBox TbFile
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.tbFile;
            }
        }

        /// <summary>
        /// Updates the control for the selected type. It sets the folder label from a per-type
        /// resource formatted with strType, and it enables the file box only for Win_Path. As the
        /// box is disabled or enabled, a wildcard file name is moved between tbFile and
        /// strShadowFile.
        /// </summary>
        void CmbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UiObjectWrapper<Type> cmbItem = (UiObjectWrapper<Type>)this.cmbType.SelectedItem;
            // A null selection leaves the labels and file text unchanged and raises no Changed
            // event.
            if (cmbItem == null)
            {
                return;
            }

            string strResLabel = null;
            switch (cmbItem.Value)
            {
                case Type.Win_Path:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_Path";
                    break;
                case Type.Win_VolLgByLetter:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_VolLgByLetter";
                    break;
                case Type.Win_VolLgByLabel:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_VolLgByLabel";
                    break;
                case Type.Win_VolLgByFolder:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_VolLgByFolder";
                    break;
                case Type.Win_VolLgExByLetter:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_VolLgExByLetter";
                    break;
                case Type.Win_VolLgExByLabel:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_VolLgExByLabel";
                    break;
                case Type.Win_VolLgExByFolder:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_VolLgExByFolder";
                    break;
                case Type.Win_VolPhByLetter:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_VolPhByLetter";
                    break;
                case Type.Win_VolPhByLabel:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_VolPhByLabel";
                    break;
                case Type.Win_VolPhByFolder:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_VolPhByFolder";
                    break;
                case Type.Win_VolVscByLetter:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_VolVscByLetter";
                    break;
                case Type.Win_VolVscByLabel:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_VolVscByLabel";
                    break;
                case Type.Win_VolVscByFolder:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_VolVscByFolder";
                    break;
                case Type.Win_DrivePhByIndex:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_DrivePhByIndex";
                    break;
                case Type.Win_DrivePhByLetter:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_DrivePhByLetter";
                    break;
                case Type.Win_DrivePhByLabel:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_DrivePhByLabel";
                    break;
                case Type.Win_DrivePhByFolder:
                    strResLabel = "Ctrl_FileSelector_lbl_Win_DrivePhByFolder";
                    break;
                // Every enum value except NONE has a case, so NONE or an unknown value is an
                // internal error.
                default:
                    throw new CodeException("ACDL");
            }
            this.lblFolder.Text = BakExApplication.GetLocStr(strResLabel,
                                                             this.strType);

            // Only the plain path type uses a file name. For placeholder types GetValues returns
            // an empty file part, so the file box is disabled for them.
            bool isFileEnabled = (cmbItem.Value == Type.Win_Path);
            this.lblFile.IsEnabled = isFileEnabled;
            this.tbFile.IsEnabled = isFileEnabled;
            this.ctrlTagMenuFile.IsEnabled = isFileEnabled;
            if (isFileEnabled)
            {
                // Only values accepted by CanIgnoreStrFile are stored in strShadowFile, so the
                // restored text is empty, '*' or '*.*'.
                ShipAssert.TestCode(CanIgnoreStrFile(this.strShadowFile),
                                    "ACDS");
                this.tbFile.Text = this.strShadowFile;
            }
            else
            {
                // A wildcard file name is kept for a later switch back, and any other file name is
                // dropped. For example, '*.*' survives a round trip through a placeholder type,
                // while 'a.txt' comes back empty.
                string strFile = this.tbFile.Text;
                if (CanIgnoreStrFile(strFile))
                {
                    this.strShadowFile = strFile;
                }
                else
                {
                    this.strShadowFile = string.Empty;
                }
                this.tbFile.Text = string.Empty;
            }

            // Forwards the original sender and arguments, which are null when Initialize calls
            // this handler directly.
            this.Changed?.Invoke(sender,
                                 e);
        }

        /// <summary>
        /// Reports any edit in the folder or file box as a change of this control, with the control
        /// itself as sender.
        /// </summary>
        void Content_Changed(object sender, TextChangedEventArgs e)
        {
            this.Changed?.Invoke(this,
                                 e);
        }

        /// <summary>
        /// Returns the location in stored form. For Win_Path both text boxes are returned as typed;
        /// for a placeholder type the folder value is wrapped into tag text and the file part is
        /// empty. With no selection both values are null.
        /// </summary>
        internal void GetValues(out string strFolder, out string strFile)
        {
            strFolder = null;
            strFile = null;

            UiObjectWrapper<Type> cmbItem = (UiObjectWrapper<Type>)this.cmbType.SelectedItem;
            if (cmbItem == null)
            {
                return;
            }

            if (cmbItem.Value == Type.Win_Path)
            {
                strFolder = this.tbFolder.Text;
                strFile = this.tbFile.Text;
                return;
            }

            // Maps the type to its placeholder. This mapping must stay the inverse of the one in
            // SetPaths so that a value written here is recognised again by ExtractTagString.
            Placeholder plch = null;
            switch (cmbItem.Value)
            {
                case Type.Win_VolLgByLetter:
                    {
                        plch = Placeholders.LogicalVolumeByLetter;
                    }
                    break;
                case Type.Win_VolLgByLabel:
                    {
                        plch = Placeholders.LogicalVolumeByLabel;
                    }
                    break;
                case Type.Win_VolLgByFolder:
                    {
                        plch = Placeholders.LogicalVolumeByFolder;
                    }
                    break;
                case Type.Win_VolLgExByLetter:
                    {
                        plch = Placeholders.LogicalVolumeExByLetter;
                    }
                    break;
                case Type.Win_VolLgExByLabel:
                    {
                        plch = Placeholders.LogicalVolumeExByLabel;
                    }
                    break;
                case Type.Win_VolLgExByFolder:
                    {
                        plch = Placeholders.LogicalVolumeExByFolder;
                    }
                    break;
                case Type.Win_VolPhByLetter:
                    {
                        plch = Placeholders.PhysicalVolumeByLetter;
                    }
                    break;
                case Type.Win_VolPhByLabel:
                    {
                        plch = Placeholders.PhysicalVolumeByLabel;
                    }
                    break;
                case Type.Win_VolPhByFolder:
                    {
                        plch = Placeholders.PhysicalVolumeByFolder;
                    }
                    break;
                case Type.Win_VolVscByLetter:
                    {
                        plch = Placeholders.VscOfVolumeByLetter;
                    }
                    break;
                case Type.Win_VolVscByLabel:
                    {
                        plch = Placeholders.VscOfVolumeByLabel;
                    }
                    break;
                case Type.Win_VolVscByFolder:
                    {
                        plch = Placeholders.VscOfVolumeByFolder;
                    }
                    break;
                case Type.Win_DrivePhByIndex:
                    {
                        plch = Placeholders.PhysicalDriveByIndex;
                    }
                    break;
                case Type.Win_DrivePhByLetter:
                    {
                        plch = Placeholders.PhysicalDriveByLetter;
                    }
                    break;
                case Type.Win_DrivePhByLabel:
                    {
                        plch = Placeholders.PhysicalDriveByLabel;
                    }
                    break;
                case Type.Win_DrivePhByFolder:
                    {
                        plch = Placeholders.PhysicalDriveByFolder;
                    }
                    break;
                default:
                    {
                        throw new CodeException("ACDJ");
                    }
            }

            // Builds the opening, a space, the trimmed value and '>'. For example, the value ' 3 '
            // gives the opening followed by ' 3>', and CheckIsTag later trims the inner text back
            // to '3'.
            strFolder = plch.NoWsOpening + ' ' + this.tbFolder.Text.Trim() + '>';
            strFile = string.Empty;
        }
        
        /// <summary>
        /// Tests whether strFolder is exactly one placeholder tag, optionally followed by a
        /// match-all suffix. On success it returns the tag's trimmed inner value and sets the
        /// placeholder id; for anything else it returns null with _INVALID. It is the parsing
        /// counterpart of the tag text built by GetValues.
        /// </summary>
        static string ExtractTagString(string strFolder, string strFile, out PlaceholderId _plchId)
        {
            _plchId = PlaceholderId._INVALID;
            // An empty folder can never hold a tag.
            if (string.IsNullOrEmpty(strFolder))
            {
                return null;
            }

            // Surrounding whitespace is trimmed only when there is no file part. With '*' or '*.*'
            // as the file, the folder is examined exactly as given.
            if (string.IsNullOrEmpty(strFile))
            {
                strFolder = strFolder.Trim();
            }

            // The only '<' must be the first character, a '>' must follow it, and the first ':'
            // must lie between them. '<a:b>' passes (open 0, close 4, separator 2). 'x<a:b>' and
            // '<a:b><c:d>' fail because the last '<' is not at index 0, and '<ab>' fails because
            // it has no ':'.
            int iTagOpen = strFolder.LastIndexOf('<');
            int iTagClose = (iTagOpen < 0) ? -1 : strFolder.IndexOf('>');
            int iTagSep = (iTagClose < 0) ? -1 : strFolder.IndexOf(':');
            if (iTagOpen != 0 || iTagClose <= 0 || iTagSep <= iTagOpen || iTagSep >= iTagClose)
            {
                return null;
            }

            // Removes whitespace from the start up to the first ':', so a spaced-out opening can
            // still match a placeholder's NoWsOpening. The StringBuilder is created only at the
            // first whitespace; until then characters are read from strFolder.
            StringBuilder sb = null;
            for (int i = 0; i < strFolder.Length; ++i)
            {
                // After a removal sb is shorter than strFolder, but the ':' checked above lies
                // before its end, so the loop breaks before i runs past sb.
                char c = (sb != null) ? sb[i] : strFolder[i];
                if (c == ':')
                {
                    break;
                }

                if (char.IsWhiteSpace(c))
                {
                    if (sb == null)
                    {
                        sb = new StringBuilder(strFolder);
                    }
                    sb.Remove(i, 1);
                    // Steps back so that the character shifted into position i is examined next.
                    i -= 1;
                }
            }

            if (sb != null)
            {
                strFolder = sb.ToString();
                // Removals shift '>' to the left, so its index is taken again from the compacted
                // string.
                iTagClose = strFolder.IndexOf('>');
            }

            // Text after '>' is allowed only without a file part and only up to four characters,
            // the length of the longest suffix CanIgnoreStrAfter accepts. For example, '\*.*' (4
            // characters) goes on, while '\*.*x' (5 characters) returns null, and so does any
            // trailing text when the file is '*'.
            if ((strFolder.Length > iTagClose + 1) && (!string.IsNullOrEmpty(strFile) || ((strFolder.Length - (iTagClose + 1) > 4))))
            {
                _plchId = PlaceholderId._INVALID;
                return null;
            }

            string strValue = null;
            // Placeholders are tried in this order, and the first whose opening starts the string
            // wins; a successful check sets _plchId and strValue.
            if (CheckIsTag(Placeholders.LogicalVolumeByLetter, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.LogicalVolumeByLabel, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.LogicalVolumeByFolder, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.LogicalVolumeExByLetter, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.LogicalVolumeExByLabel, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.LogicalVolumeExByFolder, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.VscOfVolumeByLetter, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.VscOfVolumeByLabel, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.VscOfVolumeByFolder, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.PhysicalVolumeByLetter, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.PhysicalVolumeByLabel, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.PhysicalVolumeByFolder, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.PhysicalDriveByIndex, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.PhysicalDriveByLetter, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.PhysicalDriveByLabel, strFolder, iTagClose, ref _plchId, ref strValue) ||
                CheckIsTag(Placeholders.PhysicalDriveByFolder, strFolder, iTagClose, ref _plchId, ref strValue))
            {
                // Any text after '>' must be a match-all pattern, with or without a leading '\' or
                // '/'; otherwise the tag is rejected and the id reset.
                if ((strFolder.Length > (iTagClose + 1)) && !CanIgnoreStrAfter(strFolder.Substring(iTagClose + 1)))
                {
                    _plchId = PlaceholderId._INVALID;
                    return null;
                }
                return strValue;
            }

            _plchId = PlaceholderId._INVALID;
            return null;
        }

        /// <summary>
        /// Matches one placeholder by comparing its NoWsOpening, ignoring case, with the start of
        /// strFolder. On a match it stores the id and the trimmed text between the opening and
        /// _iTagClose.
        /// </summary>
        static bool CheckIsTag(Placeholder _plch, string strFolder, int _iTagClose, ref PlaceholderId _plchId, ref string _strValue)
        {
            if (strFolder.StartsWith(_plch.NoWsOpening, StringComparison.OrdinalIgnoreCase))
            {
                _plchId = _plch.Id;
                // For example, an opening of length 5 and a '>' at index 9 take the four
                // characters at indices 5 to 8, which are then trimmed.
                _strValue = strFolder.Substring(_plch.NoWsOpening.Length, _iTagClose - _plch.NoWsOpening.Length).Trim();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns the current values into one path string; BtnPreview_Click shows the result.
        /// </summary>
        internal string BuildFullPath()
        {
            GetValues(out string strFolder, out string strFile);
            // A two-line source control is expanded by SourcePath, which is given the unique id
            // manager from the locked settings. Every other case is joined below.
            if (this.isSource && !this.IsOneLine && !this.isFolderOnly)
            {
                SourcePath sp = new SourcePath(BakExApplication.SettingsProvider.Settings_Locked.UniqueIdManager, strFolder, strFile, false, true, false, false);
                return sp.BuildFullPath();
            }

            // Joins folder and file, inserting '\' only when a file part exists and the folder
            // does not already end in a separator. For example, 'D:\Data' with 'a.txt' gives
            // 'D:\Data\a.txt', and 'D:\' with 'a.txt' gives 'D:\a.txt'. A placeholder type yields
            // just its tag text.
            string retval = strFolder ?? string.Empty;
            if (!string.IsNullOrEmpty(strFile))
            {
                if (!Pelreto.Shared.FileSystem.PathUtils.Windows.IsSeparator(retval.SafeLastOrZero()))
                {
                    retval += "\\";
                }
            }
            return retval + (strFile ?? string.Empty);
        }
        
        /// <summary>
        /// Shows the built path in a message box, or the exception type and message in an error box
        /// when building fails.
        /// </summary>
        void BtnPreview_Click(object sender, RoutedEventArgs e)
        {
            bool isError = false;
            string strPath = null;
            try
            {
                strPath = BuildFullPath();
            }
            catch (Exception ex)
            {
                // Exceptions that Util marks for rethrowing propagate unchanged; others are
                // reported through BakExWeb and shown to the user instead of the path.
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                {
                    throw;
                }
                BakExWeb.SafeReportException(ex, true);

                strPath = ex.GetType().Name + ": " + ex.Message;
                isError = true;
            }

            if (isError)
            {
                UiUtil.MsgBoxError(UiUtil.GetActiveWindow(null, this), strPath);
            }
            else
            {
                UiUtil.MsgBoxOk(UiUtil.GetActiveWindow(null, this), strPath);
            }
        }

        /// <summary>
        /// True for a file part that can be left out: null, empty, '*' or '*.*'. The comparison is
        /// ordinal, so ' *' or '*.* ' do not qualify.
        /// </summary>
        static bool CanIgnoreStrFile(string strFile)
        {
            return string.IsNullOrEmpty(strFile) ||
                   string.Equals(strFile, "*", StringComparison.Ordinal) ||
                   string.Equals(strFile, "*.*", StringComparison.Ordinal);
        }

        /// <summary>
        /// Wider set used for text trailing a tag's '&gt;': the same patterns, plus those patterns
        /// preceded by '\' or '/'.
        /// </summary>
        static bool CanIgnoreStrAfter(string strFile)
        {
            return string.IsNullOrEmpty(strFile) ||
                   string.Equals(strFile, "*", StringComparison.Ordinal) ||
                   string.Equals(strFile, "*.*", StringComparison.Ordinal) ||
                   string.Equals(strFile, @"\*", StringComparison.Ordinal) ||
                   string.Equals(strFile, @"\*.*", StringComparison.Ordinal) ||
                   string.Equals(strFile, "/*", StringComparison.Ordinal) ||
                   string.Equals(strFile, "/*.*", StringComparison.Ordinal);
        }
    }
}
