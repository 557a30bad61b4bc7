/*
 * Shows one backup task as a list item: Initialize turns the task's name, description, ID,
 * targets, sources, encryption and option flags into text rows, shortening each one to a fixed
 * size, and a compact or an expanded panel shows them. SetTaskStatus enables or dims the start,
 * pause and stop images and the base-class buttons for the current run status. SetTaskProgress
 * renders the percentage. SetTaskProgress skips work by comparing against the status that
 * SetTaskStatus recorded, so status updates should come first. A click on an image counts only if
 * the mouse-down recorded for that image lies near the mouse-up point.
 */
#region Using directives


using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Pelreto.BackupExpert;
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.TaskManagement;

using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using static Pelreto.Shared.Streaming.EncStream;


#endregion

namespace Pelreto.BackupExpert.Pages
{
	public sealed partial class CtrlTask : CtrlItemBase
	{
		/// <summary>
		/// Written only by SetTaskStatus; SetTaskProgress reads it for its skip check but never
		/// updates it.
		/// </summary>
		private TaskRunStatus lastStatus;
		/// <summary>
		/// Starts at -1, outside the clamped 0..1 range, so the first SetTaskProgress call can
		/// never match it and always renders.
		/// </summary>
		private float lastProgress = -1;

		/// <summary>
		/// Mouse-down positions keyed by image Name, relative to that image; an entry lives until
		/// the pointer leaves the image or IsValidClick consumes it.
		/// </summary>
		private readonly Dictionary<string, Point> dicMouseClicks = new Dictionary<string, Point>(17, StringComparer.Ordinal);

		/// <summary>
		/// Sentinel for "no target seen yet", kept apart from null ("none") and empty ("targets
		/// differ") in AssignMultipleStringValue.
		/// </summary>
		private const string NoValueYet = "\0";


		public CtrlTask()
		{
			// The button row is built with the content, so the buttons its page handles are set first.
			this.BottomButtons = ButtonIds.Minus | ButtonIds.ALL_CONTROL | ButtonIds.Logs | ButtonIds.Edit | ButtonIds.Duplicate | ButtonIds.Simulate | ButtonIds.Delete;
			this.InitializeComponent();

			this.FixContent();

			BakExResources.SetLargerFont(this.txtName, this.txtDetails);
			BakExResources.SetLargerFont(this.txtNameCompact, this.txtDetails);
			BakExResources.SetLargerFont(this.txtStatus2, this.txtDetails);
			BakExResources.SetSmallerFont(this.txtStatus3, this.txtDetails);
			BakExResources.SetSmallerFont(this.txtId, this.txtDetails);
			BakExResources.SetSmallerFont(this.txtIdData, this.txtDetails);
			BakExResources.SetSmallerFont(this.btnCopyId, this.txtDetails);

			this.txtId.Foreground = (Brush)BakExResources.Get(BakExResourceId.Brush_Fore_TextGray);
			this.txtIdData.Foreground = (Brush)BakExResources.Get(BakExResourceId.Brush_Fore_TextGray);

			// Both the expanded and the compact image sets get the hand cursor, because
			// SetCompactMode decides which panel is visible.
			this.imgStart.Cursor = Cursors.Hand;
			this.imgPause.Cursor = Cursors.Hand;
			this.imgStop.Cursor = Cursors.Hand;

			this.imgStartCompact.Cursor = Cursors.Hand;
			this.imgPauseCompact.Cursor = Cursors.Hand;
			this.imgStopCompact.Cursor = Cursors.Hand;
		}


