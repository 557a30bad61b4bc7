/*
 * Lets hash-based collections treat two PelretoFileInfo values as one file when their FullPath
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
    internal sealed class PelretoFileInfoComparer: IEqualityComparer<PelretoFileInfo>
    {
        private PelretoFileInfoComparer()
        { }

        bool IEqualityComparer<PelretoFileInfo>.Equals(PelretoFileInfo f1, PelretoFileInfo f2)
        {
            return PathUtils.WindowsComparer.Equals(f1.FullPath, f2.FullPath);
        }

        int IEqualityComparer<PelretoFileInfo>.GetHashCode(PelretoFileInfo f)
        {
            return PathUtils.WindowsComparer.GetHashCode(f.FullPath);
        }


        internal static readonly PelretoFileInfoComparer Singleton = new PelretoFileInfoComparer();
    }
}
