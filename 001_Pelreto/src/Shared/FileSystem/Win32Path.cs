using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;
using Microsoft.Win32.SafeHandles;

namespace Pelreto.Shared.FileSystem
{
    internal static class Win32Path
    {
        #region Public Constants

        internal const string UfsUrl_ProtocolName = "pelreto-bakex";

        internal const string UfsUrl_Root = UfsUrl_ProtocolName + "://";

        /// <summary>
        /// Roots without a trailing separator are the prefixes handed to IsPathPrefixedWithLetter,
        /// which demands the separator after them itself.
        /// </summary>
        internal const string UfsUrl_Local_LgVolBasic_Root = UfsUrl_Root + "lgvol";
        internal const string UfsUrl_Local_LgVolExtra_Root = UfsUrl_Root + "lgvolex";
        internal const string UfsUrl_Local_LgVolVscOf_Root = UfsUrl_Root + "vscvol";
        internal const string UfsUrl_Local_PhVolume_Root = UfsUrl_Root + "phvol";
        internal const string UfsUrl_Local_PhDrive_Root = UfsUrl_Root + "phdrv";

        internal const string UfsUrl_NetWin_Root = UfsUrl_Root + "netwin";
        internal const string UfsUrl_NetWin_LgVolVscOf_Root = UfsUrl_Root + "netwin-vsc";

        internal const string UfsUrl_Local_LgVolBasic_RootWithSep = UfsUrl_Local_LgVolBasic_Root + DirSeparatorStrAlt;
        internal const string UfsUrl_Local_LgVolExtra_RootWithSep = UfsUrl_Local_LgVolExtra_Root + DirSeparatorStrAlt;
        internal const string UfsUrl_Local_LgVolVscOf_RootWithSep = UfsUrl_Local_LgVolVscOf_Root + DirSeparatorStrAlt;
        internal const string UfsUrl_Local_PhVolume_RootWithSep = UfsUrl_Local_PhVolume_Root + DirSeparatorStrAlt;
        internal const string UfsUrl_Local_PhDrive_RootWithSep = UfsUrl_Local_PhDrive_Root + DirSeparatorStrAlt;

        internal const string UfsUrl_NetWin_RootWithSep = UfsUrl_NetWin_Root + DirSeparatorStrAlt;
        internal const string UfsUrl_NetWin_LgVolVscOf_RootWithSep = UfsUrl_NetWin_LgVolVscOf_Root + DirSeparatorStrAlt;

        internal const char DirSeparatorChar = '\\';
        internal const char DirSeparatorCharAlt = '/';
        internal const string DirSeparatorStr = "\\";
        internal const string DirSeparatorStrAlt = "/";

        /// <summary> Standard UNC-path prefix: \\server\share </summary>
        internal const string NetworkPathPrefix = "\\\\";
        /// <summary> Special, namespace UNC-path prefix: \\.\C: </summary>
        internal const string SpecialPathPrefix = "\\\\.\\";
        /// <summary> Special, namespace UNC-path prefix + Win32 file namespace: \\?\C: </summary>
        internal const string SpecialWin32PathPrefix = "\\\\?\\";
        internal const string ShadowCopyPathPrefix = "\\\\?\\GLOBALROOT\\Device\\";
        internal const string PhysicalDrivePathPrefix = "\\\\.\\PhysicalDrive";

        /// <summary>
        /// Culture-independent, case-insensitive comparison.
        /// </summary>
        internal const StringComparison WinComparison = StringComparison.OrdinalIgnoreCase;

        internal static readonly StringComparer WinComparer = StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// Treats drive letters as equal regardless of case, so 'c' and 'C' match.
        /// </summary>
        internal static readonly IEqualityComparer<char> DriveLetterEqComparer = new DriveLetterEqualityComparer();

        private class DriveLetterEqualityComparer : IEqualityComparer<char>
        {
            public bool Equals(char wch1, char wch2)
            {
                return (char.ToUpperInvariant(wch1) == char.ToUpperInvariant(wch2));
            }

            /// <summary>
            /// Hashes the upper-cased letter so the hash agrees with Equals; hashing the raw char
            /// would split 'c' and 'C' into different buckets.
            /// </summary>
            public int GetHashCode(char wch)
            {
                return char.ToUpperInvariant(wch);
            }
        }

        #endregion // Public Constants.

        #region Public Methods

