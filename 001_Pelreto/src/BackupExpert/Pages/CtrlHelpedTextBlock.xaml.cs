/*
 * Builds a caption row: a main text block with optional required markers on either side, a help
 * button, and Copy and Default buttons that act on a separate target TextBox. The target and
 * default value are set through Target and Default, or together through SetDefault; the Copy and
 * Default buttons read them only when clicked. The text foreground and the help button's enabled
 * state follow IsEnabled, and the help button's initial visibility comes from the application
 * settings. The help button raises HelpClick and then opens a local help dialog for HelpId,
 * falling back to Uid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;

using System.Runtime.CompilerServices;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class CtrlHelpedTextBlock
    {
        internal TextBlock TbMainText
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return tbMainText; } }

        /// <summary>
        /// strDefault and tbTarget drive the Default and Copy buttons; helpId backs HelpId.
        /// </summary>
        private string strDefault; private TextBox tbTarget; private string helpId;

        public event RoutedEventHandler HelpClick;

        public string HelpId
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return helpId; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { helpId = value; } }
        public string Text
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return tbMainText.Text; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { tbMainText.Text = BakExAppBuild.FixAppString(value, false); } }
        /// <summary>
        /// A non-null value, even an empty string, shows the Default button; null hides it.
        /// </summary>
        public string Default
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return strDefault; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { strDefault = value; btnDefault.Visibility = value != null ?  Visibility.Visible : Visibility.Collapsed; } }
        public bool IsRequiredLeft
            {  [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return tbReqLeft.Visibility == Visibility.Visible; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { tbReqLeft.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }
        public bool IsRequiredRight
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return tbReqRight.Visibility == Visibility.Visible; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { tbReqRight.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }
        public bool HasCopyButton
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return btnCopy.Visibility == Visibility.Visible; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { btnCopy.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }
        public TextBox Target
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return tbTarget; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { tbTarget = value; } }
        public TextAlignment TextAlignment
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return tbMainText.TextAlignment; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { tbMainText.TextAlignment = value; } }

        public CtrlHelpedTextBlock()
        {
            InitializeComponent();

            // The alignment is copied once at construction; later changes are not passed on.
            tbMainText.HorizontalAlignment = HorizontalAlignment;

            IsEnabledChanged += CtrlHelpedTextBlock_IsEnabledChanged;
            UpdateForegroundBrush();
            // Both required markers share the error brush; IsRequiredLeft and IsRequiredRight
            // decide whether each one shows.
            tbReqLeft.Foreground = tbReqRight.Foreground = (Brush)BakExResources.Get( BakExResourceId.Brush_Fore_Error);
            Settings settings = BakExApplication.SettingsProvider.Settings;
            // Null settings leave the help button visible.
            btnHelp.Visibility = settings == null || settings.ShowHelpLink ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Assigns the field directly, so unlike the Default setter it leaves btnDefault's
        /// visibility as it was.
        /// </summary>
        internal void SetDefault( TextBox target, string defaultValue) { Target = target; strDefault = defaultValue; }

        internal Visibility HelpLinkVisibility
            { get { return btnHelp.Visibility; } set { ShipAssert.TestCode( value == Visibility.Visible || value == Visibility.Collapsed, "AASB"); btnHelp.Visibility = value; } }

        private void CtrlHelpedTextBlock_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
            { UpdateForegroundBrush(); }

        private void UpdateForegroundBrush()
        {
            bool enabled = IsEnabled;
            btnHelp.IsEnabled = enabled;
            // Enabled text uses the lighter highlight brush and disabled text the gray brush; the
            // help button is enabled or disabled along with the control.
            tbMainText.Foreground = (Brush)BakExResources.Get(enabled ? BakExResourceId.Brush_Fore_LighterHighlight : BakExResourceId.Brush_Fore_TextGray);
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs args)
        {
            HelpClick?.Invoke(this, args);
            string id = HelpId;
            if (string.IsNullOrEmpty(id))
                id = Uid;
            // If both HelpId and Uid are empty, HelpClick still fires but no dialog opens.
            if (!string.IsNullOrEmpty(id))
            { DlgLocalHelp dlg = new DlgLocalHelp(); dlg.HelpId = id; UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg); }
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs args)
        {
            // With no target set, nothing is copied and a debug assertion reports the missing
            // target.
            if (tbTarget != null)
                { Clipboard.SetText(tbTarget.Text); }
            else
                { DebugAssert.TestCode(false, "ABQO"); }
        }

        private void BtnDefault_Click(object sender, RoutedEventArgs args)
        {
            // Both a target and a non-null default are required; an empty-string default still
            // overwrites the target's text.
            if (tbTarget != null && strDefault != null)
                { tbTarget.Text = strDefault; }
            else
                { DebugAssert.TestCode(false, "ABQN"); }
        }
    } // class CtrlHelpedTextBlock
} // bak
