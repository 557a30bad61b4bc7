namespace Pelreto.BackupExpert.Pages
{
	using System;
	using System.IO;
	using System.Security.Cryptography;
	using System.Windows;
	using System.Windows.Media;
	using Pelreto.BackupExpert.SettingsProviders;
	using Pelreto.Shared.ErrorHandling;

	/// <summary>
	/// The first page MainWindow shows. It loads the settings (asking for their password only
	/// when they are encrypted and no key is remembered), starts the task manager, and then goes
	/// to the default start page, whose load runs the licence and EULA checks.
	/// </summary>
	public sealed partial class PageLogin : BakExPage
	{
		public PageLogin()
		{
			InitializeComponent();
			FixContent();

			// The password panel stays hidden unless Page_Loaded finds that a password is needed.
			pnlLogin.Visibility = Visibility.Collapsed;
			txtPasswordError.Foreground = (Brush)BakExResources.Get(BakExResourceId.Brush_Fore_Error);
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			SettingsEncState encState = SettingsProvider.CheckNeedsPassword();
			if (encState.Encrypted && !encState.SavedKey)
			{
				pnlLogin.Visibility = Visibility.Visible;
				tbPassword.Focus();
				return;
			}
			// Clear settings, a remembered key or the first run: no password is asked for.
			TryLogin(null);
		}

		private void BtnLogin_Click(object sender, RoutedEventArgs e)
		{
			TryLogin(tbPassword.Password);
		}

		private void TryLogin(string password)
		{
			try
			{
				BakExApplication.Init(password, true, true, true);
			}
			catch (Exception ex)
			{
				// A wrong password yields a key whose data does not parse or ends early, padding
				// that does not fit or a signature that does not match; anything else is not a
				// password matter.
				if (password == null || !(ex is CryptographicException || ex is EndOfStreamException
								|| ex is ContentException || ex is UserException))
					throw;
			}

			// Load leaves the settings uninitialized when the encrypted file needs a password.
			if (!BakExApplication.IsInitialized_Settings)
			{
				txtPasswordError.Text = BakExApplication.GetLocStr("Page_Login_PwdError");
				txtPasswordError.Visibility = Visibility.Visible;
				pnlLogin.Visibility = Visibility.Visible;
				tbPassword.Password = string.Empty;
				tbPassword.Focus();
				return;
			}

			ReLoadSettings();
			// Closing to the tray needs the icon from the start, not only after a minimised start.
			if (SettingsCurrent.MoveToSysTrayOnClose && Application.Current?.MainWindow is MainWindow mw)
				mw.ShowSysTrayAgent(SettingsCurrent, false);
			NavigateToDefaultStartPage();
		}
	}
}
