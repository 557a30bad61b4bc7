/*
 * Edits a named list of string items and stores it in the current settings. OnNavigatedTo looks
 * the list up by id in those settings. Page_Loaded fills the controls from it and only then
 * attaches the change handlers, so loading does not mark the page as changed. Each add, replace,
 * delete and import calls BakExPage_Changed, and export writes the items to a UTF-8 text file.
 * OnSave checks the name, asks before renaming a list that is in use, and rejects a name held by
 * another object. It then either updates the list in place or builds a new Settings object, which
 * it assigns to SettingsCurrent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using Microsoft.Win32;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class PageEditList : BakExPage
    {
        /// <summary>
        /// The list being edited, or null when the page creates a new one; set in OnNavigatedTo and
        /// read by Page_Loaded and OnSave.
        /// </summary>
        private PreDefList lstParam;

        public PageEditList()
        {
            InitializeComponent();
            FixContent();

            // larger font
            BakExResources.SetLargerFont(lblGeneral, lblName);
            BakExResources.SetLargerFont(lblItems, lblName);
            BakExResources.SetLargerFont(lblAddItem, lblName);
            BakExResources.SetLargerFont(lblImportExport, lblName);
            BakExResources.SetSmallerFont(txtWarning, lblName);

            // darker colors
            BakExResources.SetDeepColorsCtrl(brdGeneral);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // A null list means a new one, so the name, description and item list start empty.
            if (lstParam != null)
            {
                tbName.Text = lstParam.Name;
                tbDescription.Text = lstParam.Description;
                for (int i = 0; i < lstParam.Values.Length; ++i)
                    lstItems.Items.Add(lstParam.Values[i]);
            }

            // Both handlers are run once with null arguments to set the Delete and Replace button
            // states from the initial empty selection.
            LstItems_SelectionChanged(null, null);
            TbNewItemValue_TextChanged(null, null);

            // add on_changed eventhandler
            tbName.TextChanged += BakExPage_Changed;
            // These handlers are attached after the text boxes were filled above, so loading the
            // stored values does not count as a user change.
            tbDescription.TextChanged += BakExPage_Changed;

            // set focus to name control
            SetCtrlFocus(tbName, false);

            IsPageLoaded = true;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            lstParam = (PreDefList)GetNavParameter(e);
            // The list is taken as the settings this page loaded hold it: after "No" to the list
            // page's save prompt an unsaved copy is not there, and the page opens as for a new
            // list instead of on an object its Save cannot replace.
            lstParam = SettingsCurrent.TryGetObjectById<PreDefList>(lstParam?.InternalId ?? 0);
            // Only a new list, with no stored object behind it, is marked as always discardable.
            canDiscardAlways = lstParam == null;
            CheckEnableDiscardButton();
        }

        private void BtnDeleteItem_Click(object sender, RoutedEventArgs e)
        {
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) return;

            // keep new item value
            string oldValue = tbNewItemValue.Text;

            // delete items
            IList sel = lstItems.SelectedItems;
            // With nothing selected the method returns before BakExPage_Changed, so no change is
            // recorded.
            if (sel.Count <= 0) return;

            if (sel.Count == lstItems.Items.Count)
            {
                // all selected
                lstItems.Items.Clear();
            }
            else if (sel.Count == 1)
            {
                // Removing by index deletes exactly the selected position, even if an equal string
                // appears elsewhere in the list.
                lstItems.Items.RemoveAt(lstItems.SelectedIndex);
            }
            else
            {
                // copy selection and remove each one
                object[] arr = new object[sel.Count];
                // The selection is copied first because SelectedItems shrinks as items are
                // removed, and enumerating it while removing would change it during iteration.
                sel.CopyTo(arr, 0);
                foreach (object obj in arr)
                    lstItems.Items.Remove(obj);
            }

            // may clear control text
            LstItems_SelectionChanged(null, null);

            // restore new item value
            tbNewItemValue.Text = oldValue;

            // The selection handler can overwrite tbNewItemValue when one item is still selected,
            // which is why the typed text was saved before the deletion and put back above.
            BakExPage_Changed(sender, e);
        }

        private void TbNewItemValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            int len = lstItems.SelectedItems.Count;
            // Replace depends only on the selection, not on the typed text; for example, two
            // selected items disable it whatever the text is.
            btnReplaceItem.IsEnabled = len == 1;
        }

        private void TbNewItemValue_KeyDown(object sender, KeyEventArgs e)
        {
            // Every key other than Return passes through to normal text entry.
            if (e.Key != Key.Return) return;

            BtnAddNewItem_Click(sender, e);
            // Marked handled after the add (which skips already handled events), so Return does
            // not also reach other handlers.
            e.Handled = true;
        }

        private void LstItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The Replace state depends on the selection count, so it is recomputed here as well
            // as on text changes.
            TbNewItemValue_TextChanged(sender, null);

            int len = lstItems.SelectedItems.Count;
            // Delete works on any number of selected items, so one or more enables it.
            btnDeleteItem.IsEnabled = len > 0;

            // on single select, load value
            if (len == 1)
                tbNewItemValue.Text = (string)lstItems.SelectedItem;
        }

        private void BtnAddNewItem_Click(object sender, RoutedEventArgs e)
        {
            if (CtrlItemBase.CheckIsEventHandledAndSetIfNot(e)) return;

            string itemText = tbNewItemValue.Text;
            // The item text is checked against the bounds 0 and 1048576, the same value used below
            // as the item count limit and in import as the line-length limit.
            if (!IsUiTextOk(tbNewItemValue, itemText, 0, 1048576, BakExApplication.GetLocStr("Page_List_errListItem"))) return;

            // check for too many items
            if (lstItems.Items.Count >= 1048576)
            {
                // Once the list holds 1,048,576 items, this button refuses to add more.
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_List_errTooManyListItems"));
                return;
            }

            // tbNewItemValue.Text still equals itemText here, because nothing has changed it since
            // the check.
            lstItems.Items.Add(tbNewItemValue.Text);
            LstItems_SelectionChanged(null, null);

            SetCtrlFocus(tbNewItemValue, false);
            // Clearing the box raises TextChanged, which re-evaluates the Replace button for the
            // current selection.
            tbNewItemValue.Text = string.Empty;

            BakExPage_Changed(sender, e);
        }

        private void BtnReplaceItem_Click(object sender, RoutedEventArgs e)
        {
            if (lstItems.SelectedItems.Count != 1) return;
            // Assigning through the index keeps the item at its position instead of moving it to
            // the end.
            lstItems.Items[lstItems.SelectedIndex] = tbNewItemValue.Text;
            LstItems_SelectionChanged(null, null);

            SetCtrlFocus(tbNewItemValue, false);
            tbNewItemValue.Text = string.Empty;

            BakExPage_Changed(sender, e);
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            // let user select a file
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ".txt";
            dlg.CheckPathExists = true;
            dlg.CheckFileExists = true;
            dlg.Multiselect = false;
            dlg.ValidateNames = true;
            dlg.RestoreDirectory = false;
            dlg.Title = BakExApplication.GetLocStr("Page_List_SelectImport");
            dlg.Filter = BakExApplication.GetLocStr("Files_Text_Filter");
            // Unless the dialog returns true, fileName stays default, and the IsNull check ends
            // the import without any change.
            PelretoFileInfo fileName = dlg.ShowDialog(UiUtil.GetWindow(this)) == true ? new PelretoFileInfo(dlg.FileName) : default;
            if (fileName.IsNull) return;

            // load text lines
            bool hasEmptyLines = false, hasWhitespaceOnSides = false, hasTooLongLines = false;
            List<string> lines = new List<string>(64); // avoid too many collection grows
            using (Stream rd = fileName.OpenStreamForReading(null, true))
            using (StreamReader sr = new StreamReader(rd, Encoding.UTF8, true))
            {
                // ReadLine splits on \r, \n or \r\n and returns lines without their terminators,
                // so files with either line ending import the same way.
                for (string line; (line = sr.ReadLine()) != null;)
                {
                    // A line longer than 1048576 characters is skipped rather than cut short, and
                    // a single notice is shown after the prompts.
                    if (line.Length > 1048576) { hasTooLongLines = true; continue; }
                    lines.Add(line);
                    // The whitespace test stops once one line has matched, because the flag only
                    // decides whether to show the trim prompt.
                    if (line.Length == 0) hasEmptyLines = true;
                    else if (!hasWhitespaceOnSides) if (char.IsWhiteSpace(line[0]) || char.IsWhiteSpace(line[line.Length - 1])) hasWhitespaceOnSides = true;
                }
            }

            // confirm to import empty lines?
            if (hasEmptyLines && !UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_List_msgImportEmptyLines")))
            {
                // Empty lines are removed only when the user answers No. Walking backwards keeps
                // unvisited indices valid: with lines ["a","","",b], removing index 2 and then
                // index 1 leaves ["a","b"].
                for (int i = lines.Count - 1; i >= 0; --i)
                    if (lines[i].Length == 0)
                        lines.RemoveAt(i);
            }

            // confirm to trim?
            if (hasWhitespaceOnSides && UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_List_msgTrimWhitespace")))
            {
                // A whitespace-only line was not counted as empty above, so trimming turns it into
                // an empty item that stays in the list.
                for (int i = 0; i < lines.Count; ++i)
                    lines[i] = lines[i].Trim();
            }

            if (hasTooLongLines) UiUtil.MsgBoxOk(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_List_msgSkippedTooLongLines"));

            // save to list
            for (int i = 0; i < lines.Count; ++i)
                lstItems.Items.Add(lines[i]);

            BakExPage_Changed(sender, e);
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // let user select a file
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.DefaultExt = ".txt";
            dlg.FileName = "list.txt";
            dlg.CheckPathExists = true;
            dlg.OverwritePrompt = true;
            dlg.ValidateNames = true;
            dlg.RestoreDirectory = false;
            dlg.Title = BakExApplication.GetLocStr("Page_List_SelectExport");
            dlg.Filter = BakExApplication.GetLocStr("Files_Text_Filter");
            PelretoFileInfo fileName = dlg.ShowDialog(UiUtil.GetWindow(this)) == true ? new PelretoFileInfo(dlg.FileName) : default;
            if (fileName.IsNull) return;

            // write text
            using (Stream wr = fileName.CreateNewStream(null, OverwritePolicy.Overwrite_All_Wr, false, false, true))
            using (StreamWriter sr = new StreamWriter(wr, Encoding.UTF8))
            {
                // Items are joined with CRLF and no trailing line break. An empty list, or one
                // holding only an empty item, therefore writes a file that reads back as zero
                // lines.
                for (int i = 0, n = lstItems.Items.Count; i < n; ++i)
                {
                    if (i > 0) sr.Write("\r\n");
                    sr.Write(lstItems.Items[i] as string);
                }
            }
        }

        internal override bool OnSave()
        {
            // save values
            object[] items = new object[lstItems.Items.Count];
            string[] values = new string[items.Length];
            // The items are copied out before the checks below, so the values saved are the ones
            // shown when saving started.
            lstItems.Items.CopyTo(items, 0);
            for (int i = 0; i < items.Length; ++i)
                values[i] = (string)items[i];

            string name = tbName.Text;
            string desc = tbDescription.Text;

            // check name
            if (!Util.IsIdValid(name, 1))
            {
                // The first argument is the detail text and the second is the title; focus then
                // returns to the name box so the user can correct it.
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_Item_errInvalidNameDetails"), BakExApplication.GetLocStr("Page_List_errInvalidName"));
                SetCtrlFocus(tbName, true);
                return false;
            }

            // check if renaming
            if (lstParam != null)
            {
                // The comparison ignores case, so changing only the case of the name (for example
                // "Docs" to "docs") does not trigger the in-use prompt.
                if (!string.Equals(lstParam.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    // The use count is looked up by the old name. The user is asked only when it
                    // is above zero, and answering No aborts the save with false.
                    int useCount = SettingsCurrent.GetListUseCountByName(lstParam.Name, out _, out _);
                    if (useCount > 0)
                        if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), string.Format(BakExApplication.GetLocStr("Page_Lists_msgUsedRename_Content"),
                            useCount.ToString("N0", CultureInfo.CurrentUICulture)),
                            BakExApplication.GetLocStr("Page_Lists_msgUsed_Title")))
                            return false;
                }
            }

            // The length limits are checked after the rename prompt, so a user who confirms a
            // rename can still be stopped here by an over-long name or description.
            if (!IsUiTextOk(tbName, name, 1, SettingsNamedObject.MaxLen_Name, lblName) ||
                !IsUiTextOk(tbDescription, desc, 0, SettingsNamedObject.MaxLen_Description, lblDescription)) return false;

            // check for existing name
            Settings settings = SettingsCurrent;
            // A name held by any object in AllObjectsByName blocks the save, except the list's own
            // entry, which is recognised by its matching InternalId.
            if (settings.AllObjectsByName.TryGetValue(name, out SettingsNamedObject oldInDict) && oldInDict != null)
            {
                if (lstParam == null || lstParam.InternalId != oldInDict.InternalId)
                {
                    UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_List_errDuplicateName"), BakExApplication.GetLocStr("Page_List_errInvalidName"));
                    SetCtrlFocus(tbName, true);
                    return false;
                }
            }

            // save
            if (lstParam != null)
            {
                // When SetData returns the same object, the list was updated in place: only the
                // changed state and buttons are refreshed, and base.OnSave is not called. A
                // different object is swapped into a new Settings by id instead.
                PreDefList newInList = lstParam.SetData(name, desc, new RoArr<string>(values));
                if (lstParam == newInList)
                {
                    // same object (which was already updated)
                    UpdateChangedStateAndButtons();
                    return true;
                }
                else
                {
                    // replace
                    settings = settings.ReplaceListById(newInList, lstParam.InternalId);
                }
            }
            else
            {
                // A new list takes its id from the settings' UniqueIdManager before being added to
                // a new Settings object.
                settings = settings.AddList(new PreDefList(settings.UniqueIdManager, name, desc, new RoArr<string>(values)));
            }

            // set updated settings
            SettingsCurrent = settings;

            // base.OnSave runs only after SettingsCurrent holds the new settings.
            return base.OnSave();
        }
    }
}
