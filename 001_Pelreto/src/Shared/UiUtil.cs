/*
 * WPF helpers shared by the application's windows and pages. GetActiveWindow picks a dialog owner
 * by building an ownership tree of the loaded windows and returning the most deeply owned one.
 * When no window is loaded, it falls back to the window of a given control or page and then to the
 * main window. The message-box wrappers and ShowDialog use it whenever no owner is passed, and
 * then hand off to DlgMessageBox. Other helpers walk the logical or visual tree, localise controls
 * from a ResourceManager by their Uid, and choose a dispatcher with fallbacks. They also run
 * actions on a dispatcher thread, either inline, with bounded waiting, or without waiting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Pelreto.BackupExpert;
using Pelreto.BackupExpert.Pages;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Threading;
using IoPath = System.IO.Path;
using Properties = Pelreto.BackupExpert.Properties;
//---------------------------------------------------------------------------------------------------------------------
namespace Pelreto.Shared
{
    internal static class UiUtil
    {
        #region Constants
        //-------------------------------------------------------------------------------------------------------------
        // word "Standard+" prior to any "Res_" means that the resource value must not have the ellipsis character
        internal const string Res_Standard_Yes = "Shared_Standard_Yes";
        internal const string Res_Standard_No = "Shared_Standard_No";
        internal const string Res_Standard_Cancel = "Shared_Standard_Cancel";
        internal const string Res_Standard_Close = "Shared_Standard_Close";
        internal const string Res_Standard_OK = "Shared_Standard_OK";
        /// <summary>
        /// XAML namespace URIs; they must match exactly, character for character, for a XAML parser
        /// to resolve the elements.
        /// </summary>
        internal const string XamlNamespace_Default = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        internal const string XamlNamespace_x = "http://schemas.microsoft.com/winfx/2006/xaml";
        /// <summary>
        /// Attribute text built from the namespace constants. XamlRootParagraphOpenTag joins both
        /// attributes into one opening Paragraph tag.
        /// </summary>
        internal const string XamlNamespaceAttr_Default = @"xmlns=""" + XamlNamespace_Default + "\"";
        internal const string XamlNamespaceAttr_x = @"xmlns:x=""" + XamlNamespace_x + "\"";
        // pay attention to the attribute KEY (it's case-sensitive)!
        internal const string XamlRootParagraphOpenTag =
            @"<Paragraph" + " " + XamlNamespaceAttr_Default + " " + XamlNamespaceAttr_x + ">";
        internal const string StyleName_Header = "HeaderTextBlockStyle";
        internal const string StyleName_Caption = "CaptionTextBlockStyle";
        #endregion Constants
        //-------------------------------------------------------------------------------------------------------------
        private static volatile ResourceManager resLoader;
        //-------------------------------------------------------------------------------------------------------------
        private static Control GetFirstControl(object content)
        {
            // Depth-first search for the first Control in content. A Panel is searched through its
            // Children, a Border through its Child, and a UIElementCollection item by item.
            // Anything else, including plain text or null, yields null. Example: a Grid holding a
            // TextBlock and then a Button returns the Button, because TextBlock is not a Control.
            if (content == null)
            {
                return null;
            }
            // Control is tested first, so any Control, including one that hosts content, is
            // returned itself without looking inside it.
            var ctrl = content as Control;
            if (ctrl != null)
            {
                return ctrl;
            }
            var panel = content as Panel;
            if (panel != null)
            {
                // panel.Children is a UIElementCollection, so the recursive call lands in the last
                // branch below.
                var ctrl2 = GetFirstControl(panel.Children);
                if (ctrl2 != null)
                {
                    return ctrl2;
                }
            }
            else
            {
                var border = content as Border;
                if (border != null)
                {
                    var ctrl2 = GetFirstControl(border.Child);
                    if (ctrl2 != null)
                    {
                        return ctrl2;
                    }
                }
                else
                {
                    var contentCtrl = content as ContentControl;
                    if (contentCtrl != null)
                    {
                        var ctrl2 = GetFirstControl(contentCtrl.Content);
                        if (ctrl2 != null)
                        {
                            return ctrl2;
                        }
                    }
                    else
                    {
                        var c = content as UIElementCollection;
                        if (c != null)
                        {
                            int I = c.Count;
                            // The first match in child order wins, and later children are not
                            // visited.
                            for (int i = 0; i < I; i = unchecked(i + 1))
                            {
                                var ctrl2 = GetFirstControl(c[i]);
                                if (ctrl2 != null)
                                {
                                    return ctrl2;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static Window GetActiveWindow(Page page = null, Control control = null)
        {
            // At most one of page and control may be given; both are used only when no loaded
            // window exists.
            ShipAssert.TestCode(page == null || control == null, "ABSJ");
            var app = Application.Current;
            // Without a running Application there are no windows to choose from, so null is
            // returned.
            if (app == null)
            {
                return null;
            }
            // Transforming the simple List<Window> structure into a List<Wnd> structure
            var list = new List<Wnd>(/*capacity*/8);
            {
                WindowCollection wndCollection = app.Windows;
                int I = wndCollection.Count;
                for (int i = 0; i < I; i = unchecked(i + 1))
                {
                    Window window = wndCollection[i];
                    // Only loaded windows are ranked.
                    if (!window.IsLoaded)
                    {
                        // Ignore unloaded windows
                        continue;
                    }
                    // A design-time adorner window, matched by its full type name, is excluded so
                    // it is never chosen as an owner.
                    if (window.GetType().FullName.Equals(
                            "Microsoft.VisualStudio.DesignTools.WpfTap.WpfVisualTreeService.Adorners.AdornerWindow"))
                    {
                        // Ignore this window type
                        continue;
                    }
                    list.Add(new Wnd(window));
                }
            }
            if (list.Count > 0)
            {
                // A single loaded window needs no ranking.
                if (list.Count == 1)
                {
                    return list[0/*index*/].Window;
                }
                // Determine parent-child relations
                {
                    // Each pair of windows is compared once, in both directions, to record each
                    // window's owner as an index into list. A window keeps Parent -1 when its
                    // owner is not in the list, for example because the owner is not loaded.
                    int J = list.Count - 1;
                    for (int j = 0; j < J; j = unchecked(j + 1))
                    {
                        Wnd w1 = list[j/*index*/];
                        int K = list.Count;
                        for (int k = j + 1; k < K; k = unchecked(k + 1))
                        {
                            Wnd w2 = list[k/*index*/];
                            // Only a window without a recorded owner is tested. Once w2's owner is
                            // found to be w1, the reverse test for this pair is skipped.
                            if (w2.Parent < 0)
                            {
                                // otherwise there's nothing to do
                                if (w2.Window.Owner == w1.Window)
                                {
                                    list[k/*index*/] = w2.SetParent(j);
                                    continue;
                                }
                            }
                            if (w1.Parent < 0 && w1.Window.Owner == w2.Window)
                            {
                                // Both w1 and its list slot are updated, so later k iterations see
                                // its Parent set and stop testing it.
                                list[j/*index*/] = w1 = w1.SetParent(k);
                            }
                        }
                    }
                }
                // Set the level of the windows hierarchically to clean up "rogue" windows
                {
                    // Levels spread from roots downward. A window without a found owner gets level
                    // 1, and an owned window gets its owner's level plus one once that level is
                    // known; the loop repeats until a pass changes nothing. Example: Main at index
                    // 0 has no owner, Confirm at index 1 is owned by Options, and Options at index
                    // 2 is owned by Main. The first pass sets Main to 1 and Options to 2, and
                    // Confirm gets 3 only on the second pass. A window left at level 0 would sort
                    // first.
                    bool changed = true;
                    while (changed)
                    {
                        changed = false;
                        int J = list.Count;
                        for (int j = 0; j < J; j = unchecked(j + 1))
                        {
                            Wnd wnd = list[j/*index*/];
                            if (wnd.Level > 0)
                            {
                                continue;
                            }
                            if (wnd.Parent < 0)
                            {
                                list[j/*index*/] = wnd.SetLevel(1);
                                changed = true;
                                continue;
                            }
                            // wnd.Parent indexes the list as built above; the list is not
                            // reordered until after this loop, so the indices stay valid.
                            int plevel = list[wnd.Parent].Level;
                            if (plevel > 0)
                            {
                                list[j/*index*/] = wnd.SetLevel(plevel + 1);
                                changed = true;
                            }
                        }
                    }
                }
                // Sort the windows by Level and IsLoaded
                list.Sort(
                    delegate (Wnd w1, Wnd w2)
                    {
                        // Ascending order by Level and then IsLoaded puts the most deeply owned
                        // window last. List.Sort is not stable, so among several windows at the
                        // deepest level, the one returned does not follow their order in
                        // Application.Windows.
                        return w1.CompareTo(w2);
                    });
                // Returns the deepest window in an ownership chain, such as Confirm in the example
                // above.
                return list[list.Count - 1/*index*/].Window;
            }
            // Reached only when no loaded window exists. The control's window is tried first, then
            // the window holding the page's first Control, then Application.MainWindow, which may
            // be null.
            Window w = control != null ? GetWindow(control) : null;
            if (w == null)
            {
                w = page != null ? GetWindow(page) : null;
                if (w == null)
                {
                    w = app.MainWindow;
                }
            }
            return w;
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static Window GetWindow(this Control ctrl)
        {
            // A null control short-circuits to null instead of calling Window.GetWindow.
            return ctrl == null ? null : Window.GetWindow(ctrl);
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static Window GetWindow(this Page page)
        {
            // Finds the window through the first Control inside the page's content, so a page
            // holding no Control gives null. page must be non-null because its Content is read
            // unconditionally.
            return GetWindow(GetFirstControl(page.Content));
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static Page GetPage(this Control ctrl)
        {
            // Walks the logical Parent chain upward, starting from the control's parent, so the
            // control itself is never returned. The walk ends with null at the root or at a parent
            // that is not a FrameworkElement, and ctrl must be non-null.
            FrameworkElement Element = ctrl;
            while (true)
            {
                var parent = Element.Parent as FrameworkElement;
                if (parent == null)
                {
                    return null;
                }
                var p = parent as Page;
                if (p != null)
                {
                    return p;
                }
                Element = parent;
            }
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static T GetParent<T>(this Control ctrl) where T : FrameworkElement
        {
            // Same upward walk as GetPage, but for the first ancestor of type T; a ctrl that is
            // itself a T is not returned.
            FrameworkElement Element = ctrl;
            while (true)
            {
                var parent = Element.Parent as FrameworkElement;
                if (parent == null)
                {
                    return default(T);
                }
                var p = parent as T;
                if (p != null)
                {
                    return p;
                }
                Element = parent;
            }
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static bool ShowDialog(Window owner, Window dlg)
        {
            dlg.Owner = owner ?? GetActiveWindow();
            dlg.ShowDialog();
            // DialogResult stays null when the dialog closes without setting it, and that case is
            // reported as false.
            return dlg.DialogResult.GetValueOrDefault();
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static bool? MsgBoxYesNoCancel(Window owner, string content, string subtitle)
        {
            if (owner == null)
            {
                // Without an explicit owner, the window picked by GetActiveWindow becomes the
                // owner. Its Title, or empty text if there is no owner, becomes the message box
                // title.
                owner = GetActiveWindow();
            }
            // Cancel is the default button, and the nullable result from DlgMessageBox is passed
            // through unchanged.
            return ShowMsgBox(
                owner,
                content,
                owner?.Title ?? string.Empty,
                subtitle ?? string.Empty,
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question,
                MessageBoxResult.Cancel);
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static bool MsgBoxYesNo(Window owner, string content, string subtitle)
        {
            if (owner == null)
            {
                owner = GetActiveWindow();
            }
            var ret = ShowMsgBox(
                owner,
                content,
                owner?.Title ?? string.Empty,
                subtitle ?? string.Empty,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            // A null result from DlgMessageBox counts as No.
            return ret.GetValueOrDefault(false);
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static void MsgBoxSimple(
            Window owner,
            string content,
            string subtitle,
            bool isWarning,
            bool isError)
        {
            // Warning and error must not both be set; if they were, the icon choice below would
            // pick Warning.
            ShipAssert.TestCode(!isWarning || !isError, "ABOI");
            if (owner == null)
            {
                owner = GetActiveWindow();
            }
            // The MsgBoxOk, MsgBoxWarning and MsgBoxError overloads fill subtitle from their title
            // parameter, so that text appears as the subtitle. The dialog title always comes from
            // the owner window.
            ShowMsgBox(
                owner,
                content,
                owner?.Title ?? string.Empty,
                subtitle ?? string.Empty,
                MessageBoxButton.OK,
                isWarning ? MessageBoxImage.Warning : (isError ? MessageBoxImage.Error : MessageBoxImage.Information),
                MessageBoxResult.OK);
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool? MsgBoxYesNoCancel(Window owner, string content)
        {
            return MsgBoxYesNoCancel(owner, content, null);
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool MsgBoxYesNo(Window owner, string content)
        {
            return MsgBoxYesNo(owner, content, null);
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void MsgBoxOk(Window owner, string content)
        {
            MsgBoxOk(owner, content, null);
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void MsgBoxOk(Window owner, string content, string title)
        {
            MsgBoxSimple(owner, content, title, false, false);
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void MsgBoxWarning(Window owner, string content)
        {
            MsgBoxWarning(owner, content, null);
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void MsgBoxWarning(Window owner, string content, string title)
        {
            MsgBoxSimple(owner, content, title, true, false);
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void MsgBoxError(Window owner, string content)
        {
            MsgBoxError(owner, content, null);
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void MsgBoxError(Window owner, string content, string title)
        {
            MsgBoxSimple(owner, content, title, false, true);
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void MsgBoxException(Window owner, Exception ex, string title = null)
        {
            string message = null;
            // Messages of UserException and ContentException are shown as they are. Any other
            // exception gets its type name appended, for example "Access is denied.
            // (UnauthorizedAccessException)".
            if (ex is UserException || ex is ContentException)
            {
                message = ex.Message;
            }
            else
            {
                message = ex.Message + " (" + ex.GetType().Name + ")";
            }
            MsgBoxError(owner, message, title);
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static Dispatcher SafeGetDispatcher()
        {
            return SafeGetDispatcher(null);
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static Dispatcher SafeGetDispatcher(this DispatcherObject dobj)
        {
            // Each lookup is tried in turn. An exception in one is swallowed unless the helper
            // asks for a rethrow, and then the next, simpler lookup is tried.
            try
            {
                Dispatcher result = dobj?.Dispatcher;
                if (result == null)
                {
                    // The order is the object's own dispatcher, then the application's, then
                    // Dispatcher.CurrentDispatcher, which creates a dispatcher for the calling
                    // thread when it has none.
                    result = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
                }
                return result;
            }
            catch (Exception ex1)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex1))
                {
                    throw;
                }
            }
            try
            {
                return Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            }
            catch (Exception ex2)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex2))
                {
                    throw;
                }
            }
            try
            {
                return Dispatcher.CurrentDispatcher;
            }
            catch (Exception ex3)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex3))
                {
                    throw;
                }
            }
            // Reached only when all three lookups threw exceptions that were swallowed.
            throw new CodeException("ABPK");
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static T FindVisualChild<T>(DependencyObject current) where T : DependencyObject
        {
            // Depth-first preorder search of the visual tree below current; current itself is
            // never returned. Example: if the first child is a Border containing a ScrollViewer
            // and the second child is a ScrollViewer, FindVisualChild<ScrollViewer> returns the
            // one inside the Border.
            if (current == null)
            {
                return default(T);
            }
            int childCount = VisualTreeHelper.GetChildrenCount(current);
            for (int i = 0; i < childCount; i = unchecked(i + 1))
            {
                DependencyObject child = VisualTreeHelper.GetChild(current, i);
                if (child is T)
                {
                    return (T)child;
                }
                T result = FindVisualChild<T>(child);
                if (result != null)
                {
                    return result;
                }
            }
            return default(T);
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static void ApplyUidWhenNonEnglish(DependencyObject current, ResourceManager rm)
        {
            // Skips localisation when the default UI culture of new threads is English. When that
            // culture is null, the comparison fails and localisation runs.
            if (String.Equals(
                    CultureInfo.DefaultThreadCurrentUICulture?.TwoLetterISOLanguageName,
                    "en",
                    StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            ApplyUid(current, rm);
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static string GetSafeWebsiteLanguage()
        {
            // Only Romanian is passed through; every other culture, or an unset one, yields "en".
            if (String.Equals(
                    CultureInfo.DefaultThreadCurrentUICulture?.TwoLetterISOLanguageName,
                    "ro",
                    StringComparison.InvariantCultureIgnoreCase))
            {
                return "ro";
            }
            return "en";
        }
        //-------------------------------------------------------------------------------------------------------------
        private static void ApplyUid(DependencyObject current, ResourceManager rm)
        {
            // Walks the whole visual tree below current. For each child with a non-empty Uid, it
            // looks up a resource named by the Uid plus a property suffix, passes it through
            // FixAppString, and assigns it to the matching property.
            if (current == null)
            {
                return;
            }
            // See http://msdn.microsoft.com/en-us/library/bb613546(v=vs.110).aspx
            // See https://developer.microsoft.com/en-us/Office/blogs/localization-and-globalization-in-office-web-add-ins/
            // Note: the highest level of specificity within a partiular culture is controlled by resource file suffixes.
            // Note: There is no CultureInfo.CurrentUICulture at this moment; it's thread-local. Use .DefaultThreadCurrentUICulture instead.
            int childCount = VisualTreeHelper.GetChildrenCount(current);
            for (int i = 0; i < childCount; i = unchecked(i + 1))
            {
                DependencyObject child = VisualTreeHelper.GetChild(current, i);
                string uidValue = (child as UIElement)?.Uid;
                string localized = null;
                // Example: a Button with Uid "StartButton" reads the resource
                // "StartButton.Content". A missing resource returns null and leaves the XAML value
                // in place.
                if (!String.IsNullOrEmpty(uidValue))
                {
                    // Type tests run in order, and only the first matching branch runs.
                    // CtrlHelpedCheckBox uses the ".CbContent" key and sets CbContent.
                    var txt = child as TextBlock;
                    if (txt != null)
                    {
                        localized = rm.GetString(uidValue + ".Text");
                        if (localized != null)
                        {
                            txt.Text = BakExAppBuild.FixAppString(localized, false);
                        }
                    }
                    else
                    {
                        var chk = child as CheckBox;
                        if (chk != null)
                        {
                            localized = rm.GetString(uidValue + ".Content");
                            if (localized != null)
                            {
                                chk.Content = BakExAppBuild.FixAppString(localized, false);
                            }
                        }
                        else
                        {
                            var btn = child as Button;
                            if (btn != null)
                            {
                                localized = rm.GetString(uidValue + ".Content");
                                if (localized != null)
                                {
                                    btn.Content = BakExAppBuild.FixAppString(localized, false);
                                }
                            }
                            else
                            {
                                var helpedTextBlock = child as CtrlHelpedTextBlock;
                                if (helpedTextBlock != null)
                                {
                                    localized = rm.GetString(uidValue + ".Text");
                                    if (localized != null)
                                    {
                                        helpedTextBlock.Text = BakExAppBuild.FixAppString(localized, false);
                                    }
                                }
                                else
                                {
                                    var helpedCheckBox = child as CtrlHelpedCheckBox;
                                    if (helpedCheckBox != null)
                                    {
                                        localized = rm.GetString(uidValue + ".CbContent");
                                        if (localized != null)
                                        {
                                            helpedCheckBox.CbContent = BakExAppBuild.FixAppString(localized, false);
                                        }
                                    }
                                    else
                                    {
                                        var hyperlinkButton = child as CtrlHyperlinkButton;
                                        if (hyperlinkButton != null)
                                        {
                                            localized = rm.GetString(uidValue + ".Text");
                                            if (localized != null)
                                            {
                                                hyperlinkButton.Text = BakExAppBuild.FixAppString(localized, false);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The recursion runs for every child, localised or not, so nested controls are
                // reached too.
                ApplyUid(child, rm);
            }
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static ResourceManager ResLoader
        {
            get
            {
                // Lazy initialisation through a volatile field. The barrier keeps the read of the
                // resource manager ordered before the field is published, and two threads racing
                // here may both read Resources.ResourceManager and both store it.
                var t = resLoader;
                if (t == null)
                {
                    t = Pelreto.BackupExpert.Properties.Resources.ResourceManager;
                    Thread.MemoryBarrier();
                    resLoader = t;
                }
                return t;
            }
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static void ResetResourceManager()
        {
            // Clearing the cache and reading ResLoader again makes the field hold whatever
            // Resources.ResourceManager returns now.
            resLoader = null;
            var rm = ResLoader;
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static string GetPackageUniqueSuffixForKernelObjects()
        {
            // Fixed constant: every call, in every process running this build, returns the same
            // text.
            return "C0362E059D5F4FFE9A5CE20BB71EBD38";
        }
        //-------------------------------------------------------------------------------------------------------------
        private static bool? ShowMsgBox(
            Window owner,
            string content,
            string title,
            string subtitle,
            MessageBoxButton button,
            MessageBoxImage image,
            MessageBoxResult defaultButton)
        {
            // All message-box helpers end up here, passing their arguments to DlgMessageBox
            // unchanged.
            return DlgMessageBox.Show(owner, content, title, subtitle, button, image, defaultButton);
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static void InvokeOnDispatcherIfNeeded(Dispatcher dispatcher, Action action)
        {
            // copied from https://docs.microsoft.com/en-us/dotnet/api/system.windows.threading.dispatcher.invokeasync?redirectedfrom=MSDN&view=net-5.0#System_Windows_Threading_Dispatcher_InvokeAsync_System_Action_System_Windows_Threading_DispatcherPriority_System_Threading_CancellationToken_
            if (dispatcher.Thread.ManagedThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                // On the dispatcher's own thread, the action runs inline, since waiting for a
                // queued operation there would wait on work that can only start after this call
                // returns.
                action.Invoke();
            }
            else
            {
                // From another thread, the action is queued and awaited for at most 700 ms.
                // Completed or Aborted both end the call, so an aborted action is not reported to
                // the caller.
                var dispOper = dispatcher.InvokeAsync(action);
                var dispOperStatus = dispOper.Wait(TimeSpan.FromMilliseconds(700));
                if (dispOperStatus == DispatcherOperationStatus.Completed ||
                    dispOperStatus == DispatcherOperationStatus.Aborted)
                {
                    return;
                }
                // Then the operation's task gets up to 1000 ms more, about 1.7 s in total before
                // any UI appears.
                if (dispOper.Task.Wait(1000))
                {
                    return;
                }
                // take ownership to allow enabled UI and creation of new Dispatherframe
                dispatcher.InvokeAsync(() =>
                {
                    // If the action is still unfinished, a progress dialog for its task is shown
                    // through the dispatcher. The outer Wait blocks the calling thread until that
                    // dialog call returns.
                    DlgTaskProgress.Show(GetActiveWindow(), dispOper.Task, null, null, 0);
                }).Wait();
            }
        }
        //-------------------------------------------------------------------------------------------------------------
        internal static void ScheduleRunOnDispatcherAndDontWait(Dispatcher dispatcher, Action action)
        {
            // copied from https://docs.microsoft.com/en-us/dotnet/api/system.windows.threading.dispatcher.invokeasync?redirectedfrom=MSDN&view=net-5.0#System_Windows_Threading_Dispatcher_InvokeAsync_System_Action_System_Windows_Threading_DispatcherPriority_System_Threading_CancellationToken_
            dispatcher.BeginInvoke(action);
        }
        #region Private Structs
        //-------------------------------------------------------------------------------------------------------------
        private struct Wnd : IComparable<Wnd>
        {
            // Immutable for safety
            internal readonly Window Window;
            /// <summary>
            /// 0 means not yet assigned. GetActiveWindow gives windows without a found owner 1, and
            /// each owned window its owner's level plus one.
            /// </summary>
            internal readonly int Level; // starts at 1
            /// <summary>
            /// Index of the owner window in GetActiveWindow's list, or -1 when no owner was found
            /// in that list.
            /// </summary>
            internal readonly int Parent; // starts at 0
            //---------------------------------------------------------------------------------------------------------
            private Wnd(Window _window, int _level, int _parent)
            {
                Window = _window;
                Level = _level;
                Parent = _parent;
            }
            //---------------------------------------------------------------------------------------------------------
            internal Wnd(Window _window)
                : this(_window, 0, -1)
            {
            }
            //---------------------------------------------------------------------------------------------------------
            internal Wnd SetParent(int _parent)
            {
                // Returns a modified copy. The caller must store it back into the list, because
                // reading a struct from a List indexer yields a copy.
                return new Wnd(Window, Level, _parent);
            }
            //---------------------------------------------------------------------------------------------------------
            internal Wnd SetLevel(int _level)
            {
                return new Wnd(Window, _level, Parent);
            }
            //---------------------------------------------------------------------------------------------------------
            public int CompareTo(Wnd other)
            {
                // The less aggressive sorting rule must be first
                int c = Level.CompareTo(other.Level);
                // Ties on Level fall back to IsLoaded, with false ordered before true.
                if (c == 0)
                {
                    c = Window.IsLoaded.CompareTo(other.Window.IsLoaded);
                }
                return c;
            }
            //---------------------------------------------------------------------------------------------------------
        }
        #endregion Private Structs
    }
}
//---------------------------------------------------------------------------------------------------------------------
