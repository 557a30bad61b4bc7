// The WPF region of Extensions, kept apart so the rest of Shared builds without the screens.
namespace Pelreto.Shared
{
	internal static partial class Extensions
	{
	#region WPF Specific
		#region CtrlHelpedCheckBox
		/// <summary>
		/// One handler sees every state change, including the indeterminate state.
		/// </summary>
		internal static void AddEventHandlers(this BackupExpert.Pages.CtrlHelpedCheckBox checkbox, System.Windows.RoutedEventHandler handler)
		{
			checkbox.Checked += handler;
			checkbox.Unchecked += handler;
			checkbox.Indeterminate += handler;
		}
		#endregion
		#region CheckBox
		/// <summary>
		/// An indeterminate checkbox reports defaultValue instead of throwing on the missing value.
		/// </summary>
		internal static bool SafeGetChecked(this System.Windows.Controls.CheckBox checkbox, bool defaultValue = false)
		{
			System.Nullable<bool> isChecked = checkbox.IsChecked;
			if (isChecked.HasValue)
				return isChecked.Value;
			return defaultValue;
		}
		internal static void SafeSetChecked(this System.Windows.Controls.CheckBox checkbox, bool value)
		{
			System.Nullable<bool> isChecked = checkbox.IsChecked;
			if (isChecked.HasValue)
			{
				bool bIsChecked = isChecked.Value;
				// Writes only when the value differs. A current indeterminate (null) state is
				// always overwritten.
				if ((bIsChecked & value) || (!bIsChecked && !value))
					return;
			}
			checkbox.IsChecked = (System.Nullable<bool>)value;
		}
		internal static void SafeSetChecked(this System.Windows.Controls.CheckBox checkbox, System.Nullable<bool> value)
		{
			System.Nullable<bool> isChecked = checkbox.IsChecked;
			if (isChecked.HasValue)
			{
				if (value.HasValue)
				{
					bool bIsChecked = isChecked.Value;
					bool bValue = value.Value;
					if ((bIsChecked && bValue) || (!bIsChecked && !bValue))
						return;
				}
			}
			else
			{
				// Both the current state and value are indeterminate, so nothing changes.
				if (!value.HasValue)
					return;
			}
			checkbox.IsChecked = value.HasValue ? (System.Nullable<bool>)value.Value : (System.Nullable<bool>)null;
		}
		#endregion CheckBox
		#region CtrlHelpedCheckBox
		/// <summary>
		/// An indeterminate checkbox reports defaultValue instead of throwing on the missing value.
		/// </summary>
		internal static bool SafeGetChecked(this BackupExpert.Pages.CtrlHelpedCheckBox checkbox, bool defaultValue = false)
		{
			System.Nullable<bool> isChecked = checkbox.IsChecked;
			if (isChecked.HasValue)
				return isChecked.Value;
			return defaultValue;
		}
		internal static void SafeSetChecked(this BackupExpert.Pages.CtrlHelpedCheckBox checkbox, bool value)
		{
			System.Nullable<bool> isChecked = checkbox.IsChecked;
			if (isChecked.HasValue)
			{
				bool bIsChecked = isChecked.Value;
				// Writes only when the value differs. A current indeterminate (null) state is
				// always overwritten.
				if ((bIsChecked & value) || (!bIsChecked && !value))
					return;
			}
			checkbox.IsChecked = (System.Nullable<bool>)value;
		}
		internal static void SafeSetChecked(this BackupExpert.Pages.CtrlHelpedCheckBox checkbox, System.Nullable<bool> value)
		{
			System.Nullable<bool> isChecked = checkbox.IsChecked;
			if (isChecked.HasValue)
			{
				if (value.HasValue)
				{
					bool bIsChecked = isChecked.Value;
					bool bValue = value.Value;
					if ((bIsChecked && bValue) || (!bIsChecked && !bValue))
						return;
				}
			}
			else
			{
				// Both the current state and value are indeterminate, so nothing changes.
				if (!value.HasValue)
					return;
			}
			checkbox.IsChecked = value.HasValue ? (System.Nullable<bool>)value.Value : (System.Nullable<bool>)null;
		}
		#endregion CtrlHelpedCheckBox
	#endregion WPF Specific
	}
}
