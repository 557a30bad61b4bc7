/*
 * Custom window title bar with a fixed title, an optional subtitle, and minimize, maximize,
 * normalize and close buttons. SetCanResize decides which buttons are shown, and ApplyWindowState
 * swaps maximize and normalize as the window state changes. Each button click raises its event
 * when a handler is attached; otherwise it acts directly on the hosting Window.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pelreto.Shared;

namespace Pelreto.BackupExpert.Pages {
  /// <summary>Interaction logic for CtrlHeader.xaml</summary>
  public sealed partial class CtrlHeader : UserControl {
    /// <summary>
    /// Both flags start true and change only through SetCanResize; ApplyWindowState reads
    /// CanMaximize.
    /// </summary>
    internal bool CanMinimize { get; private set; } = true;
    internal bool CanMaximize { get; private set; } = true;
    public CtrlHeader() {
      InitializeComponent();
      this.txtTitle.Text = "SoldaVex Server";

      // White is set as each button's enabled foreground, and UpdateForegroundBrush is called on
      // each one once all overrides are in place.
      this.btnMinimize.OverrideForeEnabled = Brushes.White;
      this.btnMaximize.OverrideForeEnabled = Brushes.White;
      this.btnNormalize.OverrideForeEnabled = Brushes.White;
      this.btnClose.OverrideForeEnabled = Brushes.White;
      this.btnMinimize.UpdateForegroundBrush();
      this.btnMaximize.UpdateForegroundBrush();
      this.btnNormalize.UpdateForegroundBrush();
      this.btnClose.UpdateForegroundBrush();

      this.btnMinimize.Click += this.BtnMinimize_Click;
      this.btnMaximize.Click += this.BtnMaximize_Click;
      this.btnNormalize.Click += this.BtnNormalize_Click;
      this.btnClose.Click += this.BtnExit_Click;
      this.Loaded += this.CtrlHeader_Loaded;
    }
    /// <summary>
    /// Runs on Loaded so the hosting Window can be found. A subtitle set beforehand is kept;
    /// otherwise the window title is copied only when it differs from the fixed title, so the same
    /// text is not shown twice.
    /// </summary>
    private void CtrlHeader_Loaded(object sender, RoutedEventArgs e) {
      if (string.IsNullOrEmpty(this.txtSubtitle.Text)) {
        Window w = this.GetWindow();
        if (!string.Equals(this.txtTitle.Text, w.Title)) {
          this.txtSubtitle.Text = w.Title;
        }
      }
    }
    internal string Subtitle {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set { this.txtSubtitle.Text = value; }
    }
    /// <summary>
    /// Maximize and normalize never show together. With canMaximize, a Maximized state shows
    /// normalize and any other state, including Minimized, shows maximize. Without canMaximize,
    /// both stay hidden.
    /// </summary>
    internal void SetCanResize(bool canMinimize, bool canMaximize, WindowState state) {
      this.CanMinimize = canMinimize;
      this.CanMaximize = canMaximize;
      this.btnMinimize.Visibility = canMinimize ? Visibility.Visible : Visibility.Collapsed;
      this.btnMaximize.Visibility = canMaximize && state!=WindowState.Maximized ? Visibility.Visible : Visibility.Collapsed;
      this.btnNormalize.Visibility = canMaximize && state==WindowState.Maximized ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Only Maximized and Normal swap the buttons; Minimized leaves them as they were, and nothing
    /// changes when maximizing is disallowed.
    /// </summary>
    internal void ApplyWindowState(WindowState state) {
      if (this.CanMaximize) {
        if (state == WindowState.Maximized) {
          this.btnMaximize.Visibility = Visibility.Collapsed;
          this.btnNormalize.Visibility = Visibility.Visible;
        } else if (state == WindowState.Normal) {
          this.btnNormalize.Visibility = Visibility.Collapsed;
          this.btnMaximize.Visibility = Visibility.Visible;
        }
      }
    }
    /// <summary>
    /// An attached handler replaces the default action entirely; the window is changed directly
    /// only when no handler is attached. The other three buttons follow the same rule.
    /// </summary>
    internal event RoutedEventHandler MinimizeClicked;
    private void BtnMinimize_Click(object sender, RoutedEventArgs e) {
      if (MinimizeClicked != null) MinimizeClicked(sender, e); else {
        Window w = this.GetWindow();
        if (w != null) w.WindowState = WindowState.Minimized;
      }
    }
    internal event RoutedEventHandler MaximizeClicked;
    private void BtnMaximize_Click(object sender, RoutedEventArgs e) {
      if (MaximizeClicked != null) MaximizeClicked(sender, e); else {
        Window w = this.GetWindow();
        if (w != null) w.WindowState = WindowState.Maximized;
      }
    }
    internal event RoutedEventHandler NormalizeClicked;
    private void BtnNormalize_Click(object sender, RoutedEventArgs e) {
      if (NormalizeClicked != null) NormalizeClicked(sender, e); else {
        Window w = this.GetWindow();
        if (w != null) w.WindowState = WindowState.Normal;
      }
    }
    /// <summary>
    /// CloseClicked is public, unlike the other three events.
    /// </summary>
    public event RoutedEventHandler CloseClicked;
    private void BtnExit_Click(object sender, RoutedEventArgs e) {
      if (CloseClicked != null) CloseClicked(sender, e); else {
        // The window lookup goes through UiUtil here, and Close is skipped when no window is
        // found.
        Window w = UiUtil.GetWindow(this);
        w?.Close();
      }
    }
  }
}
