/*
 * Edits one backup target in a WPF form. Initialize fills the type, encryption and hash lists,
 * loads an existing TaskTarget (or defaults) into the controls, and only then attaches the change
 * handlers. Those handlers keep the controls consistent through ApplyTargetTypeSelection, which
 * shows, hides, enables and resets controls by target type and overwrite policy, and through the
 * zip, single-file, encryption and delete helpers it calls. keepOldPwd decides whether the stored
 * key and IV are kept or a new password is read, and prevSingle remembers the single-file choice
 * across zip toggles. TryBuildCurrentTaskTarget validates the controls and returns a new or
 * updated TaskTarget, or null after showing an error, while CopyData copies another instance's
 * control state for duplication.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using Pelreto.Shared;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared.FileSystem;

using Pelreto.Shared.ErrorHandling;
using static Pelreto.Shared.WildPath;
using Pelreto.Shared.Streaming;

using Pelreto.BackupExpert.UI;

namespace Pelreto.BackupExpert.Pages
{
    /// <summary>
    /// Interaction logic for CtrlTaskTarget.xaml
    /// </summary>
    public sealed partial class CtrlTaskTarget : CtrlItemBase
    {
        #region Private backing fields

        /// <summary>
        /// True while an already encrypted target keeps its stored key and IV. It is set from the
        /// loaded target in Initialize and cleared by toggling BakEx encryption or by the
        /// change-password button. While it is true the password fields stay hidden, and
        /// TryBuildCurrentTaskTarget passes the original key and IV with a null password.
        /// </summary>
        private volatile bool keepOldPwd;
        /// <summary>
        /// Single-file state saved by CbCompressed_CheckedChanged on each zip toggle, so that
        /// turning zip off can restore the choice made before zip forced single file on. Initialize
        /// resets it to false.
        /// </summary>
        private bool prevSingle;

        /// <summary>
        /// Page that owns this control, read once in Initialize; its current settings supply the
        /// UniqueIdManager when a new target is built.
        /// </summary>
        private BakExPage parentPage;

        #endregion // Private backing fields

        #region Constructor

        /// <summary>
        /// Sets the bottom buttons and builds the XAML content, then pairs the two backup-detail
        /// controls: the files control is initialized with true and the folders one with false, and
        /// each is given the other as its partner.
        /// </summary>
        public CtrlTaskTarget()
        {
            BottomButtons = ButtonIds.Duplicate | ButtonIds.Delete | ButtonIds.ALL_MOVE;
            InitializeComponent();
            
            FixContent();

            bakDetailsFiles.Initialize(true, CtrlBackupFileDetails.Mode.BackupTarget,
                bakDetailsFolders);
            bakDetailsFolders.Initialize(false, CtrlBackupFileDetails.Mode.BackupTarget,
                bakDetailsFiles);

            BakExResources.SetSmallerFont(this.txtTargetWarningFolder, this.lblTargetId);
            BakExResources.SetSmallerFont(this.txtTargetWarningFile, this.lblTargetId);
            BakExResources.SetSmallerFont(this.txtSingleFileInfo, this.lblTargetId);
            BakExResources.SetSmallerFont(this.txtUpdateMode, this.lblTargetId);
        }
        #endregion // Constructor

        #region BackupJob content

        /// <summary>
        /// Fills the lists, loads the values, applies the dependent-control rules once, and then
        /// attaches the handlers. Loading comes before the handlers so that the assignments made
        /// while loading do not run them.
        /// </summary>
        protected override void Initialize()
        {
            ShipAssertInitializeCalledCorrectly(typeof(TaskTarget));
            parentPage = (BakExPage)this.GetPage();

            TaskTarget origTarget = (TaskTarget)this.OriginalObject;

            // Item order matters. The type list is indexed by the enum value minus one below, and
            // the encryption and hash lists by the switches further down. The defaults 2 and 1
            // used below select AES256 and SHA2_256.
            this.cmbTargetType.Items.Add(new UiObjectWrapper<TargetType>(
                TargetType.FileSystem, BakExApplication.GetLocStr("TargetType_FileSystem")));
            this.cmbTargetType.Items.Add(new UiObjectWrapper<TargetType>(
                TargetType.Ftp, BakExApplication.GetLocStr("TargetType_Ftp")));
            this.cmbTargetType.Items.Add(new UiObjectWrapper<TargetType>(
                TargetType.AwsS3Bucket, BakExApplication.GetLocStr("TargetType_S3Bucket")));
            this.cmbTargetType.Items.Add(new UiObjectWrapper<TargetType>(
                TargetType.AzureStorage, BakExApplication.GetLocStr("TargetType_AzureStorage")));
            this.cmbTargetType.Items.Add(new UiObjectWrapper<TargetType>(
                TargetType.SftpServer, BakExApplication.GetLocStr("TargetType_SftpServer")));
            this.cmbTargetType.Items.Add(new UiObjectWrapper<TargetType>(
                TargetType.Email, BakExApplication.GetLocStr("TargetType_Email")));
            this.cmbTargetType.Items.Add(new UiObjectWrapper<TargetType>(
                TargetType.JustDelete, BakExApplication.GetLocStr("TargetType_JustDelete")));

            this.cmbEncAlgorithm.Items.Add(new UiObjectWrapper<EncStream.Encryption>(
                EncStream.Encryption.AES128, BakExApplication.GetLocStr("EncStream_Encryption_AES128")));
            this.cmbEncAlgorithm.Items.Add(new UiObjectWrapper<EncStream.Encryption>(
                EncStream.Encryption.AES192, BakExApplication.GetLocStr("EncStream_Encryption_AES192")));
            this.cmbEncAlgorithm.Items.Add(new UiObjectWrapper<EncStream.Encryption>(
                EncStream.Encryption.AES256, BakExApplication.GetLocStr("EncStream_Encryption_AES256")));

            this.cmbHashAlgorithm.Items.Add(new UiObjectWrapper<EncStream.Hashing>(
                EncStream.Hashing.None, BakExApplication.GetLocStr("EncStream_Hashing_None")));
            this.cmbHashAlgorithm.Items.Add(new UiObjectWrapper<EncStream.Hashing>(
                EncStream.Hashing.SHA2_256, BakExApplication.GetLocStr("EncStream_Hashing_SHA2_256")));
            this.cmbHashAlgorithm.Items.Add(new UiObjectWrapper<EncStream.Hashing>(
                EncStream.Hashing.SHA2_384, BakExApplication.GetLocStr("EncStream_Hashing_SHA2_384")));
            this.cmbHashAlgorithm.Items.Add(new UiObjectWrapper<EncStream.Hashing>(
                EncStream.Hashing.SHA2_512, BakExApplication.GetLocStr("EncStream_Hashing_SHA2_512")));

            if(origTarget != null)
            {
                // Maps the stored type to its row by subtracting one. This lines up with the
                // insertion order above only when the enum numbers FileSystem through JustDelete
                // as 1 to 7 in that order; for example, a FileSystem value of 1 selects row 0.
                this.cmbTargetType.SelectedIndex = (int)origTarget.TargetType - 1;
                this.tbTargetPathFolder.Text = origTarget.PathFolder;
                this.tbTargetPathFile.Text = origTarget.PathFile;
                this.tbTargetPathCc.Text = origTarget.PathCc;
                this.tbTargetPathBcc.Text = origTarget.PathBcc;
                this.cbSingleFile.SafeSetChecked(origTarget.SingleFile);
                this.cbCompressedByBakEx.SafeSetChecked(origTarget.CompressedByBakEx);
                this.cbUpdateMode.SafeSetChecked(origTarget.ZipUpdateMode);
                this.cbDeleteNotInSource.SafeSetChecked(origTarget.DeleteNotInSource);
                this.cbWipeoutBeforeBackup.SafeSetChecked(origTarget.WipeoutBeforeBackup);
                this.cbEncryptedByBakEx.SafeSetChecked(origTarget.EncryptedByBakEx);
                this.cbEncryptedByTheOs.SafeSetChecked(origTarget.EncryptedByTheOs);
                this.cbCompressedByTheOs.SafeSetChecked(origTarget.CompressedByTheOs);
                this.cbWriteThrough.SafeSetChecked(origTarget.WriteThrough);
                this.cbLockWhenWriting.SafeSetChecked(origTarget.LockWhenWriting);
                this.ctrlOverwritePolicy.OverwritePolicy = origTarget.OverwritePolicy;
                this.bakDetailsFiles.BackupFlags = origTarget.FlagsFiles;
                this.bakDetailsFolders.BackupFlags = origTarget.FlagsFolders;

                // An encrypted target starts in keep-old-password mode. ApplyEncryptedSetting
                // therefore shows the change-password button instead of the password fields, and
                // saving reuses the stored key and IV.
                this.keepOldPwd = origTarget.EncryptedByBakEx;
                if (origTarget.EncryptedByBakEx)
                {
                    ApplyEncryptedSetting();

                    switch (origTarget.EncAlgorithm)
                    {
                        case EncStream.Encryption.AES128: this.cmbEncAlgorithm.SelectedIndex = 0; break;
                        case EncStream.Encryption.AES192: this.cmbEncAlgorithm.SelectedIndex = 1; break;
                        case EncStream.Encryption.AES256: this.cmbEncAlgorithm.SelectedIndex = 2; break;
                        // A stored algorithm that has no row in the list throws a CodeException
                        // instead of leaving the combo without a selection.
                        default: throw new CodeException("AAGE");
                    }

                    switch (origTarget.HashAlgorithm)
                    {
                        case EncStream.Hashing.None: this.cmbHashAlgorithm.SelectedIndex = 0; break;
                        case EncStream.Hashing.SHA2_256: this.cmbHashAlgorithm.SelectedIndex = 1; break;
                        case EncStream.Hashing.SHA2_384: this.cmbHashAlgorithm.SelectedIndex = 2; break;
                        case EncStream.Hashing.SHA2_512: this.cmbHashAlgorithm.SelectedIndex = 3; break;
                        default: throw new CodeException("AAGD");
                    }
                }
                else
                {
                    // Unencrypted targets still get a selection in both lists (AES256 and
                    // SHA2_256), because TryBuildCurrentTaskTarget reads both lists whether or not
                    // encryption is on.
                    this.cmbEncAlgorithm.SelectedIndex = 2;
                    this.cmbHashAlgorithm.SelectedIndex = 1;
                }
            }
            else
            {
                // A new target starts as file system, with no stored password, the same algorithm
                // defaults, and lock-when-writing on. Lock on is also the value
                // ApplyTargetTypeSelection restores for types where that option is disabled.
                this.cmbTargetType.SelectedIndex = 0;
                this.keepOldPwd = false;
                this.cmbEncAlgorithm.SelectedIndex = 2;
                this.cmbHashAlgorithm.SelectedIndex = 1;
                this.cbLockWhenWriting.SafeSetChecked(true);
            }

            // Runs the visibility and enabling rules once for the loaded values. It also calls
            // ApplyCompressedAndSingleFileChanges, which moves a leftover file name into the
            // folder path when single file is unchecked.
            ApplyTargetTypeSelection(); // ==> UpdateBackupDetails
            ApplyCompressedAndSingleFileChanges();

            // Handlers are attached only after the values are loaded, so the SafeSetChecked calls
            // and Text assignments above do not run them.
            this.cmbTargetType.SelectionChanged += this.CmbTargetType_SelectionChanged;
            this.ctrlOverwritePolicy.PolicyChanged += this.CtrlOverwritePolicy_PolicyChanged;

            this.cmbTargetId.SelectionChanged += this.Content_Changed;
            this.cmbEncAlgorithm.SelectionChanged += this.Content_Changed;
            this.cmbHashAlgorithm.SelectionChanged += this.Content_Changed;
            this.tbTargetPathFolder.TextChanged += this.Content_Changed;
            this.tbTargetPathFile.TextChanged += this.Content_Changed;
            this.tbTargetPathCc.TextChanged += this.Content_Changed;
            this.tbTargetPathBcc.TextChanged += this.Content_Changed;
            this.bakDetailsFiles.Changed += this.Content_Changed;
            this.bakDetailsFolders.Changed += this.Content_Changed;

            // AddEventHandlers hooks each check box to one handler. Most of these handlers do more
            // than mark a change: they re-run the dependent-control rules.
            this.cbSingleFile.AddEventHandlers(CbSingleFile_CheckedChanged);
            this.cbCompressedByBakEx.AddEventHandlers(CbCompressed_CheckedChanged);
            this.cbUpdateMode.AddEventHandlers(CbUpdateMode_CheckedChanged);
            this.cbEncryptedByBakEx.AddEventHandlers(CbEncryptedByBakEx_CheckedChanged);
            this.cbDeleteNotInSource.AddEventHandlers(CbDeleteNotInSource_CheckedChanged);
            this.cbWipeoutBeforeBackup.AddEventHandlers(this.Content_Changed);
            this.cbEncryptedByTheOs.AddEventHandlers(CbOsEncryptedCompressed_Changed);
            this.cbCompressedByTheOs.AddEventHandlers(CbOsEncryptedCompressed_Changed);
            this.cbWriteThrough.AddEventHandlers(this.Content_Changed);
            this.cbLockWhenWriting.AddEventHandlers(CbLockWhenWriting_CheckedChanged);

            // Picks the same tag set that ApplyTargetTypeSelection gives the folder path.
            // File-system targets and new targets, which start as file system, get every option;
            // other types get the reduced set.
            this.ctrlTagMenuPathFolder.Initialize(this.tbTargetPathFolder,
                (origTarget == null || origTarget.TargetType == TargetType.FileSystem)
                    ? (CtrlTagMenuOptions.AllOptions)
                    : (CtrlTagMenuOptions.Tags_Main | CtrlTagMenuOptions.Tags_Escape
                        | CtrlTagMenuOptions.Tags_LocalTime | CtrlTagMenuOptions.Tags_UtcTime
                        | CtrlTagMenuOptions.Tags_FileExtenstions));
            this.ctrlTagMenuPathFile.Initialize(this.tbTargetPathFile,
                CtrlTagMenuOptions.Tags_Main | CtrlTagMenuOptions.Tags_Escape
                | CtrlTagMenuOptions.Tags_LocalTime | CtrlTagMenuOptions.Tags_UtcTime
                | CtrlTagMenuOptions.Tags_FileExtenstions);
            this.ctrlTagMenuPathCc.Initialize(this.tbTargetPathCc,
                CtrlTagMenuOptions.Tags_Main | CtrlTagMenuOptions.Tags_Escape
                | CtrlTagMenuOptions.Tags_LocalTime | CtrlTagMenuOptions.Tags_UtcTime);
            this.ctrlTagMenuPathBcc.Initialize(this.tbTargetPathBcc,
                CtrlTagMenuOptions.Tags_Main | CtrlTagMenuOptions.Tags_Escape
                | CtrlTagMenuOptions.Tags_LocalTime | CtrlTagMenuOptions.Tags_UtcTime);

            // Applies the exclusion between OS encryption and OS compression to the loaded values.
            // With a null sender the else branch runs, so a target loaded with both flags keeps OS
            // encryption and loses OS compression.
            CbOsEncryptedCompressed_Changed(null, null);

            // Starts the zip toggle history with single file off. The first time zip is unchecked,
            // single file is therefore cleared unless it was on when zip was last checked in this
            // session; a target loaded zipped loses single file on its first unzip.
            this.prevSingle = false;
        }

        /// <summary>
        /// Marks the change and warns each time the lock is turned off; turning it on shows
        /// nothing. The read uses false as its fallback value.
        /// </summary>
        private void CbLockWhenWriting_CheckedChanged(object sender, RoutedEventArgs e)
        {
            this.Content_Changed(sender, e);

            if (!this.cbLockWhenWriting.SafeGetChecked(false))
            {
                UiUtil.MsgBoxWarning(this.GetWindow(),
                    BakExApplication.GetLocStr("Ctrl_TaskTarget_warnLockContent"),
                    BakExApplication.GetLocStr("Ctrl_TaskTarget_warnLockTitle"));
            }
        }

        /// <summary>
        /// Copies the other control's current UI state rather than its saved TaskTarget, so unsaved
        /// edits are duplicated as well.
        /// </summary>
        protected override void CopyData(CtrlItemBase originalItemCtrl, string newName)
        {
            this.ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlTaskTarget));
            CtrlTaskTarget source = (CtrlTaskTarget)originalItemCtrl;
            
            // The type is copied first because its SelectionChanged handler rebuilds the
            // connection list. The connection index is copied afterwards and relies on both
            // controls building that list from the same settings array in the same order.
            this.cmbTargetType.SelectedIndex = source.cmbTargetType.SelectedIndex;
            this.cmbTargetId.SelectedIndex = source.cmbTargetId.SelectedIndex;
            this.cmbEncAlgorithm.SelectedIndex = source.cmbEncAlgorithm.SelectedIndex;
            this.cmbHashAlgorithm.SelectedIndex = source.cmbHashAlgorithm.SelectedIndex;

            // Compression before single file, whose check it changes, and the four paths after the
            // check boxes, whose handlers move the file name into the folder.
            this.cbCompressedByBakEx.SafeSetChecked(source.cbCompressedByBakEx.SafeGetChecked(false));
            this.cbSingleFile.SafeSetChecked(source.cbSingleFile.SafeGetChecked(false));
            this.cbUpdateMode.SafeSetChecked(source.cbUpdateMode.SafeGetChecked(false));
            this.cbEncryptedByBakEx.SafeSetChecked(source.cbEncryptedByBakEx.SafeGetChecked(false));
            this.cbEncryptedByTheOs.SafeSetChecked(source.cbEncryptedByTheOs.SafeGetChecked(false));
            this.cbCompressedByTheOs.SafeSetChecked(source.cbCompressedByTheOs.SafeGetChecked(false));
            this.cbWriteThrough.SafeSetChecked(source.cbWriteThrough.SafeGetChecked(false));
            this.cbLockWhenWriting.SafeSetChecked(source.cbLockWhenWriting.SafeGetChecked(false));
            // The policy first: delete and wipeout are enabled only under it, and wipeout only
            // with delete checked.
            this.ctrlOverwritePolicy.OverwritePolicy = source.ctrlOverwritePolicy.OverwritePolicy;
            this.cbDeleteNotInSource.SafeSetChecked(source.cbDeleteNotInSource.SafeGetChecked(false));
            this.cbWipeoutBeforeBackup.SafeSetChecked(source.cbWipeoutBeforeBackup.SafeGetChecked(false));

            this.tbTargetPathFolder.Text = source.tbTargetPathFolder.Text;
            this.tbTargetPathFile.Text = source.tbTargetPathFile.Text;
            this.tbTargetPathCc.Text = source.tbTargetPathCc.Text;
            this.tbTargetPathBcc.Text = source.tbTargetPathBcc.Text;

            // The explicit flag copies come after CopyData, so the final flags are the source's
            // even after the check-box handlers above ran UpdateBackupDetails, which resets the
            // flags to default whenever the details are hidden.
            this.bakDetailsFiles.CopyData(source.bakDetailsFiles);
            this.bakDetailsFolders.CopyData(source.bakDetailsFolders);
            this.bakDetailsFiles.BackupFlags = source.bakDetailsFiles.BackupFlags;
            this.bakDetailsFolders.BackupFlags = source.bakDetailsFolders.BackupFlags;
        }

        /// <summary>
        /// Validates the controls in order: type, connection, paths, then password. On the first
        /// failure it shows a localized error where needed, focuses the control through
        /// SetCtrlFocus with dlgShowTab, and returns null. An existing target with no edits is
        /// returned unchanged; otherwise an existing target goes through SetData and a new one is
        /// constructed.
        /// </summary>
        internal TaskTarget TryBuildCurrentTaskTarget(Action dlgShowTab)
        {
            if (!this.HasChanges && this.OriginalObject != null)
            {
                return (TaskTarget)this.OriginalObject;
            }

            UiObjectWrapper<TargetType> targetTypeItem = (UiObjectWrapper<TargetType>)cmbTargetType.SelectedItem;
            if (targetTypeItem == null)
            {
                UiUtil.MsgBoxError(this.GetWindow(),
                    BakExApplication.GetLocStr("Page_Task_errInvalidTargetTypeDetails"),
                    BakExApplication.GetLocStr("Page_Task_errInvalidTargetTypeTitle"));

                BakExPage.SetCtrlFocus(dlgShowTab, cmbTargetType, true);
                return null;
            }

            TargetType targetType = targetTypeItem.Value;
            UInt64 usedUipImplementerId = 0;

            // Every type except FileSystem and JustDelete names a settings object. A connection
            // must therefore be selected, and its object type must match what
            // TargetObjectTypeFromTargetType gives for the target type; for example, an SFTP
            // target with nothing selected fails here.
            if(targetType == TargetType.Ftp || targetType == TargetType.AwsS3Bucket
                || targetType == TargetType.AzureStorage || targetType == TargetType.SftpServer
                || targetType == TargetType.Email)
            {
                IUiItemWrapper<SettingsNamedObject> targetItem = (IUiItemWrapper<SettingsNamedObject>)this.cmbTargetId.SelectedItem;
                if (targetItem == null
                    || targetItem.Value.Type != TaskTarget.TargetObjectTypeFromTargetType(targetType))
                {
                    string errMsgId = null;
                    string errTitleId = null;

                    if (targetType == TargetType.Ftp)
                    {
                        errMsgId = "Page_Task_errInvalidFtpDetails";
                        errTitleId = "Page_Task_errInvalidFtpTitle";
                    }
                    else if (targetType == TargetType.AwsS3Bucket)
                    {
                        errMsgId = "Page_Task_errInvalidS3BucketDetails";
                        errTitleId = "Page_Task_errInvalidS3BucketTitle";
                    }
                    else if (targetType == TargetType.AzureStorage)
                    {
                        errMsgId = "Page_Task_errInvalidAzureStorageDetails";
                        errTitleId = "Page_Task_errInvalidAzureStorageTitle";
                    }
                    else if (targetType == TargetType.SftpServer)
                    {
                        errMsgId = "Page_Task_errInvalidSftpServerDetails";
                        errTitleId = "Page_Task_errInvalidSftpServerTitle";
                    }
                    else if (targetType == TargetType.Email)
                    {
                        errMsgId = "Page_Task_errInvalidEmailDetails";
                        errTitleId = "Page_Task_errInvalidEmailTitle";
                    }
                    else
                    {
                        // The five branches above cover exactly the types the outer condition
                        // admits, so this throw runs only if those two lists differ.
                        throw new CodeException("AASX");
                    }

                    UiUtil.MsgBoxError(this.GetWindow(),
                        BakExApplication.GetLocStr(errMsgId),
                        BakExApplication.GetLocStr(errTitleId));

                    BakExPage.SetCtrlFocus(dlgShowTab, cmbTargetType, true);
                    return null;
                }

                // The chosen object's InternalId is what the target stores; file-system and
                // delete-only targets keep 0.
                usedUipImplementerId = targetItem.Value.InternalId;
            }

            bool uipSingleFile = this.cbSingleFile.SafeGetChecked(false);
            bool uipUseZip = this.cbCompressedByBakEx.SafeGetChecked(false);
            bool uipUpdateMode = this.cbUpdateMode.SafeGetChecked(false);
            bool uipDeleteNotInSource = this.cbDeleteNotInSource.SafeGetChecked(false);
            bool uipWipeoutBeforeBackup = this.cbWipeoutBeforeBackup.SafeGetChecked(false);
            bool uipEncByOs = this.cbEncryptedByTheOs.SafeGetChecked(false);
            bool uipUseOsComp = this.cbCompressedByTheOs.SafeGetChecked(false);
            bool uipWriteThrough = this.cbWriteThrough.SafeGetChecked(false);
            // Unlike the other flags, the lock read falls back to true, which matches its default
            // for new targets.
            bool uipLockWhenWriting = this.cbLockWhenWriting.SafeGetChecked(true);

            // uipSingleFileFolderIfZipped and sysRootSep are constants, so this form always passes
            // false for both to the constructor and to SetData.
            const bool uipSingleFileFolderIfZipped = false;
            OverwritePolicy uipOverwritePolicy = ctrlOverwritePolicy.OverwritePolicy;

            BackupFlags uipBackupFlagsFiles = this.bakDetailsFiles.BackupFlags;
            BackupFlags uipBackupFlagsFolders = this.bakDetailsFolders.BackupFlags;

            string uipPathFolder = this.tbTargetPathFolder.Text;
            string uipPathFile = this.tbTargetPathFile.Text;
            string uipPathCc = this.tbTargetPathCc.Text;
            string uipPathBcc = this.tbTargetPathBcc.Text;

            const bool sysRootSep = false;
            // The folder path must be non-empty only for file-system targets, and the file name
            // only when BakEx zips. Both values are minimum lengths for IsUiTextOk, and each
            // field is limited to 16384 characters.
            int minPathFolderLength = targetType == TargetType.FileSystem ? 1 : 0;
            int minPathFileLength = uipUseZip ? 1 : 0;
            // The || chain stops at the first failing field. For example, a zipped FTP target with
            // an empty folder passes the first check (minimum 0) but fails the second when the
            // file name is empty (minimum 1).
            if (!BakExPage.IsUiTextOk(tbTargetPathFolder, uipPathFolder, minPathFolderLength, 
                    TaskTarget.MaxLen_PathFolder, lblTargetPathFolder, dlgShowTab, null)
               || !BakExPage.IsUiTextOk(tbTargetPathFile, uipPathFile, minPathFileLength, 
                    TaskTarget.MaxLen_PathFile, lblTargetPathFile, dlgShowTab, null)
               || !BakExPage.IsUiTextOk(tbTargetPathCc, uipPathCc, 0,
                    TaskTarget.MaxLen_PathCc, lblTargetPathCc, dlgShowTab, null)
               || !BakExPage.IsUiTextOk(tbTargetPathBcc, uipPathBcc, 0,
                    TaskTarget.MaxLen_PathBcc, lblTargetPathBcc, dlgShowTab, null))
            {
                return null;
            }

            // Cc and Bcc are stored only for e-mail targets. ApplyTargetTypeSelection already
            // empties them for the other types, and this makes the stored values empty whatever
            // the boxes hold.
            if (targetType != TargetType.Email)
            {
                uipPathCc = string.Empty;
                uipPathBcc = string.Empty;
            }

            // The casts treat SelectedValue as the wrapper item and rely on both lists always
            // having a row selected, which Initialize ensures.
            EncStream.Encryption encAlgorithm = ((UiObjectWrapper<EncStream.Encryption>)this.cmbEncAlgorithm.SelectedValue).Value;
            EncStream.Hashing hashAlgorithm = ((UiObjectWrapper<EncStream.Hashing>)this.cmbHashAlgorithm.SelectedValue).Value;
            string newPassword = null;

            // A password is read only when BakEx encryption is on and the stored key is not being
            // kept. The repeat must match exactly (ordinal comparison) and is checked before
            // emptiness, so two empty boxes pass the first test and fail the second.
            if(this.cbEncryptedByBakEx.SafeGetChecked(false) && !keepOldPwd)
            {
                newPassword = this.tbPassword.Password;
                if (!string.Equals(this.tbPassword.Password, this.tbPasswordRepeat.Password, StringComparison.Ordinal))
                {
                    UiUtil.MsgBoxError(this.GetWindow(),
                        BakExApplication.GetLocStr("Page_Task_errInvalidPassword_Mismatch"),
                        BakExApplication.GetLocStr("Page_Task_errInvalidPassword"));

                    BakExPage.SetCtrlFocus(dlgShowTab, tbPassword, true);
                    return null;
                }

                if (string.IsNullOrEmpty(this.tbPassword.Password))
                {
                    UiUtil.MsgBoxError(this.GetWindow(),
                        BakExApplication.GetLocStr("Page_Task_errInvalidPassword_Empty"),
                        BakExApplication.GetLocStr("Page_Task_errInvalidPassword"));

                    BakExPage.SetCtrlFocus(dlgShowTab, this.tbPassword, true);
                    return null;
                }
            }

            TaskTarget origTarget = (TaskTarget)this.OriginalObject;
            byte[] origKey = null, origIV = null;
            // Keeping the old password passes the stored key and IV with a null password.
            // keepOldPwd becomes true only in Initialize from an existing encrypted target, which
            // the assertion checks. Otherwise origKey and origIV stay null, and the new password
            // is passed, or null when not encrypting.
            if(this.keepOldPwd)
            {
                ShipAssert.TestCode(origTarget != null, "ABSQ");

                origKey = origTarget.EncKey;
                origIV = origTarget.EncIV;
                newPassword = null;
            }

            // A new target gets its id from the current settings' UniqueIdManager. An existing
            // target goes through SetData with the same arguments, and SetData's result is
            // returned.
            if (origTarget == null)
            {
                return new TaskTarget(this.parentPage.SettingsCurrent.UniqueIdManager,
                    targetType,
                    uipPathFolder, uipPathFile, uipPathCc, uipPathBcc, usedUipImplementerId,
                    sysRootSep, uipEncByOs,
                    uipUseOsComp, uipWriteThrough, uipLockWhenWriting,
                    uipSingleFile, uipUseZip, uipUpdateMode,
                    uipSingleFileFolderIfZipped, uipOverwritePolicy,
                    uipDeleteNotInSource, uipWipeoutBeforeBackup,
                    encAlgorithm, hashAlgorithm, newPassword, origKey, origIV,
                    uipBackupFlagsFiles, uipBackupFlagsFolders);
            }
            else
            {
                return ((TaskTarget)this.OriginalObject).SetData(targetType,
                    uipPathFolder, uipPathFile, uipPathCc, uipPathBcc, usedUipImplementerId,
                    sysRootSep, uipEncByOs,
                    uipUseOsComp, uipWriteThrough, uipLockWhenWriting,
                    uipSingleFile, uipUseZip, uipUpdateMode,
                    uipSingleFileFolderIfZipped, uipOverwritePolicy,
                    uipDeleteNotInSource, uipWipeoutBeforeBackup,
                    encAlgorithm, hashAlgorithm, newPassword, origKey, origIV,
                    uipBackupFlagsFiles, uipBackupFlagsFolders);
            }
        }
        #endregion // BackupJob content

        #region Private utility methods

        /// <summary>
        /// Delete-not-in-source is offered only for unzipped output under a policy whose
        /// IsOverwrite_Any_Any is true. ApplyTargetTypeSelection uses this for the file-system,
        /// FTP, S3, Azure and SFTP types.
        /// </summary>
        private bool CanDeleteNotInSource
        {
            get { return !this.cbCompressedByBakEx.SafeGetChecked(false)
                && ctrlOverwritePolicy.OverwritePolicy.IsOverwrite_Any_Any; }
        }

        /// <summary>
        /// Central rule pass, run on load and by the type, policy, zip and single-file handlers. It
        /// sets label texts, visibility, enabling and forced values from the selected type. It then
        /// applies the policy rule for delete and wipeout and calls the delete, zip/single-file and
        /// backup-details helpers in that order. It throws when no type is selected.
        /// </summary>
        private void ApplyTargetTypeSelection()
        {
            bool emailTarget = false;
            if (cmbTargetType.SelectedItem == null)
                throw new CodeException("AAGC");

            UiObjectWrapper<TargetType> targetType = (UiObjectWrapper<TargetType>)cmbTargetType.SelectedItem;
            // Delete-only targets need no destination. All paths are emptied, every option group
            // is hidden, every option is disabled and reset, and the policy becomes
            // DoNotOverwrite; the check after the branches then uses that policy to disable delete
            // and wipeout as well.
            if (targetType.Value == TargetType.JustDelete)
            {
                this.tbTargetPathFolder.Text = string.Empty;
                this.tbTargetPathFile.Text = string.Empty;
                this.tbTargetPathCc.Text = string.Empty;
                this.tbTargetPathBcc.Text = string.Empty;

                this.lblTargetPathFolder.Visibility = System.Windows.Visibility.Collapsed;
                this.pnlTargetPathFolder.Visibility = System.Windows.Visibility.Collapsed;
                this.lblTargetPathFile.Visibility = System.Windows.Visibility.Collapsed;
                this.pnlTargetPathFile.Visibility = System.Windows.Visibility.Collapsed;

                this.lblTargetId.Visibility = System.Windows.Visibility.Collapsed;
                this.cmbTargetId.Visibility = System.Windows.Visibility.Collapsed;

                this.txtTargetWarningFolder.Visibility = System.Windows.Visibility.Collapsed;
                this.txtTargetWarningFile.Visibility = System.Windows.Visibility.Collapsed;

                this.pnlGroupFormat.Visibility = System.Windows.Visibility.Collapsed;
                this.pnlGroupOverwrite.Visibility = System.Windows.Visibility.Collapsed;
                this.pnlGroupWriteMode.Visibility = System.Windows.Visibility.Collapsed;
                this.pnlGroupEncrypt.Visibility = System.Windows.Visibility.Collapsed;

                this.cbSingleFile.IsEnabled = false;
                this.cbCompressedByBakEx.IsEnabled = false;
                this.cbUpdateMode.IsEnabled = false;
                this.cbEncryptedByBakEx.IsEnabled = false;
                this.cbEncryptedByTheOs.IsEnabled = false;
                this.cbCompressedByTheOs.IsEnabled = false;
                this.cbWriteThrough.IsEnabled = false;
                this.cbLockWhenWriting.IsEnabled = false;

                this.cbDeleteNotInSource.IsEnabled = false;
                this.cbWipeoutBeforeBackup.IsEnabled = false;
                this.ctrlOverwritePolicy.IsEnabled = false;

                this.cbSingleFile.SafeSetChecked(false);
                this.cbCompressedByBakEx.SafeSetChecked(false);
                this.cbUpdateMode.SafeSetChecked(false);
                this.cbEncryptedByBakEx.SafeSetChecked(false);
                this.cbEncryptedByTheOs.SafeSetChecked(false);
                this.cbCompressedByTheOs.SafeSetChecked(false);
                this.cbWriteThrough.SafeSetChecked(false);
                // Lock is reset to checked, not unchecked, which is the value new targets start
                // with; the lock handler warns only when the lock is unchecked.
                this.cbLockWhenWriting.SafeSetChecked(true);

                this.cbDeleteNotInSource.SafeSetChecked(false);
                this.cbWipeoutBeforeBackup.SafeSetChecked(false);
                this.ctrlOverwritePolicy.OverwritePolicy = OverwritePolicy.DoNotOverwrite;
            }
            else
            {
                // Read first, because it decides which of the two path warnings is shown for types
                // other than e-mail.
                bool singleFile = this.cbSingleFile.SafeGetChecked(false);

                this.lblTargetPathFolder.Visibility = System.Windows.Visibility.Visible;
                this.pnlTargetPathFolder.Visibility = System.Windows.Visibility.Visible;
                this.lblTargetPathFile.Visibility = System.Windows.Visibility.Visible;
                this.pnlTargetPathFile.Visibility = System.Windows.Visibility.Visible;

                // Shown for every type except delete-only, then hidden again in the file-system
                // branch, which has no connection to pick.
                this.lblTargetId.Visibility = System.Windows.Visibility.Visible;
                this.cmbTargetId.Visibility = System.Windows.Visibility.Visible;

                this.pnlGroupFormat.Visibility = System.Windows.Visibility.Visible;
                this.pnlGroupEncrypt.Visibility = System.Windows.Visibility.Visible;

                // E-mail targets show neither path warning nor the overwrite group. Hiding that
                // group also makes UpdateDeteleAndWipeoutControls clear delete-not-in-source.
                if (targetType.Value == TargetType.Email)
                {
                    this.txtTargetWarningFolder.Visibility = System.Windows.Visibility.Collapsed;
                    this.txtTargetWarningFile.Visibility = System.Windows.Visibility.Collapsed;
                    this.pnlGroupOverwrite.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    this.txtTargetWarningFolder.Visibility = singleFile
                        ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                    this.txtTargetWarningFile.Visibility = singleFile
                        ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                    this.pnlGroupOverwrite.Visibility = System.Windows.Visibility.Visible;
                }

                this.cbSingleFile.IsEnabled = true;
                this.cbCompressedByBakEx.IsEnabled = true;
                this.cbUpdateMode.IsEnabled = true;
                this.cbEncryptedByBakEx.IsEnabled = true;
                this.cbWriteThrough.IsEnabled = true;
                this.cbLockWhenWriting.IsEnabled = true;

                // Local file-system targets get the OS and write-mode options and an overwrite
                // policy the user chooses. Cc and Bcc are emptied because only e-mail uses them.
                if (targetType.Value == TargetType.FileSystem)
                {
                    this.lblTargetPathFolder.Text = BakExApplication.GetLocStr("Page_Task_txtTargetPath_FileSystem_Folder");
                    this.lblTargetPathFile.Text = BakExApplication.GetLocStr("Page_Task_txtTargetPath_FileSystem_File");
                    this.tbTargetPathCc.Text = string.Empty;
                    this.tbTargetPathBcc.Text = string.Empty;

                    this.lblTargetId.Visibility = System.Windows.Visibility.Collapsed;
                    this.cmbTargetId.Visibility = System.Windows.Visibility.Collapsed;

                    this.pnlGroupWriteMode.Visibility = System.Windows.Visibility.Visible;
                    this.cbEncryptedByTheOs.IsEnabled = true;
                    this.cbCompressedByTheOs.IsEnabled = true;
                    this.ctrlOverwritePolicy.IsEnabled = true;

                    this.cbDeleteNotInSource.IsEnabled = CanDeleteNotInSource;
                    emailTarget = false;

                    this.ctrlTagMenuPathFolder.Initialize(this.tbTargetPathFolder,
                        CtrlTagMenuOptions.AllOptions); // AllOptions == FileSystem
                }
                else
                {
                    // Remote types share this block. The OS and write-mode options are disabled
                    // and reset, lock goes back to checked, and the policy is forced to
                    // Overwrite_All_Wr while its control is disabled.
                    Settings settings = this.ParentList.ParentPage.SettingsCurrent;
                    TaskTarget origTarget = (TaskTarget)this.OriginalObject;
                    // The connection picked before the refill below is selected again after it.
                    IUiItemWrapper<SettingsNamedObject> pickedItem = (IUiItemWrapper<SettingsNamedObject>)this.cmbTargetId.SelectedItem;

                    this.lblTargetId.Visibility = System.Windows.Visibility.Visible;
                    this.cmbTargetId.Visibility = System.Windows.Visibility.Visible;

                    this.pnlGroupWriteMode.Visibility = System.Windows.Visibility.Collapsed;
                    this.cbEncryptedByTheOs.IsEnabled = false;
                    this.cbCompressedByTheOs.IsEnabled = false;
                    this.cbWriteThrough.IsEnabled = false;
                    this.cbLockWhenWriting.IsEnabled = false;
                    this.ctrlOverwritePolicy.IsEnabled = false;
                    this.cbEncryptedByTheOs.SafeSetChecked(false);
                    this.cbCompressedByTheOs.SafeSetChecked(false);
                    this.cbWriteThrough.SafeSetChecked(false);
                    this.cbLockWhenWriting.SafeSetChecked(true);
                    this.ctrlOverwritePolicy.OverwritePolicy = OverwritePolicy.Overwrite_All_Wr;

                    if (targetType.Value == TargetType.Ftp)
                    {
                        // Evaluated after the policy was forced above, so for FTP, S3, Azure and
                        // SFTP the result depends only on the zip check and on whether
                        // Overwrite_All_Wr counts as IsOverwrite_Any_Any.
                        this.cbDeleteNotInSource.IsEnabled = CanDeleteNotInSource;

                        this.tbTargetPathCc.Text = string.Empty;
                        this.tbTargetPathBcc.Text = string.Empty;
                        this.lblTargetId.Text = BakExApplication.GetLocStr("Page_Task_txtTargetId_Ftp");
                        this.lblTargetPathFolder.Text = BakExApplication.GetLocStr("Page_Task_txtTargetPath_Ftp_Folder");
                        this.lblTargetPathFile.Text = BakExApplication.GetLocStr("Page_Task_txtTargetPath_Ftp_File");
                        emailTarget = false;

                        // The list is rebuilt on every call. The original target's connection is
                        // selected when it has this type; a connection picked before the refill
                        // is selected again below, ahead of it. Otherwise nothing is selected and
                        // saving fails with the type's error.
                        this.cmbTargetId.Items.Clear();
                        for (int i = 0; i < settings.FtpConnections.Length; i++)
                        {
                            FtpConnection connection = settings.FtpConnections[i];
                            this.cmbTargetId.Items.Add(new UiItemWrapper<FtpConnection>(connection));
                            // A match needs both the same type and the same id, so the DbObjectId
                            // of a target saved under another type is never looked up in this
                            // list.
                            if (origTarget != null && origTarget.TargetType == TargetType.Ftp && origTarget.DbObjectId == connection.InternalId)
                            {
                                this.cmbTargetId.SelectedIndex = this.cmbTargetId.Items.Count - 1;
                            }
                        }
                    }
                    else if (targetType.Value == TargetType.AwsS3Bucket)
                    {
                        this.cbDeleteNotInSource.IsEnabled = CanDeleteNotInSource;

                        this.tbTargetPathCc.Text = string.Empty;
                        this.tbTargetPathBcc.Text = string.Empty;
                        this.lblTargetId.Text = BakExApplication.GetLocStr("Page_Task_txtTargetId_S3Bucket");
                        this.lblTargetPathFolder.Text = BakExApplication.GetLocStr("Page_Task_txtTargetPath_S3Bucket_Folder");
                        this.lblTargetPathFile.Text = BakExApplication.GetLocStr("Page_Task_txtTargetPath_S3Bucket_File");
                        emailTarget = false;

                        this.cmbTargetId.Items.Clear();
                        for (int i = 0; i < settings.AwsS3Buckets.Length; i++)
                        {
                            AwsS3Bucket bucket = settings.AwsS3Buckets[i];
                            this.cmbTargetId.Items.Add(new UiItemWrapper<AwsS3Bucket>(bucket));
                            if (origTarget != null && origTarget.TargetType == TargetType.AwsS3Bucket && origTarget.DbObjectId == bucket.InternalId)
                            {
                                this.cmbTargetId.SelectedIndex = this.cmbTargetId.Items.Count - 1;
                            }
                        }
                    }
                    else if (targetType.Value == TargetType.AzureStorage)
                    {
                        this.cbDeleteNotInSource.IsEnabled = CanDeleteNotInSource;

                        this.tbTargetPathCc.Text = string.Empty;
                        this.tbTargetPathBcc.Text = string.Empty;
                        this.lblTargetId.Text = BakExApplication.GetLocStr("Page_Task_txtTargetId_AzureStorage");
                        this.lblTargetPathFolder.Text = BakExApplication.GetLocStr("Page_Task_txtTargetPath_AzureStorage_Folder");
                        this.lblTargetPathFile.Text = BakExApplication.GetLocStr("Page_Task_txtTargetPath_AzureStorage_File");
                        emailTarget = false;

                        this.cmbTargetId.Items.Clear();
                        for (int i = 0; i < settings.AzureStorages.Length; i++)
                        {
                            AzureStorage storage = settings.AzureStorages[i];
                            this.cmbTargetId.Items.Add(new UiItemWrapper<AzureStorage>(storage));
                            if (origTarget != null && origTarget.TargetType == TargetType.AzureStorage && origTarget.DbObjectId == storage.InternalId)
                            {
                                this.cmbTargetId.SelectedIndex = this.cmbTargetId.Items.Count - 1;
                            }
                        }
                    }
                    else if (targetType.Value == TargetType.SftpServer)
                    {
                        this.cbDeleteNotInSource.IsEnabled = CanDeleteNotInSource;

                        this.tbTargetPathCc.Text = string.Empty;
                        this.tbTargetPathBcc.Text = string.Empty;
                        this.lblTargetId.Text = BakExApplication.GetLocStr("Page_Task_txtTargetId_SftpServer");
                        this.lblTargetPathFolder.Text = BakExApplication.GetLocStr("Page_Task_txtTargetPath_SftpServer_Folder");
                        this.lblTargetPathFile.Text = BakExApplication.GetLocStr("Page_Task_txtTargetPath_SftpServer_File");
                        emailTarget = false;

                        this.cmbTargetId.Items.Clear();
                        for (int i = 0; i < settings.SftpServers.Length; i++)
                        {
                            SftpServer server = settings.SftpServers[i];
                            this.cmbTargetId.Items.Add(new UiItemWrapper<SftpServer>(server));
                            if (origTarget != null && origTarget.TargetType == TargetType.SftpServer && origTarget.DbObjectId == server.InternalId)
                            {
                                this.cmbTargetId.SelectedIndex = this.cmbTargetId.Items.Count - 1;
                            }
                        }
                    }
                    else if (targetType.Value == TargetType.Email)
                    {
                        // E-mail has no delete or wipeout, so both are unchecked and disabled,
                        // while Cc and Bcc are left as typed.
                        this.cbDeleteNotInSource.IsEnabled = false;
                        this.cbWipeoutBeforeBackup.IsEnabled = false;
                        this.cbDeleteNotInSource.SafeSetChecked(false);
                        this.cbWipeoutBeforeBackup.SafeSetChecked(false);

                        this.lblTargetId.Text = BakExApplication.GetLocStr("Page_Task_txtTargetId_Email");
                        this.lblTargetPathFolder.Text = BakExApplication.GetLocStr("Page_Task_txtTargetPath_Email_Folder");
                        this.lblTargetPathFile.Text = BakExApplication.GetLocStr("Page_Task_txtTargetPath_Email_File");
                        emailTarget = true;

                        this.cmbTargetId.Items.Clear();
                        for (int i = 0; i < settings.EmailAccounts.Length; i++)
                        {
                            EmailAccount account = settings.EmailAccounts[i];
                            this.cmbTargetId.Items.Add(new UiItemWrapper<EmailAccount>(account));
                            if (origTarget != null && origTarget.TargetType == TargetType.Email && origTarget.DbObjectId == account.InternalId)
                            {
                                this.cmbTargetId.SelectedIndex = this.cmbTargetId.Items.Count - 1;
                            }
                        }
                    } else throw new CodeException("AAGB");

                    // With a picked item, every row is compared by InternalId alone, and a later
                    // match overrides an earlier one; with no picked item, the loop body never
                    // runs.
                    for (int i = 0; pickedItem != null && i < this.cmbTargetId.Items.Count; i++)
                    {
                        if (((IUiItemWrapper<SettingsNamedObject>)this.cmbTargetId.Items[i]).Value.InternalId == pickedItem.Value.InternalId)
                            this.cmbTargetId.SelectedIndex = i;
                    }

                    // Remote paths get the reduced tag set, the same one the file path always uses
                    // and Initialize gives non-file-system targets.
                    this.ctrlTagMenuPathFolder.Initialize(this.tbTargetPathFolder,
                        CtrlTagMenuOptions.Tags_Main | CtrlTagMenuOptions.Tags_Escape
                        | CtrlTagMenuOptions.Tags_LocalTime | CtrlTagMenuOptions.Tags_UtcTime
                        | CtrlTagMenuOptions.Tags_FileExtenstions);
                }
            }

            // Applies to every type after the branches. Under DoNotOverwrite, delete-not-in-source
            // and wipeout are cleared and disabled, overriding any enabling done above.
            if(this.ctrlOverwritePolicy.OverwritePolicy.IsDoNotOverwrite)
            {
                this.cbDeleteNotInSource.IsEnabled = false;
                this.cbWipeoutBeforeBackup.IsEnabled = false;
                this.cbDeleteNotInSource.SafeSetChecked(false);
                this.cbWipeoutBeforeBackup.SafeSetChecked(false);
            }

            // Order matters here. Delete and wipeout settle first, then the zip and single-file
            // pass may move a leftover file name into the folder, and last the detail controls are
            // shown or hidden by type and zip.
            UpdateDeteleAndWipeoutControls();
            ApplyCompressedAndSingleFileChanges();
            UpdateBackupDetails(targetType);

            // The Cc and Bcc rows are shown only for e-mail; the chained assignment sets the Cc
            // panel and both Bcc controls to the same value.
            this.lblTargetPathCc.Visibility = emailTarget ? Visibility.Visible : Visibility.Collapsed;
            this.pnlTargetPathCc.Visibility = this.lblTargetPathBcc.Visibility = this.pnlTargetPathBcc.Visibility = emailTarget ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A null argument, as the zip handler passes, means the type is read from the combo; with
        /// no selection at all it throws. Detail flags are visible only for unzipped file-system
        /// targets and are otherwise reset to default, so the saved target then stores default
        /// flags, for example for any FTP target or any zipped local one.
        /// </summary>
        private void UpdateBackupDetails(UiObjectWrapper<TargetType> targetType)
        {
            targetType = targetType ?? (UiObjectWrapper<TargetType>)cmbTargetType.SelectedItem;
            if(targetType == null)
            {
                throw new CodeException("AAGA");
            }

            if(this.cbCompressedByBakEx.SafeGetChecked(false) == false
                && targetType.Value == TargetType.FileSystem)
            {
                this.bakDetailsFiles.Visibility = System.Windows.Visibility.Visible;
                this.bakDetailsFolders.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.bakDetailsFiles.Visibility = System.Windows.Visibility.Collapsed;
                this.bakDetailsFolders.Visibility = System.Windows.Visibility.Collapsed;
                this.bakDetailsFiles.BackupFlags = default(BackupFlags);
                this.bakDetailsFolders.BackupFlags = default(BackupFlags);
            }
        }

        /// <summary>
        /// Both password boxes are emptied on every call, so toggling encryption or pressing
        /// change-password discards anything typed. The button and the fields are never shown
        /// together: the button needs keepOldPwd, the fields need it false, and both need
        /// encryption checked.
        /// </summary>
        private void ApplyEncryptedSetting()
        {
            bool isEncrypted = this.cbEncryptedByBakEx.SafeGetChecked(false);

            this.btnChangePassword.Visibility = (isEncrypted && this.keepOldPwd)
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            this.pnlEncSettings.Visibility = (isEncrypted && !this.keepOldPwd)
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            this.tbPassword.Password = string.Empty;
            this.tbPasswordRepeat.Password = string.Empty;
        }

        /// <summary>
        /// Runs ApplyEncryptedSetting before clearing keepOldPwd. keepOldPwd can be true here only
        /// while the box is being unchecked, so both controls are hidden either way. After any
        /// toggle the stored key is dropped, re-checking asks for a new password, and the file name
        /// gains or loses its encryption suffix.
        /// </summary>
        private void CbEncryptedByBakEx_CheckedChanged(object sender, RoutedEventArgs e)
        {
            ApplyEncryptedSetting();
            UpdateSingleFileName();

            this.keepOldPwd = false;
            this.SetChanged();
        }

        /// <summary>
        /// Keeps OS compression and OS encryption mutually exclusive: whichever box was just
        /// checked clears the other. For example, with encryption on, checking compression clears
        /// encryption, whose own handler then finds it unchecked and stops. Unchecking either box
        /// changes nothing else.
        /// </summary>
        private void CbOsEncryptedCompressed_Changed(object sender, RoutedEventArgs e)
        {
            this.SetChanged();

            if (sender == this.cbCompressedByTheOs)
            {
                if (this.cbCompressedByTheOs.SafeGetChecked(false))
                    this.cbEncryptedByTheOs.SafeSetChecked(false);
            }
            else
            {
                if (this.cbEncryptedByTheOs.SafeGetChecked(false))
                    this.cbCompressedByTheOs.SafeSetChecked(false);
            }
        }

        /// <summary>
        /// Wipeout follows delete: it is enabled while delete is checked and cleared otherwise.
        /// </summary>
        private void CbDeleteNotInSource_CheckedChanged(object sender, RoutedEventArgs e)
        {
            this.SetChanged();
            UpdateDeteleAndWipeoutControls();
        }

        /// <summary>
        /// Unchecks delete-not-in-source when it is checked but disabled or hidden, counting it as
        /// hidden when either the box or the whole overwrite group is not Visible. For example, an
        /// e-mail target, whose group is collapsed, always ends with delete off. Wipeout is then
        /// enabled only with delete checked, and otherwise unchecked and disabled.
        /// </summary>
        private void UpdateDeteleAndWipeoutControls()
        {
            bool deleteIsEnabled = this.cbDeleteNotInSource.IsEnabled;
            bool deleteIsChecked = this.cbDeleteNotInSource.SafeGetChecked(false);
            bool deleteIsVisible = this.cbDeleteNotInSource.Visibility == Visibility.Visible
                && this.pnlGroupOverwrite.Visibility == Visibility.Visible;

            if (deleteIsChecked && (deleteIsVisible == false || deleteIsEnabled == false))
            {
                this.cbDeleteNotInSource.SafeSetChecked(false);
                deleteIsChecked = this.cbDeleteNotInSource.SafeGetChecked(false);
            }

            if (deleteIsChecked == true)
            {
                this.cbWipeoutBeforeBackup.IsEnabled = true;
            }
            else
            {
                this.cbWipeoutBeforeBackup.SafeSetChecked(false);
                this.cbWipeoutBeforeBackup.IsEnabled = false;
            }
        }

        /// <summary>
        /// Rewrites the file name's suffixes to match the zip and encryption boxes, and only when
        /// single file is on. One trailing ".bakex-encd" and then one trailing ".zip" are stripped
        /// using PathUtils.WindowsComparison, and they are added back in the order zip then
        /// encryption. Example: "set.zip.bakex-encd" with zip on and encryption off becomes "set"
        /// and then "set.zip".
        /// </summary>
        private void UpdateSingleFileName()
        {
            if (this.cbSingleFile.SafeGetChecked(false) == false)
                return; // <== CHECK: Single File

            bool useZip = this.cbCompressedByBakEx.SafeGetChecked(false);
            bool useEnc = this.cbEncryptedByBakEx.SafeGetChecked(false);
            string fileName = this.tbTargetPathFile.Text;

            if (fileName.EndsWith(".bakex-encd", PathUtils.WindowsComparison))
            {
                fileName = fileName.Substring(0, fileName.Length - ".bakex-encd".Length);
            }

            if (fileName.EndsWith(".zip", PathUtils.WindowsComparison))
            {
                fileName = fileName.Substring(0, fileName.Length - ".zip".Length);
            }

            // When only suffixes were left, the base name becomes
            // Placeholders.LocalDate.NoWsInstance, so the result is never just a bare ".zip" or
            // ".bakex-encd".
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = Placeholders.LocalDate.NoWsInstance;
            }

            this.tbTargetPathFile.Text = fileName + ((useZip) ? ".zip" : string.Empty)
                + ((useEnc) ? ".bakex-encd" : string.Empty);
        }

        /// <summary>
        /// Leaves keep-old-password mode while encryption stays checked. The handler then shows the
        /// empty password fields and hides the button, and saving requires a new password and no
        /// longer passes the stored key and IV.
        /// </summary>
        private void BtnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            this.keepOldPwd = false;
            this.CbEncryptedByBakEx_CheckedChanged(null, null);
        }

        /// <summary>
        /// A policy change can enable or disable delete-not-in-source, so the whole rule pass runs
        /// again.
        /// </summary>
        private void CtrlOverwritePolicy_PolicyChanged(object sender, RoutedEventArgs e)
        {
            this.SetChanged();
            this.ApplyTargetTypeSelection();
        }

        /// <summary>
        /// A new type refills the connection list and resets any options that type does not
        /// support.
        /// </summary>
        private void CmbTargetType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SetChanged();
            this.ApplyTargetTypeSelection();
        }

        /// <summary>
        /// Zip forces single file on and enables update mode. Turning zip off clears and disables
        /// update mode and restores the single-file state saved at the previous toggle. Example:
        /// with single file off, checking zip saves false and forces single file on; unchecking zip
        /// then reads that false and clears single file, whose file name moves into the folder. Had
        /// single file been on before zipping, it stays on.
        /// </summary>
        private void CbCompressed_CheckedChanged(object sender, RoutedEventArgs e)
        {
            this.SetChanged();
            UpdateBackupDetails(null);

            this.ApplyTargetTypeSelection();
            bool prevSingleTmp = this.prevSingle;
            this.prevSingle = this.cbSingleFile.SafeGetChecked(false);

            if (this.cbCompressedByBakEx.SafeGetChecked(false))
            {
                this.cbSingleFile.SafeSetChecked(true);
                this.cbUpdateMode.IsEnabled = true;
            }
            else
            {
                this.cbUpdateMode.SafeSetChecked(false);
                this.cbUpdateMode.IsEnabled = false;

                if(!prevSingleTmp)
                {
                    this.cbSingleFile.SafeSetChecked(false);
                }
            }

            UpdateSingleFileName();
            this.ApplyCompressedAndSingleFileChanges();
        }

        /// <summary>
        /// The update-mode note is shown exactly while update mode is checked.
        /// </summary>
        private void CbUpdateMode_CheckedChanged(object sender, RoutedEventArgs e)
        {
            this.SetChanged();
            this.txtUpdateMode.Visibility = this.cbUpdateMode.SafeGetChecked(false)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Re-running the type rules swaps the folder and file warnings for the new single-file
        /// state.
        /// </summary>
        private void CbSingleFile_CheckedChanged(object sender, RoutedEventArgs e)
        {
            this.SetChanged();
            this.ApplyTargetTypeSelection();
            this.ApplyCompressedAndSingleFileChanges();
        }

        /// <summary>
        /// Builds the path helper for the current type and connection. With no type selected it
        /// passes default(TargetType), and with no connection it passes id 0.
        /// </summary>
        private PathUtil GetPathUtil()
        {
            IUiItemWrapper<SettingsNamedObject> targetItem = (IUiItemWrapper<SettingsNamedObject>)cmbTargetId.SelectedItem;
            UiObjectWrapper<TargetType> targetType = (UiObjectWrapper<TargetType>)cmbTargetType.SelectedItem;

            return TaskTarget.GetPathUtil(
                (targetType == null) ? default(TargetType) : targetType.Value,
                this.ParentList.ParentPage.SettingsCurrent, 
                (targetItem == null) ? 0 : targetItem.Value.InternalId);
        }

        /// <summary>
        /// Single file can be toggled only when BakEx does not zip and the type is not JustDelete,
        /// since zip forces it on. The file-name field follows single file. When single file is
        /// off, a leftover name is joined to the folder with PermissiveSafeConcat for path-based
        /// types, or dropped for e-mail and JustDelete, and the file box is then emptied.
        /// </summary>
        private void ApplyCompressedAndSingleFileChanges()
        {
            UiObjectWrapper<TargetType> targetType = (UiObjectWrapper<TargetType>)cmbTargetType.SelectedItem;
            TargetType nonNullTargetType = (targetType == null) ? default(TargetType) : targetType.Value;

            bool singleFile = this.cbSingleFile.SafeGetChecked(false);
            bool useZip = this.cbCompressedByBakEx.SafeGetChecked(false);

            this.cbSingleFile.IsEnabled = (useZip == false
                && nonNullTargetType != TargetType.JustDelete);

            this.lblTargetPathFile.IsEnabled = singleFile;
            this.tbTargetPathFile.IsEnabled = singleFile;
            this.ctrlTagMenuPathFile.IsEnabled = singleFile;

            if (singleFile == false)
            {
                string file = this.tbTargetPathFile.Text;
                if(file.SafeLength() > 0)
                {
                    if(nonNullTargetType != TargetType.Email
                        && nonNullTargetType != TargetType.JustDelete)
                    {
                        string oldFolder = this.tbTargetPathFolder.Text;
                        string newFolder = this.GetPathUtil().PermissiveSafeConcat(oldFolder, file);
                        // The folder is written only when the text really differs, so that an
                        // unchanged concatenation raises no TextChanged event and sets no change
                        // mark.
                        if (!string.Equals(oldFolder, newFolder, StringComparison.Ordinal))
                            this.tbTargetPathFolder.Text = newFolder;
                    }

                    this.tbTargetPathFile.Text = string.Empty;
                }
            }

            // Update mode is offered only while BakEx zips.
            this.cbUpdateMode.IsEnabled = this.cbCompressedByBakEx.SafeGetChecked(false);

            // The single-file note appears for unzipped single-file output; this read of the same
            // box falls back to true, unlike the read above.
            this.txtSingleFileInfo.Visibility = (useZip == false
                && this.cbSingleFile.SafeGetChecked(true) == true)
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        #endregion // Private utility methods
    }
}
