/*
 * Shows, checks and saves the application settings page: language, theme and UI scale, settings
 * encryption and password, launch at logon, temp and log folders, and the license details.
 * Page_Loaded fills every control from SettingsCurrent, the Run registry key and the current
 * license, and only then attaches change handlers, so filling the controls does not mark the page
 * changed. Checkbox handlers keep dependent controls enabled or disabled through UpdateUI and
 * UpdateEncSettingsUi. Password changes go through ConfirmAndSaveChanges first, so the dialogs
 * work on saved settings. OnSave checks the edited text, writes a new settings object and applies
 * the side effects: Run key, settings key, help links and tray agent.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Forms;
using System.IO;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using Microsoft.Win32;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using Pelreto.BackupExpert.UI;
using Pelreto.BackupExpert.Help;
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.Nmssl;

namespace Pelreto.BackupExpert.Pages
{

public sealed partial class PageSettings : BakExPage
{

  #region -- ctor, Page_Loaded --

  /// <summary>
  /// Per-user Run key; Windows starts the commands stored under it at logon. Page_Loaded and
  /// UpdateStartupTask open it under HKEY_CURRENT_USER with write access.
  /// </summary>
  internal const string RegistryRunPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
  /// <summary>
  /// Used for license dates: abbreviated month name, day, four-digit year, then 12-hour time with
  /// the AM/PM designator.
  /// </summary>
  internal const string DtFormat = "MMM d, yyyy, h:mm tt";

  /// <summary>
  /// Built in the constructor. It is the exact command written to the Run key, and Page_Loaded
  /// compares the stored value against it to decide whether launch at logon is on.
  /// </summary>
  private readonly string strExpectedLaunchCmd;
  /// <summary>
  /// Localized label shown in the path text boxes in place of a real folder path. GetAppFolder and
  /// OnSave match it case-insensitively and map it to the default app folder, or to an empty string
  /// in the saved settings.
  /// </summary>
  private readonly string strAppLocalFolder = BakExApplication.GetLocStr("Page_Settings_AppLocal");


  /// <summary>
  /// Page_Loaded only ever assigns Disabled or Enabled from the registry. The launch checkbox
  /// counts both Enabled and EnabledByPolicy as checked.
  /// </summary>
  private enum LaunchTaskState : long
  {
    Disabled = 0,
    DisabledByUser = 1,
    Enabled = 2,
    DisabledByPolicy = 3,
    EnabledByPolicy = 4,
  }


  public PageSettings()
  {
    InitializeComponent();

    FixContent();

    btnUpdate.Visibility = Visibility.Visible;
    btnUpdate.Click += BtnUpdate_Click;

    // Heading sizes are derived from lblTheme's font, so all section headings scale together with
    // it.
    BakExResources.SetLargerFont(lblAppearance, lblTheme);
    BakExResources.SetLargerFont(lblSecurity, lblTheme);
    BakExResources.SetLargerFont(lblLogs, lblTheme);
    BakExResources.SetLargerFont(lblOther, lblTheme);

    BakExResources.SetLargerFont(lblLicense, lblTheme);
    BakExResources.SetLargerFont(lblLicenseDetails, lblTheme);
    BakExResources.SetLargerFont(lblLicenseAddOns, lblTheme);
    BakExResources.SetLargerFont(lblLicenseCapsSrc, lblTheme);
    BakExResources.SetLargerFont(lblLicenseCapsDst, lblTheme);
    BakExResources.SetLargerFont(lblLicenseCapsMisc, lblTheme);
    BakExResources.SetLargerFont(lblLicenseComponents, lblTheme);

    BakExResources.SetSmallerFont(lblThemeChangesInfo, lblTheme);
    BakExResources.SetSmallerFont(lblLangChangesInfo, lblTheme);

    FixCtrlText(btnRate);

    FixCtrlText(lblLicenseCapTitle_HasService);

    // The process path is quoted so that a path containing spaces stays one argument, followed by
    // the switch that starts the app minimized.
    strExpectedLaunchCmd = '"' + Environment.ProcessPath + "\" /startMinimized";
  }


  /// <summary>
  /// Runs when the page is shown. It fills each control from SettingsCurrent, reads the Run key,
  /// calls UpdateUI and UpdateStartupTask, attaches the change handlers and the license display,
  /// and sets IsPageLoaded only after all of that.
  /// </summary>
  private void Page_Loaded(object sender, RoutedEventArgs e)
  {
    var sett = SettingsCurrent;

    //-- Appearance --

    var iCurLng = 0;
    // Entry 0 is the default-language item, which GetLanguages inserts after sorting.
    var lstLanguages = GetLanguages();
    cmbLang.Items.Clear();

    // The stored culture name is compared case-insensitively. If nothing matches, including an
    // empty AppCulture, iCurLng stays 0 and the default-language entry is selected.
    for (var i = 0; i < lstLanguages.Count; ++i)
    {
      if (string.Equals(sett.AppCulture, lstLanguages[i].LangName, StringComparison.OrdinalIgnoreCase))
      {
        iCurLng = i;
      }

      cmbLang.Items.Add(lstLanguages[i]);
    }

    cmbLang.SelectedIndex = iCurLng;


    cmbTheme.Items.Clear();

    // The black-on-white entry carries the _MINIMUM id, and any current theme other than
    // FixedWhiteOnBlack selects it.
    var itmMin = new UiObjectWrapper<BakExThemeId>(BakExThemeId._MINIMUM, BakExApplication.GetLocStr("Theme_FixedBlackOnWhite"));
    var itmFS = new UiObjectWrapper<BakExThemeId>(BakExThemeId.FixedWhiteOnBlack, BakExApplication.GetLocStr("Theme_FixedWhiteOnBlack"));
    cmbTheme.Items.Add(itmMin);
    cmbTheme.Items.Add(itmFS);

    var curThemeId = BakExResources.GetCurrentThemeId();
    // The resource is stored as a boxed double, so it is unboxed to double first and then narrowed
    // to float.
    var curScale = (float)(double)BakExResources.Get(BakExResourceId.Double_UiScale);

    if (curThemeId == BakExThemeId.FixedWhiteOnBlack)
    {
      cmbTheme.SelectedItem = itmFS;
    }
    else
    {
      cmbTheme.SelectedItem = itmMin;
    }

    // The scale factor is shown as a rounded percentage. For example, 0.999 gives 99.9 + 0.5 =
    // 100.4, truncated to 100.
    tbScale.Text = ((int)((curScale * 100d) + 0.5)).ToStringInvariant();

    cbShowHelpLink.SafeSetChecked(sett.ShowHelpLink);
    cbEncryptedByTheOs.SafeSetChecked(sett.EncryptedByTheOs);

    cbEncryptedByBakEx.SafeSetChecked(sett.EncryptedByBakEx);
    cbRememberPassword.SafeSetChecked(sett.RememberPassword);
    // Remember-password and change-password only make sense with app encryption on.
    // UpdateEncSettingsUi applies the same rule after later changes.
    cbRememberPassword.IsEnabled = sett.EncryptedByBakEx;
    btnChangePassword.IsEnabled = sett.EncryptedByBakEx;

    // A null log path means logging is off. An empty path means the default folder, which the
    // branches below show as the localized label.
    cbTaskMgrLog.SafeSetChecked(sett.TaskMgrLogPath != null);
    cbTaskRunLog.SafeSetChecked(sett.TaskRunLogPath != null);

    var eCurLaunchState = LaunchTaskState.Disabled;

    try
    {
      // Reads the stored command without expanding environment variables, so a stored %VAR% form
      // is compared literally. A missing value reads as the empty-string default.
      var rkApp = Registry.CurrentUser.OpenSubKey(RegistryRunPath, true);
      var val = rkApp.GetValue("SoldaVexServer", string.Empty,
                               RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();

      // Launch at logon counts as on only if the stored command equals strExpectedLaunchCmd,
      // ignoring case.
      var isEnabled = string.Equals(val, strExpectedLaunchCmd, StringComparison.OrdinalIgnoreCase);

      if (isEnabled)
      {
        eCurLaunchState = LaunchTaskState.Enabled;
      }
      else
      {
        eCurLaunchState = LaunchTaskState.Disabled;

        // A non-empty value that differs from the expected command is removed, and the checkbox is
        // shown unchecked.
        if (!string.IsNullOrEmpty(val))
        {
          rkApp.DeleteValue("SoldaVexServer", false);
        }
      }
    }
    catch (Exception ex)
    {
      // Any registry failure leaves launch at logon shown as off. Exceptions that
      // DoesInterpretedExceptionHaveToBeReThrown flags still propagate.
      eCurLaunchState = LaunchTaskState.Disabled;

      if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
      {
        throw;
      }
    }

    cbLaunchAtLogin.SafeSetChecked(eCurLaunchState == LaunchTaskState.Enabled || eCurLaunchState == LaunchTaskState.EnabledByPolicy);
    cbMoveToSysTrayOnClose.SafeSetChecked(sett.MoveToSysTrayOnClose);

    cmbByBakExEncryptTempData.Items.Clear();

    cbEncryptByTheOsPersData.SafeSetChecked(sett.EncryptByTheOsPersData);
    cbEncryptByTheOsTempData.SafeSetChecked(sett.EncryptByTheOsTempData);
    cbEncryptByBakExPersData.SafeSetChecked(sett.EncryptByBakExPersData);
    cbEncryptByBakExTempData.SafeSetChecked(sett.EncryptByBakExTempData);

    // Items are added in the order AES128, AES192, AES256. After each add, the new last index is
    // selected if it matches the saved algorithm, so a saved AES192 ends on index 1.
    cmbByBakExEncryptTempData.Items.Add(new UiObjectWrapper<EncRndStream.Encryption>(EncRndStream.Encryption.AES128,
        BakExApplication.GetLocStr("EncStream_Encryption_AES128")));

    if (sett.PersonalDataEncryption == EncRndStream.Encryption.AES128)
    {
      cmbByBakExEncryptTempData.SelectedIndex = cmbByBakExEncryptTempData.Items.Count - 1;
    }

    cmbByBakExEncryptTempData.Items.Add(new UiObjectWrapper<EncRndStream.Encryption>(EncRndStream.Encryption.AES192,
        BakExApplication.GetLocStr("EncStream_Encryption_AES192")));

    if (sett.PersonalDataEncryption == EncRndStream.Encryption.AES192)
    {
      cmbByBakExEncryptTempData.SelectedIndex = cmbByBakExEncryptTempData.Items.Count - 1;
    }

    cmbByBakExEncryptTempData.Items.Add(new UiObjectWrapper<EncRndStream.Encryption>(EncRndStream.Encryption.AES256,
        BakExApplication.GetLocStr("EncStream_Encryption_AES256")));

    // AES256 is also the fallback: if neither earlier item matched, SelectedIndex is still -1 and
    // the last item (index 2) is selected.
    if (sett.PersonalDataEncryption == EncRndStream.Encryption.AES256 || cmbByBakExEncryptTempData.SelectedIndex < 0)
    {
      cmbByBakExEncryptTempData.SelectedIndex = cmbByBakExEncryptTempData.Items.Count - 1;
    }

    // An empty temp path in the settings means the default app folder, shown as the localized
    // label.
    tbTempFolderPath.Text = string.IsNullOrEmpty(sett.TempFolderPath) ? strAppLocalFolder : sett.TempFolderPath;

    if (sett.TaskMgrLogPath == null)
    {
      tbTaskMgrLogPath.Text = string.Empty;
      tbTaskMgrLogKeep.Text = string.Empty;
    }
    else
    {
      // An empty, non-null log path means the default folder, so the label replaces it. The keep
      // period is shown in whole days.
      if (sett.TaskMgrLogPath.Length == 0)
      {
        tbTaskMgrLogPath.Text = strAppLocalFolder;
      }
      else
      {
        tbTaskMgrLogPath.Text = sett.TaskMgrLogPath;
      }

      // Days are rounded to the nearest whole number. For example, 2.6 days gives 3.1, shown as 3.
      tbTaskMgrLogKeep.Text = ((int)(sett.TaskMgrLogKeep.TotalDays + 0.5)).ToStringInvariant();
    }

    if (sett.TaskRunLogPath == null)
    {
      tbTaskRunLogPath.Text = string.Empty;
      tbTaskRunLogKeep.Text = string.Empty;
    }
    else
    {
      if (sett.TaskRunLogPath.Length == 0)
      {
        tbTaskRunLogPath.Text = strAppLocalFolder;
      }
      else
      {
        tbTaskRunLogPath.Text = sett.TaskRunLogPath;
      }

      tbTaskRunLogKeep.Text = ((int)(sett.TaskRunLogKeep.TotalDays + 0.5)).ToStringInvariant();
    }

    // UpdateUI sets which log and encryption controls are enabled. UpdateStartupTask then writes
    // the Run key to match the checkbox just set, so a non-matching value removed above stays
    // removed.
    UpdateUI();
    UpdateStartupTask();

    // Handlers are attached only after every control holds its loaded value. Otherwise the initial
    // assignments would raise change events and mark the page as edited.
    cbShowHelpLink.AddEventHandlers(BakExPage_Changed);
    cbEncryptedByTheOs.AddEventHandlers(BakExPage_Changed);
    cbEncryptedByBakEx.AddEventHandlers(CbEncryptedByBakEx_CheckedChanged);
    cbRememberPassword.AddEventHandlers(CbRememberPassword_CheckedChanged);
    cbLaunchAtLogin.AddEventHandlers(BakExPage_Changed);
    cbEncryptByTheOsPersData.AddEventHandlers(CbEncryptByTheOsPersData_CheckedChanged);
    cbEncryptByTheOsTempData.AddEventHandlers(BakExPage_Changed);
    cbEncryptByBakExPersData.AddEventHandlers(CbEncryptByBakExPersData_CheckedChanged);
    cbEncryptByBakExTempData.AddEventHandlers(BakExPage_Changed);

    cbTaskMgrLog.AddEventHandlers(CbTaskMgrLog_CheckedChanged);
    cbTaskRunLog.AddEventHandlers(CbTaskRunLog_CheckedChanged);
    cmbTheme.SelectionChanged += BakExPage_Changed;
    cmbByBakExEncryptTempData.SelectionChanged += BakExPage_Changed;
    tbTempFolderPath.TextChanged += BakExPage_Changed;
    tbTaskMgrLogPath.TextChanged += BakExPage_Changed;
    tbTaskMgrLogKeep.TextChanged += BakExPage_Changed;
    tbTaskRunLogPath.TextChanged += BakExPage_Changed;
    tbTaskRunLogKeep.TextChanged += BakExPage_Changed;
    tbScale.TextChanged += BakExPage_Changed;
    cmbLang.SelectionChanged += BakExPage_Changed;
    cbMoveToSysTrayOnClose.AddEventHandlers(BakExPage_Changed);

    RefreshLicenseInfo();

    // Set last: the password and encryption handlers return early until this is true.
    IsPageLoaded = true;
  }


  /// <summary>
  /// Fills the license section from BakExLicensing.GetCurrent(). It handles owner rows, expiry,
  /// per-capability yes/no labels, a shared title column width and one row per license component.
  /// With no license, everything shows as not permitted and the owner and component parts are
  /// collapsed.
  /// </summary>
  private void RefreshLicenseInfo()
  {
    lblLicenseProductTitleInfo.Text = BakExAppBuild.GetFullProductNameWithCustomInfo();
    lblLicenseProductVersionInfo.Text = BakExAppBuild.AssemblyVersionStr;

    var now = DateTime.UtcNow;
    var lic = BakExLicensing.GetCurrent();
    var strYes = BakExApplication.GetLocStr("Page_Settings_licenseCap_Yes");
    var strNo = BakExApplication.GetLocStr("Page_Settings_licenseCap_No");
    var strUnlim = BakExApplication.GetLocStr("Page_Settings_licenseCap_Unlimited");
    var strNetLimitted = BakExApplication.GetLocStr("Page_Settings_licenseCap_LimitedNet");

    if (lic != null)
    {
      // An owner field that is blank or whitespace collapses its grid row to height 0. A value
      // restores automatic height, because the page can be refreshed with a different license.
      if (string.IsNullOrWhiteSpace(lic.UserCompany))
      {
        rowLicenseOwnerCompany.Height = new GridLength(0);
      }
      else
      {
        lblLicenseOwnerCompanyInfo.Text = lic.UserCompany;
        rowLicenseOwnerCompany.Height = GridLength.Auto;
      }

      if (string.IsNullOrWhiteSpace(lic.UserDivision))
      {
        rowLicenseOwnerDivision.Height = new GridLength(0);
      }
      else
      {
        lblLicenseOwnerDivisionInfo.Text = lic.UserDivision;
        rowLicenseOwnerDivision.Height = GridLength.Auto;
      }

      if (string.IsNullOrWhiteSpace(lic.UserTeam))
      {
        rowLicenseOwnerTeam.Height = new GridLength(0);
      }
      else
      {
        lblLicenseOwnerTeamInfo.Text = lic.UserTeam;
        rowLicenseOwnerTeam.Height = GridLength.Auto;
      }

      if (string.IsNullOrWhiteSpace(lic.UserName))
      {
        rowLicenseOwnerName.Height = new GridLength(0);
      }
      else
      {
        lblLicenseOwnerNameInfo.Text = lic.UserName;
        rowLicenseOwnerName.Height = GridLength.Auto;
      }

      if (string.IsNullOrWhiteSpace(lic.UserEmail))
      {
        rowLicenseOwnerEmail.Height = new GridLength(0);
      }
      else
      {
        lblLicenseOwnerEmailInfo.Text = lic.UserEmail;
        rowLicenseOwnerEmail.Height = GridLength.Auto;
      }

      // License stop time is stored in UTC and shown in local time.
      lblLicenseExpiresInfo.Text = lic.UtcStop.ToLocalTime().ToString(DtFormat);
      lblLicenseMainDevicesInfo.Text = BakExApplication.GetLocStr("Page_Settings_MainDevicesDetails", lic.DeviceCount.ToStringInvariant("N0"));
      // The network text carries the allowed client count in N0 format. For example, 1500 becomes
      // "1,500" with invariant grouping.
      strNetLimitted = string.Format(strNetLimitted, lic.NetClients.ToStringInvariant("N0"));

      // Each call sets one capability row. Only the Src_Network row uses the client-limited text;
      // the others show the unlimited text when granted.
      SetLicenseCapUi(lblLicenseCapInfo_SrcLocalFiles, lblLicenseCapExtra_SrcLocalFiles, lic, NmsslPermissionId.Src_LocalFiles, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcNetwork, lblLicenseCapExtra_SrcNetwork, lic, NmsslPermissionId.Src_Network, strYes, strNo, strNetLimitted);
      SetLicenseCapUi(lblLicenseCapInfo_SrcFtp, lblLicenseCapExtra_SrcFtp, lic, NmsslPermissionId.Src_Ftp, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcSftp, lblLicenseCapExtra_SrcSftp, lic, NmsslPermissionId.Src_Sftp, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcAwsS3, lblLicenseCapExtra_SrcAwsS3, lic, NmsslPermissionId.Src_AwsS3, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcAzure, lblLicenseCapExtra_SrcAzure, lic, NmsslPermissionId.Src_Azure, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcEmail, lblLicenseCapExtra_SrcEmail, lic, NmsslPermissionId.Src_Email, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcVolumeAny, lblLicenseCapExtra_SrcVolumeAny, lic, NmsslPermissionId.Src_Volume_Any, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcDrivePhysical, lblLicenseCapExtra_SrcDrivePhysical, lic, NmsslPermissionId.Src_Drive_Physical, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcBakFileFormat, lblLicenseCapExtra_SrcBakFileFormat, lic, NmsslPermissionId.Src_BakFileFormat, strYes, strNo, strUnlim);

      SetLicenseCapUi(lblLicenseCapInfo_TrgLocalFiles, lblLicenseCapExtra_TrgLocalFiles, lic, NmsslPermissionId.Trg_LocalFiles, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgNetwork, lblLicenseCapExtra_TrgNetwork, lic, NmsslPermissionId.Trg_Network, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgFtp, lblLicenseCapExtra_TrgFtp, lic, NmsslPermissionId.Trg_Ftp, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgSftp, lblLicenseCapExtra_TrgSftp, lic, NmsslPermissionId.Trg_Sftp, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgAwsS3, lblLicenseCapExtra_TrgAwsS3, lic, NmsslPermissionId.Trg_AwsS3, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgAzure, lblLicenseCapExtra_TrgAzure, lic, NmsslPermissionId.Trg_Azure, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgEmail, lblLicenseCapExtra_TrgEmail, lic, NmsslPermissionId.Trg_Email, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgVolumeAny, lblLicenseCapExtra_TrgVolumeAny, lic, NmsslPermissionId.Trg_Volume_Any, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgDrivePhysical, lblLicenseCapExtra_TrgDrivePhysical, lic, NmsslPermissionId.Trg_Drive_Physical, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgBakFileFormat, lblLicenseCapExtra_TrgBakFileFormat, lic, NmsslPermissionId.Trg_BakFileFormat, strYes, strNo, strUnlim);

      SetLicenseCapUi(lblLicenseCapInfo_HasAqs, lblLicenseCapExtra_HasAqs, lic, NmsslPermissionId.HasAqs, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_HasService, lblLicenseCapExtra_HasService, lic, NmsslPermissionId.HasService, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_HasComplexSources, lblLicenseCapExtra_HasComplexSources, lic, NmsslPermissionId.HasComplexSources, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_HasTiming, lblLicenseCapExtra_HasTiming, lic, NmsslPermissionId.HasTiming, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_HasEncryption, lblLicenseCapExtra_HasEncryption, lic, NmsslPermissionId.HasEncryption, strYes, strNo, strUnlim);
    }
    else
    {
      // Without a license, strNetLimitted is passed unformatted. SetLicenseCapUi with a null
      // license clears the extra text, so its placeholder is never shown.
      rowLicenseOwnerCompany.Height = new GridLength(0);
      rowLicenseOwnerDivision.Height = new GridLength(0);
      rowLicenseOwnerTeam.Height = new GridLength(0);
      rowLicenseOwnerName.Height = new GridLength(0);
      rowLicenseOwnerEmail.Height = new GridLength(0);
      lblLicenseExpiresInfo.Text = "N/A";

      SetLicenseCapUi(lblLicenseCapInfo_SrcLocalFiles, lblLicenseCapExtra_SrcLocalFiles, null, NmsslPermissionId.Src_LocalFiles, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcNetwork, lblLicenseCapExtra_SrcNetwork, null, NmsslPermissionId.Src_Network, strYes, strNo, strNetLimitted);
      SetLicenseCapUi(lblLicenseCapInfo_SrcFtp, lblLicenseCapExtra_SrcFtp, null, NmsslPermissionId.Src_Ftp, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcSftp, lblLicenseCapExtra_SrcSftp, null, NmsslPermissionId.Src_Sftp, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcAwsS3, lblLicenseCapExtra_SrcAwsS3, null, NmsslPermissionId.Src_AwsS3, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcAzure, lblLicenseCapExtra_SrcAzure, null, NmsslPermissionId.Src_Azure, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcEmail, lblLicenseCapExtra_SrcEmail, null, NmsslPermissionId.Src_Email, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcVolumeAny, lblLicenseCapExtra_SrcVolumeAny, null, NmsslPermissionId.Src_Volume_Any, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcDrivePhysical, lblLicenseCapExtra_SrcDrivePhysical, null, NmsslPermissionId.Src_Drive_Physical, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_SrcBakFileFormat, lblLicenseCapExtra_SrcBakFileFormat, null, NmsslPermissionId.Src_BakFileFormat, strYes, strNo, strUnlim);

      SetLicenseCapUi(lblLicenseCapInfo_TrgLocalFiles, lblLicenseCapExtra_TrgLocalFiles, null, NmsslPermissionId.Trg_LocalFiles, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgNetwork, lblLicenseCapExtra_TrgNetwork, null, NmsslPermissionId.Trg_Network, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgFtp, lblLicenseCapExtra_TrgFtp, null, NmsslPermissionId.Trg_Ftp, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgSftp, lblLicenseCapExtra_TrgSftp, null, NmsslPermissionId.Trg_Sftp, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgAwsS3, lblLicenseCapExtra_TrgAwsS3, null, NmsslPermissionId.Trg_AwsS3, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgAzure, lblLicenseCapExtra_TrgAzure, null, NmsslPermissionId.Trg_Azure, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgEmail, lblLicenseCapExtra_TrgEmail, null, NmsslPermissionId.Trg_Email, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgVolumeAny, lblLicenseCapExtra_TrgVolumeAny, null, NmsslPermissionId.Trg_Volume_Any, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgDrivePhysical, lblLicenseCapExtra_TrgDrivePhysical, null, NmsslPermissionId.Trg_Drive_Physical, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_TrgBakFileFormat, lblLicenseCapExtra_TrgBakFileFormat, null, NmsslPermissionId.Trg_BakFileFormat, strYes, strNo, strUnlim);

      SetLicenseCapUi(lblLicenseCapInfo_HasAqs, lblLicenseCapExtra_HasAqs, null, NmsslPermissionId.HasAqs, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_HasService, lblLicenseCapExtra_HasService, null, NmsslPermissionId.HasService, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_HasComplexSources, lblLicenseCapExtra_HasComplexSources, null, NmsslPermissionId.HasComplexSources, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_HasTiming, lblLicenseCapExtra_HasTiming, null, NmsslPermissionId.HasTiming, strYes, strNo, strUnlim);
      SetLicenseCapUi(lblLicenseCapInfo_HasEncryption, lblLicenseCapExtra_HasEncryption, null, NmsslPermissionId.HasEncryption, strYes, strNo, strUnlim);
    }


    // These source rows are hidden for every license state, so their titles are left out of the
    // width measurement below.
    rowLicenseCap_SrcFtp.Height = new GridLength(0);
    rowLicenseCap_SrcSftp.Height = new GridLength(0);
    rowLicenseCap_SrcAwsS3.Height = new GridLength(0);
    rowLicenseCap_SrcAzure.Height = new GridLength(0);
    rowLicenseCap_SrcEmail.Height = new GridLength(0);

    // Aligns the value column: the widest of the listed title labels plus 8 units of padding
    // becomes the width of each of them.
    var wLeft = 0d;
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_SrcLocalFiles.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_SrcNetwork.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_SrcVolumeAny.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_SrcDrivePhysical.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_SrcBakFileFormat.ActualWidth);

    wLeft = Math.Max(wLeft, lblLicenseCapTitle_TrgLocalFiles.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_TrgNetwork.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_TrgFtp.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_TrgSftp.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_TrgAwsS3.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_TrgAzure.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_TrgEmail.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_TrgVolumeAny.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_TrgDrivePhysical.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_TrgBakFileFormat.ActualWidth);

    wLeft = Math.Max(wLeft, lblLicenseCapTitle_HasAqs.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_HasService.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_HasComplexSources.ActualWidth);
    wLeft = Math.Max(wLeft, lblLicenseCapTitle_HasTiming.ActualWidth);

    // ActualWidth is 0 for labels that have not been measured. If none has a width yet, the widths
    // are left unchanged.
    if (wLeft > 0)
    {
      wLeft += 8;

      lblLicenseCapTitle_SrcLocalFiles.Width = wLeft;

      lblLicenseCapTitle_SrcNetwork.Width = wLeft;
      lblLicenseCapTitle_SrcVolumeAny.Width = wLeft;
      lblLicenseCapTitle_SrcDrivePhysical.Width = wLeft;
      lblLicenseCapTitle_SrcBakFileFormat.Width = wLeft;

      lblLicenseCapTitle_TrgLocalFiles.Width = wLeft;
      lblLicenseCapTitle_TrgNetwork.Width = wLeft;
      lblLicenseCapTitle_TrgFtp.Width = wLeft;
      lblLicenseCapTitle_TrgSftp.Width = wLeft;
      lblLicenseCapTitle_TrgAwsS3.Width = wLeft;
      lblLicenseCapTitle_TrgAzure.Width = wLeft;
      lblLicenseCapTitle_TrgEmail.Width = wLeft;
      lblLicenseCapTitle_TrgVolumeAny.Width = wLeft;
      lblLicenseCapTitle_TrgDrivePhysical.Width = wLeft;
      lblLicenseCapTitle_TrgBakFileFormat.Width = wLeft;

      lblLicenseCapTitle_HasAqs.Width = wLeft;
      lblLicenseCapTitle_HasService.Width = wLeft;
      lblLicenseCapTitle_HasComplexSources.Width = wLeft;
      lblLicenseCapTitle_HasTiming.Width = wLeft;
    }


    if (lic != null)
    {
      // Components is checked with IsNull rather than a null test. A non-null but empty list also
      // hides the component area and warning.
      if (!lic.Components.IsNull)
      {
        // Cleared first so that a repeated refresh does not duplicate component rows.
        pnlLicenseComponents.Children.Clear();

        if (lic.Components.Length > 0)
        {
          lblLicenseMultiWarning.Visibility = Visibility.Visible;

          lblLicenseComponents.Visibility = Visibility.Visible;
          pnlLicenseComponents.Visibility = Visibility.Visible;
        }
        else
        {
          lblLicenseMultiWarning.Visibility = Visibility.Collapsed;

          lblLicenseComponents.Visibility = Visibility.Collapsed;
          pnlLicenseComponents.Visibility = Visibility.Collapsed;
        }

        var lstLblAddOns = new System.Collections.Generic.List<TextBlock>(16);

        for (var i = 0; i < lic.Components.Length; ++i)
        {
          var nmssl2 = lic.Components[i];

          var stkPanelOve = new StackPanel();
          var lblAddOn = new TextBlock();
          var lblDetailsSrc = new TextBlock();

          // A component counts as started only if it is valid and its start time is not after now.
          // Both are in UTC.
          var isStarted = nmssl2.IsValid && nmssl2.UtcStart <= now;

          // The format is chosen by state: invalid, started (expiry only) or not yet started
          // (begin and expiry). Placeholder 0 is the file name, 1 the stop time and 2 the start
          // time.
          var detailsFormat = !nmssl2.IsValid ? BakExApplication.GetLocStr("Page_License_Invalid")
                              : BakExApplication.GetLocStr(isStarted ? "Page_License_Expires2" : "Page_License_BeginsExpires2");
          var fileName = nmssl2.FileName ?? "N/A";
          // Dates that the chosen format does not use are passed as empty strings. An invalid
          // component gets neither date, and a started one gets no start date.
          var strUtcStop = !nmssl2.IsValid ? string.Empty : nmssl2.UtcStop.ToLocalTime().ToString(DtFormat);
          var strUtcStart = !nmssl2.IsValid || isStarted ? string.Empty : nmssl2.UtcStart.ToLocalTime().ToString(DtFormat);
          var details = string.Format(detailsFormat, fileName, strUtcStop, strUtcStart);

          var add_on_name = Path.GetFileName(nmssl2.FileName);

          // File names longer than 64 characters are cut to 64 and marked with " […]". For
          // example, a 70-character name keeps its first 64.
          if (add_on_name.Length > 64)
          {
            add_on_name = add_on_name.Substring(0, 64) + " […]";
          }

          lblAddOn.Text = add_on_name;
          lblDetailsSrc.Text = details;
          lblDetailsSrc.Margin = new Thickness(8, 0, 0, 0);

          stkPanelOve.Margin = new Thickness(0, 14, 0, 0);
          stkPanelOve.Orientation = System.Windows.Controls.Orientation.Horizontal;
          stkPanelOve.Children.Add(lblAddOn);
          stkPanelOve.Children.Add(lblDetailsSrc);

          pnlLicenseComponents.Children.Add(stkPanelOve);

          lstLblAddOns.Add(lblAddOn);
        }


        // Widths are set later through the dispatcher, after this method returns and the new rows
        // are in the tree. The longest add-on name plus 8 units becomes the width of each name
        // label, so the details line up.
        UiUtil.SafeGetDispatcher(this).InvokeAsync(() =>
        {
          var wLabelMax = 0d;

          foreach (var lbl in lstLblAddOns)
          {
            wLabelMax = Math.Max(wLabelMax, lbl.ActualWidth);
          }

          // If no label has been measured yet, all widths stay automatic.
          if (wLabelMax <= 0)
          {
            return;
          }

          wLabelMax += 8;

          foreach (var lbl in lstLblAddOns)
          {
            lbl.Width = wLabelMax;
          }
        }, System.Windows.Threading.DispatcherPriority.Normal);
      }
      else
      {
        lblLicenseComponents.Visibility = Visibility.Collapsed;
        pnlLicenseComponents.Visibility = Visibility.Collapsed;
      }
    }
    else
    {
      lblLicenseComponents.Visibility = Visibility.Collapsed;
      pnlLicenseComponents.Visibility = Visibility.Collapsed;
    }
  }


  private void BtnGetAddOn_Click(object sender, RoutedEventArgs e)
  {
    throw new CodeException("ABYB");
  }


  /// <summary>
  /// Shows one capability. With a non-null license granting the permission, it shows bold yes text
  /// and the extra text in gray; Src_Network keeps its default brush. Otherwise it shows
  /// normal-weight no text and clears the extra text. A null license always takes the second
  /// branch.
  /// </summary>
  private static void SetLicenseCapUi(TextBlock tbInfo, TextBlock tbExtra, NmsslLicense license, NmsslPermissionId permissionId,
                                      string strYes, string strNo, string strExtra)
  {
    if (license != null && license.HasAllPermission(permissionId))
    {
      tbInfo.FontWeight = FontWeights.Bold;
      tbInfo.Text = strYes;
      tbExtra.Text = strExtra;

      if (permissionId != NmsslPermissionId.Src_Network)
      {
        tbExtra.Foreground = (Brush)BakExResources.Get(BakExResourceId.Brush_Fore_TextGray);
      }
    }
    else
    {
      tbInfo.FontWeight = FontWeights.Normal;
      tbInfo.Text = strNo;
      tbExtra.Text = string.Empty;
    }
  }


  #endregion


  #region -- Language combobox / GetLanguages() --

  /// <summary>
  /// Combo box entry for a language. LangName is the value saved in the settings, and ToString
  /// supplies the displayed text, which GetLanguages also sorts on.
  /// </summary>
  private class LangItem
  {
    internal readonly System.Globalization.CultureInfo Culture;
    internal readonly string LangName;
    private readonly string toString;


    internal LangItem(System.Globalization.CultureInfo _culture, string _langNameOverride)
    {
      Culture = _culture;

      if (_culture != null)
      {
        // With a culture, LangName is the override (the resource folder name) if given, otherwise
        // the culture's name.
        LangName = _langNameOverride ?? (_culture?.Name ?? string.Empty);
        toString = _culture.DisplayName;

        // The native name is appended only if it differs from the display name, ignoring case. A
        // culture whose two names match shows a single name.
        if (!string.Equals(_culture.DisplayName, _culture.NativeName, StringComparison.InvariantCultureIgnoreCase))
        {
          toString += " / " + _culture.NativeName;
        }
      }
      else
      {
        // A null culture stands for the default language. It must come with a null override and
        // gets an empty LangName, the same empty value Page_Loaded matches against a blank
        // AppCulture.
        ShipAssert.TestCode(_langNameOverride == null, "AATD");
        LangName = string.Empty;
        toString = BakExApplication.GetLocStr("Page_Settings_defaultLang");
      }
    }


    public override string ToString()
    {
      return toString;
    }
  }


  /// <summary>
  /// Builds the language list from satellite resource folders next to the running assembly. A
  /// direct subfolder counts only if it contains "&lt;assembly base name&gt;.resources.dll" and its
  /// name is a known culture. The list is sorted by display text with the default entry put first.
  /// </summary>
  private static System.Collections.Generic.List<LangItem> GetLanguages()
  {
    var ret = new System.Collections.Generic.List<LangItem>(16);

    var pathExe = typeof(PageSettings).Assembly.Location;
    var fnBase = Path.GetFileName(pathExe);
    var dirBase = Path.GetDirectoryName(pathExe);
    var dirs = Directory.GetDirectories(dirBase, "*", SearchOption.TopDirectoryOnly);


    // For an assembly file name without an .exe or .dll extension, the list is returned empty,
    // without the default entry.
    if (!fnBase.EndsWith(".exe", PathUtils.WindowsComparison) && !fnBase.EndsWith(".dll", PathUtils.WindowsComparison))
    {
      return ret;
    }

    // The extension is replaced. For example, an assembly named X.exe is matched against
    // X.resources.dll.
    fnBase = fnBase.Substring(0, fnBase.LastIndexOf('.'));
    fnBase += ".resources.dll";

    foreach (var dir in dirs)
    {
      if (File.Exists(PathUtils.Windows.SafeConcat(dir, fnBase)))
      {
        // The part of the subfolder path after the assembly directory, passed through FastTrimSep,
        // is used as the culture name.
        var culName = PathUtils.Windows.FastTrimSep(dir.Substring(dirBase.Length));

        try
        {
          // GetCultureInfo throws for names it does not know. Such folders are skipped through the
          // catch below, unless the exception is one that must be rethrown.
          var cul = CultureInfo.GetCultureInfo(culName);

          if (cul != null)
          {
            ret.Add(new LangItem(cul, culName));
          }
        }
        catch (Exception ex)
        {
          if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
          {
            throw;
          }
        }
      }
    }

    // Sorted on ToString, the text shown to the user, ignoring case under the invariant culture.
    ret.Sort((i1, i2) => StringComparer.InvariantCultureIgnoreCase.Compare(i1.ToString(), i2.ToString()));
    ret.Insert(0, new LangItem(null, null));
    return ret;
  }

  #endregion




  #region -- On StartupTask --

  /// <summary>
  /// Makes the Run key match the launch checkbox: unchecked removes the value, with no error if it
  /// is missing; checked writes strExpectedLaunchCmd. It returns true on both branches and is
  /// called from Page_Loaded and OnSave.
  /// </summary>
  private bool UpdateStartupTask()
  {
    var rkApp = Registry.CurrentUser.OpenSubKey(RegistryRunPath, true);

    if (!cbLaunchAtLogin.SafeGetChecked(false))
    {
      rkApp.DeleteValue("SoldaVexServer", false);
      return true;
    }
    else
    {
      rkApp.SetValue("SoldaVexServer", strExpectedLaunchCmd, RegistryValueKind.String);
      return true;
    }
  }

  #endregion




  #region -- Checkbox handlers --


  /// <summary>
  /// Walks the visual tree depth-first from depObj and sets HelpLinkVisibility on each
  /// CtrlHelpedCheckBox and CtrlHelpedTextBlock found. It recurses into matched controls too, so
  /// nested helped controls are reached.
  /// </summary>
  private static void ApplyShowHelpLink(DependencyObject depObj, Visibility visibility)
  {
    if (depObj == null)
    {
      return;
    }

    int childrenCount = VisualTreeHelper.GetChildrenCount(depObj);

    for (int index = 0; index < childrenCount; ++index)
    {
      DependencyObject child = VisualTreeHelper.GetChild(depObj, index);

      if (child is CtrlHelpedCheckBox tryChkBox)
      {
        tryChkBox.HelpLinkVisibility = visibility;
      }
      else if (child is CtrlHelpedTextBlock tryTxtBlk)
      {
        tryTxtBlk.HelpLinkVisibility = visibility;
      }

      ApplyShowHelpLink(child, visibility);
    }
  }


  /// <summary>
  /// Turns app encryption of the settings on or off. Events that do not change the saved state are
  /// ignored, including the ones this handler causes when it resets the checkbox.
  /// </summary>
  private void CbEncryptedByBakEx_CheckedChanged(object sender, RoutedEventArgs e)
  {
    if (!IsPageLoaded)
    {
      return;
    }

    var bNewChecked = cbEncryptedByBakEx.SafeGetChecked(false);

    if (Util.EqualsBool(bNewChecked, SettingsCurrent.EncryptedByBakEx))
    {
      return;
    }

    // Turning it on sets a first password; the argument is true here because the saved state was
    // off. UpdateEncSettingsUi(false) then syncs the checkbox to the settings, so it unchecks
    // again if no password was set.
    if (bNewChecked)
    {
      ShowPasswordChangeDialog(!SettingsCurrent.EncryptedByBakEx);
      UpdateEncSettingsUi(false);
    }
    else
    {
      // Turning it off needs three consents in order: saving pending edits, the yes/no question
      // and the password confirmation. The || chain stops at the first refusal and restores the
      // checkbox from the saved settings.
      if (!ConfirmAndSaveChanges() || !UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Settings_ClearPwd_Content"),
                                                          BakExApplication.GetLocStr("Page_Settings_ClearPwd_Title")) || !ShowPasswordConfirmDialog())
      {
        cbEncryptedByBakEx.SafeSetChecked(SettingsCurrent.EncryptedByBakEx);
      }
      else
      {
        // A null password removes app encryption. The settings are then reloaded so the controls
        // show the stored result.
        SettingsProvider.SetSettingsPassword(null);
        UpdateEncSettingsUi(true);
      }
    }
  }


  private void CbRememberPassword_CheckedChanged(object sender, RoutedEventArgs e)
  {
    if (!IsPageLoaded)
    {
      return;
    }

    // Remembering the password is treated as off whenever app encryption is off, whatever the
    // checkbox shows.
    var bNewChecked = cbRememberPassword.SafeGetChecked(false) && SettingsCurrent.EncryptedByBakEx;

    // Work is done only when turning off, or when turning on while the setting is not yet stored.
    // Re-checking an already remembered password changes nothing.
    if (!bNewChecked || !SettingsCurrent.RememberPassword)
    {
      // Turning on needs the password to be confirmed; turning off does not.
      if (!bNewChecked || ShowPasswordConfirmDialog())
      {
        SettingsCurrent = SettingsCurrent.SetRememberPassword(bNewChecked);
      }

      // Resyncs the checkbox to the setting, so a cancelled confirmation unchecks it again.
      cbRememberPassword.SafeSetChecked(SettingsCurrent.RememberPassword);
    }
  }


  /// <summary>
  /// Syncs the password controls with the settings. With reloadSettings, the settings are read
  /// again first, after a password change or removal has rewritten them.
  /// </summary>
  private void UpdateEncSettingsUi(bool reloadSettings)
  {
    if (reloadSettings)
    {
      ReLoadSettings();
    }

    var sett = SettingsCurrent;

    cbEncryptedByBakEx.SafeSetChecked(sett.EncryptedByBakEx);
    cbRememberPassword.SafeSetChecked(sett.RememberPassword);
    cbRememberPassword.IsEnabled = sett.EncryptedByBakEx;
    btnChangePassword.IsEnabled = sett.EncryptedByBakEx;
  }


  /// <summary>
  /// Marks the page changed, fills defaults when logging is turned on with an empty path, clears
  /// both boxes when it is turned off, then updates which controls are enabled.
  /// </summary>
  private void CbTaskMgrLog_CheckedChanged(object sender, RoutedEventArgs e)
  {
    BakExPage_Changed(null, null);

    if (cbTaskMgrLog.SafeGetChecked(false))
    {
      if (tbTaskMgrLogPath.Text.SafeLength() <= 0)
      {
        tbTaskMgrLogPath.Text = strAppLocalFolder;
        // The default keep period offered is 2 days, which the user can change before saving.
        tbTaskMgrLogKeep.Text = 2.ToStringInvariant();
      }
    }
    else
    {
      // Emptied boxes make OnSave store a null path, which means this log is off.
      tbTaskMgrLogPath.Text = string.Empty;
      tbTaskMgrLogKeep.Text = string.Empty;
    }

    UpdateUI();
  }


  /// <summary>
  /// Same logic as CbTaskMgrLog_CheckedChanged, for the task run log controls.
  /// </summary>
  private void CbTaskRunLog_CheckedChanged(object sender, RoutedEventArgs e)
  {
    BakExPage_Changed(null, null);

    if (cbTaskRunLog.SafeGetChecked(false))
    {
      if (tbTaskRunLogPath.Text.SafeLength() <= 0)
      {
        tbTaskRunLogPath.Text = strAppLocalFolder;
        tbTaskRunLogKeep.Text = 2.ToStringInvariant();
      }
    }
    else
    {
      tbTaskRunLogPath.Text = string.Empty;
      tbTaskRunLogKeep.Text = string.Empty;
    }

    UpdateUI();
  }


  /// <summary>
  /// UpdateUI is needed here because the temp-data checkbox depends on this one and may be disabled
  /// and unchecked.
  /// </summary>
  private void CbEncryptByTheOsPersData_CheckedChanged(object sender, RoutedEventArgs e)
  {
    BakExPage_Changed(null, null);
    UpdateUI();
  }


  private void CbEncryptByBakExPersData_CheckedChanged(object sender, RoutedEventArgs e)
  {
    BakExPage_Changed(null, null);
    UpdateUI();
  }


  /// <summary>
  /// Enables the log controls according to their checkboxes. A temp-data encryption option is
  /// enabled only while its personal-data option is checked; otherwise it is disabled and
  /// unchecked, so the save never stores temp-data encryption without personal-data encryption.
  /// </summary>
  private void UpdateUI()
  {
    var isLogMgrOn = cbTaskMgrLog.SafeGetChecked(false);
    var isLogRunOn = cbTaskRunLog.SafeGetChecked(false);

    tbTaskMgrLogPath.IsEnabled = isLogMgrOn;
    tbTaskMgrLogKeep.IsEnabled = isLogMgrOn;
    btnBrowseTaskMgrLog.IsEnabled = isLogMgrOn;
    btnDefaultTaskMgrLog.IsEnabled = isLogMgrOn;
    btnDeleteAllMgrLogs.IsEnabled = isLogMgrOn;
    btnShowMgrLogs.IsEnabled = isLogMgrOn;
    btnViewMgrLogs.IsEnabled = isLogMgrOn;

    tbTaskRunLogPath.IsEnabled = isLogRunOn;
    tbTaskRunLogKeep.IsEnabled = isLogRunOn;
    btnBrowseTaskRunLog.IsEnabled = isLogRunOn;
    btnDefaultTaskRunLog.IsEnabled = isLogRunOn;
    btnDeleteAllRunLogs.IsEnabled = isLogRunOn;
    btnViewRunLogs.IsEnabled = isLogRunOn;

    if (cbEncryptByTheOsPersData.SafeGetChecked(false))
    {
      cbEncryptByTheOsTempData.IsEnabled = true;
    }
    else
    {
      cbEncryptByTheOsTempData.IsEnabled = false;
      cbEncryptByTheOsTempData.SafeSetChecked(false);
    }

    if (cbEncryptByBakExPersData.SafeGetChecked(false))
    {
      lblByBakExEncryptTempData.IsEnabled = true;
      cmbByBakExEncryptTempData.IsEnabled = true;
      cbEncryptByBakExTempData.IsEnabled = true;
    }
    else
    {
      lblByBakExEncryptTempData.IsEnabled = false;
      cmbByBakExEncryptTempData.IsEnabled = false;
      cbEncryptByBakExTempData.IsEnabled = false;
      cbEncryptByBakExTempData.SafeSetChecked(false);
    }
  }


  #endregion




  #region -- Button handlers --

  private void BtnBrowseTempFolder_Click(object sender, RoutedEventArgs e)
  {
    BtnBrowseFolder_Click(tbTempFolderPath);
  }


  private void BtnBrowseTaskMgrLog_Click(object sender, RoutedEventArgs e)
  {
    BtnBrowseFolder_Click(tbTaskMgrLogPath);
  }


  private void BtnBrowseTaskRunLog_Click(object sender, RoutedEventArgs e)
  {
    BtnBrowseFolder_Click(tbTaskRunLogPath);
  }


  private void BtnDefaultTempFolder_Click(object sender, RoutedEventArgs e)
  {
    tbTempFolderPath.Text = strAppLocalFolder;
  }


  private void BtnDefaultTaskMgrLog_Click(object sender, RoutedEventArgs e)
  {
    tbTaskMgrLogPath.Text = strAppLocalFolder;
  }


  private void BtnDefaultTaskRunLog_Click(object sender, RoutedEventArgs e)
  {
    tbTaskRunLogPath.Text = strAppLocalFolder;
  }


  private void BtnDeleteAllTempFiles_Click(object sender, RoutedEventArgs e)
  {
    EmptyFolder(tbTempFolderPath, GetTempFolder);
  }


  private void BtnDeleteAllMgrLogs_Click(object sender, RoutedEventArgs e)
  {
    EmptyFolder(tbTaskMgrLogPath, GetTaskMgrLogFolder);
  }


  private void BtnDeleteAllRunLogs_Click(object sender, RoutedEventArgs e)
  {
    EmptyFolder(tbTaskRunLogPath, GetTaskRunLogFolder);
  }


  /// <summary>
  /// Deletes the top-level files, then the subfolders, of the folder that folderFunc resolves,
  /// after a yes/no confirmation that names it. Any error, including DirectoryNotFoundException
  /// from GetAppFolder, is shown in a message box, and focus moves to tb if it is non-null.
  /// </summary>
  private void EmptyFolder(TextBox tb, Func<PelretoFolderInfo> folderFunc)
  {
    try
    {
      var folderInfo = folderFunc();

      // The prompt uses the full path, or the folder name when FullPath is null.
      if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("Page_App_msgEmptyFolder"),
                                                                    folderInfo.FullPath ?? folderInfo.TryGetName())))
      {
        return;
      }

      foreach (var fi in folderInfo.SafeGetFilesInfo(false))
      {
        fi.TryDelete(null, false);
      }

      foreach (var di in folderInfo.SafeGetFoldersInfo(false))
      {
        di.TryDelete(null, false);
      }
    }
    catch (Exception ex)
    {
      if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
      {
        throw;
      }

      UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);

      if (tb != null)
      {
        SetCtrlFocus(tb, true);
      }
    }
  }


  private void BtnViewTempFiles_Click(object sender, RoutedEventArgs e)
  {
    ViewFolder(tbTempFolderPath, GetTempFolder);
  }


  private void BtnShowMgrLogs_Click(object sender, RoutedEventArgs e)
  {
    if (ConfirmAndSaveChanges())
    {
      NavigateTo(typeof(PageLogs), null, false);
    }
  }


  private void BtnViewMgrLogs_Click(object sender, RoutedEventArgs e)
  {
    ViewFolder(tbTaskMgrLogPath, GetTaskMgrLogFolder);
  }


  private void BtnViewRunLogs_Click(object sender, RoutedEventArgs e)
  {
    ViewFolder(tbTaskRunLogPath, GetTaskRunLogFolder);
  }


  /// <summary>
  /// Opens the resolved folder in the shell with the "open" verb. A folder whose FullPath is not
  /// absolute is skipped without a message. Errors are shown and focus moves to tb, as in
  /// EmptyFolder.
  /// </summary>
  private void ViewFolder(TextBox tb, Func<PelretoFolderInfo> folderFunc)
  {
    try
    {
      var folderInfo = folderFunc();
      var folderPath = folderInfo.FullPath;

      if (PathUtils.Windows.IsAbsolutePath(folderPath))
      {
        var psi = new System.Diagnostics.ProcessStartInfo(folderPath);

        psi.UseShellExecute = true;
        psi.Verb = "open";

        var proc = System.Diagnostics.Process.Start(psi);

        // Only the Process handle is released; the started shell window is unaffected.
        // Process.Start can return null, hence the null-conditional.
        proc?.Dispose();
      }
    }
    catch (Exception ex)
    {
      if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
      {
        throw;
      }

      UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);

      if (tb != null)
      {
        SetCtrlFocus(tb, true);
      }
    }
  }


  private PelretoFolderInfo GetTempFolder()
  {
    return GetAppFolder(tbTempFolderPath, BakExAppFolder.BackupTemp);
  }


  private PelretoFolderInfo GetTaskMgrLogFolder()
  {
    return GetAppFolder(tbTaskMgrLogPath, BakExAppFolder.BakExAppLog);
  }


  private PelretoFolderInfo GetTaskRunLogFolder()
  {
    return GetAppFolder(tbTaskRunLogPath, BakExAppFolder.TasksRunLog);
  }


  /// <summary>
  /// Resolves a path text box to a folder. An empty box or the default-folder label means the
  /// default app folder for appFolder, which is created if missing. Any other text must be an
  /// absolute path to an existing directory, otherwise a DirectoryNotFoundException with a
  /// localized message is thrown.
  /// </summary>
  private PelretoFolderInfo GetAppFolder(TextBox tb, BakExAppFolder appFolder)
  {
    var tbPath = tb.Text;

    if (string.IsNullOrEmpty(tbPath) || string.Equals(tbPath, strAppLocalFolder, StringComparison.InvariantCultureIgnoreCase))
    {
      var folderInfo = BakExApplication.GetDefaultAppFolderInfo(appFolder);

      // Creation is tried only for a non-null folder info that does not exist yet. Its result is
      // not checked here.
      if (!folderInfo.IsNull && !folderInfo.Exists())
      {
        folderInfo.TryCreate();
      }

      return folderInfo;
    }
    else
    {
      if (!Win32Path.IsAbsolutePath_FileLevel(tbPath) || !Directory.Exists(tbPath))
      {
        throw new DirectoryNotFoundException(string.Format(BakExApplication.GetLocStr("App_errFolderDoesNotExistFmt"), tbPath));
      }

      return new PelretoFolderInfo(tbPath);
    }
  }


  /// <summary>
  /// Uses the WinForms folder picker, owned by the page's window through a Win32Window wrapper,
  /// starting from the text box's content. Only an OK result updates the text, which raises
  /// TextChanged and so marks the page changed.
  /// </summary>
  private void BtnBrowseFolder_Click(TextBox tbTarget)
  {
    using (var folderDialog = new FolderBrowserDialog())
    {
      folderDialog.RootFolder = Environment.SpecialFolder.MyComputer;
      folderDialog.Description = BakExApplication.GetLocStr("Page_Settings_SelectFolder");
      folderDialog.ShowNewFolderButton = true;
      folderDialog.SelectedPath = tbTarget.Text;

      if (folderDialog.ShowDialog(new Win32Window(UiUtil.GetWindow(this))) == DialogResult.OK)
      {
        tbTarget.Text = folderDialog.SelectedPath;
      }
    }
  }


  /// <summary>
  /// Does nothing unless app encryption is checked. false means an existing password is being
  /// changed rather than a first one set.
  /// </summary>
  private void BtnChangePassword_Click(object sender, RoutedEventArgs e)
  {
    if (!cbEncryptedByBakEx.SafeGetChecked(false))
    {
      return;
    }

    ShowPasswordChangeDialog(false);
  }


  /// <summary>
  /// Returns true at once if nothing is edited and the settings object equals the original.
  /// Otherwise it asks to save first: a no returns false, and a yes returns the result of OnSave,
  /// which can also be false when a check fails.
  /// </summary>
  private bool ConfirmAndSaveChanges()
  {
    if (!HasChanges && (SettingsOriginal == SettingsCurrent))
    {
      return true;
    }
    else if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Settings_SaveChangesFirst_Content"),
                                 BakExApplication.GetLocStr("Page_Settings_SaveChangesFirst_Title")))
    {
      return false;
    }

    return OnSave();
  }


  /// <summary>
  /// Asks for the current password. The result is true only when the dialog closes with true and
  /// reports ResultOk.
  /// </summary>
  private bool ShowPasswordConfirmDialog()
  {
    var dlg = new DlgSettingsPassword();
    dlg.SetData(this, false, true);
    return UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg) && dlg.ResultOk;
  }


  /// <summary>
  /// Saves pending edits first and returns false if that is refused or fails. After the dialog, the
  /// settings are reloaded only on success, because that is when they were rewritten. The checkbox
  /// state is resynced either way.
  /// </summary>
  private bool ShowPasswordChangeDialog(bool setFirstPassword)
  {
    if (!ConfirmAndSaveChanges())
    {
      return false;
    }

    var dlg = new DlgSettingsPassword();
    dlg.SetData(this, setFirstPassword, false);

    var bRet = UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg) && dlg.ResultOk;

    UpdateEncSettingsUi(bRet);

    if (bRet)
    {
      UiUtil.MsgBoxOk(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Settings_PwdChanged_Content"), BakExApplication.GetLocStr("Page_Settings_PwdChanged_Title"));
    }

    return bRet;
  }

  #endregion




  #region -- License buttons --

  /// <summary>
  /// Starts an update check. Holding Shift, Ctrl and Alt together passes true as the third
  /// argument. If CheckForUpdates returns true, the page is closed with DoCloseClick.
  /// </summary>
  private void BtnUpdate_Click(object sender, RoutedEventArgs e)
  {
    var mods = System.Windows.Input.Keyboard.Modifiers;
    var isShiftDown = (mods & System.Windows.Input.ModifierKeys.Shift) != 0;
    var isCtrlDown = (mods & System.Windows.Input.ModifierKeys.Control) != 0;
    var isAltDown = (mods & System.Windows.Input.ModifierKeys.Alt) != 0;

    var areUpdateStringsFixed = isShiftDown && isCtrlDown && isAltDown;

    if (DlgUpdate.CheckForUpdates(false, true, areUpdateStringsFixed))
    {
      DoCloseClick(true, false);
    }
  }

  #endregion




  #region -- Form buttons --

  private void BtnImport_Click(object sender, RoutedEventArgs e)
  {
    var dlg = new DlgSettingsImport();
    dlg.SetData(this);

    // The import has saved new settings; the page reloads on them, so a later save does not
    // write the old ones back.
    if (UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg))
    {
      NavigateTo(TypeThis, null, true);
    }
  }


  /// <summary>
  /// Pending edits are saved first so the export dialog works on stored settings. A refused or
  /// failed save cancels the export.
  /// </summary>
  private void BtnExport_Click(object sender, RoutedEventArgs e)
  {
    if (!ConfirmAndSaveChanges())
    {
      return;
    }

    var dlg = new DlgSettingsExport();
    dlg.SetData(this);

    UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg);
  }

  #endregion


  /// <summary>
  /// Reads and checks the controls, then stores everything in one SetBasicData call. The language
  /// and the theme/scale are applied before the later checks, so they stay written even when a
  /// later check returns false. Encryption-with-BakEx and remember-password are carried over from
  /// the current settings, because their own handlers save them. After the save, the settings key,
  /// help links, tray agent and encryption controls are updated.
  /// </summary>
  internal override bool OnSave()
  {
    //-- CultureChanges
    var lang = (LangItem)cmbLang.SelectedItem;
    // The culture is written to the local app settings store right away. An empty LangName stands
    // for the default-language entry.
    App.AppSettLocal.WriteProperty("appCulture", lang.LangName, false);

    HelpManager.ResetAllHelpFiles(SettingsCurrent, lang.LangName, false);

    //-- Theme, CtrlScale
    var theme = ((UiObjectWrapper<BakExThemeId>)cmbTheme.SelectedItem).Value;
    double dblScalePerCen = 100;

    // The percentage is parsed with the UI culture and must lie in 50..200 inclusive. The checks
    // are written as negations so a NaN value also fails.
    if (!double.TryParse(tbScale.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out dblScalePerCen)
        || !(dblScalePerCen >= 50) || !(dblScalePerCen <= 200))
    {
      UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Settings_errScaleContent"),
                         BakExApplication.GetLocStr("Page_Settings_errScaleTitle"));
      SetCtrlFocus(tbScale, true);
      return false;
    }
    else
    {
      // Percent is turned into a factor. For example, 125 gives 1.25.
      BakExResources.SetCurrentThemeIdAndScaleFactor(theme, (float)(dblScalePerCen * 0.01));
    }

    //-- Temp folder
    var path_temp_folder = tbTempFolderPath.Text;

    // The temp folder is required, with a minimum length of 1. The log paths below allow 0.
    if (!IsUiTextOk(tbTempFolderPath, path_temp_folder, 1, Settings.MaxLen_TempFolderPath, lblTempFolderPath))
    {
      return false;
    }
    else if (string.Equals(path_temp_folder, strAppLocalFolder, StringComparison.InvariantCultureIgnoreCase))
    {
      // The default-folder label is stored as an empty string, which Page_Loaded shows as the
      // label again.
      path_temp_folder = string.Empty;
    }
    else
    {
      // Relative input is made absolute first. A result that is still not a file-level absolute
      // path is rejected with a message and focus.
      path_temp_folder = PathUtils.Windows.GetAbsolutePath(path_temp_folder, false);

      if (!Win32Path.IsAbsolutePath_FileLevel(path_temp_folder))
      {
        UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Settings_errNeedsAbsolutePathContent"), BakExApplication.GetLocStr("Page_Settings_errNeedsAbsolutePathTitle"));
        SetCtrlFocus(tbTempFolderPath, true);
        return false;
      }
    }

    var moveToSysTrayOnClose = cbMoveToSysTrayOnClose.SafeGetChecked(false);

    var encryptByTheOsPersData = cbEncryptByTheOsPersData.SafeGetChecked(false);
    var encryptByTheOsTempData = cbEncryptByTheOsTempData.SafeGetChecked(false);
    var encryptByBakExPersData = cbEncryptByBakExPersData.SafeGetChecked(false);
    var encryptByBakExTempData = cbEncryptByBakExTempData.SafeGetChecked(false);
    // The combo always has a selection, because Page_Loaded falls back to AES256, so the cast does
    // not see a null item.
    var personalDataEncryption = ((UiObjectWrapper<EncRndStream.Encryption>)cmbByBakExEncryptTempData.SelectedItem).Value;

    //-- Log folders

    uint logTaskMgrKeep = Settings.defaultLogKeepDays;
    // A log that is off is saved with a null path and the default keep period. Null is how
    // Page_Loaded tells "off" from "default folder".
    string path_log_manager_path = null;

    if (cbTaskMgrLog.SafeGetChecked(false))
    {
      path_log_manager_path = tbTaskMgrLogPath.Text;

      if (!IsUiTextOk(tbTaskMgrLogPath, path_log_manager_path, 0, Settings.MaxLen_TaskMgrLogPath, cbTaskMgrLog))
      {
        return false;
      }
      else if (string.Equals(path_log_manager_path, strAppLocalFolder, StringComparison.InvariantCultureIgnoreCase))
      {
        path_log_manager_path = string.Empty;
      }
      else
      {
        path_log_manager_path = PathUtils.Windows.GetAbsolutePath(path_log_manager_path, false);

        if (!Win32Path.IsAbsolutePath_FileLevel(path_log_manager_path))
        {
          UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Settings_errNeedsAbsolutePathContent"), BakExApplication.GetLocStr("Page_Settings_errNeedsAbsolutePathTitle"));
          SetCtrlFocus(tbTaskMgrLogPath, true);
          return false;
        }
      }

      // The keep period must parse as an unsigned whole number of days from 1 to 100000. For
      // example, "0" or "-3" is rejected.
      if (!uint.TryParse(tbTaskMgrLogKeep.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out logTaskMgrKeep) || logTaskMgrKeep <= 0 || logTaskMgrKeep > 100000)
      {
        UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Settings_errInvalidKeepContent"),
                           BakExApplication.GetLocStr("Page_Settings_errInvalidKeepTitle"));
        SetCtrlFocus(tbTaskMgrLogKeep, true);
        return false;
      }
    }

    uint logTaskRunKeep = Settings.defaultLogKeepDays;
    string path_log_run_path = null;

    if (cbTaskRunLog.SafeGetChecked(false))
    {
      path_log_run_path = tbTaskRunLogPath.Text;

      if (!IsUiTextOk(tbTaskRunLogPath, path_log_run_path, 0, Settings.MaxLen_TaskRunLogPath, cbTaskRunLog))
      {
        return false;
      }
      else if (string.Equals(path_log_run_path, strAppLocalFolder, StringComparison.InvariantCultureIgnoreCase))
      {
        path_log_run_path = string.Empty;
      }
      else
      {
        path_log_run_path = PathUtils.Windows.GetAbsolutePath(path_log_run_path, false);

        if (!Win32Path.IsAbsolutePath_FileLevel(path_log_run_path))
        {
          UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Settings_errNeedsAbsolutePathContent"), BakExApplication.GetLocStr("Page_Settings_errNeedsAbsolutePathTitle"));
          SetCtrlFocus(tbTaskRunLogPath, true);
          return false;
        }
      }

      if (!uint.TryParse(tbTaskRunLogKeep.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out logTaskRunKeep) || logTaskRunKeep <= 0 || logTaskRunKeep > 100000)
      {
        UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Settings_errInvalidKeepContent"),
                           BakExApplication.GetLocStr("Page_Settings_errInvalidKeepTitle"));
        SetCtrlFocus(tbTaskRunLogKeep, true);
        return false;
      }
    }

    var doRemindBackupDue = true;

    // The Run key is written even if base.OnSave later reports failure.
    UpdateStartupTask();

    var sett = SettingsCurrent;
    // The first argument passed here is false, and the reminder flag is always true.
    SettingsCurrent = sett.SetBasicData(
                        false,
                        cbShowHelpLink.SafeGetChecked(false),
                        cbEncryptedByTheOs.SafeGetChecked(false),
                        sett.EncryptedByBakEx,
                        sett.RememberPassword,
                        moveToSysTrayOnClose,
                        encryptByTheOsPersData,
                        encryptByTheOsTempData,
                        encryptByBakExPersData,
                        encryptByBakExTempData,
                        doRemindBackupDue,
                        personalDataEncryption,
                        lang.LangName,
                        path_temp_folder,
                        path_log_manager_path,
                        path_log_run_path,
                        TimeSpan.FromDays(logTaskMgrKeep),
                        TimeSpan.FromDays(logTaskRunKeep));

    var isOnSaved = base.OnSave();

    // The settings key is stored only when app encryption is on and the password is remembered. In
    // every other case it is cleared, so turning either off removes a stored key on save.
    if (SettingsCurrent.EncryptedByBakEx && SettingsCurrent.RememberPassword)
    {
      SettingsProvider.SaveSettingsKey();
    }
    else
    {
      SettingsProvider.ClearSettingsKey();
    }

    // Help link visibility is applied across the whole visual tree of this page.
    ApplyShowHelpLink(this, SettingsCurrent.ShowHelpLink ? Visibility.Visible : Visibility.Collapsed);


    // The tray agent is refreshed only when the current main window is a MainWindow.
    if (System.Windows.Application.Current?.MainWindow is MainWindow mw)
    {
      mw.ShowSysTrayAgent(SettingsCurrent, false);
    }

    // The settings are reloaded and the password controls resynced with what was just saved.
    UpdateEncSettingsUi(true);
    return isOnSaved;
  }

}

}
