using System;
using System.Collections.Generic;


namespace Pelreto.Shared.FileSystem
{
    /// <summary>
    /// Equality and the hash both use the Windows path comparer on FullPath;
    /// a null FullPath makes GetHashCode throw.
    /// </summary>
    internal sealed class PelretoFolderInfoComparer: IEqualityComparer<PelretoFolderInfo>
    {
        private PelretoFolderInfoComparer()
        { }

        bool IEqualityComparer<PelretoFolderInfo>.Equals(PelretoFolderInfo f1, PelretoFolderInfo f2)
        {
            return PathUtils.WindowsComparer.Equals(f1.FullPath, f2.FullPath);
        }

        int IEqualityComparer<PelretoFolderInfo>.GetHashCode(PelretoFolderInfo f)
        {
            return PathUtils.WindowsComparer.GetHashCode(f.FullPath);
        }


        internal static readonly PelretoFolderInfoComparer Singleton = new PelretoFolderInfoComparer();
    }
}
