/*
 * Wraps a CheckBox and a help hyperlink into one control. The check box's state and content pass
 * straight through, and its Checked, Unchecked and Indeterminate events are re-raised with this
 * control as sender. The help link's visibility comes from the application settings at
 * construction, and its enabled state follows the control's IsEnabled. Clicking the link raises
 * HelpClick and then opens a local help dialog for HelpId, or for Uid when HelpId is empty.
 */
using System.Windows;
using System.Windows.Controls;

using Pelreto.BackupExpert.Data;
using Pelreto.Shared;

using TextBox = System.Windows.Controls.TextBox;
using Pelreto.Shared.ErrorHandling;
using System.Runtime.CompilerServices;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class CtrlHelpedCheckBox
    {
        internal CheckBox Cb
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return cb; } }
        internal CtrlHyperlinkButton Lnk
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return lnkHelp; } }

        private string helpId;
        public event RoutedEventHandler HelpClick;
        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked, Indeterminate;

        public string HelpId
            { [MethodImpl(MethodImplOptions.AggressiveInlining)]  get { return helpId; } [MethodImpl(MethodImplOptions.AggressiveInlining)]  set { helpId = value; } }
        public bool IsThreeState
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return cb.IsThreeState; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { cb.IsThreeState = value; } }
        public bool? IsChecked
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return cb.IsChecked; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { cb.IsChecked = value; } }
        /// <summary>
        /// Content that is not a string makes the as cast yield null; whenever FixAppString returns
        /// null, the original object is stored instead, so non-text content is kept as given.
        /// </summary>
        public object CbContent
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return cb.Content; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { cb.Content = BakExAppBuild.FixAppString(value as string, false) ?? value; } }

        public CtrlHelpedCheckBox()
        {
            InitializeComponent();

            // Only the value at construction time is copied; later changes to this control's
            // HorizontalAlignment are not passed on to the check box.
            cb.HorizontalAlignment = HorizontalAlignment;

            IsEnabledChanged += CtrlHelpedCheckBox_IsEnabledChanged;
            UpdateForegroundBrush();
            Settings settings = BakExApplication.SettingsProvider.Settings;
            // With no settings loaded, the help link is shown.
            lnkHelp.Visibility = settings == null || settings.ShowHelpLink ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CtrlHelpedCheckBox_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
            { UpdateForegroundBrush();  }

        private void UpdateForegroundBrush()
        {
            lnkHelp.IsEnabled = IsEnabled;
        }

        /// <summary>
        /// Hidden fails the ShipAssert check, so only Visible or Collapsed are expected here.
        /// </summary>
        internal Visibility HelpLinkVisibility
            { get { return lnkHelp.Visibility; } set { ShipAssert.TestCode( value == Visibility.Visible || value == Visibility.Collapsed, "AASA"); lnkHelp.Visibility = value; } }

        private void CB_Checked(object sender, RoutedEventArgs args)
            { Checked?.Invoke(this, args); }
        private void CB_Unchecked(object sender, RoutedEventArgs args)
            { Unchecked?.Invoke(this, args); }
        private void CB_Indeterminate(object sender, RoutedEventArgs args)
            { Indeterminate?.Invoke(this, args); }

        private void HelpLink_Click(object sender, RoutedEventArgs args)
        {
            HelpClick?.Invoke(this, args);
            string id = HelpId;
            // Example: with HelpId empty and Uid set, the dialog opens for Uid; if both are empty,
            // HelpClick is still raised but no dialog is shown.
            if (string.IsNullOrEmpty(id))
                id = Uid;
            if (!string.IsNullOrEmpty(id))
            { DlgLocalHelp dlg = new DlgLocalHelp(); dlg.HelpId = id; UiUtil.ShowDialog(UiUtil.GetWindow(this), dlg); }
        }
    } // class CtrlHelpedCheckBox
} // bak
