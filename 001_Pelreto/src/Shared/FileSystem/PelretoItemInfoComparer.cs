/*
 * Lets hash-based collections treat two PelretoItemInfo values as one item when their FullPath
 * strings match under PathUtils.WindowsComparer; the private constructor leaves Singleton as the
 * only instance.
 */
using System;
using System.Collections.Generic;


namespace Pelreto.Shared.FileSystem
{
    /// <summary>
    /// Equality and hashing both use the Windows path comparer.
    /// </summary>
    internal sealed class PelretoItemInfoComparer: IEqualityComparer<PelretoItemInfo>
    {
        private PelretoItemInfoComparer()
        { }

        bool IEqualityComparer<PelretoItemInfo>.Equals(PelretoItemInfo f1, PelretoItemInfo f2)
        {
            return PathUtils.WindowsComparer.Equals(f1.FullPath, f2.FullPath);
        }

        int IEqualityComparer<PelretoItemInfo>.GetHashCode(PelretoItemInfo f)
        {
            return PathUtils.WindowsComparer.GetHashCode(f.FullPath);
        }


        internal static readonly PelretoItemInfoComparer Singleton = new PelretoItemInfoComparer();
    }
}
