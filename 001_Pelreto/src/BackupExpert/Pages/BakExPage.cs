/*
 * Wraps each page's content in a shared frame: a collapsible left menu, a top command bar and, for
 * most pages, a scroll viewer whose size is set from the page size. Edit state is two Settings
 * references taken from the provider. Any change of the current reference counts as unsaved work,
 * and saving makes it the new original. Save, Discard, Back, Refresh, Exit and menu navigation all
 * pass through OnLeave or AskSaveBeforeLeaving. Static PageData keeps compact modes and scroll
 * offsets per page type between visits, and OnFrameNavigated pairs OnNavigatedFrom and
 * OnNavigatedTo calls across page instances. The frame is built when Content is assigned, which
 * must happen before SettingsCurrent changes or the buttons are used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;

using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.Nmssl;
using Pelreto.BackupExpert.SettingsProviders;
using Pelreto.BackupExpert.UI;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Threading;

namespace Pelreto.BackupExpert.Pages
{
    public class BakExPage : Page, MtCriticalSection.ISyncPage
    {
        internal volatile static Cursor cursorWait = null;

        internal static readonly UiWarnings UiThreadWarnings = new UiWarnings();
        /// <summary>
        /// Runtime type of the page, cached once in the constructor and used as the PageData key
        /// and as the navigation target for Refresh and non-edit Discard.
        /// </summary>
        internal readonly Type TypeThis;
        /// <summary>
        /// Login pages skip the whole frame: no menus, buttons or scroll viewer are built for them,
        /// so the members that use those controls must not run on a login page.
        /// </summary>
        internal readonly bool isLoginPage;

        /// <summary>
        /// Local application setting that remembers the left menu state between runs: 0 means
        /// collapsed, 2 means expanded, and a missing value reads as 2.
        /// </summary>
        private const string prop_leftMenuState = "leftMenuState";

        /// <summary>
        /// Serializes OnFrameNavigated, so the from/to calls for one navigation finish before the
        /// next navigation starts.
        /// </summary>
        internal volatile static object objSyncNav = new object();
        /// <summary>
        /// The page that last received OnNavigatedTo, kept so it can receive OnNavigatedFrom when
        /// the frame moves on.
        /// </summary>
        internal volatile static BakExPage lastNavPage = null;
        /// <summary>
        /// Bubbling routed event registered once per process; BuildEventArgs uses it when a handler
        /// must be invoked without real event arguments.
        /// </summary>
        private static readonly RoutedEvent defaultEvent = EventManager.RegisterRoutedEvent("BakExPageAction", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CtrlItemBase));
        private static readonly Brush brHeaderBack = new SolidColorBrush(Color.FromArgb(255, 33, 99, 86));

        /// <summary>
        /// Per page type view state that outlives page instances: each navigation creates a new
        /// page object, but this record is found again by type name.
        /// </summary>
        protected class PageData
        {
            /// <summary>
            /// Maps an item's InternalId to whether it was shown compact. It exists only for page
            /// types derived from PageAllTasks and is null for every other page.
            /// </summary>
            internal readonly Dictionary<ulong, bool> DicCompact;
            internal double ScrollHorz;
            internal double ScrollVert;

            /// <summary>
            /// The dictionary is created only when requested, so SavePageStatus and
            /// RestorePageStatus can be used only on pages where canBeCompact was true.
            /// </summary>
            private PageData(bool canBeCompact)
            {
                if (canBeCompact)
                    DicCompact = new Dictionary<ulong, bool>(131);
            }

            /// <summary>
            /// Returns the one record for a page type, creating it on first access, so every
            /// instance of the same page type shares one object.
            /// </summary>
            internal static BakExPage.PageData Get(Type type)
            {
                BakExPage.PageData page = Singleton.TryGetValue(type.FullName, null);
                // A null lookup result means the type has no entry yet. The defaults are zero
                // scroll offsets and a compact dictionary only when the type is PageAllTasks or
                // derives from it.
                if (page == null)
                {
                    // page has been accessed for the first time, apply defaults
                    page = new BakExPage.PageData(typeof(PageAllTasks).IsAssignableFrom(type));
                    Singleton[type.FullName] = page;
                }
                return page;
            }

            /// <summary>
            /// Keyed by full type name without regard to case; the instance is created by a static
            /// field initializer, so it exists before the first Get call.
            /// </summary>
            private static Dictionary<string, BakExPage.PageData> Singleton = new Dictionary<string, BakExPage.PageData>(37, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Queues the color change on the UI dispatcher, so it can be called from a worker thread
        /// such as the flash loop in SetCtrlFocus. A non-null brush is used as is; for a null one a
        /// solid brush is made from the matching color.
        /// </summary>
        internal static void SetCtrlColors(Control ctrl, Brush brushFore, Brush brushBk, Brush brushBrd, Color colorFore, Color colorBk, Color colorBrd) => UiUtil.SafeGetDispatcher(null).InvokeAsync(() =>
        {
            ctrl.Foreground = brushFore ?? BakExResources.GetOrCreateSolidColorBrush(colorFore);
            ctrl.Background = brushBk ?? BakExResources.GetOrCreateSolidColorBrush(colorBk);
            ctrl.BorderBrush = brushBrd ?? BakExResources.GetOrCreateSolidColorBrush(colorBrd);
        });

        /// <summary>
        /// Provider captured from BakExApplication at construction; OnSave writes through it and
        /// ReLoadSettings reads its locked snapshot.
        /// </summary>
        internal readonly Pelreto.BackupExpert.SettingsProviders.SettingsProvider SettingsProvider;
        private readonly Pelreto.Shared.AppLocalSettings appSettings = App.AppSettLocal;
        /// <summary>
        /// Guards the pointer and enable state flags below; the Actual_ methods take it on the UI
        /// thread.
        /// </summary>
        private volatile object objSyncUi = new object();
        private volatile bool hasChanges, isPageLoaded, isDisabled, isHourGlass;
        private volatile Cursor cursorPrev = null;
        /// <summary>
        /// When set by a page, keeps Discard enabled even without unsaved changes, which in turn
        /// keeps Back disabled.
        /// </summary>
        protected bool canDiscardAlways;
        internal bool HasChanges { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => hasChanges; }
        /// <summary>
        /// Settings as last loaded or saved. Unsaved changes are detected by reference, not by
        /// content: hasChanges is true when settingsCurrent is a different object.
        /// </summary>
        private volatile Settings settingsOriginal;
        private volatile Settings settingsCurrent;
        internal Pelreto.BackupExpert.Data.Settings SettingsOriginal { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => settingsOriginal; }
        /// <summary>
        /// Pages replace the whole Settings object rather than editing it. Assigning a different
        /// non-null reference marks the page changed; assigning the same reference does nothing.
        /// </summary>
        internal Pelreto.BackupExpert.Data.Settings SettingsCurrent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => settingsCurrent;
            set
            {
                ShipAssert.TestCode(value != null, "AARQ");
                if (settingsCurrent != value)
                {
                    settingsCurrent = value;
                    // Needs the top bar from BuildContent, since BakExPage_Changed sets the Save,
                    // Discard and Back buttons.
                    BakExPage_Changed(null, null);
                }
            }
        }
        /// <summary>
        /// Sets the opacity back to 1 and clears the disabled flag. Nothing happens when the flag
        /// is already clear, so repeated calls are harmless.
        /// </summary>
        private void ReEnable()
        {
            // this must be called only from UI thread, it may update UI as well
            lock (objSyncUi)
                if (isDisabled)
                {
                    this.Opacity = 1;
                    isDisabled = false;
                }
        }
        /// <summary>
        /// Runs the pointer restore inline when already on the page's dispatcher thread, and
        /// otherwise queues it there without waiting, so a caller on a worker thread returns before
        /// the cursor changes.
        /// </summary>
        internal void RestorePointer()
        {
            Dispatcher uiDisp = UiUtil.SafeGetDispatcher(this);
            if (uiDisp.Thread.ManagedThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId)
                uiDisp.InvokeAsync(() => Actual_RestorePointer());
            else
                Actual_RestorePointer();
        }
        private void Actual_RestorePointer()
        {
            // this must be called only from UI thread, it may update UI as well
            lock (objSyncUi)
                if (isHourGlass)
                {
                    // The hourglass is applied to the main window, so the cursor saved in
                    // cursorPrev is put back there; with no main window only the page state is
                    // reset.
                    Window win = Application.Current?.MainWindow;
                    if (win != null) win.Cursor = this.cursorPrev;
                    isHourGlass = false;
                    this.IsEnabled = true;
                    this.cursorPrev = null;
                }
        }
        /// <summary>
        /// Takes objSyncUi and then calls two methods that take it again. This works because a C#
        /// lock is reentrant for the thread that already holds it.
        /// </summary>
        private void Actual_RestorePage()
        {
            // this must be called only from UI thread, it may update UI as well
            lock (objSyncUi)
            {
                Actual_RestorePointer();
                ReEnable();
            }
        }
        /// <summary>
        /// Same thread test as RestorePointer: inline on the UI thread, otherwise queued and not
        /// awaited.
        /// </summary>
        public void RestorePage()
        {
            Dispatcher uiDisp = UiUtil.SafeGetDispatcher(this);
            if (uiDisp.Thread.ManagedThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId)
                uiDisp.InvokeAsync(() => Actual_RestorePage());
            else
                Actual_RestorePage();
        }

        /// <summary>
        /// Shorthand for the overload below with no action to make the control visible first.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void SetCtrlFocus(Control control, bool showError = true) => SetCtrlFocus(null, control, showError);

        // this must not be called under any lock (that includes any lock used throw averything including 
        // the "critical section" lock and "startup" lock (if not null)
        internal static void SetCtrlFocus(Action dlgShowControl, Control control, bool showError)
        {
            // Runs first so a control on a hidden tab or collapsed panel is shown before focus is
            // requested.
            if (dlgShowControl != null)
                dlgShowControl();
            control.Focus();
            // Without the error flash the method ends after focusing the control.
            if (!showError)
                return;

            // The current brushes are kept so the exact original brushes, not copies of their
            // colors, can be put back when the flash ends.
            Brush brPrevFore = control.Foreground;
            Brush brPrevBk = control.Background;
            Brush brPrevBrd = control.BorderBrush;
            Color colStart = ((SolidColorBrush)BakExResources.Get(BakExResourceId.Brush_Fore_Error)).Color;
            // The flash fades toward the control's own color when its brush is solid; for
            // gradients or null it uses the theme window or control colors.
            Color colEndFore = (brPrevFore as SolidColorBrush)?.Color ?? ((SolidColorBrush)BakExResources.Get(BakExResourceId.Brush_Fore_Window)).Color;
            Color colEndBk = (brPrevBk as SolidColorBrush)?.Color ?? ((SolidColorBrush)BakExResources.Get(BakExResourceId.Brush_Back_Window)).Color;
            Color colEndBrd = (brPrevBrd as SolidColorBrush)?.Color ?? ((SolidColorBrush)BakExResources.Get(BakExResourceId.Brush_Back_Control)).Color;
            // The animation runs on a pool thread and sleeps between steps, so the UI thread is
            // never blocked; every color change goes back through SetCtrlColors to the dispatcher.
            Task.Run(() =>
            {
                const int cycles = 25;
                for (int ii = 0; ii < cycles; ii++)
                {
                    // The error color weight follows the cube of a full sine period over 25 steps,
                    // made positive, giving two pulses. Trace: step 0 gives 0, step 6 gives
                    // sin(0.48π)^3·100 ≈ 99, step 12 gives about 0, step 19 gives about -99, which
                    // becomes 99.
                    int mix = (int)(Math.Pow(Math.Sin(Math.Tau * ((double)ii / cycles)), 3) * 100);
                    mix = Math.Abs(mix);
                    // Each step blends the error color at weight mix with the end color at weight
                    // 100 - mix, so the weights always sum to 100.
                    SetCtrlColors(control, null, null, null,
                        BakExResources.CombineColors(colStart, mix, colEndFore, (100 - mix)),
                        BakExResources.CombineColors(colStart, mix, colEndBk, (100 - mix)),
                        BakExResources.CombineColors(colStart, mix, colEndBrd, (100 - mix)));
                    // 25 steps of 40 ms make the whole flash last about one second.
                    System.Threading.Thread.Sleep(40);
                }
                // Puts back the saved brushes. The zero colors are not used because non-null
                // brushes take priority in SetCtrlColors.
                SetCtrlColors(control, brPrevFore, brPrevBk, brPrevBrd, new Color(), new Color(), new Color());
            });
        }

        public static Brush HeaderForeground => Brushes.White;
        public static Brush HeaderBackground => brHeaderBack;
        public static Brush TextError => (Brush)BakExResources.Get(BakExResourceId.Brush_Fore_Error);
        public static Brush TextGray => (Brush)BakExResources.Get(BakExResourceId.Brush_Fore_TextGray);
        public static Brush PageForeground => (Brush)BakExResources.Get(BakExResourceId.Brush_Fore_Window);
        public static Brush PageBackground => (Brush)BakExResources.Get(BakExResourceId.Brush_Back_Window);
        public static Brush DlgBackground => (Brush)BakExResources.Get(BakExResourceId.Brush_Back_Control);
        public static Brush CtrlBackground { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Brush)BakExResources.Get(BakExResourceId.Brush_Back_Control); }

        /// <summary>
        /// Data grid header text takes the window foreground on the black-on-white theme and the
        /// window background on the white-on-black theme; any other loaded theme throws a
        /// CodeException.
        /// </summary>
        public static Brush DgvHeaderForeground
        {
            get
            {
                BakExThemeId themeId = BakExResources.GetLoadedThemeId();
                if (themeId == BakExThemeId.FixedBlackOnWhite)
                    return (Brush)BakExResources.Get(BakExResourceId.Brush_Fore_Window);
                else if (themeId == BakExThemeId.FixedWhiteOnBlack)
                    return (Brush)BakExResources.Get(BakExResourceId.Brush_Back_Window);
                else
                    throw new CodeException("AAEX");
            }
        }
        /// <summary>
        /// Returns the theme's scale factor as a nullable value. The sized properties below cast it
        /// to double directly and will throw if the resource is null.
        /// </summary>
        public static double? UiScaleFactor => (double?)BakExResources.Get(BakExResourceId.Double_UiScale);
        public static double UiScaleFactor_Header => ((double)BakExResources.Get(BakExResourceId.Double_UiScale)) * 50;         // 50  for header
        /// <summary>
        /// Each content base is the nominal content width plus 34, following the trailing comments:
        /// at scale 1.25, content 400 gives 434 × 1.25 = 542.5.
        /// </summary>
        public static double UiScaleFactor_Content_400 => ((double)BakExResources.Get(BakExResourceId.Double_UiScale)) * 434;    // 434 for content 400
        public static double UiScaleFactor_Content_450 => ((double)BakExResources.Get(BakExResourceId.Double_UiScale)) * 484;    // 484 for content 450
        public static double UiScaleFactor_Content_500 => ((double)BakExResources.Get(BakExResourceId.Double_UiScale)) * 534;    // 534 for content 500
        public static double UiScaleFactor_Content_600 => ((double)BakExResources.Get(BakExResourceId.Double_UiScale)) * 634;    // 634 for content 600
        public static double UiScaleFactor_Content_700 => ((double)BakExResources.Get(BakExResourceId.Double_UiScale)) * 734;    // 734 for content 700
        public static double UiScaleFactor_Content_750 => ((double)BakExResources.Get(BakExResourceId.Double_UiScale)) * 784;    // 784 for content 750
        public static double UiScaleFactor_Content_800 => ((double)BakExResources.Get(BakExResourceId.Double_UiScale)) * 834;    // 834 for content 800
        public static double PageFontSize => 14.5;

        /// <summary>
        /// Returns the given arguments when present. Otherwise it builds arguments for the shared
        /// routed event, with this page as the source when no sender is given.
        /// </summary>
        protected RoutedEventArgs BuildEventArgs(object sender, RoutedEventArgs e = null) => e ?? new RoutedEventArgs(defaultEvent, sender ?? this);

        internal static void FixCtrlText(TextBlock textBlock) => textBlock.Text = BakExAppBuild.FixAppString(textBlock.Text, false);
        /// <summary>
        /// The cast requires the check box's Content to be a string or null; any other content
        /// throws an InvalidCastException.
        /// </summary>
        internal static void FixCtrlText(CheckBox checkBox) => checkBox.Content = BakExAppBuild.FixAppString((string)checkBox.Content, false);
        internal static void FixCtrlText(Button button) => button.Content = BakExAppBuild.FixAppString((string)button.Content, false);

        /// <summary>
        /// Order matters: settings are loaded before any subclass initializer could set
        /// SettingsCurrent, and the event handlers are attached after the deep colors are applied.
        /// </summary>
        public BakExPage()
        {
            // Full fence before the volatile and readonly fields are set, for pages that are
            // created off the thread that later reads them.
            System.Threading.Thread.MemoryBarrier();

            TypeThis = GetType();
            isLoginPage = this is PageLogin;

            SettingsProvider = BakExApplication.SettingsProvider;

            // Both settings references point to the same snapshot, so a new page starts with no
            // unsaved changes.
            ReLoadSettings();

            BakExResources.SetDeepColors(this);
            Loaded += BakExPage_Loaded;
            Unloaded += BakExPage_Unloaded;
            SizeChanged += BakExPage_SizeChanged;
        }

        protected void ReLoadSettings()
        {
            // Assigns the fields directly rather than through the property, so BakExPage_Changed
            // is not raised and hasChanges is not touched.
            this.settingsCurrent = this.settingsOriginal = SettingsProvider.Settings_Locked;
        }

        #region content
        /// <summary>
        /// The element actually placed in Page.Content: the grid wrapper, or for login pages the
        /// inserted panel itself.
        /// </summary>
        private Panel contentOuter = null;
        /// <summary>
        /// The page's own content as the subclass supplied it, before wrapping.
        /// </summary>
        private FrameworkElement contentInner = null;
        private CtrlMenuLeft ctrlMenuLeft;
        private Border brdMenuTop;
        private StackPanel pnlMainBody;
        private CtrlHyperlinkButton btnCollapse;
        private CtrlHyperlinkButton btnExpand;
        private CtrlHyperlinkButton btnFloating;
        private CtrlHyperlinkButton btnBack;
        private CtrlHyperlinkButton btnSave;
        private CtrlHyperlinkButton btnDiscard;
        private CtrlHyperlinkButton btnCustom1;
        private CtrlHyperlinkButton btnCustom2;
        private CtrlHyperlinkButton btnCustom3;
        private CtrlHyperlinkButton btnCustom4;
        /// <summary>
        /// Hides Page.Content. Assigning through this property builds the frame around the value,
        /// and reading it returns the wrapper, not what was assigned.
        /// </summary>
        public new object Content
        {
            get => base.Content;
            // The value must be a FrameworkElement, and a null value fails the assertion in
            // BuildContent.
            set => BuildContent((FrameworkElement)value);
        }
        /// <summary>
        /// For content that reached base.Content without passing through the wrapping setter: the
        /// element is unwrapped and wrapped in the frame.
        /// </summary>
        protected void FixContent()
        {
            if (Content != contentOuter)
            {
                FrameworkElement feOld = (FrameworkElement)Content;
                // The element must be detached first, because a WPF element can have only one
                // logical parent and BuildContent places it inside a new container.
                base.Content = null;
                BuildContent(feOld);
            }
            else if (contentInner != null)
            {
                BuildContent(contentInner);
            }
        }

        /// <summary>
        /// Builds the layout grid → horizontal body (left menu, then a vertical stack of top bar
        /// and content). Before that it sets the window subtitle and creates every top button. It
        /// returns early when the same element is inserted again.
        /// </summary>
        private void BuildContent(FrameworkElement contentToInsert)
        {
            ShipAssert.TestCode(contentToInsert != null, "AARP");
            if (contentInner == contentToInsert)
                return;
            // Login content is used without a frame and must be a Panel, or the cast throws.
            if (isLoginPage)
            {
                this.contentInner = contentToInsert;
                this.contentOuter = (Panel)contentToInsert;
                ctrlMenuLeft = null;
                base.Content = contentToInsert;
                return;
            }

            // Picks the subtitle resource key by page type. Types not listed leave the subtitle
            // null, which also clears any subtitle set earlier.
            string strTitle = null;
            if (this is PageAllSources) strTitle = "Ctrl_MenuLeft_btnSources.Text";
            else if (this is PageAllTasks) strTitle = "Ctrl_MenuLeft_btnTasks.Text";
            else if (this is PageAllLists) strTitle = "Ctrl_MenuLeft_btnPreDefLists.Text";
            else if (this is PageAllFtpConnections) strTitle = "Ctrl_MenuLeft_btnFtpConnections.Text";
            else if (this is PageAllS3Buckets) strTitle = "Ctrl_MenuLeft_btnS3Buckets.Text";
            else if (this is PageAllAzureStorages) strTitle = "Ctrl_MenuLeft_btnAzureStorages.Text";
            else if (this is PageAllSftpServers) strTitle = "Ctrl_MenuLeft_btnSftpServers.Text";
            else if (this is PageAllEmailAccounts) strTitle = "Ctrl_MenuLeft_btnEmailAccounts.Text";
            else if (this is PageEditSource) strTitle = "Ctrl_MenuLeft_btnEditSource.Text";
            else if (this is PageEditTask) strTitle = "Ctrl_MenuLeft_btnEditTask.Text";
            else if (this is PageEditList) strTitle = "Ctrl_MenuLeft_btnEditList.Text";
            else if (this is PageRestore) strTitle = "Ctrl_MenuLeft_btnRestore.Text";
            else if (this is PageSettings) strTitle = "Ctrl_MenuLeft_btnSettings.Text";
            else if (this is PageHelp) strTitle = "Ctrl_MenuLeft_btnHelp.Text";
            else if (this is PageLogs logs) strTitle = logs.IsForTask ? "Ctrl_MenuLeft_btnLogsTask.Text" : "Ctrl_MenuLeft_btnLogsApp.Text";
            if (!string.IsNullOrEmpty(strTitle))
                strTitle = BakExApplication.GetLocStr(strTitle);
            // The elevation suffix is added only when a title was found, so an empty subtitle
            // stays empty.
            if (!string.IsNullOrEmpty(strTitle))
                if (Win32.IsUserElevated(false))
                    strTitle += " (Administrator)";
            MainWindow mw = Application.Current?.MainWindow as MainWindow;
            if (mw != null) mw.Subtitle = strTitle;

            var ctrlMenuTop = new StackPanel();
            ctrlMenuTop.Orientation = Orientation.Horizontal;
            ctrlMenuTop.HorizontalAlignment = HorizontalAlignment.Stretch;
            ctrlMenuTop.VerticalAlignment = VerticalAlignment.Top;
            ctrlMenuTop.Height = 30;

            // Logs, Restore and Help get no Save button, and Discard follows Save; only Help gets
            // Save As and Contact. Forum and Refresh are built but hidden on every page.
            bool isVisSave = (!(this is PageLogs || this is PageRestore || this is PageHelp));
            bool isVisSaveAs = (this is PageHelp);
            bool isVisContact = (this is PageHelp);
            bool isVisForum = false;
            bool isVisRefresh = false;
            bool isVisDiscard = isVisSave;

            // Any stored value other than 0 means expanded, and the default 2 opens the menu on a
            // first run.
            bool isLeftMenuVisible = appSettings.TryReadProperty<int>(prop_leftMenuState, 2) != 0;
            bool isVisBack = this is PageEditSource || this is PageEditTask || this is PageEditList || this is PageLogs;
            // The three arrow and dot buttons reuse BuildTopMenuItem with short labels that are
            // shown as given, not looked up as resources.
            btnExpand = BuildTopMenuItem(ctrlMenuTop, false, !isLeftMenuVisible, true, @"❯❯", BtnLeft_Expand);
            btnCollapse = BuildTopMenuItem(ctrlMenuTop, false, isLeftMenuVisible, true, @"❮❮", BtnLeft_Collapse);
            btnFloating = BuildTopMenuItem(ctrlMenuTop, true, !isLeftMenuVisible, true, @"•••", BtnLeft_Floating);
            btnBack = BuildTopMenuItem(ctrlMenuTop, true, isVisBack, true, "BakExPage_txtBtnBack", BtnBack_Click);
            // Save and Discard start disabled and are enabled by BakExPage_Changed or
            // UpdateChangedStateAndButtons once the settings change.
            btnSave = BuildTopMenuItem(ctrlMenuTop, true, isVisSave, false, "BakExPage_txtBtnSave", BtnSave_Click);
            BuildTopMenuItem(ctrlMenuTop, true, isVisSaveAs, true, "BakExPage_txtBtnSaveAs", BtnSaveAs_Click);
            BuildTopMenuItem(ctrlMenuTop, true, isVisContact, true, "BakExPage_txtBtnContact", BtnContact_Click);
            BuildTopMenuItem(ctrlMenuTop, true, isVisForum, true, "BakExPage_txtBtnForum", BtnForum_Click);
            btnDiscard = BuildTopMenuItem(ctrlMenuTop, true, isVisDiscard, false, "BakExPage_txtBtnDiscard", BtnDiscard_Click);
            BuildTopMenuItem(ctrlMenuTop, true, isVisRefresh, true, "BakExPage_txtBtnRefresh", BtnRefresh_Click);
            // Four hidden spare buttons that subclasses label and show through ShowCustomButton1
            // to ShowCustomButton4 and handle by overriding OnCustom1Click to OnCustom4Click.
            btnCustom1 = BuildTopMenuItem(ctrlMenuTop, true, false, true, "", BtnCustom1_Click);
            btnCustom2 = BuildTopMenuItem(ctrlMenuTop, true, false, true, "", BtnCustom2_Click);
            btnCustom3 = BuildTopMenuItem(ctrlMenuTop, true, false, true, "", BtnCustom3_Click);
            btnCustom4 = BuildTopMenuItem(ctrlMenuTop, true, false, true, "", BtnCustom4_Click);

            brdMenuTop = new Border();
            brdMenuTop.HorizontalAlignment = HorizontalAlignment.Stretch;
            brdMenuTop.VerticalAlignment = VerticalAlignment.Stretch;
            // One unit taller than the 30-unit button row, to leave room for the 1-unit bottom
            // border line.
            brdMenuTop.Height = 31;
            brdMenuTop.BorderBrush = (Brush)BakExResources.Get(BakExResourceId.Brush_Fore_TextGray);
            brdMenuTop.BorderThickness = new Thickness(0,0,0,1);
            brdMenuTop.Child = ctrlMenuTop;

            // Logs and Restore are inserted directly without a scroll viewer; OnPageSizeChanged
            // then sizes the inner content itself.
            if (!(this is PageLogs || this is PageLogin || (this is PageRestore)))
            {
                scrollViewer = new ScrollViewer();
                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                scrollViewer.HorizontalAlignment = HorizontalAlignment.Stretch;
                scrollViewer.VerticalAlignment = VerticalAlignment.Stretch;
                scrollViewer.Margin = new Thickness(0);
                scrollViewer.Padding = new Thickness(0);
                scrollViewer.Content = contentToInsert;
            }
            else
                scrollViewer = null;

            // A new left menu is created on every build, with its click events routed to the
            // navigation handlers below.
            ctrlMenuLeft = new CtrlMenuLeft();
            ctrlMenuLeft.Initialize(this);
            ctrlMenuLeft.BtnSourcesClicked += BtnSources_Click;
            ctrlMenuLeft.BtnTasksClicked += BtnTasks_Click;
            ctrlMenuLeft.BtnListsClicked += BtnLists_Click;
            ctrlMenuLeft.BtnFtpConnectionsClicked += BtnFtpConnections_Click;
            ctrlMenuLeft.BtnS3BucketsClicked += BtnS3Buckets_Click;
            ctrlMenuLeft.BtnAzureStoragesClicked += BtnAzureStorages_Click;
            ctrlMenuLeft.BtnSftpServersClicked += BtnSftpServers_Click;
            ctrlMenuLeft.BtnEmailAccountsClicked += BtnEmailAccounts_Click;
            ctrlMenuLeft.BtnRestoreClicked += BtnRestore_Click;
            ctrlMenuLeft.BtnSettingsClicked += BtnSettings_Click;
            ctrlMenuLeft.BtnHelpClicked += BtnHelp_Click;
            ctrlMenuLeft.BtnRateClicked += BtnRate_Click;
            ctrlMenuLeft.BtnExitClicked += BtnExit_Click;

            var ctrlMenuAndContent = new StackPanel();
            ctrlMenuAndContent.Orientation = Orientation.Vertical;
            ctrlMenuAndContent.HorizontalAlignment = HorizontalAlignment.Stretch;
            ctrlMenuAndContent.VerticalAlignment = VerticalAlignment.Stretch;
            ctrlMenuAndContent.Children.Add(brdMenuTop);
            // Uses the scroll viewer when one was made, otherwise the raw content.
            ctrlMenuAndContent.Children.Add(scrollViewer ?? contentToInsert);

            pnlMainBody = new StackPanel();
            pnlMainBody.Orientation = Orientation.Horizontal;
            pnlMainBody.HorizontalAlignment = HorizontalAlignment.Stretch;
            pnlMainBody.VerticalAlignment = VerticalAlignment.Stretch;
            pnlMainBody.Children.Add(ctrlMenuLeft);
            pnlMainBody.Children.Add(ctrlMenuAndContent);

            var grid = new Grid();
            grid.HorizontalAlignment = HorizontalAlignment.Stretch;
            grid.VerticalAlignment = VerticalAlignment.Stretch;
            grid.Children.Add(pnlMainBody);

            // Both references are updated before the menu state is applied, because the Expand and
            // Collapse handlers run the size calculation that reads contentOuter.
            this.contentInner = contentToInsert;
            this.contentOuter = grid;
            base.Content = grid;
            // Calling the handler both shows or hides the controls and writes the same state back
            // to the setting.
            if (isLeftMenuVisible)
                BtnLeft_Expand(null, null);
            else
                BtnLeft_Collapse(null, null);
        }
        /// <summary>
        /// Adds one top bar button. Left margin is 30 units when hasMarginLeft is true, else 20.
        /// resName values longer than three characters are treated as resource keys; shorter ones,
        /// such as the two-character arrows, the three dots or the empty text of the spare buttons,
        /// are displayed literally.
        /// </summary>
        private CtrlHyperlinkButton BuildTopMenuItem(StackPanel parent, bool hasMarginLeft, bool isVisible, bool isEnabled, string resName, RoutedEventHandler evHandler)
        {
            var btnItem = new CtrlHyperlinkButton();
            btnItem.Margin = new Thickness(hasMarginLeft ? 30 : 20, 5, 5, 5);
            btnItem.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            btnItem.IsEnabled = isEnabled;
            btnItem.Click += evHandler;
            btnItem.Text = (resName.SafeLength() > 3) ? BakExApplication.GetLocStr(resName) : resName;
            parent.Children.Add(btnItem);
            return btnItem;
        }
        /// <summary>
        /// Null for login, logs and restore pages; otherwise the viewer that wraps contentInner.
        /// </summary>
        private ScrollViewer scrollViewer;
        #endregion content

        #region page events
        /// <summary>
        /// After UI localization: the licence check, then the licence agreement, then an update
        /// check on all but the edit pages. Login pages stop after localization.
        /// </summary>
        private void BakExPage_Loaded(object sender, RoutedEventArgs e)
        {
            UiUtil.ApplyUidWhenNonEnglish(this, UiUtil.ResLoader);
            if (this is PageLogin)
            {
                return;
            }

            // The licence is checked only when CheckLoadLicenseInfo returns true.
            // A refused licence leaves at once: the shutdown is only queued, and nothing after it may run.
            if (BakExLicensing.CheckLoadLicenseInfo() && !CheckLicenseIsOk())
                return;

            if (!Eula.HasEulaBeenAccepted(DlgEula.CurrentEulaVersion))
            {
                // A declined agreement calls the exit handler with false as sender, which skips
                // its exit confirmation prompt.
                if (!UiUtil.ShowDialog(UiUtil.GetWindow(this), new DlgEula()))
                {
                    BtnExit_Click(false, null);
                }
            }

            // Edit pages skip the update check, presumably so an update cannot close the app while
            // an item is being edited.
            if (!(this is PageEditSource || this is PageEditTask || this is PageEditList))
            {
                if (DlgUpdate.CheckForUpdates(true, false, false))
                {
                    // A true result from the update check forces exit without the tray option and
                    // without a warning.
                    DoCloseClick(true, false);
                    return;
                }
            }
        }
        /// <summary>
        /// Saves the scroll offsets for the next instance of this page type and flushes the local
        /// settings. The flag is cleared through the field because the IsPageLoaded setter accepts
        /// only true.
        /// </summary>
        private void BakExPage_Unloaded(object sender, RoutedEventArgs e)
        {
            PageData prevPageData = PageData.Get(TypeThis);
            if (scrollViewer != null)
            {
                prevPageData.ScrollHorz = scrollViewer.HorizontalOffset;
                prevPageData.ScrollVert = scrollViewer.VerticalOffset;
            }
            // The false flag matches the writes in the menu handlers; whatever they wrote is
            // persisted here.
            appSettings.Save(false);

            isPageLoaded = false;
        }
        /// <summary>
        /// Applies remembered compact modes to items found by InternalId; items with no entry keep
        /// their current mode. Requires a page type that has a compact dictionary.
        /// </summary>
        protected void RestorePageStatus(CtrlItemList itemList, bool restoreScrollPosition)
        {
            PageData prevPageData = PageData.Get(TypeThis);
            int count = itemList.ItemCount;
            for (int ii = 0; ii < count; ii++)
            {
                CtrlItemBase cb = itemList.GetItem(ii);
                bool isCompact = false;
                if (cb?.OriginalObject != null && prevPageData.DicCompact.TryGetValue(cb.OriginalObject.InternalId, out isCompact))
                    cb.SetCompactMode(isCompact);
            }
            // Scrolling is restored only on request and only when the page has a scroll viewer.
            if (restoreScrollPosition && scrollViewer != null)
            {
                scrollViewer.ScrollToHorizontalOffset(prevPageData.ScrollHorz);
                scrollViewer.ScrollToVerticalOffset(prevPageData.ScrollVert);
            }
        }
        /// <summary>
        /// Replaces the whole record with the current items, so entries for items no longer in the
        /// list are dropped. Items without an original object are skipped.
        /// </summary>
        protected void SavePageStatus(CtrlItemList itemList)
        {
            PageData prevPageData = PageData.Get(TypeThis);

            int count = itemList.ItemCount;
            prevPageData.DicCompact.Clear();
            for (int ii = 0; ii < count; ii++)
            {
                CtrlItemBase cb = itemList.GetItem(ii);
                if (cb?.OriginalObject != null) prevPageData.DicCompact[cb.OriginalObject.InternalId] = cb.IsCompactMode;
            }
        }
        /// <summary>
        /// Back is enabled exactly when Discard is not, except on the logs page, where Back keeps
        /// its own state.
        /// </summary>
        protected void CheckEnableDiscardButton()
        {
            btnDiscard.IsEnabled = HasChanges || canDiscardAlways;
            if ((this as PageLogs) == null)
                btnBack.IsEnabled = !btnDiscard.IsEnabled;
        }
        /// <summary>
        /// Runs only on the first change: once hasChanges is set, later edits return at once, so
        /// the button state is set once per edit session.
        /// </summary>
        protected void BakExPage_Changed(object sender, RoutedEventArgs e)
        {
            // Debug-only check that the page is loaded when a change arrives.
            DebugAssert.TestCode(this.IsLoaded, "ACCR");
            if (hasChanges)
                return;
            hasChanges = true;
            btnSave.FontWeight = FontWeights.Bold;
            btnSave.IsEnabled = true;
            btnDiscard.IsEnabled = true;
            if ((this as PageLogs) == null)
                btnBack.IsEnabled = !btnDiscard.IsEnabled;
        }
        #endregion page events

        #region menu
        private void BtnSources_Click(object sender, RoutedEventArgs e) => NavigateTo(typeof(PageAllSources));
        private void BtnTasks_Click(object sender, RoutedEventArgs e) => NavigateTo(typeof(PageAllTasks));
        private void BtnLists_Click(object sender, RoutedEventArgs e) => NavigateTo(typeof(PageAllLists));
        private void BtnFtpConnections_Click(object sender, RoutedEventArgs e) => NavigateTo(typeof(PageAllFtpConnections));
        private void BtnS3Buckets_Click(object sender, RoutedEventArgs e) => NavigateTo(typeof(PageAllS3Buckets));
        private void BtnAzureStorages_Click(object sender, RoutedEventArgs e) => NavigateTo(typeof(PageAllAzureStorages));
        private void BtnSftpServers_Click(object sender, RoutedEventArgs e) => NavigateTo(typeof(PageAllSftpServers));
        private void BtnEmailAccounts_Click(object sender, RoutedEventArgs e) => NavigateTo(typeof(PageAllEmailAccounts));
        private void BtnRestore_Click(object sender, RoutedEventArgs e) => NavigateTo(typeof(PageRestore));
        private void BtnSettings_Click(object sender, RoutedEventArgs e) => NavigateTo(typeof(PageSettings));
        private void BtnHelp_Click(object sender, RoutedEventArgs e) => NavigateTo(typeof(PageHelp));
        /// <summary>
        /// Queues the ratings dialog on the dispatcher without waiting for it, and hides the left
        /// menu's rate button at once.
        /// </summary>
        protected void BtnRate_Click(object sender, RoutedEventArgs e)
        {
            UiUtil.SafeGetDispatcher(this).InvokeAsync(async () => await Ratings.CheckAndShowRatingsDialogAsync(
                false, UiUtil.GetWindow(this),
                TimeSpan.Zero,
                BakExApplication.GetLocStr("App_msgLikeItContent"),
                BakExApplication.GetLocStr("App_msgRatedContent"),
                BakExApplication.GetLocStr("App_msgRatedTitle")));
            ctrlMenuLeft.HideRateButton();
        }

        /// <summary>
        /// Asks first about unsaved changes, then for exit confirmation. A bool sender chooses
        /// whether to ask: false skips the prompt. Any non-bool sender, such as a button or menu
        /// item, counts as true.
        /// </summary>
        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            if (HasChanges)
                if (!AskSaveBeforeLeaving())
                    return;
            if (sender as bool? ?? true)
                if (!UiUtil.MsgBoxYesNo(UiUtil.GetActiveWindow(this, null), BakExApplication.GetLocStr("Page_BakEx_Exit_Content"), BakExApplication.GetLocStr("Page_BakEx_Warning_Title")))
                    return;
            // Drops the pending edits before exiting so later leave checks during shutdown find
            // nothing to save.
            hasChanges = false;
            settingsCurrent = settingsOriginal;
            MainWindow mw = Application.Current?.MainWindow as MainWindow;
            if (mw != null) mw.ExitApp(null, null);
        }
        /// <summary>
        /// Unless forceExit is set, the tray option closes the main window instead of exiting.
        /// Otherwise, or with no main window, the exit path runs with showWarning as its
        /// confirmation flag.
        /// </summary>
        internal void DoCloseClick(bool forceExit, bool showWarning)
        {
            if (!forceExit && SettingsCurrent?.MoveToSysTrayOnClose == true)
            {
                MainWindow mw = Application.Current?.MainWindow as MainWindow;
                if (mw != null)
                {
                    mw.Close();
                    return;
                }
            }
            BtnExit_Click(showWarning, null);
        }
        /// <summary>
        /// Uses Hidden rather than Collapsed for the swapped arrow, so it keeps its space and the
        /// buttons after it do not shift.
        /// </summary>
        private void BtnLeft_Collapse(object sender, RoutedEventArgs e)
        {
            btnCollapse.Visibility = Visibility.Hidden;
            btnExpand.Visibility = Visibility.Visible;
            btnFloating.Visibility = Visibility.Visible;
            ctrlMenuLeft.Visibility = Visibility.Collapsed;
            // Recomputes the content size for the width freed or taken by the menu, passing null
            // arguments, so overrides of OnPageSizeChanged must accept null.
            BakExPage_SizeChanged(null, null);
            appSettings.WriteProperty<int>(prop_leftMenuState, 0,false);
        }
        private void BtnLeft_Expand(object sender, RoutedEventArgs e)
        {
            btnCollapse.Visibility = Visibility.Visible;
            btnExpand.Visibility = Visibility.Hidden;
            btnFloating.Visibility = Visibility.Hidden;
            ctrlMenuLeft.Visibility = Visibility.Visible;
            BakExPage_SizeChanged(null, null);
            appSettings.WriteProperty<int>(prop_leftMenuState, 2, false);
        }
        /// <summary>
        /// Opens a pop-up copy of the left menu at the mouse pointer while the menu is collapsed;
        /// the menu is built once and reused.
        /// </summary>
        private void BtnLeft_Floating(object sender, RoutedEventArgs e)
        {
            if (ctxMenu == null) BuildFloatingMenu();
            ctxMenu.PlacementTarget = btnFloating;
            ctxMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            ctxMenu.HorizontalOffset = 0.0;
            ctxMenu.VerticalOffset = 0.0;
            ctxMenu.IsOpen = true;
        }
        private ContextMenu ctxMenu;
        private void BuildFloatingMenu()
        {

            // Local helper: a null handler makes a pure submenu header, as used for the targets
            // group.
            MenuItem BuildFloatingMenuItem(ItemCollection parent, string resName, RoutedEventHandler evHandler)
            {
                var mnItem = new MenuItem();
                mnItem.Header = BakExApplication.GetLocStr(resName);
                if (evHandler != null)
                    mnItem.Click += evHandler;
                parent.Add(mnItem);
                return mnItem;
            }
            ctxMenu = new ContextMenu();
            BuildFloatingMenuItem(ctxMenu.Items, "Ctrl_MenuLeft_btnSources.Text", BtnSources_Click);
            BuildFloatingMenuItem(ctxMenu.Items, "Ctrl_MenuLeft_btnTasks.Text", BtnTasks_Click);
            BuildFloatingMenuItem(ctxMenu.Items, "Ctrl_MenuLeft_btnPreDefLists.Text", BtnLists_Click);
            var mitemTargetSubmenu = BuildFloatingMenuItem(ctxMenu.Items, "Ctrl_MenuLeft_btnTargets.Text", null);
            BuildFloatingMenuItem(mitemTargetSubmenu.Items, "Ctrl_MenuLeft_btnFtpConnections.Text", BtnFtpConnections_Click);
            BuildFloatingMenuItem(mitemTargetSubmenu.Items, "Ctrl_MenuLeft_btnSftpServers.Text", BtnSftpServers_Click);
            BuildFloatingMenuItem(mitemTargetSubmenu.Items, "Ctrl_MenuLeft_btnS3Buckets.Text", BtnS3Buckets_Click);
            BuildFloatingMenuItem(mitemTargetSubmenu.Items, "Ctrl_MenuLeft_btnAzureStorages.Text", BtnAzureStorages_Click);
            BuildFloatingMenuItem(mitemTargetSubmenu.Items, "Ctrl_MenuLeft_btnEmailAccounts.Text", BtnEmailAccounts_Click);
            BuildFloatingMenuItem(ctxMenu.Items, "Ctrl_MenuLeft_btnRestore.Text", BtnRestore_Click);
            BuildFloatingMenuItem(ctxMenu.Items, "Ctrl_MenuLeft_btnSettings.Text", BtnSettings_Click);
            BuildFloatingMenuItem(ctxMenu.Items, "Ctrl_MenuLeft_btnHelp.Text", BtnHelp_Click);
            // The exit item sends a MenuItem as sender, so the exit confirmation is shown.
            BuildFloatingMenuItem(ctxMenu.Items, "Ctrl_MenuLeft_btnExit.Text", BtnExit_Click);
        }
        #endregion

        #region top menu
        /// <summary>
        /// Back uses the discard path; there, a Back click without changes skips the discard
        /// confirmation.
        /// </summary>
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            BtnDiscard_Click(sender, e); //this will check if it needs save with the UI
        }
        /// <summary>
        /// After a successful save, edit pages return to their list and the logs page to the task
        /// list. Other pages stay where they are. A failed or cancelled save navigates nowhere.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!OnSave()) return;
            Type type = null;
            if (this is PageEditSource)
                type = typeof(PageAllSources);
            else if (this is PageEditTask)
                type = typeof(PageAllTasks);
            else if (this is PageEditList)
                type = typeof(PageAllLists);
            else if (this is PageLogs)
                type = typeof(PageAllTasks);
            if (type != null)
                NavigateTo(type, null, true);

        }
        private void BtnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            if (this is PageHelp ph) ph.OnSaveAs();
        }
        private void BtnContact_Click(object sender, RoutedEventArgs e)
        {
            // Opens the contact page in the default browser with the site language chosen by
            // UiUtil.
            System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo { FileName = "https://www.vendor.example/contact.html?lang=" + (UiUtil.GetSafeWebsiteLanguage()), UseShellExecute = true, Verb = "open" };
            try
            {
                System.Diagnostics.Process.Start(processStartInfo)?.Dispose();
            }
            catch (Exception ex)
            {
                // Util decides which exceptions propagate; all others are shown to the user, and
                // the click handler then returns normally.
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;
                UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
            }
        }
        private void BtnForum_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo { FileName = "https://forum.vendor.example", UseShellExecute = true, Verb = "open" };
            try
            {
                System.Diagnostics.Process.Start(processStartInfo)?.Dispose();
            }
            catch (Exception ex)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;
                UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
            }
        }
        /// <summary>
        /// OnDiscard can veto; then the user confirms unless this is Back with no changes. The page
        /// then goes to the list for edit and logs pages, or reloads itself otherwise. e must be
        /// non-null, since Handled is set on every path.
        /// </summary>
        private void BtnDiscard_Click(object sender, RoutedEventArgs e)
        {
            if (!OnDiscard())
            {
                // Marks the event handled on a veto as well, so the click does not bubble further.
                e.Handled = true;
                return;
            }

            if ((sender != btnBack) || hasChanges)
            {
                if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_BakEx_Discard_Content"), BakExApplication.GetLocStr("Page_BakEx_Warning_Title")))
                {
                    e.Handled = true;
                    return;
                }
            }

            Type type = TypeThis;
            if (this is PageEditSource)
                type = typeof(PageAllSources);
            else if (this is PageEditTask)
                type = typeof(PageAllTasks);
            else if (this is PageEditList)
                type = typeof(PageAllLists);
            else if (this is PageLogs)
                type = typeof(PageAllTasks);

            // Resets the references so the target page opens clean and NavigateTo does not ask
            // about saving.
            hasChanges = false;
            settingsCurrent = settingsOriginal;
            UpdateChangedStateAndButtons();
            NavigateTo(type, null, true);
            e.Handled = true;
        }
        /// <summary>
        /// A null resName keeps the current label, so a button can be shown or hidden without being
        /// renamed.
        /// </summary>
        private static void ShowCustomButton(CtrlHyperlinkButton btnCustom, string resName, bool isVisibile)
        {
            if (resName != null) {
                btnCustom.Text = BakExApplication.GetLocStr(resName);
            }

            btnCustom.Visibility = (isVisibile ? Visibility.Visible : Visibility.Collapsed);
        }
        protected void ShowCustomButton1(string resName, bool isVisibile = true) => ShowCustomButton(btnCustom1, resName, isVisibile);
        protected void ShowCustomButton2(string resName, bool isVisibile) => ShowCustomButton(btnCustom2, resName, isVisibile);
        protected void ShowCustomButton3(string resName, bool isVisibile) => ShowCustomButton(btnCustom3, resName, isVisibile);
        protected void ShowCustomButton4(string resName, bool isVisibile) => ShowCustomButton(btnCustom4, resName, isVisibile);
        private void BtnCustom1_Click(object sender, RoutedEventArgs e) => OnCustom1Click();
        private void BtnCustom2_Click(object sender, RoutedEventArgs e) => OnCustom2Click();
        private void BtnCustom3_Click(object sender, RoutedEventArgs e) => OnCustom3Click();
        private void BtnCustom4_Click(object sender, RoutedEventArgs e) => OnCustom4Click();
        /// <summary>
        /// Default handlers throw, so a page that shows a custom button must override the matching
        /// method.
        /// </summary>
        protected virtual void OnCustom1Click() => throw new CodeException("AARO");
        protected virtual void OnCustom2Click() => throw new CodeException("AARN");
        protected virtual void OnCustom3Click() => throw new CodeException("AARM");
        protected virtual void OnCustom4Click() => throw new CodeException("AARL");
        protected void EnableCustom1Button(bool isEnabled) => btnCustom1.IsEnabled = isEnabled;
        protected void EnableCustom2Button(bool isEnabled) => btnCustom2.IsEnabled = isEnabled;
        protected void EnableCustom3Button(bool isEnabled) => btnCustom3.IsEnabled = isEnabled;
        protected void EnableCustom4Button(bool isEnabled) => btnCustom4.IsEnabled = isEnabled;
        /// <summary>
        /// Confirms only when there are changes, then drops them and opens a new instance of the
        /// same page type.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (HasChanges)
                if (!UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_BakEx_Discard_Content"), BakExApplication.GetLocStr("Page_BakEx_Warning_Title")))
                    return;
            settingsCurrent = settingsOriginal;
            // Recomputes hasChanges from the now equal references, so OnLeave in NavigateTo finds
            // nothing to save.
            UpdateChangedStateAndButtons();
            NavigateTo(TypeThis);
        }
        protected void NavigateToDefaultStartPage() => NavigateTo(typeof(PageHelp));
        /// <summary>
        /// Creates the target page through its public parameterless constructor; a type without one
        /// leaves ci null and the call fails. param travels as navigation extra data and is read
        /// back with GetNavParameter.
        /// </summary>
        internal bool NavigateTo(Type type, object param = null, bool skipSaveOption = false)
        {
            // With skipSaveOption set, unsaved edits are dropped before OnLeave, so no save prompt
            // appears.
            if (skipSaveOption)
            {
                hasChanges = false;
                settingsCurrent = settingsOriginal;
            }
            // A false result from OnLeave, such as a cancelled prompt or a failed save, leaves the
            // page in place and returns false.
            if (OnLeave())
            {
                ConstructorInfo ci = type.GetConstructor(Type.EmptyTypes);
                object page = ci.Invoke(null);
                NavigationService.Navigate(page, param);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same as the type overload, but navigates to an existing page instance, for callers that
        /// must set it up first.
        /// </summary>
        internal bool NavigateTo(BakExPage page, object param = null, bool skipSaveOption = false)
        {
            if (skipSaveOption)
            {
                hasChanges = false;
                settingsCurrent = settingsOriginal;
            }
            if (OnLeave())
            {
                NavigationService.Navigate(page, param);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true when the licence is valid now; otherwise shows the error text returned by
        /// the licensing check first.
        /// </summary>
        protected bool CheckLicenseIsOk()
        {
            // On failure the app shuts down through the Application when there is one, and false is
            // returned. Environment.Exit is the fallback, and the throw after it is not expected to run.
            if (BakExLicensing.IsCurrentLicenseOkNow(false, out string msgError))
                return true;
            UiUtil.MsgBoxError(UiUtil.GetWindow(this), msgError);

            Application app = Application.Current;
            if (app != null)
            {
                app.Shutdown();
                return false;
            }
            Environment.Exit(1);
            throw new CodeException("ACDF");
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object GetNavParameter(NavigationEventArgs args) => args.ExtraData;

        /// <summary>
        /// Called for each frame navigation. The old page gets OnNavigatedFrom with null arguments
        /// and the new one OnNavigatedTo. A null e only notifies and forgets the last page.
        /// </summary>
        internal static void OnFrameNavigated(NavigationEventArgs e)
        {
            lock (objSyncNav)
            {
                if (e != null)
                {
                    BakExPage thisPage = e.Content as BakExPage;  // can be null
                    // The finally block records the new page even when the old page's handler
                    // throws, so a page is not notified twice.
                    try { lastNavPage?.OnNavigatedFrom(null); }
                    finally { lastNavPage = thisPage; }
                    // Runs only for BakExPage content; for other content lastNavPage becomes null.
                    thisPage?.OnNavigatedTo(e);
                }
                else
                {
                    // The field is cleared before the call, so a throwing handler still leaves no
                    // page recorded.
                    BakExPage lastPage = lastNavPage;
                    lastNavPage = null;
                    lastPage?.OnNavigatedFrom(null);
                }
            }
        }

        /// <summary>
        /// Overridable hooks called from OnFrameNavigated; OnNavigatedFrom always receives null
        /// there.
        /// </summary>
        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        #endregion top menu

        #region param shared utils (static)
        /// <summary>
        /// Validates a text box's own text; see the overload below.
        /// </summary>
        internal static bool IsUiTextOk(TextBox ctrlToSetFocus, int inclusiveMinLength, int inclusiveMaxLength, object objPropName, Action dlgShowControl = null, string strResErrMessage = null)
            => IsUiTextOk(ctrlToSetFocus, ctrlToSetFocus.Text, inclusiveMinLength, inclusiveMaxLength, objPropName, dlgShowControl, strResErrMessage);
        /// <summary>
        /// Returns true when the length is within the inclusive bounds. Otherwise it shows the
        /// control, reports an error and flashes the control. An empty strResErrMessage suppresses
        /// the message but still flashes the control.
        /// </summary>
        internal static bool IsUiTextOk(Control ctrlToSetFocus, string strToCheck, int inclusiveMinLength, int inclusiveMaxLength, object objPropName, Action dlgShowControl = null, string strResErrMessage = null)
        {
            if (Util.IsStrLenBetween(strToCheck, inclusiveMinLength, inclusiveMaxLength))
                return true;

            if (ctrlToSetFocus != null && dlgShowControl != null)
                dlgShowControl();

            // null asks for an automatic message key; any non-empty value is used as the resource
            // key.
            if (strResErrMessage == null || strResErrMessage.Length > 0)
            {
                string propName = null;
                if (objPropName is string objPropString)
                    propName = objPropString;
                else if (objPropName is TextBlock lbl)
                    propName = lbl.Text;
                else if (objPropName is CtrlHelpedTextBlock ctrlHelpedLbl)
                    propName = ctrlHelpedLbl.Text;
                else if (objPropName is CheckBox cb)
                    propName = cb.Content as string;
                else if (objPropName is CtrlHelpedCheckBox ctrlHelpedCb)
                    propName = ctrlHelpedCb.CbContent as string;
                // The label text loses spaces and a trailing colon, so a label "Name:" is reported
                // as "Name"; unknown label types give an empty name.
                propName = propName?.Trim()?.Trim(':') ?? string.Empty;
                // Bounds are formatted with group separators for the UI culture, for example 1000
                // becomes "1,000" under an English culture.
                string minLen = inclusiveMinLength.ToString("N0", CultureInfo.CurrentUICulture);
                string maxLen = inclusiveMaxLength.ToString("N0", CultureInfo.CurrentUICulture);

                // Chooses the message key: null text gives the generic invalid text; with min 3
                // and max 64, "ab" (length 2) gives too short and a 65-character text gives too
                // long.
                if (strResErrMessage == null)
                {
                    strResErrMessage = "BakEx_errInvalidString";
                    if (strToCheck != null)
                    {
                        if (strToCheck.Length < inclusiveMinLength)
                            strResErrMessage = "BakEx_errInvalidStrTooShort";
                        else if (strToCheck.Length > inclusiveMaxLength)
                            strResErrMessage = "BakEx_errInvalidStrTooLong";
                    }
                }
                // The resource string is formatted with the name, minimum and maximum.
                strResErrMessage = BakExApplication.GetLocStr(strResErrMessage, propName, minLen, maxLen);
                UiUtil.MsgBoxError(UiUtil.GetWindow(ctrlToSetFocus), strResErrMessage);
            }
            // A null control means message only, with no focus or flash.
            if (ctrlToSetFocus != null)
                SetCtrlFocus(dlgShowControl, ctrlToSetFocus, true);
            return false;
        }
        #endregion

        #region child methods
        /// <summary>
        /// Called before every navigation: true lets it proceed. With changes, the user chooses to
        /// save, discard or cancel.
        /// </summary>
        internal virtual bool OnLeave()
        {
            if (!HasChanges)
                return true;
            return AskSaveBeforeLeaving();
        }
        /// <summary>
        /// For the pages that list connections: builds every item from its editor (names checked
        /// there against the other kinds' names and the items before it, as names are unique
        /// across every kind of object in the settings) and stores the whole list in the settings.
        /// False when an editor refused its input.
        /// </summary>
        internal bool SetAllFromEditors<TItem, TCtrl>(CtrlItemList list, Func<TCtrl, Dictionary<string, bool>, TItem> build, Func<Settings, List<TItem>, Settings> setAll)
            where TItem : SettingsNamedObject where TCtrl : CtrlItemBase
        {
            // Names from all other object kinds are seeded so an editor can refuse a name already
            // used elsewhere; names of this kind are not seeded because the list is rebuilt from
            // scratch.
            var names = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var kvp in SettingsCurrent.AllObjectsByName) if (!(kvp.Value is TItem)) names[kvp.Key] = true;
            var items = new List<TItem>(list.ItemCount);
            for (int i = 0; i < list.ItemCount; ++i)
            {
                TItem item = build((TCtrl)list.GetItem(i), names);
                // The first refused editor stops the loop before the settings are touched, so a
                // failed call changes nothing.
                if (item == null)
                    return false;
                // Added after each item, so every later editor sees the names before it.
                names[item.Name] = true;
                items.Add(item);
            }
            // Goes through the property, so a new Settings object marks the page changed.
            SettingsCurrent = setAll(SettingsCurrent, items);
            return true;
        }
        /// <summary>
        /// First saves against settingsOriginal as the expected base. If that fails, the user may
        /// overwrite by saving again with null as the base. Either success makes the saved object
        /// the new original.
        /// </summary>
        internal virtual bool OnSave()
        {
            if (SettingsProvider.UpdateAndSaveSettings(settingsCurrent, settingsOriginal))
            {
                settingsOriginal = settingsCurrent;
            }
            else if (UiUtil.MsgBoxYesNo(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Page_BakEx_ConflictOverwrite_Content"), BakExApplication.GetLocStr("Page_BakEx_Warning_Title"))
                && SettingsProvider.UpdateAndSaveSettings(settingsCurrent, null))
            {
                settingsOriginal = settingsCurrent;
            }
            else
            {
                // On failure or refusal, the buttons are refreshed and false is returned; the
                // current edits stay pending.
                UpdateChangedStateAndButtons();
                return false;
            }

            UpdateChangedStateAndButtons();
            return true;
        }
        internal virtual bool OnDiscard() => true;
        /// <summary>
        /// Derives hasChanges purely from reference identity: any new Settings object counts as
        /// changed even if its values are equal.
        /// </summary>
        protected void UpdateChangedStateAndButtons()
        {
            hasChanges = !ReferenceEquals(settingsCurrent, settingsOriginal);
            btnSave.FontWeight = hasChanges ? FontWeights.Bold : FontWeights.Normal;
            btnSave.IsEnabled = hasChanges;
            btnDiscard.IsEnabled = hasChanges || canDiscardAlways;
            if ((this as PageLogs) == null)
                btnBack.IsEnabled = !btnDiscard.IsEnabled;
        }
        /// <summary>
        /// Yes saves and succeeds only if the save does; No returns true without saving, and the
        /// edits are then left behind; Cancel (null) returns false.
        /// </summary>
        private bool AskSaveBeforeLeaving()
        {
            bool? result = UiUtil.MsgBoxYesNoCancel(UiUtil.GetWindow(this), BakExApplication.GetLocStr("msgSaveChangesBeforeLeaving"));
            if (result == null)
                return false;
            if (result.Value)
                if (!OnSave())
                    return false;
            return true;
        }
        #endregion

        #region   page loaded : load controls and fill in data
        /// <summary>
        /// Can only be set to true; the assertion rejects false, and only the Unloaded handler
        /// clears the field directly.
        /// </summary>
        protected bool IsPageLoaded { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => isPageLoaded; [MethodImpl(MethodImplOptions.AggressiveInlining)] set { ShipAssert.TestCode(value, "AAEZ"); isPageLoaded = value; } }
        internal bool HasPageFinishedLoading { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => IsPageLoaded; }

        private void BakExPage_SizeChanged(object sender, SizeChangedEventArgs e) => OnPageSizeChanged(e);
        /// <summary>
        /// Sets the size of the content area, not of the whole page. Example: outer width 1000 with
        /// a visible 200-wide menu gives 800, and body height 600 minus the 31-high top bar gives
        /// 569.
        /// </summary>
        protected virtual Size OnPageSizeChanged(SizeChangedEventArgs args)
        {
            // Login pages have no frame, so the new page size is returned as is; args is null when
            // called from the menu handlers, so this path needs real arguments.
            if (isLoginPage)
                return args.NewSize;

            double leftWidth = (ctrlMenuLeft.Visibility == Visibility.Visible) ? ctrlMenuLeft.ActualWidth : 0;
            double topHeight = (brdMenuTop.Visibility == Visibility.Visible) ? brdMenuTop.ActualHeight : 0;
            double contentWidth = contentOuter.ActualWidth - leftWidth;
            double contentHeight = pnlMainBody.ActualHeight - topHeight;
            // Width and height are fixed through min and max too, because the surrounding stack
            // panels offer unlimited space in their stacking direction, and without a fixed size
            // the viewer would grow to its content and never scroll.
            if (scrollViewer != null)
            {
                // Sizes of zero or less, as seen before the first layout pass, are skipped so
                // earlier values stay.
                if (contentWidth > 0)
                    scrollViewer.Width = scrollViewer.MinWidth = scrollViewer.MaxWidth = contentWidth;
                if (contentHeight > 0)
                    scrollViewer.Height = scrollViewer.MinHeight = scrollViewer.MaxHeight = contentHeight;
            }
            else
            {
                // Pages without a scroll viewer get the fixed size on their own content, which
                // must handle overflow itself.
                if (contentWidth > 0)
                    contentInner.Width = contentInner.MinWidth = contentInner.MaxWidth = contentWidth;
                if (contentHeight > 0)
                    contentInner.Height = contentInner.MinHeight = contentInner.MaxHeight = contentHeight;
            }
            // Returns the computed area, which can be zero or negative before layout, so overrides
            // can size their own parts from it.
            return new Size(contentWidth, contentHeight);
        }
        #endregion

    }
}
