/*
 * Base for item controls in a list. It wraps a derived control's content in a rounded frame, with
 * a row of command buttons beneath it, and can collapse that row behind a single plus button. A
 * flag set chooses which buttons appear. Button clicks, and calls from derived classes through the
 * Fire methods, are forwarded as internal events; their arguments are either the click's own or a
 * fresh set tagged with a private routed event. A caller must run InitializeItem once, which calls
 * the derived Initialize, before SetChanged counts edits or CopyCtrlData may copy another control
 * of the same type. The frame is rebuilt from scratch whenever content or the button flags change,
 * and built buttons are kept in an array indexed by flag bit so they can be enabled or disabled
 * later.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared.ErrorHandling;

namespace Pelreto.BackupExpert.Pages
{
    public abstract class CtrlItemBase : UserControl
    {
        /// <summary>
        /// Text of the minus button. CheckBuildButton compares against it, so this symbol is used
        /// verbatim instead of being looked up as a localized resource key.
        /// </summary>
        private const string minusBtnText = "➖";

        /// <summary>
        /// The Border that BuildContent last assigned as base.Content. FixContent compares against
        /// it to tell whether the current content is already framed.
        /// </summary>
        private Border contentOuter;
        /// <summary>
        /// The caller's element inside the frame. It is kept so the frame can be rebuilt around it
        /// when BottomButtons changes.
        /// </summary>
        private UIElement contentInner;
        /// <summary>
        /// The button row grid, which is collapsed in compact mode.
        /// </summary>
        private UIElement compactMinus;
        /// <summary>
        /// The plus button shown in compact mode. It stays null when the latest frame was built
        /// without the Minus flag.
        /// </summary>
        private UIElement compactPlus;
        /// <summary>
        /// Which bottom buttons BuildContent creates. NONE means no buttons and no compact mode.
        /// </summary>
        private ButtonIds bottomButtons = ButtonIds.NONE;
        private CtrlItemList parentList;
        /// <summary>
        /// Set by InitializeItem only after the derived Initialize returns, so SetChanged ignores
        /// edits made while initializing.
        /// </summary>
        private volatile bool isItemInitialized = false;
        private SettingsNamedObject originalObject = null;
        /// <summary>
        /// Becomes true on the first SetChanged after initialization. InitializeItem is the only
        /// place that clears it.
        /// </summary>
        private volatile bool hasChanges = false;

        /// <summary>
        /// Each button is a single bit, and its bit position (from Log2) indexes rgButtons, so
        /// MoveDown at bit 12 needs 13 slots. Minus is in none of the groups. Logs is not in
        /// ALL_CONTROL, but BuildContent builds it only inside the ALL_CONTROL branch, so it shows
        /// only when Start, Pause, Resume or Stop is also set.
        /// </summary>
        [Flags]
        internal enum ButtonIds : ushort
        {
            NONE = 0,

            Minus = 0x1,
            Start = 0x2,
            Pause = 0x4,
            Resume = 0x8,
            Stop = 0x10,
            Logs = 0x20,
            Edit = 0x40,
            Duplicate = 0x80,
            Simulate = 0x100,
            Test = 0x200,
            Delete = 0x400,
            MoveUp = 0x800,
            MoveDown = 0x1000,

            MAX_VALUE = MoveDown,

            ALL_CONTROL = Start | Pause | Resume | Stop,
            ALL_EDIT = Edit | Duplicate | Simulate | Test | Delete,
            ALL_MOVE = MoveUp | MoveDown,
        }

        /// <summary>
        /// Raised by SetChanged with synthesized args each time an initialized item records a
        /// change.
        /// </summary>
        internal event RoutedEventHandler ContentChanged;

        #region Click events

        /// <summary>
        /// Registered only to give synthesized RoutedEventArgs an event identity. BuildEventArgs
        /// uses it when no real click args exist.
        /// </summary>
        private static readonly RoutedEvent defaultEvent = EventManager.RegisterRoutedEvent(
            /* name */      "CtrlItemBaseAction",
            /* strategy */  RoutingStrategy.Bubble,
            /* type */      typeof(RoutedEventHandler),
            /* ownerType */ typeof(CtrlItemBase));

        #region Event handlers in this class

        // "Border" event, for whole class.
        internal event RoutedEventHandler BtnMinusClick;
        /// <summary>
        /// Forwards the click to BtnMinusClick using the click's own args, so a subscriber that
        /// sets Handled suppresses the default switch into compact mode.
        /// </summary>
        private void BtnMinus_Click(object sender, RoutedEventArgs e)
        {
            RoutedEventArgs nowE = BuildEventArgs(e);

            BtnMinusClick?.Invoke(this, nowE);

            if (!IsEventHandled(nowE))
            {
                SetCompactMode(true);
            }
        }

        // "Border" event, for whole class.
        internal event RoutedEventHandler BtnPlusClick;
        /// <summary>
        /// Same pattern as BtnMinus_Click: the item is expanded unless a BtnPlusClick subscriber
        /// marks the args handled.
        /// </summary>
        private void BtnPlus_Click(object sender, RoutedEventArgs e)
        {
            RoutedEventArgs nowE = BuildEventArgs(e);

            BtnPlusClick?.Invoke(this, nowE);

            if (!IsEventHandled(nowE))
            {
                SetCompactMode(false);
            }
        }

        #endregion

        #region Events which are derived and overridden

        internal event RoutedEventHandler BtnStartClick;
        /// <summary>
        /// Click handlers in this region pass the button's own args through. The Fire methods let
        /// derived classes raise the same event with fresh args built by BuildEventArgs(null).
        /// </summary>
        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            BtnStartClick?.Invoke(this, BuildEventArgs(e));
        }
        protected void Fire_BtnStartClick()
        {
            BtnStartClick?.Invoke(this, BuildEventArgs(null));
        }

        internal event RoutedEventHandler BtnPauseClick;
        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            BtnPauseClick?.Invoke(this, BuildEventArgs(e));
        }
        protected void Fire_BtnPauseClick()
        {
            BtnPauseClick?.Invoke(this, BuildEventArgs(null));
        }

        internal event RoutedEventHandler BtnResumeClick;
        private void BtnResume_Click(object sender, RoutedEventArgs e)
        {
            BtnResumeClick?.Invoke(this, BuildEventArgs(e));
        }
        protected void Fire_BtnResumeClick()
        {
            BtnResumeClick?.Invoke(this, BuildEventArgs(null));
        }

        internal event RoutedEventHandler BtnStopClick;
        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            BtnStopClick?.Invoke(this, BuildEventArgs(e));
        }
        protected void Fire_BtnStopClick()
        {
            BtnStopClick?.Invoke(this, BuildEventArgs(null));
        }

        internal event RoutedEventHandler BtnLogsClick;
        private void BtnLogs_Click(object sender, RoutedEventArgs e)
        {
            BtnLogsClick?.Invoke(this, BuildEventArgs(e));
        }
        protected void Fire_BtnLogsClick()
        {
            BtnLogsClick?.Invoke(this, BuildEventArgs(null));
        }

        /// <summary>
        /// Edit through MoveDown have no Fire method, so only their buttons raise them.
        /// </summary>
        internal event RoutedEventHandler BtnEditClick;
        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            BtnEditClick?.Invoke(this, BuildEventArgs(e));
        }

        internal event RoutedEventHandler BtnDuplicateClick;
        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            BtnDuplicateClick?.Invoke(this, BuildEventArgs(e));
        }

        internal event RoutedEventHandler BtnSimulateClick;
        private void BtnSimulate_Click(object sender, RoutedEventArgs e)
        {
            BtnSimulateClick?.Invoke(this, BuildEventArgs(e));
        }

        internal event RoutedEventHandler BtnTestClick;
        private void BtnTest_Click(object sender, RoutedEventArgs e)
        {
            BtnTestClick?.Invoke(this, BuildEventArgs(e));
        }

        internal event RoutedEventHandler BtnDeleteClick;
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            BtnDeleteClick?.Invoke(this, BuildEventArgs(e));
        }

        internal event RoutedEventHandler BtnMoveUpClick;
        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            BtnMoveUpClick?.Invoke(this, BuildEventArgs(e));
        }

        internal event RoutedEventHandler BtnMoveDownClick;
        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            BtnMoveDownClick?.Invoke(this, BuildEventArgs(e));
        }

        #endregion

        /// <summary>
        /// Handler for derived controls to attach to their inputs' change events. It routes through
        /// SetChanged, so it has no effect before initialization.
        /// </summary>
        protected void Content_Changed(object sender, RoutedEventArgs e)
        {
            SetChanged();
        }

        #endregion

        /// <summary>
        /// Built buttons, stored by the bit position of their flag. Log2(MoveDown) is 12, giving 13
        /// slots; slots stay null for buttons never built.
        /// </summary>
        private readonly CtrlHyperlinkButton[] rgButtons = new CtrlHyperlinkButton[Log2(ButtonIds.MoveDown) + 1];

        public CtrlItemBase()
        {
        }

        /// <summary>
        /// Call right after creation to build changes!
        /// </summary>
        /// <param name="_parentList"></param>
        /// <param name="_originalObject"></param>
        internal void InitializeItem(CtrlItemList _parentList, SettingsNamedObject _originalObject)
        {
            // Initialization is one-shot and must come before any change is recorded.
            ShipAssert.TestCode(!IsItemInitialized && !HasChanges, "AASI");

            parentList = _parentList;
            originalObject = _originalObject;

            // Initialize runs while isItemInitialized is still false, so any SetChanged it
            // triggers is ignored. hasChanges is then cleared again so the item starts unchanged.
            Initialize();

            isItemInitialized = true;
            hasChanges = false;
        }

        /// <summary>
        /// A copy constructor, here was must call CopyData instead.<br/>
        /// Call after InitializeItem() alway and never before!<br/>
        /// This implementation exists just to add asserts; the derived classes do the actual work.
        /// </summary>
        /// <param name="originalItemCtrl"></param>
        /// <param name="newName"></param>
        internal void CopyCtrlData(CtrlItemBase originalItemCtrl, string newName)
        {
            // Passing GetType() requires the source to be exactly the same runtime type as this
            // control, and this control to be initialized and unchanged.
            ShipAssertCopyDataCalledCorrectly(originalItemCtrl, GetType());

            CopyData(originalItemCtrl, newName);
        }

        /// <summary>
        /// For derived Initialize implementations: checks that the item is not yet marked
        /// initialized and that the stored object, when present, is assignable to the type the
        /// derived control expects.
        /// </summary>
        protected void ShipAssertInitializeCalledCorrectly(Type expectedDataType)
        {
            ShipAssert.TestCode(!IsItemInitialized && !HasChanges, "AASH");
            ShipAssert.TestCode(OriginalObject == null || expectedDataType.IsAssignableFrom(OriginalObject.GetType()), "AASG");
        }

        protected void ShipAssertCopyDataCalledCorrectly(CtrlItemBase originalItemCtrl, Type expectedCtrlType)
        {
            // Uses Equals rather than IsAssignableFrom, so a subclass of the expected type does
            // not pass.
            ShipAssert.TestCode(IsItemInitialized && !hasChanges && originalItemCtrl != null && expectedCtrlType.Equals(originalItemCtrl.GetType()), "AASF");
        }

        protected abstract void Initialize();

        protected abstract void CopyData(CtrlItemBase originalItemCtrl, string newName);

        #region ParentList and related

        /// <summary>
        /// Parent list may be null if this is no item ctrl, but only a base class.
        /// </summary>
        internal CtrlItemList ParentList
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return parentList;
            }
        }

        /// <summary>
        /// Call after InitializeItem() alway and never before!
        /// </summary>
        internal bool IsItemInitialized
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return isItemInitialized;
            }
        }

        #endregion

        #region BottomButtons

        internal ButtonIds BottomButtons 
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return bottomButtons;
            }
            set
            {
                // Rebuilds only on an actual change and only once content exists; before that, the
                // first BuildContent reads the flags. A rebuild also puts a compactable item back
                // into compact mode.
                if (bottomButtons != value)
                {
                    bottomButtons = value;
                    if (contentInner != null)
                    {
                        BuildContent(contentInner);
                    }
                }
            }
        }

        internal bool CanBeCompact
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // True only when the Minus bit is set. BuildContent uses it to decide whether to
                // create the plus button.
                return (BottomButtons & ButtonIds.Minus) == ButtonIds.Minus;
            }
        }

        internal virtual void SetCompactMode(bool compact)
        {
            // Compact mode collapses the button row and shows the plus button, and expanded mode
            // does the reverse. The content above the row stays visible either way.
            if (CanBeCompact && compactMinus != null && compactPlus != null)
            {
                compactMinus.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;

                compactPlus.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                DebugAssert.TestCode(false, "AASJ");
            }
        }

        internal bool IsCompactMode
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Reads the plus button's visibility, so it needs a frame built with the Minus
                // flag; otherwise compactPlus is null.
                return compactPlus.Visibility != Visibility.Collapsed;
            }
        }

        #endregion

        #region OriginalObject and related

        internal SettingsNamedObject OriginalObject 
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return originalObject;
            }
            private set
            {
                // Write-once: the setter asserts that no object was stored yet.
                ShipAssert.TestCode(originalObject == null, "AASK");
                originalObject = value;
            }
        }

        internal string OriginalObjectName
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return originalObject?.Name;
            }
        }

        /// <summary>
        /// Returns OriginalObject cast to the requested type.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal T GetOriginalObject<T>() where T : SettingsNamedObject
        {
            // May be null.
            return (T)originalObject;
        }

        internal bool HasChanges
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return hasChanges;
            }
        }
        
        #endregion

        /// <summary>
        /// Hides UserControl.Content. Reading returns the frame, not the element that was set.
        /// Setting wraps the value in a new frame, and a value that is not a UIElement fails the
        /// cast.
        /// </summary>
        public new object Content
        {
            get
            {
                return base.Content;
            }
            set
            {
                BuildContent((UIElement)value);
            }
        }
        /// <summary>
        /// Repairs content assigned without going through the setter above. If base content is not
        /// the current frame, it is cleared first so the element can be reparented, then framed. If
        /// it is already framed, the frame is rebuilt around the same inner element. With no
        /// content and no frame, nothing happens.
        /// </summary>
        protected void FixContent()
        {
            if (Content != contentOuter)
            {
                UIElement contentToInsert = (UIElement)Content;
                base.Content = null;
                BuildContent(contentToInsert);
            }
            else if (contentInner != null)
            {
                BuildContent(contentInner);
            }
        }

        private void BuildContent(UIElement contentToInsert)
        {
            ShipAssert.TestCode(contentToInsert != null, "AASE");

            // Reassigning the same inner element rebuilds the frame. The element is detached from
            // the old frame first, because it can have only one logical parent.
            if (contentInner == contentToInsert && LogicalTreeHelper.GetParent(contentToInsert) is Panel oldPanel)
            {
                oldPanel.Children.Remove(contentToInsert);
            }

            // outer (border) -> stack vertical (inner button stacks -> content) -> grid (button stack left + right)

            Grid gridH = new Grid();
            gridH.Margin = new Thickness(0, 20, 0, 0);
            gridH.HorizontalAlignment = HorizontalAlignment.Stretch;

            // Star columns on both sides of an auto middle column keep the left panel at the left
            // edge and the right panel at the right edge; the middle column stays empty.
            ColumnDefinition columnLeft = new ColumnDefinition();
            ColumnDefinition columnMiddle = new ColumnDefinition();
            ColumnDefinition columnRight = new ColumnDefinition();
            columnLeft.Width = new GridLength(1, GridUnitType.Star);
            columnMiddle.Width = GridLength.Auto;
            columnRight.Width = new GridLength(1, GridUnitType.Star);
            gridH.ColumnDefinitions.Add(columnLeft);
            gridH.ColumnDefinitions.Add(columnMiddle);
            gridH.ColumnDefinitions.Add(columnRight);

            StackPanel panelH_left = new StackPanel();
            panelH_left.Orientation = Orientation.Horizontal;
            panelH_left.HorizontalAlignment = HorizontalAlignment.Left;
            panelH_left.Margin = new Thickness(0);
            panelH_left.SetValue(Grid.ColumnProperty, 0);

            StackPanel panelH_right = new StackPanel();
            panelH_right.Orientation = Orientation.Horizontal;
            panelH_right.HorizontalAlignment = HorizontalAlignment.Right;
            panelH_right.Margin = new Thickness(0);
            panelH_right.SetValue(Grid.ColumnProperty, 2);

            // Minus goes first in the left panel, so the next left button gets a 32 gap after it.
            CheckBuildButton(panelH_left, ButtonIds.Minus, false, minusBtnText, BtnMinus_Click);
            // Buttons are created only for set bits. The left panel is added to the grid once,
            // even if both left groups contribute to it.
            if ((bottomButtons & ButtonIds.ALL_CONTROL) != 0)
            {
                CheckBuildButton(panelH_left, ButtonIds.Start, false, "Ctrl_ItemBase_Start", BtnStart_Click);
                CheckBuildButton(panelH_left, ButtonIds.Pause, false, "Ctrl_ItemBase_Pause", BtnPause_Click);
                CheckBuildButton(panelH_left, ButtonIds.Resume, false, "Ctrl_ItemBase_Resume", BtnResume_Click);
                CheckBuildButton(panelH_left, ButtonIds.Stop, false, "Ctrl_ItemBase_Stop", BtnStop_Click);
                CheckBuildButton(panelH_left, ButtonIds.Logs, false, "Ctrl_ItemBase_Logs", BtnLogs_Click);

                if (!gridH.Children.Contains(panelH_left))
                {
                    gridH.Children.Add(panelH_left);
                }
            }

            if ((bottomButtons & ButtonIds.ALL_EDIT) != 0)
            {
                // extraSpace widens the gap between the control group and the edit group. Example
                // with Start, Stop, Edit and Delete and no Minus: the margins are 0, 32, 64 and
                // 32.
                bool extraSpace = panelH_left.Children.Count > 0;

                CheckBuildButton(panelH_left, ButtonIds.Edit, extraSpace, "Ctrl_ItemBase_Edit", BtnEdit_Click);
                CheckBuildButton(panelH_left, ButtonIds.Duplicate, false, "Ctrl_ItemBase_Duplicate", BtnDuplicate_Click);
                CheckBuildButton(panelH_left, ButtonIds.Simulate, false, "Ctrl_ItemBase_Simulate", BtnSimulate_Click);
                CheckBuildButton(panelH_left, ButtonIds.Test, false, "Ctrl_ItemBase_Test", BtnTest_Click);
                CheckBuildButton(panelH_left, ButtonIds.Delete, false, "Ctrl_ItemBase_Delete", BtnDelete_Click);

                if (!gridH.Children.Contains(panelH_left))
                {
                    gridH.Children.Add(panelH_left);
                }
            }

            if ((bottomButtons & ButtonIds.ALL_MOVE) != 0)
            {
                // panelH_right is new and filled only here, so extraSpace is always false at this
                // point; MoveUp gets margin 0 and MoveDown 32.
                bool extraSpace = panelH_right.Children.Count > 0;

                CheckBuildButton(panelH_right, ButtonIds.MoveUp, extraSpace, "Ctrl_ItemBase_MoveUp", BtnMoveUp_Click);
                CheckBuildButton(panelH_right, ButtonIds.MoveDown, false, "Ctrl_ItemBase_MoveDown", BtnMoveDown_Click);

                if (!gridH.Children.Contains(panelH_right))
                {
                    gridH.Children.Add(panelH_right);
                }
            }

            // Content sits above the button row, so compact mode hides only the row.
            StackPanel stackV = new StackPanel();
            stackV.Margin = new Thickness(16);
            stackV.HorizontalAlignment = HorizontalAlignment.Left;
            stackV.Orientation = Orientation.Vertical;
            stackV.Children.Add(contentToInsert);
            stackV.Children.Add(gridH);

            // Add to compact mode, if needed.
            StackPanel panelCompact = null;
            CtrlHyperlinkButton buttonCompact = null;
            // The plus button sits to the left of the whole stack and is wired to BtnPlus_Click.
            // Without the Minus flag the stack goes straight into the border.
            if (CanBeCompact)
            {
                buttonCompact = new CtrlHyperlinkButton();
                buttonCompact.Margin = new Thickness(16, 0, 0, 0);
                buttonCompact.HorizontalAlignment = HorizontalAlignment.Left;
                buttonCompact.VerticalAlignment = VerticalAlignment.Center;
                buttonCompact.Click += BtnPlus_Click;
                buttonCompact.Text = "➕";

                panelCompact = new StackPanel();
                panelCompact.Orientation = Orientation.Horizontal;
                panelCompact.Children.Add(buttonCompact);
                panelCompact.Children.Add(stackV);
            }

            Border newContentOuter = new Border();
            newContentOuter.Margin = new Thickness(0, 10, 0, 32);
            newContentOuter.CornerRadius = new CornerRadius(10);
            newContentOuter.Background = BakExPage.CtrlBackground;
            newContentOuter.Child = panelCompact ?? stackV;
            newContentOuter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BakExResources.SetDeepColorsCtrl(newContentOuter);

            // Fields are updated only after the new frame is complete. compactMinus and
            // compactPlus always refer to the latest frame, and compactPlus is null when it is not
            // compactable.
            contentInner = contentToInsert;
            contentOuter = newContentOuter;

            compactMinus = gridH;
            compactPlus = buttonCompact;

            // Assigning base.Content replaces the previous frame. When the inner element was
            // reused, it was detached from that frame at the top of this method.
            base.Content = newContentOuter;

            // With reset compactability.
            if (CanBeCompact)
            {
                // Every rebuild, including one caused by a BottomButtons change, therefore starts
                // collapsed.
                SetCompactMode(true);
            }
        }

        /// <summary>
        /// For group icon button labels.<br/>
        /// null if no label to show.
        /// </summary>
        internal virtual string CurrentNameInEditor
        {
            get
            {
                // Base controls have no label to show.
                return null;
            }
        }

        /// <summary>
        /// Disables MoveUp on the first item and MoveDown on the last, so a single item gets both
        /// disabled. Buttons that were not built are skipped.
        /// </summary>
        internal void SetFirstLast(bool isFirst, bool isLast)
        {
            TryEnableButton(ButtonIds.MoveUp, !isFirst);
            TryEnableButton(ButtonIds.MoveDown, !isLast);
        }

        protected void SetChanged()
        {
            // Changes made during construction or Initialize are not tracked.
            if (!IsItemInitialized)
            {
                return;
            }

            hasChanges = true;

            // Raised on every call, not only on the first change.
            ContentChanged?.Invoke(this, BuildEventArgs(null));
        }

        private void CheckBuildButton(StackPanel panel, ButtonIds buttonId, bool extraSpace, string resName, RoutedEventHandler evHandler)
        {
            // A zero id has no bit position to index rgButtons.
            ShipAssert.TestCode((ushort)buttonId != 0, "AASD");

            // All bits of buttonId must be set. Callers pass single-bit ids.
            if ((BottomButtons & buttonId) != buttonId)
            {
                return;
            }

            bool panelHasChildren = panel.Children.Count > 0;

            CtrlHyperlinkButton newButton = new CtrlHyperlinkButton();
            // The left margin adds 32 when the panel already has buttons and another 32 for a
            // group break, giving 0, 32 or 64.
            newButton.Margin = new Thickness((extraSpace ? 32 : 0) + (panelHasChildren ? 32 : 0), 0, 0, 0);
            newButton.HorizontalAlignment
                = buttonId == ButtonIds.MoveUp || buttonId == ButtonIds.MoveDown 
                ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            newButton.Click += evHandler;
            // The minus symbol is used as-is; every other name is a key for a localized string.
            newButton.Text = string.Equals(resName, minusBtnText, StringComparison.Ordinal) ? minusBtnText : BakExApplication.GetLocStr(resName);

            panel.Children.Add(newButton);

            // Replaces any button stored from an earlier build at the same bit.
            rgButtons[Log2(buttonId)] = newButton;
        }

        /// <summary>
        /// Returns the position of the lowest set bit, or -1 for zero. Example: Logs is 0x20, which
        /// shifts five times down to 1, giving 5. A multi-bit value such as ALL_MOVE (0x1800) stops
        /// at bit 11 with 0x3 left and fails the assertion.
        /// </summary>
        private static int Log2(ButtonIds buttonId)
        {
            ushort tempVal = (ushort)buttonId;
            if (tempVal == 0)
            {
                return -1;
            }

            int res = 0;
            while (true)
            {
                if ((tempVal & 0x1) != 0)
                {
                    ShipAssert.TestCode(tempVal == 1, "AASC");
                    break;
                }
                tempVal >>= 1;
                res += 1;
            }
            return res;
        }

        protected RoutedEventArgs BuildEventArgs(RoutedEventArgs e)
        {
            // Keeps real click args so their Handled flag is shared with the caller. With null, it
            // creates args tagged with defaultEvent and with this as source.
            return e ?? new RoutedEventArgs(defaultEvent, this);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsEventHandled(RoutedEventArgs e)
        {
            return e.Handled;
        }

        /// <summary>
        /// Lets the first of several listeners claim an event: the first call returns false and
        /// marks the args handled, and later calls return true.
        /// </summary>
        internal static bool CheckIsEventHandledAndSetIfNot(RoutedEventArgs e)
        {
            bool res = IsEventHandled(e);
            if (!res)
            {
                SetEventHandled(e);
            }
            return res;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void SetEventHandled(RoutedEventArgs e)
        {
            e.Handled = true;
        }

        internal void TryEnableButton(ButtonIds button, bool enabled)
        {
            // Looks up the button by its bit position. It does nothing when no button was stored
            // for that bit.
            int index = Log2(button);
            if (rgButtons[index] != null)
            {
                rgButtons[index].IsEnabled = enabled;
            }
        }
    }
}
