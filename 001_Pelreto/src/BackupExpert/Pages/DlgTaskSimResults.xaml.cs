/*
 * Shows task simulation results, which are nullable key/value pairs bound directly to a list box,
 * and saves them to a UTF-8 text file. SetData must run before saving, because it stores the list
 * the save handler reads. Saving writes one line per non-null pair. If writing fails after the
 * file was created, the file is deleted and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pelreto.Shared;
using Pelreto.Shared.FileSystem;
using Microsoft.Win32;

namespace Pelreto.BackupExpert.Pages
{
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    public sealed partial class DlgTaskSimResults : BakExWindow
    {
        /// <summary>
        /// The same list instance serves as the binding source and as the data for saving.
        /// </summary>
        private List<KeyValuePair<string, string>?> lstOrigItems;

        public DlgTaskSimResults()
        {
            InitializeComponent();
            InitializeBakExWnd();
        }

        internal void SetData(List<KeyValuePair<string, string>?> lstFiles, bool showMax)
        {
            lstSimResults.ItemsSource = lstFiles;
            lstOrigItems = lstFiles;
            // Whether the limit hint appears is decided entirely by the caller.
            txtMaxSimResults.Visibility = showMax ? Visibility.Visible : Visibility.Collapsed;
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

            PelretoFileInfo fi = saveFileDialog.ShowDialog(this) == true ? new PelretoFileInfo(saveFileDialog.FileName) : default;
            if (!fi.IsNull)
            {
                Stream stm = null;
                try
                {
                    using (stm = fi.CreateNewStream(null, OverwritePolicy.Overwrite_All_Wr, false, false, true))
                    using (StreamWriter writer = new StreamWriter(stm, Encoding.UTF8, 4096 * 4, true))
                    {
                        for (int i = 0; i < lstOrigItems.Count; ++i)
                        {
                            // Null entries are skipped in the file. Example: Key "k1" with Value
                            // "v1" is written as "v1|k1".
                            if (lstOrigItems[i].HasValue)
                            {
                                KeyValuePair<string, string> kv = lstOrigItems[i].Value;
                                writer.WriteLine("{0}|{1}", kv.Value, kv.Key);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // If CreateNewStream threw, stm is still null and nothing is deleted;
                    // otherwise the partly written file is removed before rethrowing.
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
            // Closing returns false to the caller.
            DialogResult = false;
            Close();
        }
    }
}
