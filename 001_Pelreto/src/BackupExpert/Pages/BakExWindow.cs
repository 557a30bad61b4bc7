/*
 * Provides a base WPF window that replaces the system title bar with a custom header control and
 * places the derived window's content inside a two-row grid under a scale transform. Content set
 * through the hidden Content property, or fixed up by InitializeBakExWnd, goes through
 * BuildContent. BuildContent installs a WindowChrome, creates the header, wires its minimize,
 * maximize, normalize and close events, and keeps both the inner and outer elements. The Loaded
 * and StateChanged handlers keep the header buttons and the window border in step with
 * WindowState. A static, lock-guarded cache hands out bitmap images by name from the Images
 * folder.
 */
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Controls.Ribbon;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Controls.Primitives;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using Renci.SshNet;
using WF = System.Windows.Forms;
using Microsoft.AppCenter.Crashes;
using System.Security.Policy;
using System.Windows.Media.Animation;
using Microsoft.AppCenter.Analytics;

namespace Pelreto.BackupExpert.Pages
{
    public class BakExWindow : Window
    {
        internal static volatile Cursor cursorWait = null;

        /// <summary>
        /// Lock to keep from concurrent navigations to different windows
        /// </summary>
        internal static volatile object objSyncNav = new object();

        /// <summary>
        /// Last navigated window
        /// </summary>
        internal static volatile BakExWindow lastNavPage = null;

        private const string prop_leftMenuState = "leftMenuState";
        private CtrlHeader ctrlHeader = null;
        private DockPanel contentOuter = null;
        private FrameworkElement contentInner = null;
        private readonly AppLocalSettings appSettings = App.AppSettLocal;

        /// <summary>
        /// Constructor
        /// </summary>
        public BakExWindow()
        {
            Thread.MemoryBarrier();
            // Loaded uses ctrlHeader without a null check, so derived windows must have built the
            // content before the window loads, either through InitializeBakExWnd or by setting
            // Content.
            Loaded += this.BakExWindow_Loaded;

            StateChanged += this.BakExWindow_StateChanged;
        }

        /// <summary>
        /// To be called from derived class after everything else has been prepared for the window.
        /// This will wrap the main content within a custom header, with a transform.
        /// </summary>
        protected void InitializeBakExWnd()
        {
            // Runs first so the header exists before anything else touches it.
            FixContent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // MainWindow always gets this title; other windows get it only when their title is
            // empty.
            if ((this is MainWindow) || string.IsNullOrEmpty(this.Title))
                this.Title = "SoldaVex Server";

            BakExResources.SetDeepColorsDlg(this);
        }

        private void BakExWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UiUtil.ApplyUidWhenNonEnglish(this, UiUtil.ResLoader);

            ResizeMode mode = this.ResizeMode;

            // These flags replace the provisional (true, true) set in BuildContent. The first flag
            // is true only for MainWindow, and the second is true for CanResize or
            // CanResizeWithGrip.
            this.ctrlHeader.SetCanResize(this is MainWindow, (mode == ResizeMode.CanResize) || (mode == ResizeMode.CanResizeWithGrip), this.WindowState);
            // StateChanged does not fire for the initial state, so it is invoked by hand to set
            // the starting border and header look.
            BakExWindow_StateChanged(null, null);
        }

        internal string Subtitle
        {
            set
            {
                // Throws if BuildContent has not yet created the header.
                this.ctrlHeader.Subtitle = value;
            }
        }

        private void BakExWindow_StateChanged(object sender, EventArgs e)
        {
            WindowState wndState = this.WindowState;
            SetWindowBorder(wndState);

            // The null-conditional covers state changes that happen before the content, and so the
            // header, has been built.
            this.ctrlHeader?.ApplyWindowState(wndState);
        }

        #region Window override

        /// <summary>
        /// When the content is set, build the wrapper around it.
        /// </summary>
        public new Object Content
        {
            get { return base.Content; }
            // Assigning through a Window-typed reference bypasses this setter and sets the raw
            // content, which FixContent later detects. A value that is not a FrameworkElement
            // fails this cast, and a null value fails the assert in BuildContent.
            set { BuildContent((FrameworkElement)value); }
        }

        /// <summary>
        /// Fix content if missing.  Important is that it builds up the custom header.
        /// </summary>
        protected void FixContent()
        {
            // A mismatch means the content was set directly on the base, for example from XAML. It
            // is detached first because WPF will not add an element that is still the logical
            // child of the window to the grid.
            if (this.Content != this.contentOuter)
            {
                FrameworkElement contentTemp = (FrameworkElement)this.Content;
                base.Content = null;
                BuildContent(contentTemp);
            }
            else if (this.contentInner != null)
                BuildContent(this.contentInner);
        }

