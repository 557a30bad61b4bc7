using System;
using System.Collections.Generic;


namespace Pelreto.Shared.FileSystem
{
    /// <summary>
    /// Equality uses the Windows path comparer, but the hash is the raw string hash, so paths
    /// differing only in case may land in different buckets.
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
            return f.FullPath.GetHashCode();
        }


        internal static readonly PelretoItemInfoComparer Singleton = new PelretoItemInfoComparer();
    }
}
