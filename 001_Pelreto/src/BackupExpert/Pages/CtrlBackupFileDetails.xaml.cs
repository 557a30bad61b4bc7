/*
 * Provides a WPF control for choosing which file or folder details a backup, restore or copy
 * carries: contents, empty-when-missing, raw encrypted data, rights, attributes and times, plus
 * personal-data and lock-when-reading options. Initialize must run once after construction; it
 * fixes the mode, the file or folder variant and an optional paired control, fills the level combo
 * and labels, and loads the checkboxes. The BackupFlags getter turns the selected level and the
 * checkboxes into a flags value, and the setter loads a flags value and picks the best-matching
 * level. Cb_CheckedChanged keeps the three group checkboxes in step with their sub boxes and
 * enforces the links between contents, raw encrypted data and the encrypted attribute. Two guard
 * fields, isInCheckedChanged and isInFlagsSetter, stop the handlers from undoing changes made in
 * code.
 */
#region Imports

using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Pelreto.BackupExpert.UI;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;

#endregion Imports

namespace Pelreto.BackupExpert.Pages
{
	//==================================================================================================
	public sealed partial class CtrlBackupFileDetails : UserControl
	{
		//==============================================================================================
		internal enum Level
		{
			/// <summary>
			/// Levels offered in cmbLevel: Basic, Full and Custom for both variants, and AsAbove
			/// only for folders (see Initialize).
			/// </summary>
			_INVALID,
			Basic,
			Full,
			Custom,
			AsAbove,
		}

		//==============================================================================================
		// data attributes

		private	bool						isInitialized;
		/// <summary>
		/// prevAllRights, prevAllAttributes and prevAllTimes remember each group box's last
		/// definite state, so an indeterminate state reached by a click can be turned into the
		/// opposite. prevAttrEncNotSet records that the encrypted attribute was off when raw
		/// encrypted data forced it on.
		/// </summary>
		private	bool						prevAttrEncNotSet,prevAllRights,prevAllAttributes,prevAllTimes;

		// incidentals

		private	bool						isInCheckedChanged,isForFiles,isInFlagsSetter;
		private	Mode						mode;
		/// <summary>
		/// Another instance whose flags the AsAbove level mirrors; only a folder control uses it.
		/// </summary>
		private	CtrlBackupFileDetails		ctrlPair;
		/// <summary>
		/// Created in Initialize; itemLevelAsAbove stays null for the file variant, so the combo
		/// then holds three items.
		/// </summary>
		private	UiObjectWrapper<Level>		itemLevelBasic,itemLevelFull,itemLevelCustom,itemLevelAsAbove;

		//==============================================================================================
		// types

		public enum Mode
		{
			/// <summary>
			/// BackupRestore and Copy start at the Full level. BackupSource is the only mode that
			/// shows personal data for files.
			/// </summary>
			_INVALID		= 0,
			BackupSource	= 1,
			BackupTarget	= 2,
			BackupRestore	= 3,
			Copy			= 4,
		}

		//==============================================================================================
		// events

		internal event RoutedEventHandler Changed;			// Checked, Unchecked, PersonalDataChanged, LockWhenReadingChanged

		//==============================================================================================
		// constructor

		public CtrlBackupFileDetails()
		{
			// Creates the named checkboxes and combo, so it must come before any handler is
			// attached.
			InitializeComponent();

			// Every checkbox funnels into one handler, which recomputes the group boxes and
			// dependencies whichever box changed.
			cbPersonalData.AddEventHandlers(Cb_CheckedChanged);
			cbLockWhenReading.AddEventHandlers(Cb_CheckedChanged);
			cbFileContents.AddEventHandlers(Cb_CheckedChanged);
			cbEmptyWhenMissing.AddEventHandlers(Cb_CheckedChanged);
			cbRawEncData.AddEventHandlers(Cb_CheckedChanged);
			cbRights.AddEventHandlers(Cb_CheckedChanged);
			cbAttributes.AddEventHandlers(Cb_CheckedChanged);
			cbTimes.AddEventHandlers(Cb_CheckedChanged);

			cbRights_Owner.AddEventHandlers(Cb_CheckedChanged);
			cbRights_Group.AddEventHandlers(Cb_CheckedChanged);
			cbRights_Dacl.AddEventHandlers(Cb_CheckedChanged);
			cbRights_Sacl.AddEventHandlers(Cb_CheckedChanged);

			cbAttributes_ReadOnly.AddEventHandlers(Cb_CheckedChanged);
			cbAttributes_Hidden.AddEventHandlers(Cb_CheckedChanged);
			cbAttributes_System.AddEventHandlers(Cb_CheckedChanged);
			cbAttributes_Archive.AddEventHandlers(Cb_CheckedChanged);
			cbAttributes_NCI.AddEventHandlers(Cb_CheckedChanged);
			cbAttributes_Encrypted.AddEventHandlers(Cb_CheckedChanged);
			cbAttributes_Compressed.AddEventHandlers(Cb_CheckedChanged);

			cbTimes_Created.AddEventHandlers(Cb_CheckedChanged);
			cbTimes_Accessed.AddEventHandlers(Cb_CheckedChanged);
			cbTimes_Written.AddEventHandlers(Cb_CheckedChanged);

			// A null sender takes the handler's else branch, which derives the group boxes from
			// the sub boxes' initial states.
			Cb_CheckedChanged(null,null);
		}

