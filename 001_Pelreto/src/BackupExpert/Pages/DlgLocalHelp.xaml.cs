/*
 * Shows the help page named by HelpId as HTML in a web view. HelpId has to be set before the
 * window loads, because the Loaded handler reads it then. Closing only hides the window, which
 * leaves the instance available to be shown again.
 */
using Pelreto.BackupExpert.Help;
using System;
using System.Windows;
using System.Windows.Input;

namespace Pelreto.BackupExpert.Pages
{
	public sealed partial class DlgLocalHelp : BakExWindow
	{
		#region Member data

		/// <summary>
		/// Stays null until HelpId is set; the setter has no getter.
		/// </summary>
		private string helpId;
		private static Double lastWidth = -1;
		private static Double lastHeight = -1;

		#endregion

		#region Properties

		internal String HelpId
		{
			set
			{
				helpId = value;
			}
		}

		#endregion

		#region Constructor

		public DlgLocalHelp()
		{
			InitializeComponent();
			InitializeBakExWnd();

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
			webView.NavigateToString(HelpManager.GetUiHelp(BakExApplication.SettingsProvider?.Settings_Locked, helpId));
		}

		private void ContentDialog_CloseButtonClick(object sender, RoutedEventArgs e)
		{
			// Escape, Return and Space all come here too, so every way out of the dialog hides it
			// instead of closing it.
			Visibility = Visibility.Hidden;
		}

		private void ContentDialog_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == Key.Escape || e.Key == Key.Return || e.Key == Key.Space)
			{
				e.Handled = true;
				ContentDialog_CloseButtonClick(null, null);
			}
		}

		#endregion
	}
}
