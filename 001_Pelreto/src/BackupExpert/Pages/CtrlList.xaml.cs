/*
 * Row control for a predefined list that shows the list's name, description and values, with edit,
 * duplicate and delete buttons.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;

namespace Pelreto.BackupExpert.Pages
{
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "XAML")]
    public sealed partial class CtrlList
    {
        public CtrlList()
        {
            this.BottomButtons = ButtonIds.Edit | ButtonIds.Duplicate | ButtonIds.Delete;
            this.InitializeComponent();
            this.FixContent();

            BakExResources.SetLargerFont(txtName, txtDetails);
        }

        /// <summary>
        /// A null OriginalObject, as for a blank row, yields empty name, details and values.
        /// </summary>
        protected override void Initialize()
        {
            this.ShipAssertInitializeCalledCorrectly(typeof(PreDefList));

            PreDefList list = (PreDefList)OriginalObject;

            txtName.Text = ((list != null) ? list.Name : null) ?? string.Empty;
            txtDetails.Text = ((list != null) ? list.Description : null) ?? string.Empty;

            this.InitElements(txtElements, list);
        }

        /// <summary>
        /// Only asserts that the source is a CtrlList; no control data is copied.
        /// </summary>
        protected override void CopyData(CtrlItemBase originalItemCtrl, string newName)
        {
            ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlList));
        }

        /// <summary>
        /// Shows at most 100 values as underlined runs separated by four spaces. Example: with 150
        /// values, runs 0 to 99 appear, followed by a separator and "...". A null or empty list
        /// clears Text instead.
        /// </summary>
        private void InitElements(TextBlock tb, PreDefList list)
        {
            if (list == null || list.Values.Length <= 0)
            {
                tb.Text = string.Empty;
                return;
            }

            tb.Inlines.Clear();

            for (int i = 0; i < list.Values.Length; i++)
            {
                if (i > 0)
                {
                    tb.Inlines.Add("    ");
                }

                if (i < 100)     // Limit the number of items displayed
                {
                    tb.Inlines.Add(new System.Windows.Documents.Underline(new System.Windows.Documents.Run(list.Values[i])));
                }
                else
                {
                    tb.Inlines.Add("...");
                    break;
                }
            }
        }
    }
}