		protected sealed override void Initialize()
		{
			this.ShipAssertInitializeCalledCorrectly(typeof(Data.BackupTask));

			// OriginalObject may be null here; each row then stays empty, and the Enabled checks
			// further down treat it as not enabled.
			var bakTask = (Data.BackupTask)this.OriginalObject;
			// The current settings resolve target preview paths and source references below.
			var settings = this.ParentList.ParentPage.SettingsCurrent;

			var strName = bakTask?.Name ?? string.Empty;
			var strDetails = bakTask?.Description ?? string.Empty;
			var strIdValue = bakTask?.TaskUid.ToString() ?? string.Empty;
			string strTargetResult = null;

			if (bakTask != null)
			{
				// A single target shows its full preview path here; the refine step later caps it
				// at 512 characters.
				if (bakTask.Targets.Length == 1)
				{
					strTargetResult = bakTask.Targets[0].BuildPreviewPath(settings);
				}
				else
				{
					const int lenMax = 500;
					var pLast = 0;
					var strb2 = new StringBuilder(628);

					for (var i = 0; i < bakTask.Targets.Length; ++i)
					{
						// Stops at eight targets or once the text passes 500 characters. Example
						// with two 300-character paths: after i=1 the length is 602, so at i=2 the
						// text from pLast=300 is removed, which drops the second path and its line
						// break, and the marker follows the first path.
						if (strb2.Length > lenMax || i >= 8)
						{
							if (i < 8)
							{
								// 1. Call of remove resets reported Length to end of string. Thus, only remove it if non-default case.
								if (i > 0)
								{
									strb2.Remove(pLast, strb2.Length - pLast);
								}
								else
								{
									strb2.Remove(lenMax, strb2.Length - lenMax);
								}
							}

							strb2.Append("\r\n[…]");
							break;
						}

						// Length before this entry's separator, so a later Remove cuts the whole
						// entry, its line break included.
						pLast = strb2.Length;

						if (strb2.Length > 0) { strb2.Append("\r\n"); }
						strb2.Append(bakTask.Targets[i].BuildPreviewPath(settings));
					}

					strTargetResult = strb2.ToString();
				}
			}

			// Null when there is no task or when a preview path came back null; empty keeps the
			// Length checks below from throwing.
			if (strTargetResult == null) { strTargetResult = string.Empty; }

			//
			// Sources row
			// ------------------------------------------------------------

			var strSrcResult = string.Empty;

			if (bakTask != null)
			{
				if (bakTask.Sources.SafeLength > 0)
				{
					const int lenMax = 1024;
					var strb2 = new StringBuilder(512);

					for (var i = 0; i < bakTask.Sources.Length; ++i)
					{
						// The entry that crosses 1024 characters is kept; the loop only stops
						// adding more.
						if (strb2.Length > lenMax)
						{
							break;
						}

						var refBakTaskSrc = bakTask.Sources[i];
						// Sources that don't resolve are skipped before any separator is written,
						// so they leave no blank line.
						var bakSrc = refBakTaskSrc.TryGetBackupSource(settings);
						if (bakSrc == null)
						{
							continue;
						}

						if (strb2.Length > 0) { strb2.Append("\r\n"); }

						// A simple reference with exactly one path shows folder and pattern,
						// joined by the separator only when both are non-empty; a folder alone or
						// a pattern alone shows without it.
						if (refBakTaskSrc.IsSimplePath == true && bakSrc.Paths.SafeLength == 1)
						{
							strb2.Append(bakSrc.Paths[0].FolderPath);
							if (bakSrc.Paths[0].FolderPath.SafeLength() > 0)
							{
								if (bakSrc.Paths[0].FilePattern.SafeLength() > 0)
								{
									strb2.Append(PathUtils.Windows.SepMainStr);
								}
							}

							strb2.Append(bakSrc.Paths[0].FilePattern);
							continue;
						}

						// Other simple references and unnamed sources add nothing, so the line
						// break already appended for them is stripped from the end again.
						if (refBakTaskSrc.IsSimplePath == true || string.IsNullOrEmpty(bakSrc.Name) == true)
						{
							while (strb2.Length > 0 && strb2[strb2.Length - 1].IsLineEnd())
							{
								strb2.Remove(strb2.Length - 1, 1);
							}
							continue;
						}

						strb2.Append(bakSrc.Name);
					}

					strSrcResult = strb2.ToString();
				}
			}

			// The Sources row displays this value.
			var strSrcData = strSrcResult;

			//
			// Encryption row
			// ------------------------------------------------------------

			var strEncryption = string.Empty;

			if (bakTask != null)
			{
				string strEnc = NoValueYet;
				string strHash = NoValueYet;

				for (var i = 0; i < bakTask.Targets.Length; ++i)
				{
					var refBakTarget = bakTask.Targets[i];
					// A target without a key counts as no encryption and no hashing, so mixing it
					// with encrypted targets turns the result into "targets differ".
					if (refBakTarget.EncKey == null)
					{
						AssignMultipleStringValue(ref strEnc, null);
						AssignMultipleStringValue(ref strHash, null);
						continue;
					}

					if (refBakTarget.EncAlgorithm == Encryption.AES128)
					{
						AssignMultipleStringValue(ref strEnc, "AES-128");
					}
					else if (refBakTarget.EncAlgorithm == Encryption.AES192)
					{
						AssignMultipleStringValue(ref strEnc, "AES-192");
					}
					else if (refBakTarget.EncAlgorithm == Encryption.AES256)
					{
						AssignMultipleStringValue(ref strEnc, "AES-256");
					}
					else
					{
						AssignMultipleStringValue(ref strEnc, null);
					}

					if (refBakTarget.HashAlgorithm == Hashing.SHA2_256)
					{
						AssignMultipleStringValue(ref strHash, "SHA2-256");
					}
					else if (refBakTarget.HashAlgorithm == Hashing.SHA2_384)
					{
						AssignMultipleStringValue(ref strHash, "SHA2-384");
					}
					else if (refBakTarget.HashAlgorithm == Hashing.SHA2_512)
					{
						AssignMultipleStringValue(ref strHash, "SHA2-512");
					}
					else
					{
						AssignMultipleStringValue(ref strHash, null);
					}
				}

				// With no targets the sentinel survives; it becomes null and renders as "no
				// encryption".
				if (string.Equals(strEnc, NoValueYet, StringComparison.Ordinal)) { strEnc = null; }
				if (string.Equals(strHash, NoValueYet, StringComparison.Ordinal)) { strHash = null; }

				// All targets share one algorithm. Example: AES-256 with SHA2-256 on one target
				// and AES-256 with SHA2-512 on the other gives strEnc "AES-256" and strHash empty,
				// so the mixed-hashing text is appended.
				if (strEnc.SafeLength() > 0)
				{
					var strb2 = new StringBuilder(512);

					strb2.AppendFormat(BakExApplication.GetLocStr("Ctrl_Task_encryption"), strEnc);
					strb2.Append(" ");

					if (strHash.SafeLength() > 0)
					{
						strb2.AppendFormat(BakExApplication.GetLocStr("Ctrl_Task_hashing"), strHash);
					}
					else if (strHash != null)
					{
						strb2.Append(BakExApplication.GetLocStr("Ctrl_Task_multipleTargets_hashing"));
					}
					else
					{
						strb2.Append(BakExApplication.GetLocStr("Ctrl_Task_no_hashing"));
					}

					strb2.Append(".");

					strEncryption = strb2.ToString();
				}
				else if (strEnc != null)
				{
					strEncryption = BakExApplication.GetLocStr("Ctrl_Task_multipleTargets_encryption");
				}
				else
				{
					strEncryption = BakExApplication.GetLocStr("Ctrl_Task_no_encryption");
				}
			}

			//
			// Other row
			// ------------------------------------------------------------

			var strOther = string.Empty;

			if (bakTask != null)
			{
				var strb = new StringBuilder(512);

				// Each target counts once on each side of both splits, so the two pairs of
				// counters each add up to the number of targets.
				var cbCompressed = 0;
				var cbNotCompressed = 0;
				var cbIncremental = 0;
				var cbFull = 0;
				for (var i = 0; i < bakTask.Targets.Length; ++i)
				{
					var target = bakTask.Targets[i];
					if (target.CompressedByBakEx)
					{
						++cbCompressed;
					}
					else
					{
						++cbNotCompressed;
					}
					if (target.Incremental)
					{
						++cbIncremental;
					}
					else
					{
						++cbFull;
					}
				}

				// Each pair of conditions excludes itself, so at most one compression phrase and
				// one incremental phrase are added, and none when the counter is zero.
				CheckAppendUiString(cbCompressed > 0 && cbNotCompressed == 0, strb, "Ctrl_Task_compressed");
				CheckAppendUiString(cbCompressed > 0 && cbNotCompressed > 0, strb, "Ctrl_Task_multipleTargets_compression");

				CheckAppendUiString(cbIncremental > 0 && cbFull == 0, strb, "Ctrl_Task_incremental");
				CheckAppendUiString(cbIncremental > 0 && cbFull > 0, strb, "Ctrl_Task_multipleTargets_incremental");

				CheckAppendUiString(bakTask.InJumpList, strb, "Ctrl_Task_inJumpList");
				CheckAppendUiString(bakTask.NotifOnStart.WillShowToastAlways, strb, "Ctrl_Task_notifyOnStart");
				CheckAppendUiString(bakTask.NotifOnFinish.WillShowToastAlways, strb, "Ctrl_Task_notifyOnFinish");

				// The period is added only when at least one phrase was appended.
				if (strb.Length > 0) { strb.Append("."); }

				strOther = strb.ToString();
			}

			//
			// Refine values for the UI.
			//

			var strNameCompact = strName;
			// The compact copies are taken before the full-length cuts, so both derive from the
			// untruncated text.
			var strDetailsCompact = strDetails;

			// Each cut appends " […]", four characters; a 600-character name becomes 516
			// characters.
			if (strName.Length > 512) { strName = strName.Substring(0, 512) + " […]"; }
			if (strNameCompact.Length > 32) { strNameCompact = strNameCompact.Substring(0, 32) + " […]"; }
			if (strDetails.Length > 1024) { strDetails = strDetails.Substring(0, 1024) + " […]"; }
			if (strDetailsCompact.Length > 45) { strDetailsCompact = strDetailsCompact.Substring(0, 45) + " […]"; }
			if (strSrcResult.Length > 1024) { strSrcResult = strSrcResult.Substring(0, 1024) + " […]"; }
			if (strTargetResult.Length > 512) { strTargetResult = strTargetResult.Substring(0, 512) + " […]"; }
			if (strEncryption.Length > 512) { strEncryption = strEncryption.Substring(0, 512) + " […]"; }
			if (strOther.Length > 512) { strOther = strOther.Substring(0, 512) + " […]"; }

			// Parentheses wrap only non-blank compact details; blank details become empty.
			if (string.IsNullOrWhiteSpace(strDetailsCompact) == false)
			{
				strDetailsCompact = "(" + strDetailsCompact + ")";
			}
			else
			{
				strDetailsCompact = string.Empty;
			}

			this.txtName.Text = strName;
			this.txtNameCompact.Text = strNameCompact;
			this.txtDetails.Text = strDetails;
			this.txtDetailsCompact.Text = strDetailsCompact;
			this.txtIdData.Text = strIdValue;

			this.txtSourcesData.Text = strSrcData;
			this.txtTargetData.Text = strTargetResult;
			this.txtEncryptionData.Text = strEncryption;
			this.txtOtherData.Text = strOther;

			//
			// Remaining UI init.
			// ------------------------------------------------------------

			this.pnlImages.Opacity = bakTask?.Enabled == true ? 1 : 0.25;

			// Only an explicit false enters this block; with no task, null == false is false, and
			// the buttons are left as they are.
			if (bakTask?.Enabled == false)
			{
				this.TryEnableButton(ButtonIds.Start, false);
				this.TryEnableButton(ButtonIds.Pause, false);
				this.TryEnableButton(ButtonIds.Resume, false);
				this.TryEnableButton(ButtonIds.Stop, false);
			}
		}


