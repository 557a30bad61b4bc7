/*
 * Shows simulation output as a list of strings, lets the user copy one selected line to the
 * clipboard, and saves the output to a UTF-8 text file. Three SetData overloads feed the dialog.
 * The path and DateTime overloads turn their items into strings and delegate to the string
 * overload. That overload fills the list box with at most iMaxShow rows and shows the limit hint
 * when more items exist. The list it receives is kept in lstOrigItems, and the save handler writes
 * that list rather than the visible rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Pelreto.Shared;
using Pelreto.Shared.FileSystem;
using Microsoft.Win32;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class DlgSingleSimResults : BakExWindow
    {
        /// <summary>
        /// Holds the exact list passed to the string overload. Saving writes every entry of it,
        /// including entries beyond the displayed limit.
        /// </summary>
        private IList<string> lstOrigItems;

        public DlgSingleSimResults()
        {
            InitializeComponent();
            InitializeBakExWnd();
        }

        internal void SetData(IList<string> lstItems, int iMaxShow)
        {
            bool maxReached = false;
            lstSimResults.Items.Clear();
            // Example: with 5 items and iMaxShow 3, rows 0 to 2 are added, index 3 sets
            // maxReached, and the hint is shown. With exactly 3 items the loop ends normally and
            // the hint stays collapsed.
            for (int index = 0; index < lstItems.Count; ++index)
            {
                if (index >= iMaxShow)
                {
                    maxReached = true;
                    break;
                }
                lstSimResults.Items.Add(lstItems[index]);
            }

            lstOrigItems = lstItems;
            txtMaxSimResults.Visibility = maxReached ? Visibility.Visible : Visibility.Collapsed;

            // Called with null arguments only to refresh the copy button for the now-empty
            // selection; the handler ignores both arguments.
            LstSimResults_SelectionChanged(null, null);
        }

        [SuppressMessage("ReSharper", "CoVariantArrayConversion")]
        internal void SetData(IList<PelretoItemInfo> lstItems, int iMaxShow)
        {
            // Collects at most one string more than iMaxShow, so the string overload can still
            // detect that the limit was exceeded. Example: 10 items with iMaxShow 3 stop after 4
            // strings, and 3 rows plus the hint are shown.
            List<string> lstStrings = new List<string>(Math.Min(lstItems.Count, iMaxShow + 1));
            for (int i = 0; i < lstItems.Count; ++i)
            {
                string str = lstItems[i].FullPath;
                if (string.IsNullOrEmpty(str))
                {
                    str = lstItems[i].FullPath;
                }

                // Null or empty paths are stored as the empty string, so the list never holds a
                // null entry.
                if (string.IsNullOrEmpty(str))
                {
                    str = string.Empty;
                }

                lstStrings.Add(str);
                if (lstStrings.Count > iMaxShow)
                {
                    break;
                }
            }

            SetData(lstStrings, iMaxShow);
        }

        internal void SetData(IList<DateTime> lstRuns, int iMaxShow)
        {
            List<string> lstStrings = new List<string>(Math.Min(lstRuns.Count, iMaxShow + 1));
            for (int i = 0; i < lstRuns.Count; ++i)
            {
                // The custom pattern is formatted with the current culture, so the month
                // abbreviation follows the user's locale.
                lstStrings.Add(lstRuns[i].ToString("yyyy-MMM-dd HH:mm:ss"));
                if (lstStrings.Count > iMaxShow)
                {
                    break;
                }
            }

            SetData(lstStrings, iMaxShow);
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void LstSimResults_Copy(object sender, RoutedEventArgs e)
        {
            // The cast holds because the string overload adds only strings; the result is null
            // when nothing is selected.
            string s = (string)lstSimResults.SelectedItem;
            if (s != null)
            {
                Clipboard.SetText(s);
            }
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void LstSimResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null-conditional makes a null SelectedItems compare unequal to 1, which disables
            // the button.
            btnCopyToClipboard.IsEnabled = lstSimResults.SelectedItems?.Count == 1; // lstSimResults.SelectedItem is string
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void ContentDialog_PrimaryButtonClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                DefaultExt = ".txt",
                FileName = "simulation.txt",
                CheckPathExists = true,
                OverwritePrompt = true,
                ValidateNames = true,
                RestoreDirectory = false,
                Title = BakExApplication.GetLocStr("Dlg_SingleSimResults_SaveSim"),
                Filter = BakExApplication.GetLocStr("Files_Text_Filter")
            };

            // Cancelling the dialog yields the default PelretoFileInfo, and the IsNull test below
            // skips writing in that case.
            PelretoFileInfo fi = saveFileDialog.ShowDialog(this) == true ? new PelretoFileInfo(saveFileDialog.FileName) : default;
            if (!fi.IsNull)
            {
                // The stream variable is declared outside the try, so the catch can tell whether
                // the file was already created.
                Stream stm = null;
                try
                {
                    using (stm = fi.CreateNewStream(null, OverwritePolicy.Overwrite_All_Wr, false, false, true))
                    using (StreamWriter writer = new StreamWriter(stm, Encoding.UTF8, 4096 * 4, true))
                    {
                        for (int i = 0; i < lstOrigItems.Count; ++i)
                        {
                            writer.WriteLine(lstOrigItems[i]);
                        }
                    }
                }
                catch (Exception)
                {
                    // If CreateNewStream itself threw, stm is still null and nothing is deleted.
                    // Otherwise the partly written file is removed before the exception
                    // propagates.
                    if (stm != null)
                    {
                        fi.TryDelete();
                    }

                    throw;
                }
            }
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
