using System;
using System.Collections.Generic;


namespace Pelreto.Shared.FileSystem
{
    /// <summary>
    /// Equality uses the Windows path comparer, but the hash is the raw string hash, so paths
    /// differing only in case may land in different buckets.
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
            return f.FullPath.GetHashCode();
        }


        internal static readonly PelretoFileInfoComparer Singleton = new PelretoFileInfoComparer();
    }
}
