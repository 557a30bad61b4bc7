/*
 * Shows one backup source as an item control. The constructor sets the offered bottom buttons,
 * builds the layout and enlarges the fonts of both text boxes, and Initialize then fills those
 * boxes from the original BackupSource.
 */
using System.Windows;
using System.Windows.Controls;
using Pelreto.BackupExpert.Data;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.File;

namespace Pelreto.BackupExpert.Pages
{
    /// <summary>
    /// Interaction logic for CtrlSource.xaml
    /// </summary>
    public sealed partial class CtrlSource : CtrlItemBase
    {
        public CtrlSource()
        {
            // The button IDs are flags combined with bitwise OR, so this one value enables Edit,
            // Duplicate, Simulate and Delete together.
            BottomButtons = ButtonIds.Edit | ButtonIds.Duplicate | ButtonIds.Simulate | ButtonIds.Delete;
            InitializeComponent();
            FixContent();
            BakExResources.SetLargerFont(txtName, txtDetails);
        }

        protected override void Initialize()
        {
            ShipAssertInitializeCalledCorrectly(typeof(BackupSource));
            BackupSource backupSource = (BackupSource)OriginalObject;
            // A null original object gives empty name and details text rather than an exception.
            txtName.Text = backupSource != null ? backupSource.Name : string.Empty;
            txtDetails.Text = backupSource != null ? backupSource.Description : string.Empty;
        }

        protected override void CopyData(CtrlItemBase originalItemCtrl, string newName)
        {
            ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlSource));
        }
    }
}
