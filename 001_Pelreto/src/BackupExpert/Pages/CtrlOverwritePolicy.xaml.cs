/*
 * Offers the five overwrite policies in a combo box with localized labels, starts on
 * DoNotOverwrite, and re-raises every selection change as PolicyChanged. The OverwritePolicy
 * property reads the selected item's value and selects items by value, so callers work with the
 * enum rather than with the items.
 */
namespace Pelreto.BackupExpert.Pages
{
    using Pelreto.BackupExpert.UI;
    using Pelreto.Shared.FileSystem;
    using System.Windows;
    using System.Windows.Controls;

    public sealed partial class CtrlOverwritePolicy : UserControl
    {
        internal event RoutedEventHandler PolicyChanged;
        public CtrlOverwritePolicy()
        {
            this.InitializeComponent();
            this.cmbOptions.Items.Clear();
            this.cmbOptions.Items.Add(new UiObjectWrapper<OverwritePolicy>(OverwritePolicy.DoNotOverwrite, BakExApplication.GetLocStr("Ctrl_OverwritePolicy_DoNotOverwrite")));
            this.cmbOptions.Items.Add(new UiObjectWrapper<OverwritePolicy>(OverwritePolicy.Overwrite_Older_Wr, BakExApplication.GetLocStr("Ctrl_OverwritePolicy_OverwriteOlderWr")));
            this.cmbOptions.Items.Add(new UiObjectWrapper<OverwritePolicy>(OverwritePolicy.Overwrite_Older_All, BakExApplication.GetLocStr("Ctrl_OverwritePolicy_OverwriteOlderRo")));
            this.cmbOptions.Items.Add(new UiObjectWrapper<OverwritePolicy>(OverwritePolicy.Overwrite_All_Wr, BakExApplication.GetLocStr("Ctrl_OverwritePolicy_OverwriteAllWr")));
            this.cmbOptions.Items.Add(new UiObjectWrapper<OverwritePolicy>(OverwritePolicy.Overwrite_All_All, BakExApplication.GetLocStr("Ctrl_OverwritePolicy_OverwriteAllRo")));
            // Selecting the first item here sets SelectedItem from construction on, and the
            // getter's cast relies on that.
            this.cmbOptions.SelectedIndex = 0;
        }
        public bool ShowLabel {
            get {
                return this.txtLabel.Visibility == Visibility.Visible;
            }
            set {
                this.txtLabel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        internal OverwritePolicy OverwritePolicy {
            get {
                // The cast holds because the constructor adds only
                // UiObjectWrapper<OverwritePolicy> items.
                return ((UiObjectWrapper<OverwritePolicy>)this.cmbOptions.SelectedItem).Value;
            }
            set {
                // Setting the current value returns early and raises no selection change. A value
                // with no matching item leaves the selection as it was.
                if (this.OverwritePolicy == value) {
                    return;
                }
                foreach (var objInfo in this.cmbOptions.Items) {
                    if (((UiObjectWrapper<OverwritePolicy>)objInfo).Value == value) {
                        this.cmbOptions.SelectedItem = objInfo;
                        return;
                    }
                }
            }
        }
        private void CmbOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.PolicyChanged?.Invoke(sender, e);
        }
    }
}
