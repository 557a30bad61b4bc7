/*
 * Edits one source path entry: a folder, a file pattern, and the enabled, subtractive and
 * subfolder flags. Initialize fills the fields from the original SourcePath, or from defaults, and
 * then wires the change handlers. CopyData fills the fields from another CtrlPath instead. Flag
 * changes redraw the status image through UpdateImage and mark the control as changed.
 * TryBuildCurrentPath turns the fields back into a SourcePath, or returns null when either text
 * fails validation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Data.SqlTypes;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;

namespace Pelreto.BackupExpert.Pages
{
	/// <summary>
	/// Interaction logic for CtrlPath.xaml
	/// </summary>
	public sealed partial class CtrlPath : CtrlItemBase
	{
		public CtrlPath()
		{
			this.BottomButtons = ButtonIds.Duplicate | ButtonIds.Simulate | ButtonIds.Delete | ButtonIds.ALL_MOVE;
			this.InitializeComponent();

			this.FixContent();

			BakExResources.SetLargerFont(this.txtName, this.txtDescription);
		}

		protected override void Initialize()
		{
			this.ShipAssertInitializeCalledCorrectly(typeof(SourcePath));

			SourcePath path = (SourcePath)base.OriginalObject;
			this.txtName.Text = path != null ? path.Name : string.Empty;
			this.txtDescription.Text = path != null ? path.Description : string.Empty;
			this.tbFolderPath.Text = path != null ? path.FolderPath : string.Empty;
			this.tbFilePattern.Text = path != null ? path.FilePattern : string.Empty;

			// With no original object, the defaults are enabled, additive and including
			// subfolders.
			this.cbEnabled.SafeSetChecked(path != null ? path.Enabled : true);
			this.cbSubtractive.SafeSetChecked(path != null ? path.Subtractive : false);
			this.cbSubfolders.SafeSetChecked(path != null ? path.Subfolders : true);

			this.UpdateImage();

			// Handlers are attached only after the fields are filled, so loading the values does
			// not itself raise these change events.
			this.tbFolderPath.TextChanged += this.Content_Changed;
			this.tbFilePattern.TextChanged += this.Content_Changed;

			this.cbSubfolders.AddEventHandlers(this.Content_Changed);
			this.cbEnabled.AddEventHandlers(this.CbEnabled_CheckedChanged);
			this.cbSubtractive.AddEventHandlers(this.CbSubtractive_CheckedChanged);

			this.ctrlTagMenuFolder.Initialize(this.tbFolderPath, CtrlTagMenuOptions.AllOptions);
			this.ctrlTagMenuFiles.Initialize(this.tbFilePattern, CtrlTagMenuOptions.Tags_Main | CtrlTagMenuOptions.Tags_Escape | CtrlTagMenuOptions.Tags_LocalTime | CtrlTagMenuOptions.Tags_UtcTime | CtrlTagMenuOptions.Tags_FileExtenstions);
		}

		protected override void CopyData(CtrlItemBase originalItemCtrl, string newName)
		{
			this.ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlPath));

			CtrlPath origPath = (CtrlPath)originalItemCtrl;
			this.txtName.Text = origPath.txtName.Text;
			this.txtDescription.Text = origPath.txtDescription.Text;
			this.tbFolderPath.Text = origPath.tbFolderPath.Text;
			this.tbFilePattern.Text = origPath.tbFilePattern.Text;

			// Checkbox states come from the source control's current UI, not from its stored
			// object, so unsaved edits carry over to the copy.
			this.cbEnabled.SafeSetChecked(origPath.cbEnabled.SafeGetChecked(false));
			this.cbSubtractive.SafeSetChecked(origPath.cbSubtractive.SafeGetChecked(false));
			this.cbSubfolders.SafeSetChecked(origPath.cbSubfolders.SafeGetChecked(false));

			this.UpdateImage();
		}

		private void UpdateImage()
		{
			// Picks one of four images from the two flags. For example, subtractive unchecked and
			// enabled checked gives the additive-on image.
			this.imgStatus.Source = BakExWindow.GetImage(this.cbSubtractive.SafeGetChecked(false) ?
				(this.cbEnabled.SafeGetChecked(false) ? "imgPathSubtractiveOn.png" : "imgPathSubtractiveOff.png") :
				(this.cbEnabled.SafeGetChecked(false) ? "imgPathAdditiveOn.png" : "imgPathAdditiveOff.png"));
		}

		private void CbEnabled_CheckedChanged(object sender, RoutedEventArgs e)
		{
			this.UpdateImage();
			this.SetChanged();
		}

		private void CbSubtractive_CheckedChanged(object sender, RoutedEventArgs e)
		{
			this.UpdateImage();
			this.SetChanged();
		}

		internal SourcePath TryBuildCurrentPath()
		{
			// An unchanged existing entry is returned as it is, without validating the text boxes.
			if (!this.HasChanges && base.OriginalObject != null)
			{
				return (SourcePath)base.OriginalObject;
			}

			string folderPath = this.tbFolderPath.Text;
			string filePattern = this.tbFilePattern.Text;

			// Each text must be between 1 and its SourcePath maximum length. If either one fails,
			// the method returns null.
			if (!Pages.BakExPage.IsUiTextOk(this.tbFolderPath, folderPath, 1, SourcePath.MaxLen_FolderPath, this.txtFolderPath) || !Pages.BakExPage.IsUiTextOk(this.tbFilePattern, filePattern, 1, SourcePath.MaxLen_FilePattern, this.txtFilePattern))
			{
				return null;
			}

			if (base.OriginalObject == null)
			{
				// A new entry takes its id source from the owning page's current settings and
				// passes false as the last argument. An existing entry keeps its Transactional
				// value through SetData.
				return new SourcePath(((BakExPage)Shared.UiUtil.GetPage(this)).SettingsCurrent.UniqueIdManager, folderPath, filePattern, this.cbSubfolders.SafeGetChecked(false), this.cbEnabled.SafeGetChecked(false), this.cbSubtractive.SafeGetChecked(false), false);
			}
			else
			{
				return ((SourcePath)base.OriginalObject).SetData(folderPath, filePattern, this.cbSubfolders.SafeGetChecked(false), this.cbEnabled.SafeGetChecked(false), this.cbSubtractive.SafeGetChecked(false), ((SourcePath)base.OriginalObject).Transactional);
			}
		}
	}
}