		//==============================================================================================
		// methods - setup internals

		internal void Initialize( bool _isForFiles,Mode _mode,CtrlBackupFileDetails _ctrlPair )
		{
			// Initialize may run only once; isInitialized is set further down.
			ShipAssert.TestCode(!isInitialized,"AARZ");

			isForFiles	= _isForFiles;
			mode		= _mode;
			ctrlPair	= _ctrlPair;

			string	strLblLevel2;

			if (isForFiles)
			{
				if (mode == Mode.BackupSource)			strLblLevel2 = "Ctrl_BakFileDetails_lblLevel_bakSrc_files";
				else if (mode == Mode.BackupTarget)		strLblLevel2 = "Ctrl_BakFileDetails_lblLevel_bakTrg_files";
				else if (mode == Mode.BackupRestore)	strLblLevel2 = "Ctrl_BakFileDetails_lblLevel_bakRst_files";
				else if (mode == Mode.Copy)				strLblLevel2 = "Ctrl_BakFileDetails_lblLevel_copy_files";
				else									throw new CodeException("AARY");
			}
			else
			{
				if (mode == Mode.BackupSource)			strLblLevel2 = "Ctrl_BakFileDetails_lblLevel_bakSrc_folders";
				else if (mode == Mode.BackupTarget)		strLblLevel2 = "Ctrl_BakFileDetails_lblLevel_bakTrg_folders";
				else if (mode == Mode.BackupRestore)	strLblLevel2 = "Ctrl_BakFileDetails_lblLevel_bakRst_folders";
				else if (mode == Mode.Copy)				strLblLevel2 = "Ctrl_BakFileDetails_lblLevel_copy_folders";
				else									throw new CodeException("AARX");
			}
			// An unknown mode throws here after the fields are stored but before any label or item
			// is changed.
			lblLevel2.Text = BakExApplication.GetLocStr(strLblLevel2);

			lblLevel1.Text = BakExApplication.GetLocStr(isForFiles ? "Ctrl_BakFileDetails_lblLevel_prefix_files" : "Ctrl_BakFileDetails_lblLevel_prefix_folders");

			if (isForFiles)
			{
				itemLevelBasic		= new UiObjectWrapper<Level>(Level.Basic,BakExApplication.GetLocStr("Ctrl_BakFileDetails_cmbLevel_basic_files"));
				itemLevelFull		= new UiObjectWrapper<Level>(Level.Full,BakExApplication.GetLocStr("Ctrl_BakFileDetails_cmbLevel_full_files"));
				itemLevelCustom		= new UiObjectWrapper<Level>(Level.Custom,BakExApplication.GetLocStr("Ctrl_BakFileDetails_cmbLevel_custom_files"));
				itemLevelAsAbove	= null;
			}
			else
			{
				itemLevelBasic		= new UiObjectWrapper<Level>(Level.Basic,BakExApplication.GetLocStr("Ctrl_BakFileDetails_cmbLevel_basic_folders"));
				itemLevelFull		= new UiObjectWrapper<Level>(Level.Full,BakExApplication.GetLocStr("Ctrl_BakFileDetails_cmbLevel_full_folders"));
				itemLevelCustom		= new UiObjectWrapper<Level>(Level.Custom,BakExApplication.GetLocStr("Ctrl_BakFileDetails_cmbLevel_custom_folders"));
				itemLevelAsAbove	= new UiObjectWrapper<Level>(Level.AsAbove,BakExApplication.GetLocStr("Ctrl_BakFileDetails_cmbLevel_asAbove_folders"));
			}

			// Clearing the selection first makes CmbLevel_SelectionChanged see a null item and
			// return, so rebuilding the list leaves the checkboxes alone.
			cmbLevel.SelectedItem	= null;

			cmbLevel.Items.Clear();
			cmbLevel.Items.Add(itemLevelBasic);
			cmbLevel.Items.Add(itemLevelFull);
			cmbLevel.Items.Add(itemLevelCustom);
			if (itemLevelAsAbove != null)
				cmbLevel.Items.Add(itemLevelAsAbove);

			// This selection fires CmbLevel_SelectionChanged, which clears the checkboxes for
			// Basic or Full.
			cmbLevel.SelectedItem = (mode == Mode.BackupRestore || mode == Mode.Copy) ? itemLevelFull : itemLevelBasic;

			// A paired folder control switches to AsAbove when its flags equal the pair's with the
			// Types_MaskAll bits cleared. For example, if both controls read back
			// BackupFlagId.None from the Basic level, AsAbove is selected.
			if (!isForFiles && ctrlPair != null)
			{
				ShipAssert.TestCode(!isForFiles && cmbLevel.Items.Count == 4,"AARW");

				if (BackupFlags.ResetFlags(BackupFlagId.Types_MaskAll) == ctrlPair.BackupFlags.ResetFlags(BackupFlagId.Types_MaskAll))
					cmbLevel.SelectedItem = itemLevelAsAbove;
			}

			string	strCbFileContents = null,strCbRights = null,strCbAttributes = null,strCbTimes = null,strCbRawEncData = null;

			// Copy and BackupTarget share the copy wording; the label for raw encrypted data is
			// the same for files and folders.
			if (mode == Mode.Copy || mode == Mode.BackupTarget)
			{
				strCbFileContents	= isForFiles ? "Ctrl_BakFileDetails_cbFileContents_copy_files" : "Ctrl_BakFileDetails_cbFileContents_copy_folders";
				strCbRights			= isForFiles ? "Ctrl_BakFileDetails_cbRights_copy_files" : "Ctrl_BakFileDetails_cbRights_copy_folders";
				strCbAttributes		= isForFiles ? "Ctrl_BakFileDetails_cbAttributes_copy_files" : "Ctrl_BakFileDetails_cbAttributes_copy_folders";
				strCbTimes			= isForFiles ? "Ctrl_BakFileDetails_cbTimes_copy_files" : "Ctrl_BakFileDetails_cbTimes_copy_folders";
				strCbRawEncData		= "Ctrl_BakFileDetails_cbRawEncData_copy";
			}
			else if (mode == Mode.BackupSource)
			{
				strCbFileContents	= isForFiles ? "Ctrl_BakFileDetails_cbFileContents_backup_files" : "Ctrl_BakFileDetails_cbFileContents_backup_folders";
				strCbRights			= isForFiles ? "Ctrl_BakFileDetails_cbRights_backup_files" : "Ctrl_BakFileDetails_cbRights_backup_folders";
				strCbAttributes		= isForFiles ? "Ctrl_BakFileDetails_cbAttributes_backup_files" : "Ctrl_BakFileDetails_cbAttributes_backup_folders";
				strCbTimes			= isForFiles ? "Ctrl_BakFileDetails_cbTimes_backup_files" : "Ctrl_BakFileDetails_cbTimes_backup_folders";
				strCbRawEncData		= "Ctrl_BakFileDetails_cbRawEncData_backup";
			}
			else if (mode == Mode.BackupRestore)
			{
				strCbFileContents	= isForFiles ? "Ctrl_BakFileDetails_cbFileContents_restore_files" : "Ctrl_BakFileDetails_cbFileContents_restore_folders";
				strCbRights			= isForFiles ? "Ctrl_BakFileDetails_cbRights_restore_files" : "Ctrl_BakFileDetails_cbRights_restore_folders";
				strCbAttributes		= isForFiles ? "Ctrl_BakFileDetails_cbAttributes_restore_files" : "Ctrl_BakFileDetails_cbAttributes_restore_folders";
				strCbTimes			= isForFiles ? "Ctrl_BakFileDetails_cbTimes_restore_files" : "Ctrl_BakFileDetails_cbTimes_restore_folders";
				strCbRawEncData		= "Ctrl_BakFileDetails_cbRawEncData_restore";
			}

			cbFileContents.CbContent	= BakExApplication.GetLocStr(strCbFileContents);
			cbRights.CbContent			= BakExApplication.GetLocStr(strCbRights);
			cbAttributes.CbContent		= BakExApplication.GetLocStr(strCbAttributes);
			cbTimes.CbContent			= BakExApplication.GetLocStr(strCbTimes);
			cbRawEncData.CbContent		= BakExApplication.GetLocStr(strCbRawEncData);

			cbEmptyWhenMissing.CbContent = BakExApplication.GetLocStr(isForFiles ? "Ctrl_BakFileDetails_cbEmptyWhenMissing_files" : "Ctrl_BakFileDetails_cbEmptyWhenMissing_folders");

			// EmptyWhenMissing is shown for files only in restore and copy modes, and for folders
			// only in backup source mode.
			if (isForFiles)
			{
				cbEmptyWhenMissing.Visibility = (mode == Mode.BackupRestore || mode == Mode.Copy) ? Visibility.Visible : Visibility.Collapsed;
			}
			else
			{
				cbEmptyWhenMissing.IsEnabled = true;
				cbEmptyWhenMissing.Visibility = (mode == Mode.BackupSource) ? Visibility.Visible : Visibility.Collapsed;
			}

			// Folders and backup targets always carry contents. The box is disabled, raw encrypted
			// data is hidden, and SetControls forces the matching flags.
			if (!isForFiles || mode == Mode.BackupTarget)
			{
				cbFileContents.IsEnabled	= false;
				cbRawEncData.Visibility		= Visibility.Collapsed;
			}

			// Personal data is offered only for files in backup source mode; SetControls clears it
			// everywhere else.
			if (!isForFiles || mode != Mode.BackupSource)
				cbPersonalData.Visibility = Visibility.Collapsed;

			// Lock-when-reading is hidden for folders and targets; SetControls keeps it checked
			// there.
			if (!isForFiles || mode == Mode.BackupTarget)
				cbLockWhenReading.Visibility = Visibility.Collapsed;

			if (!isForFiles)
				cbRights.Margin = new Thickness(0,20,0,0);

			// From here on, clearing lock-when-reading can raise the warning in Cb_CheckedChanged.
			isInitialized = true;

			// Reads the flags of the level just selected and loads them into the checkboxes, so
			// the boxes match that level.
			SetControls(BackupFlags);

			Cb_CheckedChanged(null,null);
		}

