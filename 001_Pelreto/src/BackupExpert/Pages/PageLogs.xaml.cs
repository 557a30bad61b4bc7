using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.TaskManagement;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Pelreto.BackupExpert.Pages
{
	/// <summary>
	/// Shows the log files: the run logs of one task ("task-yyyy-MM-dd-HH-mm-ss-{log id}.log" in the
	/// task run log folder) or, with no task, the task manager's logs ("bkex-yyyy-MM-dd-HH-mm-ss.log"
	/// in the application log folder). The newest file is shown first.
	/// </summary>
	public sealed partial class PageLogs : BakExPage
	{
		private readonly BackupTask task;

		internal bool IsForTask => task != null;

		public PageLogs() : this(null) { }

		internal PageLogs(BackupTask task)
		{
			this.task = task;
			InitializeComponent();
			FixContent();
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				PelretoFolderInfo folder = IsForTask ? BakExApplication.GetTasksRunLogFolderInfo(SettingsCurrent, false)
													: BakExApplication.GetBakExAppLogFolderInfo(SettingsCurrent, false);
				List<PelretoFileInfo> files = new List<PelretoFileInfo>();
				if (!folder.IsNull)
				{
					string prefix = IsForTask ? BakExApplication.LogPrefix_TaskRun : "bkex-";
					string suffix = IsForTask ? "-" + task.GetLogFileId() + ".log" : ".log";
					foreach (PelretoFileInfo fi in folder.SafeGetFilesInfo(false))
					{
						string name = fi.TryGetName();
						if (name != null && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
							files.Add(fi);
					}
				}
				// The names start with the UTC time stamp, so a reverse name order puts the newest first.
				files.Sort((a, b) => string.CompareOrdinal(b.TryGetName(), a.TryGetName()));
				cbLogFiles.Items.Clear();
				foreach (PelretoFileInfo fi in files)
					cbLogFiles.Items.Add(new ComboBoxItem { Content = fi.TryGetName(), Tag = fi });
				if (cbLogFiles.Items.Count > 0)
					cbLogFiles.SelectedIndex = 0;
			}
			catch (Exception ex)
			{
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
					throw;
				UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
			}
			IsPageLoaded = true;
		}

		private void CbLogFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			tbLog.Text = string.Empty;
			if (!(cbLogFiles.SelectedItem is ComboBoxItem item))
				return;
			try
			{
				// No lock: the task manager or a running task may still be writing the file. The
				// task manager's buffered lines are written out first.
				if (!IsForTask)
					TaskManager.FlushLog();
				using (Stream stm = ((PelretoFileInfo)item.Tag).OpenStreamForReading(null, false))
				using (StreamReader rd = new StreamReader(stm, Encoding.UTF8, true))
				{
					tbLog.Text = IsForTask ? rd.ReadToEnd() : FormatAppLog(rd, new FilePos(item.Content.ToString()));
				}
				tbLog.ScrollToEnd();
			}
			catch (Exception ex)
			{
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
					throw;
				UiUtil.MsgBoxException(UiUtil.GetWindow(this), ex);
			}
		}

		/// <summary>
		/// Reads each line of the application log back through its parser and gives its local time, type and
		/// details; a line the parser refuses (changed, or not a log line) is given with the refusal's message.
		/// </summary>
		private string FormatAppLog(StreamReader rd, FilePos pos)
		{
			StringBuilder strb = new StringBuilder();
			string line;
			while ((line = rd.ReadLine()) != null)
			{
				try
				{
					TaskMgrLogEntry entry = new TaskMgrLogEntry(SettingsCurrent, line, pos);
					strb.Append(entry.UtcTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")).Append(' ').Append(entry.Type).Append(' ');
					StringBuilder strbDetails = new StringBuilder();
					entry.FormatDetails(strbDetails, false);
					strb.AppendLine(TaskManager.UnescapeLogLine(strbDetails.ToString(), true));
				}
				catch (ContentException ex)
				{
					strb.Append(ex.Message).Append(": ").AppendLine(line);
				}
			}
			return strb.ToString();
		}
	} // class PageLogs
}
