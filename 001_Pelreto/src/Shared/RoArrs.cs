using Pelreto.Shared.ErrorHandling;

namespace Pelreto.Shared
{
    internal static class RoArrs<T>  // note: no thread sync needed
    {
        /// <summary>
        /// One shared zero-length instance per T, so empty results need no new allocation.
        /// </summary>
        internal static readonly RoArr<T> Empty = new RoArr<T>(0); // safe since read only
        internal static readonly object Dummy = default(T);
    }
}
