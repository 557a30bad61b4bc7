/*
 * A modal message box on the app's own window base that shows a message with an optional icon and
 * one of four button sets, modelled on the standard MessageBoxButton and MessageBoxImage values.
 * Show creates the dialog, applies the buttons, icon and default button through write-only
 * properties, blocks until it closes, and returns the result. Each button handler records its
 * answer in PelretoDlgResult and closes: OK and Yes give true, No gives false, and Cancel gives
 * null.
 */
using System.Windows;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class DlgMessageBox
    {
        /// <summary>
        /// This flag is needed because null is itself a valid answer (Cancel), so pelretoDlgResult
        /// alone cannot tell "not set" apart from "cancelled".
        /// </summary>
        private bool pelretoDlgResultSet;
        private bool? pelretoDlgResult;

        internal bool? PelretoDlgResult
        {
            // Until a button handler stores a result, for example when the window is closed some
            // other way, the getter falls back to the window's DialogResult.
            get => pelretoDlgResultSet ? pelretoDlgResult : DialogResult;
            set { pelretoDlgResult = value; pelretoDlgResultSet = true; }
        }

        public DlgMessageBox()
        {
            InitializeComponent();
            InitializeBakExWnd();
            // Button captions come from localized strings instead of the XAML text.
            btnOK.Content = BakExApplication.GetLocStr("Shared_Standard_OK");
            btnYes.Content = BakExApplication.GetLocStr("Shared_Standard_Yes");
            btnNo.Content = BakExApplication.GetLocStr("Shared_Standard_No");
            btnCancel.Content = BakExApplication.GetLocStr("Shared_Standard_Cancel");
        }

        internal static bool? Show(Window owner, string content, string title, string subtitle,
            MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultButton)
        {
            var dlg = new DlgMessageBox { Owner = owner, txtMessage = { Text = content }, Title = title, Subtitle = subtitle };
            dlg.Button = button;
            dlg.Image = image;
            dlg.Default = defaultButton;
            // ShowDialog blocks until the dialog closes, so the result is read only after a button
            // press or another kind of close.
            dlg.ShowDialog();
            return dlg.PelretoDlgResult;
        }

        /// <summary>
        /// Picks the icon and the text width: without an icon the text gets 500, with one it gets
        /// 421 to leave room. Error and Stop share Hand's enum value, Warning shares Exclamation's
        /// and Information shares Asterisk's, so they fall into those cases; any other value shows
        /// no icon.
        /// </summary>
        internal MessageBoxImage Image
        {
            set
            {
                switch (value)
                {
                    case MessageBoxImage.None:
                        imgType.Visibility = Visibility.Collapsed;
                        txtMessage.Width = 500;
                        break;
                    case MessageBoxImage.Hand:
                        imgType.Source = GetImage("imgMsgError.png");
                        imgType.Visibility = Visibility.Visible;
                        txtMessage.Width = 421;
                        break;
                    case MessageBoxImage.Question:
                        imgType.Source = GetImage("imgMsgQuestion.png");
                        imgType.Visibility = Visibility.Visible;
                        txtMessage.Width = 421;
                        break;
                    case MessageBoxImage.Exclamation:
                        imgType.Source = GetImage("imgMsgWarning.png");
                        imgType.Visibility = Visibility.Visible;
                        txtMessage.Width = 421;
                        break;
                    case MessageBoxImage.Asterisk:
                        imgType.Source = GetImage("imgMsgInformation.png");
                        imgType.Visibility = Visibility.Visible;
                        txtMessage.Width = 421;
                        break;
                    default:
                        imgType.Visibility = Visibility.Collapsed;
                        txtMessage.Width = 500;
                        break;
                }
            }
        }

        /// <summary>
        /// Shows only the buttons of the chosen set. In the OK and YesNo sets, the OK or No button
        /// is marked IsCancel so that Escape triggers it; an undefined value throws a
        /// CodeException.
        /// </summary>
        internal MessageBoxButton Button
        {
            set
            {
                switch (value)
                {
                    case MessageBoxButton.OK:
                        btnOK.Visibility = Visibility.Visible;
                        btnYes.Visibility = Visibility.Collapsed;
                        btnNo.Visibility = Visibility.Collapsed;
                        btnCancel.Visibility = Visibility.Collapsed;
                        btnOK.IsCancel = true;
                        break;
                    case MessageBoxButton.OKCancel:
                        btnOK.Visibility = Visibility.Visible;
                        btnYes.Visibility = Visibility.Collapsed;
                        btnNo.Visibility = Visibility.Collapsed;
                        btnCancel.Visibility = Visibility.Visible;
                        break;
                    case MessageBoxButton.YesNo:
                        btnOK.Visibility = Visibility.Collapsed;
                        btnYes.Visibility = Visibility.Visible;
                        btnNo.Visibility = Visibility.Visible;
                        btnCancel.Visibility = Visibility.Collapsed;
                        btnNo.IsCancel = true;
                        break;
                    case MessageBoxButton.YesNoCancel:
                        btnOK.Visibility = Visibility.Collapsed;
                        btnYes.Visibility = Visibility.Visible;
                        btnNo.Visibility = Visibility.Visible;
                        btnCancel.Visibility = Visibility.Visible;
                        break;
                    default:
                        throw new Shared.ErrorHandling.CodeException("ABQP");
                }
            }
        }

        /// <summary>
        /// Makes at most one button the one that Enter presses; MessageBoxResult.None leaves no
        /// button as default.
        /// </summary>
        internal MessageBoxResult Default
        {
            set
            {
                btnOK.IsDefault = value == MessageBoxResult.OK;
                btnYes.IsDefault = value == MessageBoxResult.Yes;
                btnNo.IsDefault = value == MessageBoxResult.No;
                btnCancel.IsDefault = value == MessageBoxResult.Cancel;
            }
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            PelretoDlgResult = true;
            Close();
        }

        /// <summary>
        /// Yes returns true like OK; no button set shows both, so the caller still knows which was
        /// meant from the set it asked for.
        /// </summary>
        private void BtnYes_Click(object sender, RoutedEventArgs e)
        {
            PelretoDlgResult = true;
            Close();
        }

        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            PelretoDlgResult = false;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel reports null, which the result flag keeps distinct from an unset result.
            PelretoDlgResult = null;
            Close();
        }
    }
}