		/// <summary>
		/// Folds one value per target into a single summary. NoValueYet means no value seen yet, and
		/// then the new one is adopted, null included. After that, any differing value turns it into an
		/// empty string, and empty then stays empty. The caller reads a non-empty result as "all
		/// alike", empty as "targets differ" and null as "none".
		/// </summary>
		private static void AssignMultipleStringValue(ref string strValuePrev, string strValueNew)
		{
			if (string.Equals(strValuePrev, NoValueYet, StringComparison.Ordinal))
			{
				strValuePrev = strValueNew;
				return;
			}

			if (string.Equals(strValuePrev, strValueNew, StringComparison.Ordinal) == false)
			{
				strValuePrev = string.Empty;
			}
		}


		/// <summary>
		/// Adds a localized phrase with a comma separator; a false condition or a blank resource
		/// string adds nothing, so no stray comma appears.
		/// </summary>
		private static void CheckAppendUiString(bool condition, StringBuilder strb, string resName)
		{
			if (condition == false)
			{
				return;
			}

			var strAdd = BakExApplication.GetLocStr(resName);
			if (string.IsNullOrWhiteSpace(strAdd))
			{
				return;
			}

			if (strb.Length > 0)
			{
				strb.Append(", ");
			}
			strb.Append(strAdd);
		}