		internal BackupFlags BackupFlags
		{
			get
			{
				// No item is selected before Initialize, so reading the flags then fails this
				// check.
				var	value = (UiObjectWrapper<Level>)cmbLevel.SelectedItem;
				ShipAssert.TestCode(value != null,"AARV");

				// Basic carries no detail flags at all, not even UseBakFileFormat.
				if (value.Value == Level.Basic)
				{
					return new BackupFlags(BackupFlagId.None);
				}

				if (value.Value == Level.Full)
				{
					// Full is every automatic property; raw encrypted data stays in it only in
					// restore mode.
					var	result = new BackupFlags(BackupFlagId.All_PropsAuto);

					if (mode != Mode.BackupRestore)
						result = result.ResetFlags(BackupFlagId.RawEncData);

					return result;
				}

				// AsAbove takes the pair's flags. For folders, a value in the bak file format is
				// normalized the same way the setter does: contents forced on and raw encrypted
				// data dropped.
				if (value.Value == Level.AsAbove)
				{
					ShipAssert.TestCode(ctrlPair != null,"AARU");

					BackupFlags result = ctrlPair.BackupFlags;

					if (!isForFiles && result.HasFlag_UseBakFileFormat)
						result = result.SetFlags(BackupFlagId.FileContents).ResetFlags(BackupFlagId.RawEncData);

					return result;
				}

				BackupFlags	flags;

				ShipAssert.TestCode(value.Value == Level.Custom,"AART");

				// Custom always uses the bak file format and adds one flag for each checked sub
				// box. The group boxes add nothing themselves.
				flags = new BackupFlags
						(
							BackupFlagId.UseBakFileFormat |
							(cbFileContents.SafeGetChecked(true) ? BackupFlagId.FileContents : 0) |
							(cbEmptyWhenMissing.SafeGetChecked(true) ? BackupFlagId.EmptyWhenMissing : 0) |
							(cbRawEncData.SafeGetChecked(true) ? BackupFlagId.RawEncData : 0) |

							(cbRights_Owner.SafeGetChecked(true) ? BackupFlagId.Rights_Owner : 0) |
							(cbRights_Group.SafeGetChecked(true) ? BackupFlagId.Rights_Group : 0) |
							(cbRights_Dacl.SafeGetChecked(true) ? BackupFlagId.Rights_Access : 0) |
							(cbRights_Sacl.SafeGetChecked(true) ? BackupFlagId.Rights_Audit : 0) |

							(cbAttributes_ReadOnly.SafeGetChecked(true) ? BackupFlagId.Attr_ReadOnly : 0) |
							(cbAttributes_Hidden.SafeGetChecked(true) ? BackupFlagId.Attr_Hidden : 0) |
							(cbAttributes_System.SafeGetChecked(true) ? BackupFlagId.Attr_System : 0) |
							(cbAttributes_Archive.SafeGetChecked(true) ? BackupFlagId.Attr_Archive : 0) |
							(cbAttributes_NCI.SafeGetChecked(true) ? BackupFlagId.Attr_NotContentIndexed : 0) |
							(cbAttributes_Encrypted.SafeGetChecked(true) ? BackupFlagId.Attr_Encrypted : 0) |
							(cbAttributes_Compressed.SafeGetChecked(true) ? BackupFlagId.Attr_Compressed : 0) |

							(cbTimes_Created.SafeGetChecked(true) ? BackupFlagId.Times_Created : 0) |
							(cbTimes_Accessed.SafeGetChecked(true) ? BackupFlagId.Times_Accessed : 0) |
							(cbTimes_Written.SafeGetChecked(true) ? BackupFlagId.Times_Written : 0)
						);

				// A hidden box cannot be changed, so its flag is set whatever its check state. For
				// example, a folder control in BackupTarget mode always reports EmptyWhenMissing.
				if (cbEmptyWhenMissing.Visibility == Visibility.Collapsed)
					flags = flags.SetFlags(BackupFlagId.EmptyWhenMissing);

				if (cbFileContents.Visibility == Visibility.Collapsed)
					flags = flags.SetFlags(BackupFlagId.FileContents);

				return flags;
			}

			set
			{
				try
				{
					// Tells CmbLevel_SelectionChanged not to load default flags when Custom gets
					// selected. The finally block clears it even if an exception is thrown.
					isInFlagsSetter = true;

					// Type bits are not shown by this control, so they are stripped before
					// comparing and loading.
					value = value.ResetFlags(BackupFlagId.Types_MaskAll);

					if (!isForFiles && value.HasFlag_UseBakFileFormat)
						value = value.SetFlags(BackupFlagId.FileContents).ResetFlags(BackupFlagId.RawEncData);

					// The boxes are loaded before a level is chosen. If the selection then moves
					// to Basic, Full or AsAbove, CmbLevel_SelectionChanged clears them again, so
					// only Custom keeps these values visible.
					SetControls(value);

					// pairFlags is read only for a paired folder control; otherwise the empty
					// default is never compared.
					var	isCtrlPair = !isForFiles && ctrlPair != null;
					BackupFlags	pairFlags = isCtrlPair ? ctrlPair.BackupFlags : new BackupFlags();
					// Bits ignored when matching a level: sub-type exclusion and any flag whose
					// checkbox is not visible, because the user cannot change those here.
					var		skipFlags =	BackupFlagId.ExcludeSubTypes |
										(cbFileContents.Visibility != Visibility.Visible ? BackupFlagId.FileContents : 0) |
										(cbEmptyWhenMissing.Visibility != Visibility.Visible ? BackupFlagId.EmptyWhenMissing : 0) |
										(cbRawEncData.Visibility != Visibility.Visible ? BackupFlagId.RawEncData : 0);
					// True when raw encrypted data is requested outside restore mode. Full drops
					// that flag there, so such a value can match neither Basic nor Full.
					var		isBackupAction = mode != Mode.BackupRestore && value.HasAnyFlags(BackupFlagId.RawEncData);

					// The checks run in order: AsAbove when neither side uses the bak format,
					// AsAbove when the comparable bits equal the pair's, Basic without the bak
					// format, Full when every automatic property outside skipFlags is set, and
					// Custom otherwise. For example, a file control in BackupSource given
					// UseBakFileFormat|RawEncData has isBackupAction true, so it ends at Custom.
					if (isCtrlPair && !(value.HasFlag_UseBakFileFormat || pairFlags.HasFlag_UseBakFileFormat))
					{
						cmbLevel.SelectedItem = itemLevelAsAbove;
					}
					else if (isCtrlPair && cmbLevel.Items.Count >= 4 && pairFlags.ResetFlags(skipFlags) == value.ResetFlags(skipFlags))
					{
						cmbLevel.SelectedItem = itemLevelAsAbove;
					}
					else if (!(value.HasFlag_UseBakFileFormat || isBackupAction))
					{
						cmbLevel.SelectedItem = itemLevelBasic;
					}
					else if (value.HasAllFlags(BackupFlagId.All_PropsAuto & ~(skipFlags | (mode != Mode.BackupRestore ? BackupFlagId.RawEncData : 0))) && !isBackupAction)
					{
						cmbLevel.SelectedItem = itemLevelFull;
					}
					else
					{
						cmbLevel.SelectedItem = itemLevelCustom;
					}
				}
				finally
				{
					isInFlagsSetter = false;
				}

				// Raised once after the guard is cleared, even if the level did not change.
				Changed?.Invoke(this,null);
			}
		}

