/*
 * Provides the editor for one email account: it shows the account's fields, lets the user switch
 * between SMTP and the SendGrid type, and turns the edited values back into an EmailAccount.
 * Initialize fills the controls from OriginalObject and only then attaches change handlers, so
 * loading values does not go through Content_Changed. CopyData fills a new editor from another
 * one, giving it a new name. TryBuildCurrentEmail checks the fields in a fixed order and returns
 * null at the first failure. If every check passes, it returns the unchanged original, a new
 * account, or the original updated through SetData.
 */
#region Using directives

using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.UI;
using Pelreto.Shared;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

#endregion

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class CtrlEmailAccount : CtrlItemBase
    {
        /// <summary>
        /// Static wrappers shared by every editor instance, so the same object references sit in
        /// each combo box; this lets CopyData assign another control's SelectedItem directly.
        /// </summary>
        static readonly UiObjectWrapper<EmailAccount.AccountType> itemTypeSmtp = new UiObjectWrapper<EmailAccount.AccountType>(EmailAccount.AccountType.SMTP, "SMTP");
        static readonly UiObjectWrapper<EmailAccount.AccountType> itemTypeSendGrid = new UiObjectWrapper<EmailAccount.AccountType>(EmailAccount.AccountType.SendGrid, "Twilio SendGrid");

        public CtrlEmailAccount()
        {
            BottomButtons = ButtonIds.Duplicate | ButtonIds.Delete | ButtonIds.ALL_MOVE;
            InitializeComponent();
            FixContent();
            // The list is rebuilt with exactly the two account types, and SMTP is preselected as
            // the default.
            cmbAccType.Items.Clear();
            cmbAccType.Items.Add(itemTypeSmtp);
            cmbAccType.Items.Add(itemTypeSendGrid);
            cmbAccType.SelectedItem = itemTypeSmtp;
        }

        protected override void Initialize()
        {
            ShipAssertInitializeCalledCorrectly(typeof(EmailAccount));
            var account = (EmailAccount)OriginalObject;
            tbName.Text = ((account != null) ? account.Name : string.Empty);
            tbDescription.Text = ((account != null) ? account.Description : string.Empty);
            tbServer.Text = ((account != null) ? account.Server : string.Empty);
            // A new account starts with port 587, the same value the non-SMTP path forces later.
            tbPort.Text = ((account != null) ? account.Port.ToStringInvariant() : "587");
            tbUsername.Text = ((account != null) ? account.Username : string.Empty);
            tbPassword.Password = ((account != null) ? account.Password : string.Empty);
            tbUserEmail.Text = ((account != null) ? account.UserEmail : string.Empty);
            tbUserDisplayName.Text = ((account != null) ? account.UserDisplayName : string.Empty);
            cbSsl.SafeSetChecked((account != null) ? account.UseSsl : true);

            // These handlers are attached after the fields are filled, so the values loaded above
            // do not call Content_Changed.
            tbName.TextChanged += Content_Changed;
            tbDescription.TextChanged += Content_Changed;
            tbServer.TextChanged += Content_Changed;
            tbPort.TextChanged += Content_Changed;
            tbUserEmail.TextChanged += Content_Changed;
            tbUserDisplayName.TextChanged += Content_Changed;
            tbPassword.PasswordChanged += Content_Changed;
            tbUsername.TextChanged += Content_Changed;
            cmbAccType.SelectionChanged += CmbAccTypeServer_SelectionChanged;
            cbSsl.AddEventHandlers(Content_Changed);
            // The type is selected after its handler is attached. A SendGrid account therefore
            // fires CmbAccTypeServer_SelectionChanged, which hides the SMTP-only fields. An SMTP
            // account keeps the constructor's selection, so no event is raised.
            cmbAccType.SelectedItem = ((account != null) && account.IsSpecial_SendGrid) ? itemTypeSendGrid : itemTypeSmtp;
        }

        protected override void CopyData(CtrlItemBase originalItemCtrl, string newName)
        {
            // copy UI data from the other control
            ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlEmailAccount));
            // Every field is copied except the name, which takes newName so the duplicate does not
            // collide with the original.
            var original = (CtrlEmailAccount)originalItemCtrl;
            tbName.Text = newName;
            tbDescription.Text = original.tbDescription.Text;
            tbServer.Text = original.tbServer.Text;
            tbPort.Text = original.tbPort.Text;
            tbUsername.Text = original.tbUsername.Text;
            tbPassword.Password = original.tbPassword.Password;
            tbUserEmail.Text = original.tbUserEmail.Text;
            tbUserDisplayName.Text = original.tbUserDisplayName.Text;
            // This works only because both combo boxes hold the same static wrapper instances.
            cmbAccType.SelectedItem = original.cmbAccType.SelectedItem;
            cbSsl.SafeSetChecked(original.cbSsl.SafeGetChecked(false));
        }

        internal override string CurrentNameInEditor
        {
            get
            {
                return tbName.Text;
            }
        }

        /// <summary>
        /// Validation happens in this order: name syntax, field lengths, duplicate name, then port.
        /// Each failure shows a message, focuses the field and returns null. dicPreviousNames holds
        /// names already taken, checked by key only.
        /// </summary>
        internal EmailAccount TryBuildCurrentEmail(Dictionary<string, bool> dicPreviousNames)
        {
            var checkName = tbName.Text;
            var checkDescription = tbDescription.Text;
            var checkServer = tbServer.Text;
            var checkUsername = tbUsername.Text;
            var checkUserEmail = tbUserEmail.Text;
            var checkUserDisplayName = tbUserDisplayName.Text;
            var checkPassword = tbPassword.Password;

            if (!Util.IsIdValid(checkName, 1))
            {
                UiUtil.MsgBoxError( UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Item_errInvalidNameDetails"),
                    BakExApplication.GetLocStr("Ctrl_Email_errInvalidName"));
                BakExPage.SetCtrlFocus(tbName, true);
                return null;
            }

            var accType = ((UiObjectWrapper<EmailAccount.AccountType>)cmbAccType.SelectedItem).Value;
            var isSmtp = (accType == EmailAccount.AccountType.SMTP);
            // Server and username are length-checked only for SMTP. The password needs at least
            // one character for both types. The first failing check stops evaluation.
            if (!BakExPage.IsUiTextOk(tbName, checkName, 1, SettingsNamedObject.MaxLen_Name, lblName)
                || !BakExPage.IsUiTextOk(tbDescription, checkDescription, 0, SettingsNamedObject.MaxLen_Description, lblDescription)
                || (isSmtp && !BakExPage.IsUiTextOk(tbServer, checkServer, 1, EmailAccount.MaxLen_Server, lblServer))
                || (isSmtp && !BakExPage.IsUiTextOk(tbUsername, checkUsername, 0, EmailAccount.MaxLen_Username, lblUsername))
                || !BakExPage.IsUiTextOk(tbUserEmail, checkUserEmail, 1, EmailAccount.MaxLen_UserEmail, lblUserEmail)
                || !BakExPage.IsUiTextOk(tbUserDisplayName, checkUserDisplayName, 1, EmailAccount.MaxLen_UserDisplayName, lblUserDisplayName)
                || !BakExPage.IsUiTextOk(tbPassword, checkPassword, 1, EmailAccount.MaxLen_Password, lblPassword))
            {
                return null;
            }

            if (dicPreviousNames.ContainsKey(checkName))
            {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_Email_errDuplicateName"),
                    BakExApplication.GetLocStr("Ctrl_Email_errInvalidName"));
                BakExPage.SetCtrlFocus(tbName, true);
                return null;
            }

            // When nothing changed on an existing account, the original is returned before the
            // port is checked, so a bad port text is not re-examined.
            if (!HasChanges && (OriginalObject != null))
            {
                // no changes were made; just return the unchanged one
                return (EmailAccount)OriginalObject;
            }

            // check port
            var checkPort = -1;
            if (isSmtp)
            {
                // The port is parsed with the UI culture and NumberStyles.Number, so group
                // separators are accepted. For example, "587" gives 587, while "-1" or "abc" is
                // rejected.
                if (!int.TryParse(tbPort.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out checkPort) || (checkPort < 0))
                {
                    UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_Email_errInvalidPortDetails"),
                        BakExApplication.GetLocStr("Ctrl_Email_errInvalidPort"));
                    BakExPage.SetCtrlFocus(tbPort, true);
                    return null;
                }
            }
            else
            {
                // Non-SMTP accounts do not use the visible port, so 587 is stored.
                checkPort = 587;
            }

            // With no original, a new account is built with an id from the page's current
            // settings. Otherwise SetData updates the existing object and its result is returned.
            if (OriginalObject == null)
            {
                // create a brand new email account
                return new EmailAccount(((BakExPage)UiUtil.GetPage(this)).SettingsCurrent.UniqueIdManager,
                    checkName, checkDescription, accType, default(EmailAccount.Oauth2Host), checkServer,
                    checkPort, checkUsername, checkUserEmail, checkUserDisplayName,
                    checkPassword, string.Empty, string.Empty, cbSsl.SafeGetChecked(false));
            }

            // replace
            return ((EmailAccount)OriginalObject).SetData(checkName, checkDescription, accType,
                EmailAccount.Oauth2Host._INVALID, checkServer, checkPort, checkUsername, checkUserEmail, checkUserDisplayName,
                checkPassword, string.Empty, string.Empty, cbSsl.SafeGetChecked(false));
        }

        /// <summary>
        /// Any type change counts as an edit, and the SMTP-only controls are shown or collapsed to
        /// match the new type.
        /// </summary>
        void CmbAccTypeServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Content_Changed(sender, e);

            var isSmtp = (((UiObjectWrapper<EmailAccount.AccountType>)cmbAccType.SelectedItem).Value == EmailAccount.AccountType.SMTP);
            tbServer.Visibility = lblServer.Visibility = tbPort.Visibility = lblPort.Visibility = tbUsername.Visibility
                = lblUsername.Visibility = cbSsl.Visibility = isSmtp ? Visibility.Visible : Visibility.Collapsed;

            // When switching away from SMTP, the hidden fields are reset to the new-account
            // defaults (empty server and username, port 587, SSL on), so stale SMTP values are not
            // saved.
            if (!isSmtp)
            {
                tbServer.Text = string.Empty;
                tbUsername.Text = string.Empty;
                tbPort.Text = "587";
                cbSsl.IsChecked = true;
            }
        }
    }
}
