/*
 * Four dialogs gather options for restoring, decrypting and extracting backups, and list the files
 * that failed. Callers call SetData before showing a dialog and read its properties once
 * DialogResult is true. The primary button first resolves the target with CheckUiFullPath, then
 * runs CheckShowNeedsSomething. The dialog stays open if the path comes back empty or the needs
 * check clears ALL. Cancel resets the outputs to their defaults and returns false.
 */
using Pelreto.Shared;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Pelreto.BackupExpert.Pages
{
	public sealed partial class DlgRestoreFiles : BakExWindow
	{
		private BakExPage parentPage;

		internal string Password { get; private set; }
		internal string TargetPath { get; private set; }
		internal BackupFlags FlagsForFiles { get; private set; } = BackupFlags.None;
		internal BackupFlags FlagsForFolders { get; private set; } = BackupFlags.None;
		internal OverwritePolicy OverwritePolicy { get; private set; } = OverwritePolicy.DoNotOverwrite;
		internal bool SourceLock { get; private set; } = true;
		internal bool TargetLock { get; private set; } = true;

		public DlgRestoreFiles()
		{
			InitializeComponent();
			InitializeBakExWnd();

			// Each details control is handed the other as its partner: the first call passes true
			// for files and the second passes false for folders.
			bakDetailsFiles.Initialize(true, CtrlBackupFileDetails.Mode.BackupRestore, bakDetailsFolders);
			bakDetailsFolders.Initialize(false, CtrlBackupFileDetails.Mode.BackupRestore, bakDetailsFiles);
			// For a user without elevation, both sets of flags are narrowed to FileContents plus
			// EmptyWhenMissing.
			if (!Win32.IsUserElevated(false))
			{
				bakDetailsFiles.BackupFlags = BackupFlags.None.SetFlags(BackupFlagId.FileContents | BackupFlagId.EmptyWhenMissing);
				bakDetailsFolders.BackupFlags = BackupFlags.None.SetFlags(BackupFlagId.FileContents | BackupFlagId.EmptyWhenMissing);
			}

			ctrlTagMenu.Initialize(tbTargetPath, CtrlTagMenuOptions.AllOptions);
		}

		private void ContentDialog_Loaded(object sender, RoutedEventArgs e)
		{
			BakExPage.SetCtrlFocus(tbTargetPath, false);
		}

		internal void SetData(BakExPage _parentPage, string _targetPath, OverwritePolicy _overwritePolicy)
		{
			parentPage = _parentPage;

			tbTargetPath.Text = _targetPath;
			ctrlOverwritePolicy.OverwritePolicy = _overwritePolicy;
			// The target lock is ticked again on every SetData call, whatever state the checkbox
			// was in before.
			cbLockTarget.SafeSetChecked(true);
		}

		private void ContentDialog_PrimaryButtonClick(object sender, RoutedEventArgs e)
		{
			Password = tbPassword.Password;
			FlagsForFiles = bakDetailsFiles.BackupFlags;
			FlagsForFolders = bakDetailsFolders.BackupFlags;
			OverwritePolicy = ctrlOverwritePolicy.OverwritePolicy;
			TargetLock = cbLockTarget.SafeGetChecked(true);
			// SourceLock is read only from the files control; the folders control's setting is not
			// used here.
			SourceLock = bakDetailsFiles.LockWhenReading;
			// An empty result means the path did not resolve, and the dialog stays open for
			// another try.
			TargetPath = BakExPage.UiThreadWarnings.CheckUiFullPath(this, parentPage.SettingsCurrent, tbTargetPath, false, true);
			if (String.IsNullOrEmpty(TargetPath))
				return;

			// Both needs values are passed by ref through both checks, so what the first check
			// leaves behind carries into the second. alwaysNeedNo starts as PELRETO_UFS_URL and
			// alwaysNeedYes starts as ALL.
			UI.UiWarnings.UiNeeds alwaysNeedNo = UI.UiWarnings.UiNeeds.PELRETO_UFS_URL;
			UI.UiWarnings.UiNeeds alwaysNeedYes = UI.UiWarnings.UiNeeds.ALL;
			BakExPage.UiThreadWarnings.CheckShowNeedsSomething(this, null, TargetPath, null,
				FlagsForFiles, OverwritePolicy, false, true, ref alwaysNeedNo, ref alwaysNeedYes);
			// The folder check passes a null path and uses only the folder flags.
			BakExPage.UiThreadWarnings.CheckShowNeedsSomething(this, null, null, null,
				FlagsForFolders, OverwritePolicy, false, true, ref alwaysNeedNo, ref alwaysNeedYes);
			// If either check has cleared ALL from alwaysNeedYes, the dialog stays open.
			if (!alwaysNeedYes.HasALL)
				return;

			DialogResult = true;
			Close();
		}

		private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs e)
		{
			// Reset so that a caller reading the properties after Cancel gets a null path and the
			// default policy and locks.
			OverwritePolicy = OverwritePolicy.DoNotOverwrite;
			TargetPath = null;
			SourceLock = true;
			TargetLock = true;
			DialogResult = false;
			Close();
		}
	}

	public sealed partial class DlgDecryptFile : BakExWindow
	{
		private BakExPage parentPage;

		/// <summary>
		/// The internal fields behind these getters can be written directly by other code in the
		/// assembly.
		/// </summary>
		internal string Password => password;
		internal string TargetFile => targetFile;
		internal OverwritePolicy OverwritePolicy => overwritePolicy;

		/// <summary>
		/// These back the getters above and also serve as the values that Cancel resets.
		/// </summary>
		internal string password;
		internal string targetFile;
		internal OverwritePolicy overwritePolicy = OverwritePolicy.DoNotOverwrite;

		public DlgDecryptFile()
		{
			InitializeComponent();
			InitializeBakExWnd();

			ctrlTagMenu.Initialize(tbTargetFile, CtrlTagMenuOptions.AllOptions);
		}

		private void ContentDialog_Loaded(object sender, RoutedEventArgs e)
		{
			// Focus goes to the password box here, while the restore and extract dialogs focus the
			// target path.
			BakExPage.SetCtrlFocus(tbPassword, false);
		}

		internal void SetData(BakExPage _parentPage, string _targetFile, OverwritePolicy _overwritePolicy)
		{
			parentPage = _parentPage;
			tbTargetFile.Text = _targetFile;
			ctrlOverwritePolicy.OverwritePolicy = _overwritePolicy;
		}

		private void ContentDialog_PrimaryButtonClick(object sender, RoutedEventArgs e)
		{
			password = tbPassword.Password;
			overwritePolicy = ctrlOverwritePolicy.OverwritePolicy;
			targetFile = BakExPage.UiThreadWarnings.CheckUiFullPath(this, parentPage.SettingsCurrent, tbTargetFile, false, true);
			if (String.IsNullOrEmpty(targetFile))
				return;

			UI.UiWarnings.UiNeeds alwaysNeedNo = UI.UiWarnings.UiNeeds.PELRETO_UFS_URL;
			UI.UiWarnings.UiNeeds alwaysNeedYes = UI.UiWarnings.UiNeeds.ALL;
			// The check runs with no backup flags, so only the target file and the overwrite
			// policy are looked at.
			BakExPage.UiThreadWarnings.CheckShowNeedsSomething(this, null, targetFile, null,
				BackupFlags.None, OverwritePolicy, false, true, ref alwaysNeedNo, ref alwaysNeedYes);
			if (!alwaysNeedYes.HasALL)
				return;

			DialogResult = true;
			Close();
		}

		private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs e)
		{
			// Clearing the password on Cancel keeps the typed secret from staying in the dialog's
			// readable state.
			password = null;
			targetFile = null;
			overwritePolicy = OverwritePolicy.DoNotOverwrite;
			DialogResult = false;
			Close();
		}
	}

	public sealed partial class DlgExtractFile : BakExWindow
	{
		private BakExPage parentPage;

		internal string TargetFile { get; private set; }
		internal OverwritePolicy OverwritePolicy { get; private set; } = OverwritePolicy.DoNotOverwrite;

		public DlgExtractFile()
		{
			InitializeComponent();
			InitializeBakExWnd();

			ctrlTagMenu.Initialize(tbTargetFile, CtrlTagMenuOptions.AllOptions);
		}

		private void ContentDialog_Loaded(object sender, RoutedEventArgs e)
		{
			BakExPage.SetCtrlFocus(tbTargetFile, false);
		}

		internal void SetData(BakExPage _parentPage, string _targetFile, OverwritePolicy _overwritePolicy)
		{
			parentPage = _parentPage;
			tbTargetFile.Text = _targetFile;
			ctrlOverwritePolicy.OverwritePolicy = _overwritePolicy;
		}

		private void ContentDialog_PrimaryButtonClick(object sender, RoutedEventArgs e)
		{
			// The policy is stored before the path check, so it keeps this value even when the
			// dialog stays open.
			OverwritePolicy = ctrlOverwritePolicy.OverwritePolicy;
			TargetFile = BakExPage.UiThreadWarnings.CheckUiFullPath(this, parentPage.SettingsCurrent, tbTargetFile, false, true);
			if (String.IsNullOrEmpty(TargetFile))
				return;

			UI.UiWarnings.UiNeeds alwaysNeedNo = UI.UiWarnings.UiNeeds.PELRETO_UFS_URL;
			UI.UiWarnings.UiNeeds alwaysNeedYes = UI.UiWarnings.UiNeeds.ALL;
			BakExPage.UiThreadWarnings.CheckShowNeedsSomething(this, null, TargetFile, null,
				BackupFlags.None, OverwritePolicy, false, true, ref alwaysNeedNo, ref alwaysNeedYes);
			if (!alwaysNeedYes.HasALL)
				return;

			DialogResult = true;
			Close();
		}

		private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs e)
		{
			TargetFile = null;
			OverwritePolicy = OverwritePolicy.DoNotOverwrite;
			DialogResult = false;
			Close();
		}
	}

	public sealed partial class DlgFailedFiles : BakExWindow
	{
		/// <summary>
		/// One row in the failed-files list: the raw path, a display form of it, the error text and
		/// a folder flag.
		/// </summary>
		internal class FailedFile
		{
			public string FriendlyPath { get; private set; }
			public string Path { get; private set; }
			public string Error { get; private set; }
			public bool IsFolder { get; private set; }

			internal FailedFile(string _path, string _error, bool _isFolder)
			{
				FriendlyPath = GetFriendlyPath(_path);
				Path = _path;
				Error = _error;
				IsFolder = _isFolder;
			}

			private static string GetFriendlyPath(string path)
			{
				if (String.IsNullOrEmpty(path))
					return String.Empty;

				if (Win32Path.IsAbsolutePath_Volume_Vss_OldShadowCopy(path) || !PathUtils.Windows.StrStartsWithIgnoreSep(path, "pelreto-bakex://"))
					return path;

				string network;
				// network receives the server name, which only the network shadow-copy case uses.
				char letter = Win32Path.GetAbsoluteVolumePathLetter_NoOldShadow(path, out network);
				if (Win32Path.IsVolumeLetter(letter))
				{
					// For example, letter 'c' becomes "C" and gives the label "Logical volume C:".
					string L = Char.ToUpperInvariant(letter).ToString();

					if (Win32Path.IsAbsolutePath_Volume_Logical_Basic(path))
						return String.Format("Logical volume {0}:", L);
					if (Win32Path.IsAbsolutePath_Volume_Logical_Extra(path))
						return String.Format("Extended logical volume {0}:", L);
					if (Win32Path.IsAbsolutePath_Volume_Physical(path))
						return String.Format("Physical volume {0}:", L);
					if (Win32Path.IsAbsolutePath_Volume_Vss_NoOldShadow_Local(path))
						return String.Format("Shadow copy of volume {0}:\\", L);
					// For example, network "srv" and letter 'd' give "Shadow copy of volume
					// \\srv\D$".
					if (Win32Path.IsAbsolutePath_Volume_Vss_NoOldShadow_Network(path))
						return String.Format("Shadow copy of volume \\\\{0}\\{1}$", network, L);
				}
				else
				{
					// A negative index means this is not a physical-drive path, and the raw path
					// is returned.
					int driveNo = Win32Path.GetAbsolutePhysicalDrivePathIndex(path);
					if (driveNo >= 0)
						return "Physical drive " + driveNo.ToStringInvariant();
				}

				return path;
			}
		}

		internal void SetData(System.Collections.Generic.List<FailedFile> lstFiles)
		{
			// Sorts the caller's list in place by Path, using the Windows comparer, not by
			// FriendlyPath.
			lstFiles.Sort((f1, f2) =>
			{
				return Shared.FileSystem.PathUtils.WindowsComparer.Compare(f1.Path, f2.Path);
			});
			// The list is bound directly, so later changes to it are not pushed to the view.
			lstFailedFiles.ItemsSource = lstFiles;
		}

		public DlgFailedFiles()
		{
			InitializeComponent();
			InitializeBakExWnd();
		}

		private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}
	}
}
