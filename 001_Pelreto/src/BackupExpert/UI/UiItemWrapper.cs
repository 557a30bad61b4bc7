using System;
using System.Windows.Controls;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;

namespace Pelreto.BackupExpert.UI
{
  /// <summary>
  /// Wrapper class for items that will be displayed in a <see cref="ComboBox"/>.
  /// </summary>
  internal sealed class UiItemWrapper<T> : IUiItemWrapper<T>
    where T : SettingsNamedObject
  {
    internal readonly T Value;
    T IUiItemWrapper<T>.Value { get { return this.Value; } }

    internal UiItemWrapper(T _value)
    {
      this.Value = _value;
    }

    /// <summary>
    /// The text we want to display in the <see cref="ComboBox"/> is returned via this method.
    /// </summary>
    /// <returns>The name</returns>
    public override String ToString()
    {
      // A null value shows as empty text in the ComboBox.
      if (this.Value == null)
      {
        return String.Empty;
      }

      return this.Value.Name;
    }
  }
}
