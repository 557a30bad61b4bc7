/*
 * Shows the licence text as HTML in a web view and records whether the user accepts it. After the
 * window loads, a one-shot timer enables the Yes and No buttons 1.75 seconds later. Yes stores
 * CurrentEulaVersion through Eula.SetEulaAccepted and ends with DialogResult true. No, Escape,
 * Return and Space all end with false.
 */
using Pelreto.BackupExpert.Help;
using Pelreto.Shared;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Pelreto.BackupExpert.Pages
{
	public sealed partial class DlgEula : BakExWindow
	{
		#region Member data

		internal static int CurrentEulaVersion = 1;
		/// <summary>
		/// Static, so a stored size would be shared by every instance; -1 means no size is stored.
		/// </summary>
		private static Double lastWidth = -1;
		private static Double lastHeight = -1;

		#endregion

		#region Constructor

		public DlgEula()
		{
			InitializeComponent();
			InitializeBakExWnd();

			// Both stored sizes must exceed 10, so the initial -1 values leave the designed size
			// in place.
			if (lastWidth > 10 && lastHeight > 10)
			{
				Width = lastWidth;
				Height = lastHeight;
			}
		}

		#endregion

		#region Methods

		private void ContentDialog_Loaded(object sender, RoutedEventArgs e)
		{
			webView.NavigateToString(HelpManager.GetUiHelp(BakExApplication.SettingsProvider?.Settings_Locked, "Dlg_Eula_content"));

			DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher);
			timer.Interval = TimeSpan.FromSeconds(1.75);
			timer.Tick += (d, f) =>
			{
				btnYes.IsEnabled = true;
				btnNo.IsEnabled = true;
				// Stopping inside the first tick makes the buttons switch on exactly once.
				timer.Stop();
			};
			timer.Start();
		}

		private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		private void ContentDialog_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Return and Space decline rather than accept, so only an actual Yes click records
			// acceptance.
			if (e.Key == Key.Escape || e.Key == Key.Return || e.Key == Key.Space)
			{
				e.Handled = true;
				ContentDialog_CloseButtonClick(null, null);
			}
		}

		private void BtnYes_Click(object sender, RoutedEventArgs e)
		{
			Eula.SetEulaAccepted(CurrentEulaVersion);
			DialogResult = true;
			Close();
		}

		private void BtnNo_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false; ;
			Close();
		}

#endregion
	}
}
