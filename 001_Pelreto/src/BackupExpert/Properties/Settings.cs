using System.Configuration;


namespace Pelreto.BackupExpert.Properties
{
  /// <summary>
  /// The per-user settings of this computer, read and written through Shared.AppLocalSettings by
  /// name. Every name the program reads or writes is declared here with the type it writes (the
  /// indexer refuses names that are not declared); defaults equal the defaults of the readers,
  /// and strings have none, so an unset string reads as the reader's default.
  /// </summary>
  internal sealed class Settings : ApplicationSettingsBase
  {
    [UserScopedSetting, DefaultSettingValue("True")]
    public bool NeedsUpgrade { get { return (bool)this["NeedsUpgrade"]; } set { this["NeedsUpgrade"] = value; } }

    [UserScopedSetting]
    public string appCulture { get { return (string)this["appCulture"]; } set { this["appCulture"] = value; } }

    [UserScopedSetting, DefaultSettingValue("0")]
    public int themeId { get { return (int)this["themeId"]; } set { this["themeId"] = value; } }

    /// <summary>
    /// In percent; 0 means not set.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("0")]
    public int scaleFactor { get { return (int)this["scaleFactor"]; } set { this["scaleFactor"] = value; } }

    /// <summary>
    /// UTC minutes of the last update check.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("0")]
    public uint minLastUpdCheck { get { return (uint)this["minLastUpdCheck"]; } set { this["minLastUpdCheck"] = value; } }

    [UserScopedSetting, DefaultSettingValue("0")]
    public int WindowWidth { get { return (int)this["WindowWidth"]; } set { this["WindowWidth"] = value; } }

    [UserScopedSetting, DefaultSettingValue("0")]
    public int WindowHeight { get { return (int)this["WindowHeight"]; } set { this["WindowHeight"] = value; } }

    [UserScopedSetting, DefaultSettingValue("0")]
    public int WindowState { get { return (int)this["WindowState"]; } set { this["WindowState"] = value; } }

    [UserScopedSetting, DefaultSettingValue("2")]
    public int leftMenuState { get { return (int)this["leftMenuState"]; } set { this["leftMenuState"] = value; } }

    [UserScopedSetting]
    public string restoreLastPathLeft { get { return (string)this["restoreLastPathLeft"]; } set { this["restoreLastPathLeft"] = value; } }

    [UserScopedSetting]
    public string restoreLastPathRight { get { return (string)this["restoreLastPathRight"]; } set { this["restoreLastPathRight"] = value; } }

    [UserScopedSetting]
    public string restoreLastSubPathLeft { get { return (string)this["restoreLastSubPathLeft"]; } set { this["restoreLastSubPathLeft"] = value; } }

    [UserScopedSetting]
    public string restoreLastSubPathRight { get { return (string)this["restoreLastSubPathRight"]; } set { this["restoreLastSubPathRight"] = value; } }

    [UserScopedSetting]
    public string restorePathHistoryLeft { get { return (string)this["restorePathHistoryLeft"]; } set { this["restorePathHistoryLeft"] = value; } }

    [UserScopedSetting]
    public string restorePathHistoryRight { get { return (string)this["restorePathHistoryRight"]; } set { this["restorePathHistoryRight"] = value; } }

    /// <summary>
    /// StreamUtil.DateTimeToULong of the last log deletion.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("0")]
    public ulong lastLogDeletion { get { return (ulong)this["lastLogDeletion"]; } set { this["lastLogDeletion"] = value; } }

    [UserScopedSetting]
    public string networkClients { get { return (string)this["networkClients"]; } set { this["networkClients"] = value; } }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool hasRated { get { return (bool)this["hasRated"]; } set { this["hasRated"] = value; } }

    /// <summary>
    /// UTC minutes of the last rating prompt.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("0")]
    public uint lastRatingAsk { get { return (uint)this["lastRatingAsk"]; } set { this["lastRatingAsk"] = value; } }

    /// <summary>
    /// The EULA version the user accepted; 0 means none.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("0")]
    public int eulaAcceptedVersion { get { return (int)this["eulaAcceptedVersion"]; } set { this["eulaAcceptedVersion"] = value; } }
  }
}
