/*
 * Hosts a vertical set of item rows, one per settings object, each built through a parameterless
 * constructor of the item type given to Initialize, which must run before any row is added. Each
 * row's button and content events are relayed through this control's own events. For add, edit,
 * duplicate, delete and the two moves, the outside handler runs first, and only when it leaves the
 * event unhandled does the list do its own default work, such as navigating to the add/edit page,
 * inserting a copy or reordering rows. InsertNewItem, DeleteItem and the two move methods refresh
 * the first/last flags of the touched rows and their neighbours. ItemsChanged marks the list as
 * changed, and Duplicate also inserts the copied object into the parent page's settings and
 * replaces them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;

namespace Pelreto.BackupExpert.Pages
{
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "XAML")]
    public sealed partial class CtrlItemList
    {
        /// <summary>
        /// Parameterless constructor, public or not, of the item type; it is set by Initialize and
        /// invoked by InsertNewItem for every new row.
        /// </summary>
        private ConstructorInfo ItemCtor;
        /// <summary>
        /// True only when the item type is a CtrlTask; in that case ItemsChanged also enables or
        /// disables the expand/collapse buttons depending on whether any row exists.
        /// </summary>
        private bool hasExpandCollapse = false;
        /// <summary>
        /// Set true at the end of Initialize; a second Initialize call trips the debug assertion.
        /// </summary>
        private volatile bool isInitialized = false;
        /// <summary>
        /// Set true by CtrlItemList_ItemsChanged on every ItemsChanged, including those raised
        /// after an outside handler already handled a row click.
        /// </summary>
        private volatile bool hasChanges = false;
        /// <summary>
        /// Page found from this control's place in the page during Initialize; add, edit and
        /// duplicate use it for navigation and for its current settings.
        /// </summary>
        private BakExPage parentPage;
        /// <summary>
        /// When null, Add inserts a blank row in place and Edit only raises ItemsChanged; when set,
        /// both navigate to this page type instead.
        /// </summary>
        private Type addAndEditNavigationTarget;

        internal bool HasChanges
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return hasChanges; }
        }

        internal BakExPage ParentPage
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return parentPage; }
        }

        internal event RoutedEventHandler Custom1;
        internal event RoutedEventHandler Custom2;
        internal event RoutedEventHandler ItemsChanged;
        internal event RoutedEventHandler ItemContentChanged;
        internal event RoutedEventHandler ItemAddClick;
        internal event RoutedEventHandler ItemBtnStartClick;
        internal event RoutedEventHandler ItemBtnPauseClick;
        internal event RoutedEventHandler ItemBtnResumeClick;
        internal event RoutedEventHandler ItemBtnStopClick;
        internal event RoutedEventHandler ItemBtnLogsClick;
        internal event RoutedEventHandler ItemBtnEditClick;
        internal event RoutedEventHandler ItemBtnDuplicateClick;
        internal event RoutedEventHandler ItemBtnSimulateClick;
        internal event RoutedEventHandler ItemBtnTestClick;
        internal event RoutedEventHandler ItemBtnDeleteClick;
        internal event RoutedEventHandler ItemBtnMoveUpClick;
        internal event RoutedEventHandler ItemBtnMoveDownClick;

        /// <summary>
        /// Accepts only types deriving from BakExPage; the check runs before the field is written.
        /// </summary>
        internal Type AddAndEditNavigationTarget
        {
            set
            {
                ShipAssert.TestCode(typeof(BakExPage).IsAssignableFrom(value), "AASP");
                addAndEditNavigationTarget = value;
            }
        }

        /// <summary>
        /// InitializeComponent must come first, because it creates txtTitle and txtInfo, whose
        /// fonts are then enlarged.
        /// </summary>
        public CtrlItemList()
        {
            InitializeComponent();

            BakExResources.SetLargerFont(txtTitle, txtInfo);
        }

        internal void Clear()
        {
            this.pnlItems.Children.Clear();
            this.UpdateUi();
        }

        internal int ItemCount
        {
            get { return this.pnlItems.Children.Count; }
        }

        /// <summary>
        /// Every child of pnlItems is taken to be a CtrlItemBase, so the cast is direct; an index
        /// outside 0..ItemCount-1 throws.
        /// </summary>
        internal CtrlItemBase GetItem(int index)
        {
            return (CtrlItemBase)(this.pnlItems.Children[index]);
        }

        internal int GetItemIndex(CtrlItemBase item)
        {
            return this.pnlItems.Children.IndexOf(item);
        }

        internal void RemoveItem(CtrlItemBase item)
        {
            this.DeleteItem(item);
        }

        internal void RemoveItemAt(int index)
        {
            this.pnlItems.Children.RemoveAt(index);
        }

        /// <summary>
        /// Any resource name may be null, which hides the title or info text and leaves the
        /// empty-list text or add-button caption blank. Entries of lstObjects must be
        /// SettingsNamedObject; they replace any rows already present and are appended in order.
        /// </summary>
        internal void Initialize(Type itemType, string resNameInfo, string resNameTitle, string resNameNoItems, string resNameAddItem, IList lstObjects)
        {
            DebugAssert.TestCode(!this.isInitialized, "ACET");
            DebugAssert.TestCode(this.parentPage == null, "AASO");

            this.isInitialized = false;
            this.parentPage = null;
            this.parentPage = (BakExPage)UiUtil.GetPage(this);

            ShipAssert.TestCode(itemType != null && typeof(CtrlItemBase).IsAssignableFrom(itemType), "AASN");
            // Searches both public and non-public instance constructors for one with no
            // parameters.
            this.ItemCtor = itemType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);

            if (resNameInfo != null)
            {
                this.txtInfo.Text = BakExApplication.GetLocStr(resNameInfo);
                this.txtInfo.Visibility = Visibility.Visible;
            }
            else
            {
                this.txtInfo.Text = string.Empty;
                this.txtInfo.Visibility = Visibility.Collapsed;
            }

            if (resNameTitle != null)
            {
                this.txtTitle.Text = BakExApplication.GetLocStr(resNameTitle);
                this.txtTitle.Visibility = Visibility.Visible;
            }
            else
            {
                this.txtTitle.Text = string.Empty;
                this.txtTitle.Visibility = Visibility.Collapsed;
            }

            if (resNameNoItems != null)
            {
                this.txtNoItems.Text = BakExApplication.GetLocStr(resNameNoItems);
            }
            else
            {
                this.txtNoItems.Text = string.Empty;
            }

            if (resNameAddItem != null)
            {
                this.btnAddItem.Text = BakExApplication.GetLocStr(resNameAddItem);
            }
            else
            {
                this.btnAddItem.Text = string.Empty;
            }

            this.pnlItems.Children.Clear();

            if (lstObjects != null)
            {
                for (int i = 0; i < lstObjects.Count; i++)
                {
                    // Index i equals the current row count at this point, so each object is
                    // appended after the previous one.
                    this.InsertNewItem(null, (SettingsNamedObject)(lstObjects[i]), null, i);
                }
            }

            // Only task lists get expand/collapse buttons, and hasExpandCollapse lets ItemsChanged
            // keep those buttons enabled only while rows exist.
            if (typeof(CtrlTask).IsAssignableFrom(itemType))
            {
                this.btnExpandAll.Visibility = Visibility.Visible;
                this.btnCollapseAll.Visibility = Visibility.Visible;
                this.hasExpandCollapse = true;
            }
            else
            {
                this.btnExpandAll.Visibility = Visibility.Collapsed;
                this.btnCollapseAll.Visibility = Visibility.Collapsed;
                this.hasExpandCollapse = false;
            }

            // Removing before adding leaves exactly one subscription of the handler, even if
            // Initialize runs again.
            this.ItemsChanged -= this.CtrlItemList_ItemsChanged;
            this.ItemsChanged += this.CtrlItemList_ItemsChanged;

            // Shows the empty-list text or the row panel before the control is marked initialized.
            this.UpdateUi();

            this.isInitialized = true;
        }

        /// <summary>
        /// A null or empty caption hides that button; otherwise the caption is shown on it.
        /// </summary>
        internal void ShowCustomButtons(string custom1, string custom2)
        {
            if (string.IsNullOrEmpty(custom1))
            {
                btnCustom1.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnCustom1.Text = custom1;
                btnCustom1.Visibility = Visibility.Visible;
            }

            if (string.IsNullOrEmpty(custom2))
            {
                btnCustom2.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnCustom2.Text = custom2;
                btnCustom2.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Example: after the last row is deleted, ItemCount is 0 and both expand/collapse buttons
        /// are disabled; adding a row enables them again.
        /// </summary>
        private void CtrlItemList_ItemsChanged(object sender, RoutedEventArgs e)
        {
            this.hasChanges = true;

            if (this.hasExpandCollapse)
            {
                bool hasItems = this.ItemCount > 0;

                this.btnExpandAll.IsEnabled = hasItems;
                this.btnCollapseAll.IsEnabled = hasItems;
            }
        }

        /// <summary>
        /// Binds the new row to its settings object (null for a blank row) and hooks every row
        /// event to the relays below, so the list's own events fire with the row as sender.
        /// </summary>
        private void InitializeItem(CtrlItemBase item, SettingsNamedObject originalObject)
        {
            item.InitializeItem(this, originalObject);

            item.ContentChanged += Item_ContentChanged;
            item.BtnStartClick += Item_BtnStart_Click;
            item.BtnPauseClick += Item_BtnPause_Click;
            item.BtnResumeClick += Item_BtnResume_Click;
            item.BtnStopClick += Item_BtnStop_Click;
            item.BtnLogsClick += Item_BtnLogs_Click;
            item.BtnEditClick += Item_BtnEdit_Click;
            item.BtnDuplicateClick += Item_BtnDuplicate_Click;
            item.BtnSimulateClick += Item_BtnSimulate_Click;
            item.BtnTestClick += Item_BtnTest_Click;
            item.BtnDeleteClick += Item_BtnDelete_Click;
            item.BtnMoveUpClick += Item_BtnMoveUp_Click;
            item.BtnMoveDownClick += Item_BtnMoveDown_Click;
        }

        /// <summary>
        /// With no rows, the panel collapses; the empty-list text shows only if Initialize gave it
        /// a non-empty text.
        /// </summary>
        private void UpdateUi()
        {
            int itemsCount = this.pnlItems.Children.Count;

            this.pnlItems.Visibility = (itemsCount <= 0) ? Visibility.Collapsed : Visibility.Visible;
            this.txtNoItems.Visibility = (itemsCount <= 0 && !string.IsNullOrEmpty(this.txtNoItems.Text)) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Re-raises ItemsChanged with the list itself as sender, unlike the per-row relays, which
        /// pass the row through.
        /// </summary>
        private void Items_Changed(object sender, RoutedEventArgs e)
        {
            this.ItemsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// This relay and the ones that follow just pass the event on with the row as sender; the
        /// list adds no default action for content changes or for start, pause, resume, stop, logs,
        /// simulate and test.
        /// </summary>
        private void Item_ContentChanged(object sender, RoutedEventArgs e)
        {
            this.ItemContentChanged?.Invoke(sender, e);
        }

        private void Item_BtnStart_Click(object sender, RoutedEventArgs e)
        {
            this.ItemBtnStartClick?.Invoke(sender, e);
        }

        private void Item_BtnPause_Click(object sender, RoutedEventArgs e)
        {
            this.ItemBtnPauseClick?.Invoke(sender, e);
        }

        private void Item_BtnResume_Click(object sender, RoutedEventArgs e)
        {
            this.ItemBtnResumeClick?.Invoke(sender, e);
        }

        private void Item_BtnStop_Click(object sender, RoutedEventArgs e)
        {
            this.ItemBtnStopClick?.Invoke(sender, e);
        }

        private void Item_BtnLogs_Click(object sender, RoutedEventArgs e)
        {
            this.ItemBtnLogsClick?.Invoke(sender, e);
        }

        private void Item_BtnSimulate_Click(object sender, RoutedEventArgs e)
        {
            this.ItemBtnSimulateClick?.Invoke(sender, e);
        }

        private void Item_BtnTest_Click(object sender, RoutedEventArgs e)
        {
            this.ItemBtnTestClick?.Invoke(sender, e);
        }

        /// <summary>
        /// Lets code outside the list trigger the same action as the add button; the sender passed
        /// on is always the list.
        /// </summary>
        internal void Fire_AddItem(object sender, RoutedEventArgs e)
        {
            this.BtnAddItem_Click(this, e);
        }

        internal void Fire_ExpandAll(object sender, RoutedEventArgs e)
        {
            this.BtnExpandAll_Click(this, e);
        }

        internal void Fire_CollapseAll(object sender, RoutedEventArgs e)
        {
            this.BtnCollapseAll_Click(this, e);
        }

        /// <summary>
        /// Expanding turns compact mode off for every row; collapsing turns it on.
        /// </summary>
        private void BtnExpandAll_Click(object sender, RoutedEventArgs e)
        {
            int count = this.ItemCount;

            for (int i = 0; i < count; i++)
            {
                this.GetItem(i).SetCompactMode(false);
            }
        }

        private void BtnCollapseAll_Click(object sender, RoutedEventArgs e)
        {
            int count = this.ItemCount;

            for (int i = 0; i < count; i++)
            {
                this.GetItem(i).SetCompactMode(true);
            }
        }

        private void BtnCustom1_Click(object sender, RoutedEventArgs e)
        {
            this.Custom1?.Invoke(sender, e);
        }

        private void BtnCustom2_Click(object sender, RoutedEventArgs e)
        {
            this.Custom2?.Invoke(sender, e);
        }

        /// <summary>
        /// Outside handlers run first; if one marks the event handled, nothing more happens.
        /// Otherwise the finally block marks it handled whether the list navigated, inserted a
        /// blank row or threw.
        /// </summary>
        private void BtnAddItem_Click(object sender, RoutedEventArgs e)
        {
            this.ItemAddClick?.Invoke(this, e);

            if (!CtrlItemBase.IsEventHandled(e))
            {
                try
                {
                    // Passing a null object opens the add/edit page for a new item, and no row is
                    // created and no ItemsChanged is raised here.
                    if (this.addAndEditNavigationTarget != null)
                    {
                        parentPage.NavigateTo(addAndEditNavigationTarget, null, false);
                        return;
                    }

                    this.InsertNewItem(null, null, null, -1);

                    this.ItemsChanged?.Invoke(this, e);
                }
                finally
                {
                    CtrlItemBase.SetEventHandled(e);
                }
            }
        }

        /// <summary>
        /// Navigates only when the sender is a row and a target page is set, and in that case
        /// ItemsChanged is not raised. In every other case, including when an outside handler
        /// handled the click, ItemsChanged is raised.
        /// </summary>
        private void Item_BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            this.ItemBtnEditClick?.Invoke(sender, e);

            if (!CtrlItemBase.IsEventHandled(e))
            {
                CtrlItemBase sendingItem = sender as CtrlItemBase;
                if (sendingItem != null && addAndEditNavigationTarget != null)
                {
                    try
                    {
                        parentPage.NavigateTo(addAndEditNavigationTarget, sendingItem.OriginalObject, false);
                    }
                    finally
                    {
                        CtrlItemBase.SetEventHandled(e);
                    }

                    return;
                }
            }

            this.ItemsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Unless an outside handler handles the click, the row is copied right after its source,
        /// the underlying settings object is duplicated under a free name, and the copy is inserted
        /// into a new settings snapshot at the same position.
        /// </summary>
        private void Item_BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            this.ItemBtnDuplicateClick?.Invoke(sender, e);

            Settings settingsToSet = null;

            if (!CtrlItemBase.IsEventHandled(e))
            {
                CtrlItemBase sendingItem = sender as CtrlItemBase;
                if (sendingItem != null)
                {
                    int count = this.ItemCount;

                    // The comparison ignores case, so "Daily_2" and "DAILY_2" count as the same
                    // taken name.
                    Dictionary<string, bool> items = new Dictionary<string, bool>(count, StringComparer.InvariantCultureIgnoreCase);

                    for (int i = 0; i < count; i++)
                    {
                        CtrlItemBase oldItem = this.GetItem(i);
                        SettingsNamedObject old = oldItem.OriginalObject;
                        string nameOld = oldItem.CurrentNameInEditor;         // If the user edited tha name, but didn't save it yet, this will detect that also, so our new unique names won't be in conflict with already existing names.
                        string nameOriginal = (old != null) ? old.Name : null;

                        if (nameOld != null)
                        {
                            items[nameOld] = true;     // Add a new item
                        }

                        if (nameOriginal != null)
                        {
                            items[nameOriginal] = true;    // Make sure the dictionary item takes both old and new names into account
                        }
                    }

                    CtrlItemBase srcItem = (CtrlItemBase)sender;
                    // The unsaved editor name takes precedence over the saved name; with neither,
                    // the name is empty and no suffix search runs.
                    string name = (srcItem.CurrentNameInEditor ?? srcItem.OriginalObject?.Name) ?? string.Empty;

                    if (!string.IsNullOrEmpty(name))
                    {
                        // Candidate suffixes start at 2, so a copy of "Daily" becomes "Daily_2",
                        // then "Daily_3" if that is taken, and so on until a name is found in
                        // neither the edited nor the saved names, nor on any object in the settings.
                        for (int i = 2; i < 1073741824; i++)
                        {
                            // If every suffix below 2^30 were taken, the source's plain name would
                            // be kept.
                            string testName = string.Format("{0}_{1}", name, i.ToStringInvariant());

                            // A name must be free both among the rows of this list and among every
                            // object in the current settings.
                            if (!items.ContainsKey(testName) && !parentPage.SettingsCurrent.AllObjectsByName.ContainsKey(testName))
                            {
                                name = testName;
                                break;
                            }
                        }
                    }

                    // Starts as the current snapshot so that a later reference comparison shows
                    // whether an insert produced a new one.
                    settingsToSet = parentPage.SettingsCurrent;
                    // Duplicate is only called when the source item has a settings object;
                    // otherwise sObj is null and only the control is copied. The object is taken
                    // as the settings now hold it, so a change made there since the list was
                    // filled (such as a deleted task's run-task action) does not come back.
                    SettingsNamedObject sObj = (parentPage.SettingsCurrent.TryGetObjectById<SettingsNamedObject>(srcItem.OriginalObject?.InternalId ?? 0) ?? srcItem.OriginalObject)?.Duplicate(parentPage.SettingsCurrent.UniqueIdManager, name);
                    // The new row's panel index is reused as the position in the settings' source,
                    // task or list collection.
                    int insertIndex = this.DuplicateItem(sendingItem, sObj, name);
                    // Only sources, tasks and predefined lists are inserted; any other object
                    // type, or a null sObj, leaves the settings unchanged.
                    BackupSource s = sObj as BackupSource;
                    if (s != null)
                    {
                        settingsToSet = settingsToSet.InsertSource(s, insertIndex);
                    }
                    else
                    {
                        BackupTask t = sObj as BackupTask;
                        if (t != null)
                        {
                            settingsToSet = settingsToSet.InsertTask(t, insertIndex);
                        }
                        else
                        {
                            PreDefList l = sObj as PreDefList;
                            if (l != null)
                            {
                                settingsToSet = settingsToSet.InsertList(l, insertIndex);
                            }
                        }
                    }

                    // The same reference means no insert happened, so the settings are not
                    // reassigned.
                    if (ReferenceEquals(settingsToSet, parentPage.SettingsCurrent))
                    {
                        settingsToSet = null;
                    }

                    CtrlItemBase.SetEventHandled(e);
                }
            }

            // ItemsChanged fires before the new settings are assigned, and it also fires when an
            // outside handler handled the click.
            this.ItemsChanged?.Invoke(this, e);

            if (settingsToSet != null)
            {
                this.parentPage.SettingsCurrent = settingsToSet;
            }
        }

        /// <summary>
        /// Removes only the row control; no settings object is changed here. ItemsChanged is raised
        /// either way.
        /// </summary>
        private void Item_BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            this.ItemBtnDeleteClick?.Invoke(sender, e);

            if (!CtrlItemBase.IsEventHandled(e))
            {
                CtrlItemBase sendingItem = sender as CtrlItemBase;
                if (sendingItem != null)
                {
                    this.DeleteItem(sendingItem);
                    CtrlItemBase.SetEventHandled(e);
                }
            }

            this.ItemsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Moves the row one place up unless an outside handler handled the click; ItemsChanged
        /// fires either way, even when the row was already first.
        /// </summary>
        private void Item_BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            this.ItemBtnMoveUpClick?.Invoke(sender, e);

            if (!CtrlItemBase.IsEventHandled(e))
            {
                CtrlItemBase sendingItem = sender as CtrlItemBase;
                if (sendingItem != null)
                {
                    this.MoveItemUp(sendingItem);
                    CtrlItemBase.SetEventHandled(e);
                }
            }

            this.ItemsChanged?.Invoke(this, e);
        }

        private void Item_BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            this.ItemBtnMoveDownClick?.Invoke(sender, e);

            if (!CtrlItemBase.IsEventHandled(e))
            {
                CtrlItemBase sendingItem = sender as CtrlItemBase;
                if (sendingItem != null)
                {
                    this.MoveItemDown(sendingItem);
                    CtrlItemBase.SetEventHandled(e);
                }
            }

            this.ItemsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// IndexOf returns -1 for a control not in the panel, which would place the copy at index
        /// 0.
        /// </summary>
        internal int DuplicateItem(CtrlItemBase itemOrig, SettingsNamedObject objNew, string nameNew)
        {
            // The dest item will be inserted after the src.

            int idx = this.pnlItems.Children.IndexOf(itemOrig) + 1;

            this.InsertNewItem(itemOrig, objNew, nameNew, idx);

            return idx;     // Return the index of the newly inserted item.
        }

        /// <summary>
        /// Appends a blank row without raising ItemsChanged.
        /// </summary>
        internal CtrlItemBase AddNewItem()
        {
            return this.InsertNewItem(null, null, null, -1);
        }

        /// <summary>
        /// An index of -1 appends. itemsCount is the count before inserting, so index &gt;=
        /// itemsCount means the new row is last. Example: with 3 rows, inserting at 1 gives the new
        /// row (false, false), row 0 gets (true, false), and the old row 1, now at 2, gets (false,
        /// false); appending at 3 marks the new row last and clears the last flag on row 2.
        /// </summary>
        private CtrlItemBase InsertNewItem(CtrlItemBase itemOrig, SettingsNamedObject objNew, string nameNew, int index)
        {
            int itemsCount = this.pnlItems.Children.Count;

            if (index == -1)
            {
                index = itemsCount;
            }

            // Requires Initialize to have set ItemCtor.
            CtrlItemBase retVal = (CtrlItemBase)this.ItemCtor.Invoke(null);

            this.pnlItems.Children.Insert(index, retVal);
            // The source row's control data is copied only after the new row has been bound to its
            // object.
            this.InitializeItem(retVal, objNew);

            if (itemOrig != null)
            {
                retVal.CopyCtrlData(itemOrig, nameNew);
            }

            retVal.SetFirstLast((index == 0), (index >= itemsCount));

            if (index > 0)
            {
                ((CtrlItemBase)(this.pnlItems.Children[index - 1])).SetFirstLast(index == 1, false);
            }

            if (index < itemsCount)
            {
                ((CtrlItemBase)(this.pnlItems.Children[index + 1])).SetFirstLast(false, index + 1 >= itemsCount);
            }

            this.UpdateUi();

            return retVal;
        }

        /// <summary>
        /// The item must be in the panel; otherwise IndexOf gives -1 and RemoveAt throws.
        /// itemsCount is the count before removal. Example: with 4 rows, deleting index 2 gives row
        /// 1 (false, false), and the old row 3, now at 2, gets (false, true) since 2+2 &gt;= 4.
        /// </summary>
        internal void DeleteItem(CtrlItemBase item)
        {
            int index = this.pnlItems.Children.IndexOf(item);
            int itemsCount = this.pnlItems.Children.Count;

            this.pnlItems.Children.RemoveAt(index);

            if (index > 0)
            {
                (this.pnlItems.Children[index - 1] as CtrlItemBase)?.SetFirstLast((index == 1), (index + 1 >= itemsCount));
            }

            if (index + 1 < itemsCount)
            {
                (this.pnlItems.Children[index] as CtrlItemBase)?.SetFirstLast((index == 0), (index + 2 >= itemsCount));
            }

            this.UpdateUi();
        }

        /// <summary>
        /// A row that is not found or is already first is left in place. Example: with 3 rows,
        /// moving index 2 up puts it at 1 with (false, false), and the displaced row at 2 gets
        /// (false, true).
        /// </summary>
        internal void MoveItemUp(CtrlItemBase item)
        {
            int index = this.pnlItems.Children.IndexOf(item);

            if (index > 0)
            {
                UIElement uiEl = this.pnlItems.Children[index];

                this.pnlItems.Children.RemoveAt(index);
                this.pnlItems.Children.Insert(index - 1, uiEl);

                (this.pnlItems.Children[index - 1] as CtrlItemBase)?.SetFirstLast(index == 1, false);
                (this.pnlItems.Children[index] as CtrlItemBase)?.SetFirstLast(false, index + 1 >= this.pnlItems.Children.Count);       // This is the last item in its current order.
            }
        }

        /// <summary>
        /// The item must be in the panel. Example: with 3 rows, moving index 0 down gives the
        /// displaced row, now at 0, (true, false), and the moved row at 1 gets (false, false) since
        /// 0+2 &lt; 3.
        /// </summary>
        internal void MoveItemDown(CtrlItemBase item)
        {
            int index = this.pnlItems.Children.IndexOf(item);

            if (index + 1 < this.pnlItems.Children.Count)
            {
                UIElement uiEl = this.pnlItems.Children[index];

                this.pnlItems.Children.RemoveAt(index);
                this.pnlItems.Children.Insert(index + 1, uiEl);

                (this.pnlItems.Children[index] as CtrlItemBase).SetFirstLast(index == 0, false);
                (this.pnlItems.Children[index + 1] as CtrlItemBase).SetFirstLast(false, index + 2 >= this.pnlItems.Children.Count);     // This is the last item in its current order.
            }
        }
    }
}
