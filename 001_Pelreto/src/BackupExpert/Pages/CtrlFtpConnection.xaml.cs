/*
 * Editor control for one FTP connection entry. Initialize loads the fields from the original
 * FtpConnection, or from defaults when there is none. CopyData fills a duplicate from another
 * editor's current field values. TestCurrentFtpConnection checks the unsaved values by sending a
 * name-list request to the server. TryBuildCurrentFtp validates the fields and returns one of
 * three things: the unchanged original, a new FtpConnection, or the original updated through
 * SetData. On any failed check it returns null after showing an error and focusing the field.
 */
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.TaskManagement;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.FileSystem;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace Pelreto.BackupExpert.Pages {
  /// <summary>Interaction logic for CtrlFtpConnection.xaml</summary>
  public sealed partial class CtrlFtpConnection : CtrlItemBase {
    public CtrlFtpConnection() {
      BottomButtons = ButtonIds.Duplicate | ButtonIds.Test | ButtonIds.Delete | ButtonIds.ALL_MOVE;
      InitializeComponent();
      FixContent();
    }
    protected override void Initialize() {
      // OriginalObject is null for a new entry, so each field falls back through the
      // null-conditional reads to an empty string or a default.
      ShipAssertInitializeCalledCorrectly(typeof(FtpConnection));
      FtpConnection f = (FtpConnection)OriginalObject;
      this.tbName.Text = f?.Name ?? string.Empty;
      this.tbDescription.Text = f?.Description ?? string.Empty;
      this.tbServer.Text = f?.Server ?? string.Empty;
      // A new entry defaults the port to 21 and enables passive, SSL, binary and case sensitivity.
      this.tbPort.Text = f!=null ? f.Port.ToStringInvariant() : "21";
      this.tbUsername.Text = f?.Username ?? string.Empty;
      this.tbPassword.Password = f?.Password ?? string.Empty;
      this.cbPassive.SafeSetChecked(f?.UsePassive ?? true);
      this.cbSsl.SafeSetChecked(f?.UseSsl ?? true);
      this.cbBinary.SafeSetChecked(f?.Binary ?? true);
      this.cbIsCaseSensitive.SafeSetChecked(f?.IsCaseSensitive ?? true);
      // Accepting backslashes is the one option that starts off for a new entry.
      this.cbAcceptsBackSlashToo.SafeSetChecked(f?.AcceptsBackSlashToo ?? false);

      // Handlers are attached only after every value above is loaded, so filling the fields does
      // not itself call Content_Changed.
      this.tbName.TextChanged += Content_Changed;
      this.tbDescription.TextChanged += Content_Changed;
      this.tbServer.TextChanged += Content_Changed;
      this.tbPort.TextChanged += Content_Changed;
      this.tbUsername.TextChanged += Content_Changed;

      // PasswordBox raises PasswordChanged rather than TextChanged, so it needs its own
      // subscription.
      this.tbPassword.PasswordChanged += Content_Changed;

      this.cbPassive.AddEventHandlers(Content_Changed);
      this.cbSsl.AddEventHandlers(Content_Changed);
      this.cbBinary.AddEventHandlers(Content_Changed);
      this.cbIsCaseSensitive.AddEventHandlers(Content_Changed);
      this.cbAcceptsBackSlashToo.AddEventHandlers(Content_Changed);
    }

    /// <summary>
    /// Copies the source editor's current and possibly unsaved values, not its saved FtpConnection,
    /// so a duplicate carries pending edits; only the name is replaced, by newName.
    /// </summary>
    protected override void CopyData(CtrlItemBase originalItemCtrl, string newName) {
      ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlFtpConnection));
      CtrlFtpConnection f = (CtrlFtpConnection)originalItemCtrl;

      this.tbName.Text = newName;
      this.tbDescription.Text = f.tbDescription.Text;
      this.tbServer.Text = f.tbServer.Text;
      this.tbPort.Text = f.tbPort.Text;
      this.tbUsername.Text = f.tbUsername.Text;
      this.tbPassword.Password = f.tbPassword.Password;
      this.cbPassive.SafeSetChecked(f.cbPassive.SafeGetChecked());
      this.cbSsl.SafeSetChecked(f.cbSsl.SafeGetChecked());
      this.cbBinary.SafeSetChecked(f.cbBinary.SafeGetChecked());
      this.cbIsCaseSensitive.SafeSetChecked(f.cbIsCaseSensitive.SafeGetChecked());
      this.cbAcceptsBackSlashToo.SafeSetChecked(f.cbAcceptsBackSlashToo.SafeGetChecked());
    }
    internal override string CurrentNameInEditor {
      get { return this.tbName.Text; }
    }

    /// <summary>
    /// Builds the request from the current field values, not the saved object, so settings can be
    /// tried before saving; any failure from parsing, creating or sending the request reaches the
    /// caller as an exception.
    /// </summary>
    internal void TestCurrentFtpConnection() {
      bool passive = this.cbPassive.SafeGetChecked();
      bool ssl = this.cbSsl.SafeGetChecked();
      bool bCase = this.cbIsCaseSensitive.SafeGetChecked();
      bool backSlash = this.cbAcceptsBackSlashToo.SafeGetChecked();
      DateTimePair now = DateTimePair.Now;
      // The server text first goes through ResolveSingleWildPath with the current time and the
      // page's settings, then BuildUri combines the result with the port and the SSL, case and
      // backslash options.
      FtpWebRequest request = (FtpWebRequest)WebRequest.Create(FtpConnection.BuildUri(tbServer.Text.ResolveSingleWildPath(now, DriveScanner.BuildLazyResult(0), this.ParentList.ParentPage.SettingsCurrent, FilePos.None), int.Parse(tbPort.Text), null, ssl, bCase, backSlash));
      request.Credentials = new NetworkCredential(tbUsername.Text, tbPassword.Password);
      request.Method = "NLST";
      request.UseBinary = cbBinary.SafeGetChecked();
      request.UsePassive = passive;
      request.EnableSsl = ssl;
      // Timeout is in milliseconds, so 60000 gives up after one minute.
      request.Timeout = 60000;
      // The response is only opened and disposed; getting past GetResponse is the whole test.
      using (FtpWebResponse response = (FtpWebResponse)request.GetResponse()) {
        // nothing
      }
    }

    /// <summary>
    /// Checks run in a fixed order: name format, then field lengths, then duplicate name, then
    /// port. The first failure is reported and its field focused. dicPreviousNames holds names
    /// already used elsewhere, and a matching key rejects the name.
    /// </summary>
    internal FtpConnection TryBuildCurrentFtp(Dictionary<string, bool> dicPreviousNames) {
      string name = this.tbName.Text;
      string description = this.tbDescription.Text;
      string server = this.tbServer.Text;
      string username = this.tbUsername.Text;
      string password = this.tbPassword.Password;
      if (!Util.IsIdValid(name, 1)) {
        UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Item_errInvalidNameDetails"), BakExApplication.GetLocStr("Ctrl_Ftp_errInvalidName"));
        BakExPage.SetCtrlFocus(this.tbName);
        return null;
      }
      if (!BakExPage.IsUiTextOk(tbName, name, 1, SettingsNamedObject.MaxLen_Name, lblName, null)
        || !BakExPage.IsUiTextOk(tbDescription, description, 0, SettingsNamedObject.MaxLen_Description, lblDescription, null)
        || !BakExPage.IsUiTextOk(tbServer, server, 1, FtpConnection.MaxLen_Server, lblServer, null)
        || !BakExPage.IsUiTextOk(tbUsername, username, 0, FtpConnection.MaxLen_Username, lblUsername, null)
        || !BakExPage.IsUiTextOk(tbPassword, password, 0, FtpConnection.MaxLen_Password, lblPassword, null))
        return null;
      if (dicPreviousNames.ContainsKey(name)) {
        UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_Ftp_errDuplicateName"), BakExApplication.GetLocStr("Ctrl_Ftp_errInvalidName"));
        BakExPage.SetCtrlFocus(this.tbName);
        return null;
      }
      // An existing entry with no edits is returned as is, before the port is parsed, so SetData
      // is not called.
      if (!this.HasChanges && OriginalObject != null) return (FtpConnection)OriginalObject;
      int port = -1;
      // The port is parsed with the current UI culture and NumberStyles.Number, which allows
      // thousands separators. For example, "2,121" gives 2121 under en-US. Negative results are
      // rejected.
      if (!int.TryParse(tbPort.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out port) || port < 0) {
        UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_Ftp_errInvalidPortDetails"), BakExApplication.GetLocStr("Ctrl_Ftp_errInvalidPort"));
        BakExPage.SetCtrlFocus(this.tbPort);
        return null;
      } else if (OriginalObject == null) {
        // A new entry takes its id from the page settings' UniqueIdManager. The constructor and
        // SetData both take the flags in the order case, backslash, passive, SSL, binary.
        return new FtpConnection(((BakExPage)(this.GetPage())).SettingsCurrent.UniqueIdManager, name, description, server, port, username, password,
            cbIsCaseSensitive.SafeGetChecked(), cbAcceptsBackSlashToo.SafeGetChecked(), cbPassive.SafeGetChecked(), cbSsl.SafeGetChecked(), cbBinary.SafeGetChecked());
      } else {
        // SetData updates the existing object, and its return value is what the caller receives.
        return ((FtpConnection)OriginalObject).SetData(name, description, server, port, username, password,
            cbIsCaseSensitive.SafeGetChecked(), cbAcceptsBackSlashToo.SafeGetChecked(), cbPassive.SafeGetChecked(), cbSsl.SafeGetChecked(), cbBinary.SafeGetChecked());
      }
    }
  }
}