		internal bool PersonalData
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)] get
			{
				return cbPersonalData.SafeGetChecked();
			}

			set
			{
				cbPersonalData.SafeSetChecked(value);
				// The note text follows the box, as it does in Cb_CheckedChanged.
				txtPersonalData.Visibility = value ? Visibility.Visible : Visibility.Collapsed;

				Changed?.Invoke(this,null);
			}
		}

		internal bool LockWhenReading
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)] get
			{
				return cbLockWhenReading.SafeGetChecked();
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)] set
			{
				cbLockWhenReading.SafeSetChecked(value);

				Changed?.Invoke(this,null);
			}
		}

		internal void CopyData( CtrlBackupFileDetails original )
		{
			// Both controls must share variant, pairing, mode and item count, so the level index
			// below means the same level in both.
			ShipAssert.TestCode(Util.EqualsBool(isForFiles,original.isForFiles) && Util.EqualsEqNull(ctrlPair,original.ctrlPair) && mode == original.mode && cmbLevel.Items.Count == original.cmbLevel.Items.Count,"AARS");

			cbPersonalData.SafeSetChecked(original.cbPersonalData.SafeGetChecked());
			cbLockWhenReading.SafeSetChecked(original.cbLockWhenReading.SafeGetChecked());

			cbFileContents.SafeSetChecked(original.cbFileContents.SafeGetChecked());
			cbEmptyWhenMissing.SafeSetChecked(original.cbEmptyWhenMissing.SafeGetChecked());
			cbRawEncData.SafeSetChecked(original.cbRawEncData.SafeGetChecked());

			// Group boxes are copied with their raw IsChecked value, indeterminate included,
			// before their sub boxes. Any state a group box pushes down is then replaced by the
			// original's exact sub box values.
			cbRights.SafeSetChecked(original.cbRights.IsChecked);

			cbRights_Owner.SafeSetChecked(original.cbRights_Owner.SafeGetChecked());
			cbRights_Group.SafeSetChecked(original.cbRights_Group.SafeGetChecked());
			cbRights_Dacl.SafeSetChecked(original.cbRights_Dacl.SafeGetChecked());
			cbRights_Sacl.SafeSetChecked(original.cbRights_Sacl.SafeGetChecked());

			cbAttributes.SafeSetChecked(original.cbAttributes.IsChecked);

			cbAttributes_ReadOnly.SafeSetChecked(original.cbAttributes_ReadOnly.SafeGetChecked());
			cbAttributes_Hidden.SafeSetChecked(original.cbAttributes_Hidden.SafeGetChecked());
			cbAttributes_System.SafeSetChecked(original.cbAttributes_System.SafeGetChecked());
			cbAttributes_Archive.SafeSetChecked(original.cbAttributes_Archive.SafeGetChecked());
			cbAttributes_NCI.SafeSetChecked(original.cbAttributes_NCI.SafeGetChecked());
			cbAttributes_Encrypted.SafeSetChecked(original.cbAttributes_Encrypted.SafeGetChecked());
			cbAttributes_Compressed.SafeSetChecked(original.cbAttributes_Compressed.SafeGetChecked());

			cbTimes.SafeSetChecked(original.cbTimes.IsChecked);

			cbTimes_Created.SafeSetChecked(original.cbTimes_Created.SafeGetChecked());
			cbTimes_Accessed.SafeSetChecked(original.cbTimes_Accessed.SafeGetChecked());
			cbTimes_Written.SafeSetChecked(original.cbTimes_Written.SafeGetChecked());

			try
			{
				isInFlagsSetter = true;
				// Copying the index under isInFlagsSetter keeps the copied boxes when the level is
				// Custom.
				cmbLevel.SelectedIndex = original.cmbLevel.SelectedIndex;
			}
			finally
			{
				isInFlagsSetter = false;
			}
		}

		//==============================================================================================
		// methods - handle ui events

		private void SetControls( BackupFlags flags )
		{
			// For folders and targets, non-empty flags always get contents on and raw encrypted
			// data off. Empty flags stay empty, so Basic clears every box.
			if (!isForFiles || mode == Mode.BackupTarget)
			{
				if (flags != BackupFlagId.None)
				{
					flags = flags.SetFlags(BackupFlagId.FileContents);
					flags = flags.ResetFlags(BackupFlagId.RawEncData);
				}
			}

			if (!isForFiles || mode != Mode.BackupSource)
				cbPersonalData.SafeSetChecked(false);

			if (!isForFiles || mode == Mode.BackupTarget)
				cbLockWhenReading.SafeSetChecked(true);

			// Each sub box mirrors one flag bit; the group boxes are derived afterwards by
			// Cb_CheckedChanged.
			cbFileContents.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.FileContents));
			cbEmptyWhenMissing.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.EmptyWhenMissing));
			cbRawEncData.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.RawEncData));

			cbRights_Owner.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Rights_Owner));
			cbRights_Group.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Rights_Group));
			cbRights_Dacl.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Rights_Access));
			cbRights_Sacl.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Rights_Audit));

			cbAttributes_ReadOnly.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Attr_ReadOnly));
			cbAttributes_Hidden.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Attr_Hidden));
			cbAttributes_System.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Attr_System));
			cbAttributes_Archive.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Attr_Archive));
			cbAttributes_NCI.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Attr_NotContentIndexed));
			cbAttributes_Encrypted.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Attr_Encrypted));
			cbAttributes_Compressed.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Attr_Compressed));

			cbTimes_Created.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Times_Created));
			cbTimes_Accessed.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Times_Accessed));
			cbTimes_Written.SafeSetChecked(flags.HasAnyFlags(BackupFlagId.Times_Written));
		}

		private void Cb_CheckedChanged( object sender, RoutedEventArgs e )
		{
			// Re-entrancy guard: the SafeSetChecked calls below raise this handler again, and
			// those nested calls return at once.
			if (isInCheckedChanged)
				return;

			var isCheckedChangedTwice = false;

			try
			{
				isInCheckedChanged = true;

				// A definite state on a group box is pushed down to all its sub boxes and
				// remembered.
				if (sender == cbRights)
				{
					var isChecked = cbRights.IsChecked;

					if (isChecked != null)
					{
						prevAllRights = isChecked.Value;

						cbRights_Owner.SafeSetChecked(isChecked.Value);
						cbRights_Group.SafeSetChecked(isChecked.Value);
						cbRights_Dacl.SafeSetChecked(isChecked.Value);
						cbRights_Sacl.SafeSetChecked(isChecked.Value);
					}
					else
					{
						// Indeterminate is not allowed from a click, so it becomes the opposite of
						// the last definite state; for example, after all rights were on, the
						// click turns them all off. The new value is handled by the second pass in
						// finally.
						cbRights.SafeSetChecked(!prevAllRights);

						isCheckedChangedTwice = true;
						return;
					}
				}
				else if (sender == cbAttributes)
				{
					var	isChecked = cbAttributes.IsChecked;

					if (isChecked != null)
					{
						prevAllAttributes = isChecked.Value;

						// Clearing all attributes also drops raw encrypted data, which depends on
						// the encrypted attribute below.
						if (!isChecked.Value)
							cbRawEncData.SafeSetChecked(false);

						cbAttributes_ReadOnly.SafeSetChecked(isChecked.Value);
						cbAttributes_Hidden.SafeSetChecked(isChecked.Value);
						cbAttributes_System.SafeSetChecked(isChecked.Value);
						cbAttributes_Archive.SafeSetChecked(isChecked.Value);
						cbAttributes_NCI.SafeSetChecked(isChecked.Value);
						cbAttributes_Encrypted.SafeSetChecked(isChecked.Value);
						cbAttributes_Compressed.SafeSetChecked(isChecked.Value);
					}
					else
					{
						cbAttributes.SafeSetChecked(!prevAllAttributes);

						isCheckedChangedTwice = true;
						return;
					}
				}
				else if (sender == cbTimes)
				{
					var	isChecked = cbTimes.IsChecked;

					if (isChecked != null)
					{
						prevAllTimes = isChecked.Value;

						cbTimes_Created.SafeSetChecked(isChecked.Value);
						cbTimes_Accessed.SafeSetChecked(isChecked.Value);
						cbTimes_Written.SafeSetChecked(isChecked.Value);
					}
					else
					{
						cbTimes.SafeSetChecked(!prevAllTimes);

						isCheckedChangedTwice = true;
						return;
					}
				}
				else
				{
					// Otherwise each group box shows true or false when all its sub boxes agree
					// and null when they differ. For example, Owner checked and Group unchecked
					// make Rights indeterminate.
					bool? isRightsChecked	= cbRights_Owner.SafeGetChecked();
					bool? isAttrsChecked	= cbAttributes_ReadOnly.SafeGetChecked();
					bool? isTimesChecked	= cbTimes_Created.SafeGetChecked();

					if (isRightsChecked != null && !Util.EqualsBool(isRightsChecked.Value,cbRights_Group.SafeGetChecked()))
						isRightsChecked = null;

					if (isRightsChecked != null && !Util.EqualsBool(isRightsChecked.Value,cbRights_Dacl.SafeGetChecked()))
						isRightsChecked = null;

					if (isRightsChecked != null && !Util.EqualsBool(isRightsChecked.Value,cbRights_Sacl.SafeGetChecked()))
						isRightsChecked = null;

					if (isAttrsChecked != null && !Util.EqualsBool(isAttrsChecked.Value,cbAttributes_Hidden.SafeGetChecked()))
						isAttrsChecked = null;

					if (isAttrsChecked != null && !Util.EqualsBool(isAttrsChecked.Value,cbAttributes_System.SafeGetChecked()))
						isAttrsChecked = null;

					if (isAttrsChecked != null && !Util.EqualsBool(isAttrsChecked.Value,cbAttributes_Archive.SafeGetChecked()))
						isAttrsChecked = null;

					if (isAttrsChecked != null && !Util.EqualsBool(isAttrsChecked.Value,cbAttributes_NCI.SafeGetChecked()))
						isAttrsChecked = null;

					if (isAttrsChecked != null && !Util.EqualsBool(isAttrsChecked.Value,cbAttributes_Encrypted.SafeGetChecked()))
						isAttrsChecked = null;

					if (isAttrsChecked != null && !Util.EqualsBool(isAttrsChecked.Value,cbAttributes_Compressed.SafeGetChecked()))
						isAttrsChecked = null;

					if (isTimesChecked != null && !Util.EqualsBool(isTimesChecked.Value,cbTimes_Accessed.SafeGetChecked()))
						isTimesChecked = null;

					if (isTimesChecked != null && !Util.EqualsBool(isTimesChecked.Value,cbTimes_Written.SafeGetChecked()))
						isTimesChecked = null;

					cbRights.SafeSetChecked(isRightsChecked);
					cbAttributes.SafeSetChecked(isAttrsChecked);
					cbTimes.SafeSetChecked(isTimesChecked);

					// A mixed group records false, so if a later click lands on indeterminate the
					// group turns all on.
					prevAllRights		= isRightsChecked	== true;
					prevAllAttributes	= isAttrsChecked	== true;
					prevAllTimes		= isTimesChecked	== true;
				}

				// Raw encrypted data needs contents: without contents it is disabled and cleared.
				// For files, checked contents disables and clears EmptyWhenMissing.
				var isFileContentsChecked = cbFileContents.SafeGetChecked();

				cbEmptyWhenMissing.IsEnabled		= !isFileContentsChecked || !isForFiles;
				cbRawEncData.IsEnabled				= isFileContentsChecked;

				if (!isFileContentsChecked)
					cbRawEncData.SafeSetChecked(false);
				else if (isForFiles)
					cbEmptyWhenMissing.SafeSetChecked(false);

				// Unchecking the encrypted attribute drops raw encrypted data. Checking raw
				// encrypted data forces the attribute on and records whether it was off at that
				// moment, so it can be turned off again when raw encrypted data is cleared while
				// that record is still set.
				if (sender == cbAttributes_Encrypted)
				{
					if (!cbAttributes_Encrypted.SafeGetChecked())
						cbRawEncData.SafeSetChecked(false);
				}
				else
				{
					if (cbRawEncData.SafeGetChecked())
					{
						prevAttrEncNotSet = !cbAttributes_Encrypted.SafeGetChecked();
						cbAttributes_Encrypted.SafeSetChecked(true);
					}
					else
					{
						if (prevAttrEncNotSet)
						{
							prevAttrEncNotSet = false;
							cbAttributes_Encrypted.SafeSetChecked(false);
						}
					}
				}
			}
			finally
			{
				isInCheckedChanged = false;
				// The second pass runs only for a real event (e not null), and with a null e, so
				// it cannot repeat itself.
				if (isCheckedChangedTwice && e != null)
					Cb_CheckedChanged(sender,null);
			}

			// Any call other than (null, null) ends with one more pass that recomputes group boxes
			// and dependencies, because the nested calls above were cut short by the guard.
			if (sender != null || e != null)
				Cb_CheckedChanged(null,null);

			txtPersonalData.Visibility = PersonalData ? Visibility.Visible : Visibility.Collapsed;

			// The warning appears only after Initialize, and only once any parent page has
			// finished loading and any parent item is initialized; with no such parent, that
			// condition holds.
			if (sender == cbLockWhenReading && isInitialized) // [i72h] don't display warning during initialization
			{
				if (!cbLockWhenReading.SafeGetChecked())
				{
					var myPage = this.GetParent<BakExPage>();
					var myItem = this.GetParent<CtrlItemBase>();

					if ((myPage == null || myPage.HasPageFinishedLoading) && (myItem == null || myItem.IsItemInitialized))
						UiUtil.MsgBoxWarning(this.GetWindow(),BakExApplication.GetLocStr("Ctrl_BakFileDetails_warnLockContent"),BakExApplication.GetLocStr("Ctrl_BakFileDetails_warnLockTitle"));
				}
			}

			// Internal passes pass a null e, so listeners can be notified several times for one
			// click.
			Changed?.Invoke(this,e);
		}

		private void CmbLevel_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			// Null while the list is rebuilt in Initialize.
			var	value = (UiObjectWrapper<Level>)cmbLevel.SelectedItem;
			if (value == null)
				return;

			// Basic, Full and AsAbove take their flags from the getter, not from the boxes, so the
			// hidden boxes are simply cleared.
			if (value.Value == Level.Basic || value.Value == Level.Full || value.Value == Level.AsAbove)
			{
				pnlCustom.Visibility = Visibility.Collapsed;
 
				SetControls(new BackupFlags());
			}
			else if (value.Value == Level.Custom)
			{
				pnlCustom.Visibility = Visibility.Visible;

				// When the BackupFlags setter or CopyData chose Custom, the checkboxes are already
				// loaded, and reloading defaults would overwrite them.
				if (!isInFlagsSetter)
				{
					// Custom defaults to the pair's flags for a paired folder control, otherwise
					// to the bak file format with contents only.
					if (!isForFiles && ctrlPair != null)
						SetControls(ctrlPair.BackupFlags);
					else
						SetControls(new BackupFlags(BackupFlagId.UseBakFileFormat | BackupFlagId.FileContents));
				}
			}
			else
			{
				throw new CodeException("AARR");
			}

			// Raised after the boxes are reloaded, so listeners read the flags of the new level.
			Changed?.Invoke(this,e);
		}
	}
}