		internal sealed override void SetCompactMode(bool compact)
		{
			base.SetCompactMode(compact);

			// Exactly one of the two panels is visible at a time.
			this.pnlCompact.Visibility = compact == true ? Visibility.Visible : Visibility.Collapsed;
			this.pnlExpanded.Visibility = compact == true ? Visibility.Collapsed : Visibility.Visible;
		}


		protected sealed override void CopyData(CtrlItemBase originalItemCtrl, string newName)
		{
			// Only runs the base-class check; the item holds no state of its own to copy.
			this.ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlTask));
		}


		internal float LastProgress
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return this.lastProgress;
			}
		}

		internal TaskRunStatus LastStatus
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return this.lastStatus;
			}
		}


		/// <summary>
		/// A second press on the same image overwrites the earlier position.
		/// </summary>
		private void ImgButton_MouseDown(object sender, MouseEventArgs e)
		{
			var img = sender as Image;
			if (img != null)
			{
				dicMouseClicks[img.Name] = e.GetPosition(img);
			}
		}


		/// <summary>
		/// Pressing, dragging off the image and releasing there then doesn't count as a click.
		/// </summary>
		private void ImgButton_MouseLeave(object sender, MouseEventArgs e)
		{
			var img = sender as Image;
			if (img != null)
			{
				dicMouseClicks.Remove(img.Name);
			}
		}


		/// <summary>
		/// Valid when a recorded press exists and the release lies within 5 units, measured in a
		/// straight line. Example: down (10,10), up (13,14) gives distance 5 and is accepted; up
		/// (14,14) gives 5.66 and is rejected. A missing entry becomes (-1,-1), which fails the X
		/// &gt;= 0 test.
		/// </summary>
		private bool IsValidClick(Image img, MouseEventArgs e)
		{
			var ptUp = e.GetPosition(img);

			Point ptDown;
			if (img == null || dicMouseClicks.TryGetValue(img.Name, out ptDown) == false)
			{
				ptDown = new Point(-1, -1);
			}

			// Consumed on every evaluation, so each press yields at most one click.
			dicMouseClicks.Remove(img.Name);

			if (ptDown.X >= 0 && ptDown.Y >= 0)
			{
				var dX = Math.Abs(ptUp.X - ptDown.X);
				var dY = Math.Abs(ptUp.Y - ptDown.Y);
				if (Math.Sqrt(dX * dX + dY * dY) <= 5d)
				{
					return true;
				}
			}

			return false;
		}


		/// <summary>
		/// Start, pause and stop images fire their base-class events only for clicks that pass
		/// IsValidClick.
		/// </summary>
		private void BtnImgStart_Click(object sender, MouseButtonEventArgs e)
		{
			if (this.IsValidClick(sender as Image, e) == true)
			{
				this.Fire_BtnStartClick();
			}
		}


		private void BtnImgPause_Click(object sender, MouseButtonEventArgs e)
		{
			if (this.IsValidClick(sender as Image, e) == true)
			{
				this.Fire_BtnPauseClick();
			}
		}


		private void BtnImgStop_Click(object sender, MouseButtonEventArgs e)
		{
			if (this.IsValidClick(sender as Image, e) == true)
			{
				this.Fire_BtnStopClick();
			}
		}

		private void BtnCopyId_Click(object sender, RoutedEventArgs e)
		{
			// Copies the ID exactly as it is displayed.
			Clipboard.SetText(this.txtIdData.Text);
		}

		internal void SetTaskStatus(TaskRunStatus status, bool forceRefresh)
		{
			// Do not check equality of recorded .ProgressBarValue, because it is recorded asynchronously, and might not be up to date, yet.
			if (this.lastStatus == status && forceRefresh == false)
			{
				return;
			}
			this.lastStatus = status;


			var enabledForTask = ((Data.BackupTask)this.OriginalObject).Enabled;
			var isPaused = enabledForTask == true && status == TaskRunStatus.Paused;
			var isPausing = enabledForTask == true && status == TaskRunStatus.Pausing;
			var isStopping = enabledForTask == true && status == TaskRunStatus.Stopping;
			// Paused, pausing and stopping also count as running, so stop stays available in those
			// states.
			var isRunning = (enabledForTask == true && status == TaskRunStatus.Running) || isPaused || isPausing || isStopping;

			// Examples: Paused enables Start, Resume and Stop; Pausing enables only Stop; Stopping
			// enables none; NotRunning enables only Start. A disabled task enables nothing.
			var enableBtnStart = enabledForTask == true && (isRunning == false || isPaused == true);
			var enableBtnPause = enabledForTask == true && (isRunning == true && isPaused == false && isPausing == false && isStopping == false);
			var enableBtnResume = enabledForTask == true && (isRunning == true && isPaused == true);
			var enableBtnStop = enabledForTask == true && (isRunning == true && isStopping == false);

			// UI images stuff
			this.imgStart.Opacity = enableBtnStart ? 1 : 0.2;
			// No image exists for resume; Resume is handled only through the base-class button
			// below.
			this.imgPause.Opacity = enableBtnPause ? 1 : 0.2;
			this.imgStop.Opacity = enableBtnStop ? 1 : 0.2;

			this.imgStartCompact.Opacity = enableBtnStart ? 1 : 0.2;
			this.imgPauseCompact.Opacity = enableBtnPause ? 1 : 0.2;
			this.imgStopCompact.Opacity = enableBtnStop ? 1 : 0.2;

			// Base class stuff
			this.TryEnableButton(ButtonIds.Start, enableBtnStart);
			this.TryEnableButton(ButtonIds.Pause, enableBtnPause);
			this.TryEnableButton(ButtonIds.Resume, enableBtnResume);
			this.TryEnableButton(ButtonIds.Stop, enableBtnStop);

			// Our stuff
			this.imgStart.IsEnabled = enableBtnStart;
			this.imgPause.IsEnabled = enableBtnPause;
			this.imgStop.IsEnabled = enableBtnStop;

			this.imgStartCompact.IsEnabled = enableBtnStart;
			this.imgPauseCompact.IsEnabled = enableBtnPause;
			this.imgStopCompact.IsEnabled = enableBtnStop;

			string strResName;
			// Unknown statuses fall back to the not-running text and trip the debug assertion.
			if (status == TaskRunStatus.Running)
			{
				strResName = "TaskStatus_Running";
			}
			else if (status == TaskRunStatus.Pausing)
			{
				strResName = "TaskStatus_Pausing";
			}
			else if (status == TaskRunStatus.Paused)
			{
				strResName = "TaskStatus_Paused";
			}
			else if (status == TaskRunStatus.Stopping)
			{
				strResName = "TaskStatus_Stopping";
			}
			else if (status == TaskRunStatus.NotRunning)
			{
				strResName = "TaskStatus_NotRunning";
			}
			else
			{
				strResName = "TaskStatus_NotRunning";
				DebugAssert.TestCode(false, "AAFT");
			}

			this.txtStatus2.Text = BakExApplication.GetLocStr(strResName);
		}


		internal void SetTaskProgress(TaskRunStatus status, float relativeProgress, bool forceRefresh)
		{
			// Progress is clamped to 0..1 before comparing, so out-of-range values equal to a
			// clamped bound are treated as unchanged.
			relativeProgress = Math.Max(0, Math.Min(1, relativeProgress));

			// Do not reduce *last*Progress, because Task.ProgressBarValue might not be synchronized with it.
			if (this.lastStatus == status && this.lastProgress == relativeProgress && forceRefresh == false)
			{
				return;
			}
			this.lastProgress = relativeProgress;

			var strPercentage = string.Empty;

			// NotRunning shows an empty text; any other status with zero progress shows dots.
			if (status != TaskRunStatus.NotRunning)
			{
				strPercentage = ". . .";
				if (relativeProgress > 0)
				{
					// d is a percentage, and smaller values get more decimals. Example: 0.00005
					// gives d=0.005, which uses N3 and shows "0.005 %"; 0.5 gives 50 with N0;
					// 0.0025 gives 0.25 with N0, which rounds to "0 %".
					var d = relativeProgress * 100.0;
					const double dInterceptTiny = 0.001d;
					const double dInterceptSmall = 0.01d;
					const double dInterceptMedium = 0.1d;

					string strFormatSpec;
					if (d < dInterceptTiny)
					{
						strFormatSpec = "N4";
					}
					else if (d < dInterceptSmall)
					{
						strFormatSpec = "N3";
					}
					else if (d < dInterceptMedium)
					{
						strFormatSpec = "N2";
					}
					else
					{
						strFormatSpec = "N0";
					}

					strPercentage = d.ToString(strFormatSpec, CultureInfo.CurrentUICulture) + " %";
				}
			}

			// The Text is assigned only when it differs, which avoids re-setting an unchanged
			// value on every progress tick.
			if (string.Equals(this.txtStatus3.Text, strPercentage, StringComparison.Ordinal) == false)
			{
				this.txtStatus3.Text = strPercentage;
			}
		}

	}
}
