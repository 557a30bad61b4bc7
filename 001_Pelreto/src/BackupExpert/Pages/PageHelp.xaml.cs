using Pelreto.BackupExpert.Help;
using Pelreto.Shared;
using Pelreto.Shared.FileSystem;
using Microsoft.Win32;
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace Pelreto.BackupExpert.Pages
{
	/// <summary>
	/// The whole help (HelpManager.GetAllHelp) in a browser; the default start page. Save As writes
	/// the same HTML to a file.
	/// </summary>
	public sealed partial class PageHelp : BakExPage
	{
		public PageHelp()
		{
			InitializeComponent();
			FixContent();
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			webView.NavigateToString(HelpManager.GetAllHelp(SettingsCurrent));
			IsPageLoaded = true;
		}

		protected override Size OnPageSizeChanged(SizeChangedEventArgs args)
		{
			Size size = base.OnPageSizeChanged(args);
			// The page content sits in a scroll viewer, which would give the browser unlimited
			// height; the browser is pinned to the visible area and scrolls the help itself.
			if (size.Width > 0 && size.Height > 0)
			{
				webView.Width = size.Width;
				webView.Height = size.Height;
			}
			return size;
		}

		internal void OnSaveAs()
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog
			{
				DefaultExt = ".html",
				FileName = "BackupExpertHelp.html",
				CheckPathExists = true,
				OverwritePrompt = true,
				ValidateNames = true,
				Title = BakExApplication.GetLocStr("Page_Help_SaveAs"),
				Filter = BakExApplication.GetLocStr("Files_Html_Filter")
			};
			if (saveFileDialog.ShowDialog(UiUtil.GetWindow(this)) != true)
				return;

			PelretoFileInfo fi = new PelretoFileInfo(saveFileDialog.FileName);
			try
			{
				using (Stream stm = fi.CreateNewStream(null, OverwritePolicy.Overwrite_All_Wr, false, false, true))
				using (StreamWriter writer = new StreamWriter(stm, Encoding.UTF8))
				{
					writer.Write(HelpManager.GetAllHelp(SettingsCurrent));
				}
			}
			catch (Exception ex)
			{
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
					throw;
				UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
			}
		}
	} // class PageHelp
}
