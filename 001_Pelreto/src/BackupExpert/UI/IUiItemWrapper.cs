using System.Linq;

namespace Pelreto.BackupExpert.UI
{
    /// <summary>
    /// Interface that wraps a backup settings object, pre-defined item, etc.
    /// We separate the wrapper from the model really to avoid making the model INotifyPropertyChanged
    /// because that would seem an unnecessary bloat for runtime information that could be extracted from elsewhere.
    /// </summary>
    /// <typeparam name="T">The wrapped model</typeparam>
    internal interface IUiItemWrapper<out T>
    {
        /// <summary>
        /// The wrapped model
        /// </summary>
        T Value { get; }
    }
}
