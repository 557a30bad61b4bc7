/*
 * Shows a single hyperlink run as a button-like control that raises its own Click, with this
 * control as sender, only while enabled. Its foreground is recomputed whenever IsEnabled changes,
 * using the override brushes when they are set and the theme's resource brushes otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using Pelreto.Shared;

using System.Runtime.CompilerServices;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class CtrlHyperlinkButton // UserControl
    {
        /// <summary>
        /// Null means use the accent or gray resource brush. After assigning either field, call
        /// UpdateForegroundBrush, because setting the fields alone does not repaint the link.
        /// </summary>
        internal Brush OverrideForeEnabled, OverrideForeDisabled;

        public event RoutedEventHandler Click;

        public string Text
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return run.Text; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { run.Text =  BakExAppBuild.FixAppString(value, false); } }

        public TextAlignment TextAlignment
            { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return tb. TextAlignment; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { tb.TextAlignment = value; } }
        
        public CtrlHyperlinkButton()
        {
            InitializeComponent();

            // The alignment is copied once at construction; later changes are not passed on.
            tb.HorizontalAlignment = HorizontalAlignment;
            
            IsEnabledChanged += CtrlHyperlinkButton_IsEnabledChanged;
            UpdateForegroundBrush();
        }

        private void CtrlHyperlinkButton_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
            { UpdateForegroundBrush(); }

        internal void UpdateForegroundBrush()
        {
            Brush val = IsEnabled ? (OverrideForeEnabled ?? (Brush)BakExResources.Get(BakExResourceId.Brush_Fore_Accent))
                                    : (OverrideForeDisabled ?? (Brush)BakExResources.Get(BakExResourceId.Brush_Fore_TextGray));
            hyperlink.Foreground = val;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs args)
        {
            // A click on a disabled control is ignored even when handlers are attached.
            if (Click != null && IsEnabled)
                Click(this, args);
        }
    } // class CtrlHyperlinkButton
} // bak