        private void BuildContent(FrameworkElement contentToInsert)
        {
            ShipAssert.TestCode(contentToInsert != null, "ABQM");

            // Passing the same element again does nothing. A different element gets a fresh
            // chrome, header and wrapper.
            if (this.contentInner != contentToInsert)
            {
                contentToInsert.SetValue(Grid.RowProperty, 1);

                // Zero glass frame and no Aero buttons leave the whole surface to the custom
                // header. The caption height follows the header scale so that area drags the
                // window.
                WindowChrome chrome = new WindowChrome
                {
                    GlassFrameThickness = new Thickness(0d),
                    CornerRadius = new CornerRadius(0d),
                    UseAeroCaptionButtons = false,
                    CaptionHeight = BakExPage.UiScaleFactor_Header
                };

                WindowChrome.SetWindowChrome(this, chrome);

                this.ctrlHeader = new CtrlHeader();

                this.ctrlHeader.SetCanResize(true, true, WindowState);
                this.ctrlHeader.SetValue(Grid.RowProperty, 0);
                ctrlHeader.MinimizeClicked += this.BtnMinimize_Click;
                ctrlHeader.MaximizeClicked += this.BtnMaximize_Click;
                ctrlHeader.NormalizeClicked += this.BtnNormalize_Click;
                ctrlHeader.CloseClicked += this.BtnClose_Click;

                Grid grid = new Grid()
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch
                };

                RowDefinition row0 = new RowDefinition(), row1 = new RowDefinition();

                // Row 0 is a fixed 54 units for the header, and row 1 takes all remaining space
                // for the content.
                row0.Height = new GridLength(54);
                row1.Height = new GridLength(1, GridUnitType.Star);
                grid.RowDefinitions.Add(row0);
                grid.RowDefinitions.Add(row1);

                grid.Children.Add(this.ctrlHeader);
                grid.Children.Add(contentToInsert);

                // A null UiScaleFactor means 1, which is unscaled; a value of 1.25 draws
                // everything at 125% from the top-left corner.
                ScaleTransform scaler = new ScaleTransform() { CenterX = 0.0, CenterY = 0.0, ScaleX = (BakExPage.UiScaleFactor ?? 1), ScaleY = (BakExPage.UiScaleFactor ?? 1) };

                DockPanel outer = new DockPanel();
                outer.Children.Add(grid);
                // It is a layout transform, so measuring and arranging use the scaled size and the
                // window sizes to fit it.
                outer.SetValue(LayoutTransformProperty, scaler);

                this.contentInner = contentToInsert;
                this.contentOuter = outer;

                base.Content = outer;
            }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            // The header switches immediately, and StateChanged applies the same state again once
            // WindowState changes.
            this.ctrlHeader.ApplyWindowState(WindowState.Maximized);
            SetWindowState(WindowState.Maximized);
        }

        private void BtnNormalize_Click(object sender, RoutedEventArgs e)
        {
            this.ctrlHeader.ApplyWindowState(WindowState.Normal);
            SetWindowState(WindowState.Normal);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // A Frame hosting a BakExPage lets the page handle closing. Otherwise MainWindow runs
            // its exit path, and any other window simply closes.
            BakExPage page = (this.contentInner as Frame)?.Content as BakExPage;

            if (page != null)
                page.DoCloseClick(false, true);
            else if (this is MainWindow mainWnd)
                mainWnd.ExitApp(null, null);
            else
                Close();
        }

        /// <summary>
        /// The scale transform is held in the contentOuter.  When that changes, update it.
        /// </summary>
        internal void OnScaleChanged(double scale)
        {
            // Replaces the whole transform with its centre at 0,0. This requires BuildContent to
            // have created contentOuter.
            this.contentOuter.LayoutTransform = new ScaleTransform(scale, scale);
        }

        private void SetWindowState(WindowState state)
        {
            SetWindowBorder(state);
            WindowState = state;
        }

        private void SetWindowBorder(WindowState state)
        {
            // A minimized window keeps whatever border it had.
            if (state == WindowState.Maximized)
                this.BorderThickness = new Thickness(8);
            else if (state == WindowState.Normal)
                this.BorderThickness = new Thickness(1);
        }

        #endregion

        private static readonly object objImagesSync = new object();
        /// <summary>
        /// Keys are compared with the Windows path comparer, so names differing only in the ways
        /// that comparer ignores share an entry.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> dicImages = new Dictionary<string, BitmapImage>(41, PathUtils.WindowsComparer);

        internal static BitmapImage GetImage(string imageName)
        {
            BitmapImage img;

            // The lock is released between lookup and creation. Concurrent callers for the same
            // missing name can each build an image, and the later store replaces the earlier one.
            lock (objImagesSync)
                if (dicImages.TryGetValue(imageName, out img))
                    return img;

            // The separator-trimmed name is resolved as a relative URI under /Images/, but it is
            // cached under the untrimmed name.
            img = new BitmapImage(new Uri($"/Images/{PathUtils.Windows.FastTrimSep(imageName)}", UriKind.Relative));

            lock (objImagesSync)
                dicImages[imageName] = img;

            return img;
        }
    }
}