        /// <summary>
        /// Accepts "C:" alone or "C:" followed by a separator: "C:\data" and "c:/x" pass, "C:data"
        /// and "1:\" fail. Nothing past the third character is inspected.
        /// </summary>
        internal static bool IsAbsolutePath_Local(string path)
        {
            if (path == null)
                return false;

            // We assume that we have at least the following path: "C:"
            if (path.Length >= 2)
            {
                if (path[1] != ':')
                    return false;

                if (IsVolumeLetter(path[0]))
                {
                    if (path.Length == 2)
                        return true;

                    if (PathUtils.Windows.IsSeparator(path[2]))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Allows only: \\server\share paths, but no special or shadow-copy prefixes.
        /// </summary>
        internal static bool IsAbsolutePath_Network(string path)
        {
            if (path == null)
                return false;

            // We assume that we have at least the following path: "\\server\share" or better.
            if (path.Length >= 3)
            {
                // The third character must begin a server name. A third backslash, a slash, a tab
                // or a character forbidden in Windows names rejects the path. The '?' case also
                // turns away "\\?\..." paths.
                if (path[0] == '\\' && path[1] == '\\')
                {
                    switch (path[2])
                    {
                    case '\t':
                    case '\\':
                    case '/':
                    case ':':
                    case '*':
                    case '?':
                    case '"':
                    case '<':
                    case '>':
                    case '|':
                        break;

                    default:
                        // A '.' passes the switch, so device prefixes are removed here by ordinal,
                        // case-sensitive prefix checks: "\\.\C:" fails. "\\srv" is accepted, since
                        // the share part is not checked.
                        if (!path.StartsWith(SpecialPathPrefix, StringComparison.Ordinal)
                            && !path.StartsWith(SpecialWin32PathPrefix, StringComparison.Ordinal)
                            && !path.StartsWith(ShadowCopyPathPrefix, StringComparison.Ordinal))
                        {
                            return true;
                        }
                        break;
                    }
                }
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsAbsolutePath_Volume_Logical_Basic(string path)
        {
            return IsPathPrefixedWithLetter(path, UfsUrl_Local_LgVolBasic_Root);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsAbsolutePath_Volume_Logical_Extra(string path)
        {
            return IsPathPrefixedWithLetter(path, UfsUrl_Local_LgVolExtra_Root);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsAbsolutePath_Volume_Physical(string path)
        {
            return IsPathPrefixedWithLetter(path, UfsUrl_Local_PhVolume_Root);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsAbsolutePath_Volume_Vss_OldShadowCopy(string path)
        {
            // Prefix match ignores case, so "\\?\globalroot\device\..." passes; nothing after the
            // prefix is checked.
            return (path != null) && path.StartsWith(ShadowCopyPathPrefix, StringComparison.OrdinalIgnoreCase);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsAbsolutePath_Volume_Vss_NoOldShadow_Local(string path)
        {
            return IsPathPrefixedWithLetter(path, UfsUrl_Local_LgVolVscOf_Root);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsAbsolutePath_Volume_Vss_NoOldShadow_Network(string path)
        {
            // Needs more than the bare root, then a positive index from GetIndexOfFirstSeparator
            // searched from just past the root, i.e. a separator after the server segment. The
            // letter itself is not validated here.
            if (Extensions.SafeLength(path) > UfsUrl_NetWin_LgVolVscOf_RootWithSep.Length)
            {
                if (PathUtils.Windows.StrStartsWithIgnoreSep(path, UfsUrl_NetWin_LgVolVscOf_RootWithSep))
                    return (PathUtils.Windows.GetIndexOfFirstSeparator(path, UfsUrl_NetWin_LgVolVscOf_RootWithSep.Length) > 0);
            }
            return false;
        }

        internal static bool IsAbsolutePath_Volume_Vss(string path)
        {
            // Any of the three shadow-copy forms: a local vscvol URL, a netwin-vsc URL, or a
            // GLOBALROOT device path.
            return IsAbsolutePath_Volume_Vss_NoOldShadow_Local(path)
                || IsAbsolutePath_Volume_Vss_NoOldShadow_Network(path)
                || IsAbsolutePath_Volume_Vss_OldShadowCopy(path);
        }

        internal static string VolumeUrlToWin32Path(string path, out char wchLetter)
        {
            wchLetter = '\0';

            // The asserted condition excludes shadow-copy forms; the two extra netwin-vsc checks
            // cover that root even when no valid letter follows it.
            ShipAssert.TestCode(IsAbsolutePath_Volume(path)
                && !IsAbsolutePath_Volume_Vss(path)
                && !PathUtils.Windows.StrStartsWithIgnoreSep(path, UfsUrl_NetWin_LgVolVscOf_Root)
                && !PathUtils.Windows.HasParentFolder(path, UfsUrl_NetWin_LgVolVscOf_Root), "ABBU");

            // Upper-casing here makes the returned device path always carry a capital letter; a
            // '\0' from a failed parse fails IsVolumeLetter below.
            wchLetter = char.ToUpperInvariant(GetAbsoluteVolumePathLetter_NoOldShadow(path));

            if (IsAbsolutePath_Volume_Logical_Basic(path) || IsAbsolutePath_Volume_Logical_Extra(path) || IsAbsolutePath_Volume_Physical(path))
            {
                if (IsVolumeLetter(wchLetter))
                    return SpecialPathPrefix + wchLetter + ':';
            }

            wchLetter = '\0';
            throw new CodeException("ABZV");
        }

        /// <summary> Allows network paths: //netwin-vsc/{server}/--volume-logical-letter-- </summary>
        internal static bool IsAbsolutePath_Volume(string path)
        {
            // Any letter-form URL or any shadow-copy form; phdrv drive URLs are not volumes and
            // are tested by IsAbsolutePath_Drive_Physical.
            return IsAbsolutePath_Volume_Logical_Basic(path)
                || IsAbsolutePath_Volume_Logical_Extra(path)
                || IsAbsolutePath_Volume_Physical(path)
                || IsAbsolutePath_Volume_Vss(path);
        }

        /// <summary>
        /// Reads the letter from "C:", "C:\..." or "\\.\C:...", keeping its case. "C:x" and "\\.\C"
        /// give '\0', as does any letter not followed by ':' and then either the end or a
        /// separator.
        /// </summary>
        internal static char GetVolumeLetterFromWin32Path(string path)
        {
            if (string.IsNullOrEmpty(path))
                return '\0';

            var util = PathUtils.Windows;
            int indexStart = 0;

            if (util.StrStartsWithIgnoreSep(path, SpecialPathPrefix)) // Special UNC-path prefix.
                indexStart += SpecialPathPrefix.Length;

            // Guards the read of path[indexStart + 1]: "\\.\" or a lone "C" has no room for "X:".
            if (indexStart + 1 >= path.Length)
                return '\0';

            if (path[indexStart + 1] != ':')
                return '\0';

            char wchLetter = path[indexStart];

            if (!IsVolumeLetter(wchLetter))
                return '\0';

            indexStart += 2;

            if (indexStart < path.Length)
            {
                if (!util.IsSeparator(path[indexStart]))  // Only either end of the string or a separator.
                    return '\0';
            }

            return wchLetter;
        }

        /// <summary>
        /// Allows volume paths: "//lgvol/C/", "//lgvolex/Z/", "//vscvol/C/", "//phvol/C/", "//netwin-vsc/{server}/C/".
        /// Forgives end separator and "\*.*" or "\*" at the end of the path.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static char GetAbsoluteVolumePathLetter_NoOldShadow(string path)
        {
            // Local-only form: netwin-vsc URLs yield '\0' because allowNetworkPath is false.
            string networkPath;
            return GetAbsoluteVolumePathLetter_NoOldShadow(path, out networkPath, false);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static char GetAbsoluteVolumePathLetter_NoOldShadow(string path, out string networkPath)
        {
            // Also accepts netwin-vsc URLs and returns the server segment through networkPath.
            return GetAbsoluteVolumePathLetter_NoOldShadow(path, out networkPath, true);
        }

        /// <summary>
        /// Matches one root with its trailing '/', then reads one letter with the same tail rules
        /// as IsPathPrefixedWithLetter. Roots are tried in a fixed order and the first hit wins.
        /// Unlike IsPathPrefixedWithLetter, it also takes vscvol and netwin-vsc roots; phdrv is not
        /// among them.
        /// </summary>
        private static char GetAbsoluteVolumePathLetter_NoOldShadow(string path, out string networkPath, bool allowNetworkPath)
        {
            networkPath = null;
            PathUtil util = PathUtils.Windows;
            int indexStart = 0;
            bool hasNetworkPath = false;

            if (util.StrStartsWithIgnoreSep(path, UfsUrl_Local_LgVolBasic_RootWithSep))
                indexStart = UfsUrl_Local_LgVolBasic_RootWithSep.Length;

            else if (util.StrStartsWithIgnoreSep(path, UfsUrl_Local_LgVolExtra_RootWithSep))
                indexStart = UfsUrl_Local_LgVolExtra_RootWithSep.Length;

            else if (util.StrStartsWithIgnoreSep(path, UfsUrl_Local_LgVolVscOf_RootWithSep))
                indexStart = UfsUrl_Local_LgVolVscOf_RootWithSep.Length;

            else if (util.StrStartsWithIgnoreSep(path, UfsUrl_Local_PhVolume_RootWithSep))
                indexStart = UfsUrl_Local_PhVolume_RootWithSep.Length;

            else if (util.StrStartsWithIgnoreSep(path, UfsUrl_NetWin_LgVolVscOf_RootWithSep))
            {
                indexStart = UfsUrl_NetWin_LgVolVscOf_RootWithSep.Length;
                hasNetworkPath = true;
            }

            // indexStart stays 0 when no root matched, which short-circuits before path.Length is
            // read. A path equal to a root with nothing after it also ends here. A bare netwin-vsc
            // root reports an empty networkPath when network paths are allowed.
            if (indexStart <= 0 || indexStart >= path.Length)
            {
                if (hasNetworkPath && allowNetworkPath)
                    networkPath = string.Empty;

                return '\0';
            }

            if (hasNetworkPath)
            {
                if (!allowNetworkPath)
                    return '\0';

                int indexServerStart = indexStart;
                while (indexStart < path.Length && !util.IsSeparator(path[indexStart]))
                    indexStart++;

                networkPath = util.FastTrimSep(path.Substring(indexServerStart, indexStart - indexServerStart));
                // Skips the separator after the server; if the server was the last segment, this
                // steps past the end and the check below returns '\0'.
                indexStart++;

                if (string.IsNullOrEmpty(networkPath) || indexStart >= path.Length)
                    return '\0';
            }

            char wchLetter = path[indexStart];

            if (!IsVolumeLetter(wchLetter))
                return '\0';

            indexStart++;

            if (indexStart < path.Length)
            {
                // Optional colon, so "C" and "C:" are both accepted.
                if (path[indexStart] == ':')
                    indexStart++;

                if (indexStart < path.Length)
                {
                    if (!util.IsSeparator(path[indexStart]))  // Only either end of the string or a separator.
                        return '\0';

                    indexStart++;

                    // Only a lone "*" or "*.*" right after the separator is forgiven, and only at
                    // the very end; "C:/x" leaves indexStart short of the end and fails below.
                    if (indexStart + 1 == path.Length && path[indexStart] == '*')
                        indexStart++;  // Trim "\*"
                    else if (indexStart + 3 == path.Length && path[indexStart] == '*' && path[indexStart + 1] == '.' && path[indexStart + 2] == '*')
                        indexStart += 3;  // Trim "\*.*"
                }
            }

            if (indexStart != path.Length)  // We should reach the end of the string.
                return '\0';

            return wchLetter;
        }

        private static bool IsPathPrefixedWithLetter(string pathFull, string pathPrefix)
        {
            PathUtil util = PathUtils.Windows;

            ShipAssert.TestCode(!string.IsNullOrEmpty(pathPrefix) && !util.IsSeparator(pathPrefix.SafeLastOrZero()), "ACAZ");

            // The length of prefix + 2 keeps the separator and letter reads in range. The
            // separator test also stops "lgvol" from matching "lgvolex/Z".
            if (pathFull == null
                || pathFull.Length < pathPrefix.Length + 2
                || !util.StrStartsWithIgnoreSep(pathFull, pathPrefix)
                || !util.IsSeparator(pathFull[pathPrefix.Length])
                || !IsVolumeLetter(pathFull[pathPrefix.Length + 1]))
            {
                return false;
            }

            int indexStart = pathPrefix.Length + 2;

            if (indexStart < pathFull.Length && pathFull[indexStart] == ':')
                ++indexStart;

            if (indexStart < pathFull.Length)
            {
                if (!util.IsSeparator(pathFull[indexStart]))  // Only either end of the string or a separator.
                    return false;

                ++indexStart;

                if (indexStart + 1 == pathFull.Length && pathFull[indexStart] == '*')
                    ++indexStart;  // Trim "\*"
                else if (indexStart + 3 == pathFull.Length && pathFull[indexStart] == '*' && pathFull[indexStart + 1] == '.' && pathFull[indexStart + 2] == '*')
                    indexStart += 3;  // Trim "\*.*"
            }

            if (indexStart != pathFull.Length)  // We should reach the end of the string.
                return false;

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsAbsolutePath_Drive_Physical(string path)
        {
            return (GetAbsolutePhysicalDrivePathIndex(path) >= 0);
        }

        internal static int GetAbsolutePhysicalDrivePathIndex(string path)
        {
            // At least one character must follow the root.
            if (path == null || path.Length < UfsUrl_Local_PhDrive_RootWithSep.Length + 1)
                return -1;

            PathUtil util = PathUtils.Windows;

            if (!util.StrStartsWithIgnoreSep(path, UfsUrl_Local_PhDrive_RootWithSep))
                return -1;

            int indexEnd = 0;
            bool endsWithWildcard = false;
            bool endsWithSep = false;
            // indexEnd counts characters trimmed from the end; "*.*" is tested first because it
            // also ends with "*".
            if (path.EndsWith("*.*", StringComparison.Ordinal))
            {
                indexEnd += 3;
                endsWithWildcard = true;
            }
            else if (path.EndsWith("*", StringComparison.Ordinal))
            {
                indexEnd += 1;
                endsWithWildcard = true;
            }

            while (indexEnd < path.Length - UfsUrl_Local_PhDrive_RootWithSep.Length)
            {
                char wchT = path[path.Length - 1 - indexEnd];
                if (!util.IsSeparator(wchT))
                    break;

                if (endsWithSep)
                    return -1;

                endsWithSep = true;
                indexEnd++;
            }

            // A wildcard glued to the digits, as in "3*", is rejected.
            if (!endsWithSep && endsWithWildcard)
                return -1;

            int lenDigits = 0;
            int driveNo = 0;
            // The digits are the span between the root and the trimmed tail. For "12": 0*10+1 = 1,
            // then 1*10+2 = 12. An empty span leaves lenDigits at 0.
            for (int iPos = UfsUrl_Local_PhDrive_RootWithSep.Length; iPos < path.Length - indexEnd; iPos++)
            {
                char wchDigit = path[iPos];
                if (wchDigit < '0' || wchDigit > '9')
                    return -1;

                lenDigits++;
                driveNo *= 10;
                driveNo += (wchDigit - '0');
            }

            if (lenDigits <= 0)
                return -1;

            return driveNo;
        }

        /// <summary> Allows network paths: //netwin-vsc/{server}/--volume-logical-letter-- </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsAbsolutePath_SectorLevel(string path)
        {
            // Volume URLs, shadow-copy forms or phdrv drive URLs, i.e. paths addressed below file
            // level.
            return (IsAbsolutePath_Volume(path) || IsAbsolutePath_Drive_Physical(path));
        }

        /// <summary> Allows network paths: \\server\share </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsAbsolutePath_FileLevel(string path)
        {
            // Drive-letter or UNC server paths; device and shadow-copy prefixes are kept out by
            // IsAbsolutePath_Network.
            return IsAbsolutePath_Local(path) || IsAbsolutePath_Network(path);
        }

        internal static bool IsValidUrl(string strAddress)
        {
            Uri result = null;

            // Only absolute URIs count: a relative string such as "folder/file" fails, and null
            // makes TryCreate return false.
            return Uri.TryCreate(strAddress, UriKind.Absolute, out result);
        }

        internal static bool IsValidEMailAddress(string strAddress)
        {
            try
            {
                // The MailAddress constructor is used only for its validation. FormatException
                // covers malformed text; ArgumentException, which ArgumentNullException derives
                // from, covers null or empty input.
                new MailAddress(strAddress);
                return true;
            }
            catch (FormatException)
            {
            }
            catch (ArgumentException)
            {
            }
            return false;
        }

        /// <summary>
        /// Best-effort delete: any failure is swallowed unless
        /// Util.DoesInterpretedExceptionHaveToBeReThrown, which gets the exception by reference,
        /// asks for a rethrow.
        /// </summary>
        internal static void TryForceDeleteFile(string path)
        {
            try
            {
                ForceDeleteFile(path);
            }
            catch (Exception ex)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;
            }
        }

        internal static void TryForceDeleteDirectory(string path, bool recursive)
        {
            try
            {
                ForceDeleteDirectory(path, recursive);
            }
            catch (Exception ex)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;
            }
        }

        /// <summary>
        /// Tries File.Delete once. On an access or IO failure it clears ReadOnly, Hidden and System
        /// on the file, keeps its other attributes, and tries once more. If none of those three
        /// bits was set, or the exception is of another type, the original exception is rethrown.
        /// Failures of the attribute calls or of the second delete propagate as they are.
        /// </summary>
        internal static void ForceDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                // Exceptions the utility says must pass through are rethrown before any retry.
                if (Util.DoesExceptionHaveToBeReThrown(ex))
                    throw;

                if (ex is UnauthorizedAccessException || ex is IOException)
                {
                    // Let's try to remove read-only attribute.

                    FileAttributes savAttributeFile = File.GetAttributes(path);
                    if ((savAttributeFile & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                    {
                        File.SetAttributes(path, savAttributeFile & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System));
                        File.Delete(path);
                        return;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Tries Directory.Delete. On failure with recursive set, it deletes every file, then every
        /// subfolder one by one, clearing blocking attributes each time, and finally the folder
        /// itself. Work continues past individual failures; only the first is kept and thrown at
        /// the end. A non-recursive call only retries the folder itself.
        /// </summary>
        internal static void ForceDeleteDirectory(string path, bool recursive)
        {
            try
            {
                Directory.Delete(path, recursive);
            }
            catch (Exception ex)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;

                Exception exGlobal = null;

                if (recursive != false)
                {
                    // Enumeration runs inside the catch block, so an error while listing
                    // propagates directly.
                    var filePaths = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
                    var dirPaths = Directory.GetDirectories(path, "*.*", SearchOption.AllDirectories);

                    // Remove read-only attributes from all folders.

                    Array.Sort(filePaths, delegate(string f1, string f2) { return f2.Length - f1.Length; });  // File are sorted by length.
                    // Longest paths first: a subfolder's path is always longer than its parent's,
                    // so each child is removed before its parent is tried as an empty folder.
                    Array.Sort(dirPaths, delegate(string f1, string f2) { return f2.Length - f1.Length; });  // Sub-folders are sorted by length.

                    for (int iFiles = 0; iFiles < filePaths.Length; iFiles++)
                    {
                        try
                        {
                            ForceDeleteFile(filePaths[iFiles]);
                        }
                        catch (Exception exT)
                        {
                            if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exT))
                                throw;

                            // Only the first failure is kept; later ones are dropped and do not
                            // stop the loop.
                            if (exGlobal == null)
                                exGlobal = exT;
                        }
                    }

                    // Folders are removed non-recursively, so a folder still holding an undeleted
                    // file fails and is recorded.
                    for (int iDir = 0; iDir < dirPaths.Length; iDir++)
                        TryForceDeleteEmptyDirectory(dirPaths[iDir], ref exGlobal);
                }

                TryForceDeleteEmptyDirectory(path, ref exGlobal);

                // Throws the first recorded failure, not the exception from the initial
                // Directory.Delete.
                if (exGlobal != null)
                    throw exGlobal;
            }
        }

        /// <summary>
        /// Deletes one folder non-recursively. On an access or IO failure it clears ReadOnly,
        /// Hidden and System and retries once. A failure is written to exGlobal only when nothing
        /// was recorded before, so the caller sees the earliest error.
        /// </summary>
        private static void TryForceDeleteEmptyDirectory(string strPath, ref Exception exGlobal)
        {
            try
            {
                Directory.Delete(strPath, false);
            }
            catch (Exception exT)
            {
                // A copy is taken because the interpreting call may replace the exception it
                // receives by reference; the copy, not exT, is what gets recorded.
                var ex = exT;
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;

                if (exT is UnauthorizedAccessException || exT is IOException)
                {
                    var dirInfo = new DirectoryInfo(strPath);
                    FileAttributes savAttributeDir = dirInfo.Attributes;
                    if ((savAttributeDir & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                    {
                        dirInfo.Attributes = savAttributeDir & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
                        try
                        {
                            dirInfo.Delete(false);
                        }
                        catch (Exception exT2)
                        {
                            if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exT2))
                                throw;

                            if (exGlobal == null)
                                exGlobal = exT2;
                        }
                    }
                    else if (exGlobal == null)
                        exGlobal = ex;
                }
                else
                {
                    if (exGlobal == null)
                        exGlobal = ex;
                }
            }
        }

        /// <summary>
        /// Returns the attributes of a file or folder. For a folder it also hands back the
        /// DirectoryInfo, so the caller can write attributes through the same object (see
        /// CheckAndApplyAttributes). dirInfo stays null for files.
        /// </summary>
        internal static FileAttributes GetAttributes(string path, bool isFolder, out DirectoryInfo dirInfo)
        {
            dirInfo = null;
            if (!isFolder)
            {
                return File.GetAttributes(path);
            }

            dirInfo = new DirectoryInfo(path);
            return dirInfo.Attributes;
        }

        /// <summary>
        /// ASCII letters only, in either case; digits, '\0' and non-ASCII letters fail.
        /// </summary>
        internal static bool IsVolumeLetter(char wchLetter)
        {
            return (wchLetter >= 'A' && wchLetter <= 'Z') || (wchLetter >= 'a' && wchLetter <= 'z');
        }

        #endregion // Public Methods.

        /// <summary>
        /// Writes security onto the target when any rights flag is set. security must be a
        /// DirectorySecurity for a folder and a FileSecurity for a file, otherwise the cast throws
        /// InvalidCastException.
        /// </summary>
        internal static void CheckAndApplySecurity(string path, BackupFlags flags, FileSystemSecurity security, bool isFolder)
        {
            AssertIsFolderParams(flags, isFolder);

            if (!flags.HasFlag_Rights_Any)
                return;

            if (isFolder)
                new DirectoryInfo(path).SetAccessControl((DirectorySecurity)security);
            else
                new FileInfo(path).SetAccessControl((FileSecurity)security);
        }

        /// <summary>
        /// Brings the target's Encrypted state to the wanted one, where wanted means forceEncrypt
        /// or the Encrypted bit in attributes. The target's current attribute is read first, and
        /// nothing happens when both agree. Folders go through the Win32.EncryptFileW/DecryptFileW
        /// wrappers, files through File.Encrypt/File.Decrypt.
        /// </summary>
        internal static void CheckAndApplyEncryption(string path, BackupFlags flags, FileAttributes attributes, bool forceEncrypt, bool isFolder)
        {
            AssertIsFolderParams(flags, isFolder);

            // Skipped unless forced or Attr_Encrypted is selected.
            if (!forceEncrypt && !flags.HasAnyFlags(BackupFlagId.Attr_Encrypted))
                return;

            bool encryptedToolPath = ((isFolder ? new DirectoryInfo(path).Attributes : File.GetAttributes(path)) & FileAttributes.Encrypted) == FileAttributes.Encrypted;
            bool encryptedDest = forceEncrypt || ((attributes & FileAttributes.Encrypted) == FileAttributes.Encrypted);

            if (Util.EqualsBool(encryptedToolPath, encryptedDest))
                return;

            if (encryptedDest)
            {
                if (isFolder)
                {
                    if (!Win32.EncryptFileW(path))
                    {
                        // The DebugAssert is reached only if CheckThrowIOExceptionOnLastWin32Error
                        // returned without throwing.
                        Win32.CheckThrowIOExceptionOnLastWin32Error(null, "EncryptFileW failed: {0}");
                        DebugAssert.TestCode(false, "ACCO");
                    }
                }
                else
                {
                    File.Encrypt(path);
                }
            }
            else
            {
                if (isFolder)
                {
                    if (!Win32.DecryptFileW(path, 0))
                    {
                        Win32.CheckThrowIOExceptionOnLastWin32Error(null, "DecryptFileW failed: {0}");
                        DebugAssert.TestCode(false, "ACCN");
                    }
                }
                else
                {
                    File.Decrypt(path);
                }
            }
        }

        /// <summary>
        /// Same pattern as CheckAndApplyEncryption for the Compressed bit, but applied through
        /// DeviceIoControl. The target is opened and its compression state queried; the set command
        /// is sent only when the state differs.
        /// </summary>
        internal static void CheckAndApplyCompression(string path, BackupFlags flags, FileAttributes attributes, bool forceCompress, bool isFolder)
        {
            AssertIsFolderParams(flags, isFolder);

            if (!forceCompress && !flags.HasAnyFlags(BackupFlagId.Attr_Compressed))
                return;

            bool compressedToolPath = ((isFolder ? new DirectoryInfo(path).Attributes : File.GetAttributes(path)) & FileAttributes.Compressed) == FileAttributes.Compressed;
            bool compressedDest = forceCompress || ((attributes & FileAttributes.Compressed) == FileAttributes.Compressed);

            if (Util.EqualsBool(compressedToolPath, compressedDest))
                return;

            // Value of FILE_FLAG_BACKUP_SEMANTICS, which CreateFileW needs to open a handle to a
            // directory; it is added only for folders.
            const FileAttributes fileFlagBackupSemantics = (FileAttributes)0x02000000;

            // FileShare.None makes the open fail while another handle on the target is open; the
            // using blocks release both the handle and the buffer on every exit path.
            using (SafeFileHandle handle = Win32.CreateFileW(path, Win32.EFileAccess.AllReadWrite, FileShare.None, IntPtr.Zero, FileMode.Open, FileAttributes.Normal | (isFolder ? fileFlagBackupSemantics : 0), IntPtr.Zero))
            {
                if (handle == null || handle.IsInvalid)
                {
                    Win32.ThrowIOExceptionFromWin32Error(null, "CreateFileW failed: {0}", Marshal.GetLastWin32Error());
                }

                using (Win32.SafeUnmanagedMemPtr safeBufPtr = Win32.SafeUnmanagedMemPtr.CreateInstance<ushort>())
                {
                    var currValue = (ushort)0;
                    // 1 asks for compression and 0 removes it; states are compared only as zero
                    // versus non-zero.
                    var reqValue = (ushort)(compressedDest ? 1 : 0);
                    // If the query succeeds and already matches, the set is skipped; a failed
                    // query falls through to the set.
                    if (Win32.DeviceIoControl_SendGetCmdAndDestroy(handle, Win32.EIOControlCode.FsctlGetCompression, out currValue, safeBufPtr.Ptr, -1) && Util.EqualsBool(currValue == 0, reqValue == 0))
                        return;

                    if (!Win32.DeviceIoControl_SendSetCmdAndDestroy<ushort>(handle, Win32.EIOControlCode.FsctlSetCompression, reqValue, safeBufPtr.Ptr))
                    {
                        Win32.CheckThrowIOExceptionOnLastWin32Error(null, "DeviceIoControl failed: {0}");
                        DebugAssert.TestCode(false, "ACCL");
                    }
                }
            }
        }

        /// <summary>
        /// Copies only the bits chosen by flags.Selected_Attributes from attributes onto the
        /// target; other bits keep the target's current value. Example: target ReadOnly|Archive,
        /// attributes Hidden, selection ReadOnly|Hidden. The OR gives ReadOnly|Archive|Hidden; the
        /// AND-NOT clears ReadOnly, which is selected but absent; the result is Archive|Hidden.
        /// </summary>
        internal static void CheckAndApplyAttributes(string path, BackupFlags flags, FileAttributes attributes, bool isFolder)
        {
            AssertIsFolderParams(flags, isFolder);

            if (!flags.HasAnyFlags(BackupFlagId.Attr_MaskClassic))
                return;

            DirectoryInfo di = null;
            FileAttributes toolPathAttributes = GetAttributes(path, isFolder, out di);
            FileAttributes attributesFinal = toolPathAttributes;

            attributesFinal |= (attributes & flags.Selected_Attributes);
            attributesFinal &= ~((~attributes) & flags.Selected_Attributes);

            // Writes only on change. For a folder the Directory bit is added back, so the
            // DirectoryInfo write keeps the directory flag.
            if (attributesFinal != toolPathAttributes)
            {
                if (isFolder)
                    di.Attributes = attributesFinal | FileAttributes.Directory;
                else
                    File.SetAttributes(path, attributesFinal);
            }
        }

        /// <summary>
        /// Sets creation, access and write times from UTC FILETIME values. A value of 0 means
        /// "none" and is skipped, as is any time whose flag is off.
        /// </summary>
        internal static void CheckAndApplyFileTimes(string path, BackupFlags flags, long timeCreated, long timeLastAccess, long timeLastWrite, bool isFolder)
        {
            AssertIsFolderParams(flags, isFolder);

            if (isFolder)
            {
                if (flags.HasFlag_Times_Created && timeCreated != 0)
                    Directory.SetCreationTimeUtc(path, (DateTime.FromFileTimeUtc(timeCreated)));

                if (flags.HasFlag_Times_Accessed && timeLastAccess != 0)
                    Directory.SetLastAccessTimeUtc(path, (DateTime.FromFileTimeUtc(timeLastAccess)));

                if (flags.HasFlag_Times_Written && timeLastWrite != 0)  // Must always be the last.
                    Directory.SetLastWriteTimeUtc(path, (DateTime.FromFileTimeUtc(timeLastWrite)));
            }
            else
            {
                if (flags.HasFlag_Times_Created && timeCreated != 0)
                    File.SetCreationTimeUtc(path, (DateTime.FromFileTimeUtc(timeCreated)));

                if (flags.HasFlag_Times_Accessed && timeLastAccess != 0)
                    File.SetLastAccessTimeUtc(path, (DateTime.FromFileTimeUtc(timeLastAccess)));

                if (flags.HasFlag_Times_Written && timeLastWrite != 0)  // Must always be the last.
                    File.SetLastWriteTimeUtc(path, (DateTime.FromFileTimeUtc(timeLastWrite)));
            }
        }

        /// <summary>
        /// Copies properties from strPathSrc to strPathTrg: security first, then times, then
        /// encryption, compression and classic attributes. encryptedByTheOs and compressedByTheOs
        /// force that state on the target even without flags, and are asserted not to be set
        /// together. Sector-level paths are refused.
        /// </summary>
        internal static void CheckAndApplyFileSystemProperties(string strPathSrc, string strPathTrg, BackupFlags flags
            , bool isFolder, bool isOpened, bool encryptedByTheOs, bool compressedByTheOs)
        {
            DebugAssert.TestCode(!(encryptedByTheOs && compressedByTheOs), "ACBS");

            if (IsAbsolutePath_SectorLevel(strPathSrc) || IsAbsolutePath_SectorLevel(strPathTrg))
            {
                DebugAssert.TestCode(false, "ABZU");
                return;
            }

            // Nothing to do when no property flag is set and neither OS state must be forced.
            if (!encryptedByTheOs && !compressedByTheOs && !flags.HasAnyFlags(BackupFlagId.Attr_ReadOnly | BackupFlagId.Attr_Hidden | BackupFlagId.Attr_System
                | BackupFlagId.Attr_Archive | BackupFlagId.Attr_Compressed | BackupFlagId.Attr_NotContentIndexed | BackupFlagId.Attr_Encrypted
                | BackupFlagId.Rights_Audit | BackupFlagId.Rights_Access | BackupFlagId.Rights_Owner | BackupFlagId.Rights_Group
                | BackupFlagId.Times_Created | BackupFlagId.Times_Accessed | BackupFlagId.Times_Written))
            {
                return;
            }

            if (flags.HasFlag_UseBakFileFormat)
            {
                // With UseBakFileFormat the type flags are rewritten to match isFolder, so
                // AssertIsFolderParams in the apply helpers agrees with the call.
                flags = (isFolder ? flags.ResetFlags(BackupFlagId.Types_File).SetFlags(BackupFlagId.Types_Folder)
                    : flags.ResetFlags(BackupFlagId.Types_Folder).SetFlags(BackupFlagId.Types_File));
            }

            if (flags.HasFlag_Rights_Any)
            {
                // Security is read from the source with only the sections in Selected_Rights, then
                // written to the target.
                CheckAndApplySecurity(strPathTrg, flags, (isFolder
                    ? (FileSystemSecurity)new DirectoryInfo(strPathSrc).GetAccessControl(flags.Selected_Rights) : (FileSystemSecurity)new FileInfo(strPathSrc).GetAccessControl(flags.Selected_Rights)), isFolder);
            }

            // Times and attributes are skipped when isOpened is true; security is not.
            if (!isOpened && flags.HasFlag_Times_Any)
            {
                var fileInfo = (isFolder ? (FileSystemInfo)new DirectoryInfo(strPathSrc) : (FileSystemInfo)new FileInfo(strPathSrc));

                CheckAndApplyFileTimes(strPathTrg, flags, fileInfo.CreationTimeUtc.ToFileTimeUtc(), fileInfo.LastAccessTimeUtc.ToFileTimeUtc(), fileInfo.LastWriteTimeUtc.ToFileTimeUtc(), isFolder);
            }

            if (!isOpened && (flags.HasFlag_Attributes_Any || encryptedByTheOs || compressedByTheOs))
            {
                DirectoryInfo di = null;
                var attributesT = GetAttributes(strPathSrc, isFolder, out di);

                // The OS-set bit is removed from the source attributes, and the matching force
                // argument below still turns that state on for the target.
                if (encryptedByTheOs)
                    attributesT &= ~FileAttributes.Encrypted;

                if (compressedByTheOs)
                    attributesT &= ~FileAttributes.Compressed;

                // Encryption and compression run before classic attributes; each helper re-reads
                // the target's attributes itself.
                CheckAndApplyEncryption(strPathTrg, flags, attributesT, encryptedByTheOs, isFolder);
                CheckAndApplyCompression(strPathTrg, flags, attributesT, compressedByTheOs, isFolder);
                CheckAndApplyAttributes(strPathTrg, flags, attributesT, isFolder);
            }
        }

        /// <summary>
        /// When any type flag is present it must match the call: Types_File with a file, or
        /// Types_Folder with a folder. &amp;&amp; binds tighter than ||, so the test reads (File
        /// &amp;&amp; !isFolder) || (Folder &amp;&amp; isFolder).
        /// </summary>
        private static void AssertIsFolderParams(BackupFlags flags, bool isFolder)
        {
            if (flags.HasFlag_Types_Any)
            {
                ShipAssert.TestCode(flags.HasFlag_Types_File && !isFolder || flags.HasFlag_Types_Folder && isFolder, "ACDH");
            }
        }
    }
}
