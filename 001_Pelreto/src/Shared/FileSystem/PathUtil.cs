/*
 * Describes the separator and case rules of one path flavor (Windows, zip, several cloud stores,
 * Linux) in a small struct: a flag byte, two separator bytes and a comparison byte. It applies
 * those rules to trim, join, split, compare and normalize path strings. The factory methods go
 * through the private constructor, which derives the comparison mode and checks that the flags
 * agree with the separator characters. The string helpers test characters through IsSeparator, so
 * either slash counts wherever the flavor accepts it, and StrCompareIgnoreSep backs the prefix,
 * suffix and equality checks. GetAbsolutePath is the main normalizer and returns null for any
 * input it rejects.
 */
using Pelreto.Shared.ErrorHandling;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace Pelreto.Shared.FileSystem
{
    /// <summary>
    /// Value type whose fields never change after construction. A default instance has all flags
    /// zero, which IsInitialized reports as false.
    /// </summary>
    internal struct PathUtil
    {
        /// <summary>
        /// Bit set from the nested Flags enum. Equality and hashing look only at this field.
        /// </summary>
        private readonly Flags flags;
        /// <summary>
        /// Main separator character, stored as a byte because it is always '\\' or '/'.
        /// </summary>
        private readonly byte main;
        /// <summary>
        /// Second accepted separator. When the flavor accepts only one slash, this equals main.
        /// </summary>
        private readonly byte secondary;
        /// <summary>
        /// StringComparison value kept as a byte. It is Ordinal when IsCaseSensitive is set and
        /// OrdinalIgnoreCase otherwise.
        /// </summary>
        private readonly byte comparison;

        /// <summary>
        /// Accepts both slashes with backslash as main, and turns on the Win32 rules for validation
        /// and absolutization. With no IsCaseSensitive bit, comparisons ignore case.
        /// </summary>
        internal static PathUtil SlowGet_Windows() => new PathUtil(Flags.HasSepSlash_Back | Flags.HasSepSlash_Forward | Flags.IsMainSepSlash_Back | Flags.IsWin32, (byte)'\\', (byte)'/');

        /// <summary>
        /// Accepts both slashes with forward slash as main. Case-insensitive, without the Win32
        /// rules.
        /// </summary>
        internal static PathUtil SlowGet_ZipWindows() => new PathUtil(Flags.HasSepSlash_Back | Flags.HasSepSlash_Forward | Flags.IsMainSepSlash_Forward, (byte)'/', (byte)'\\');

        /// <summary>
        /// Accepts only the forward slash, so main and secondary are both '/'. Comparisons are
        /// case-sensitive.
        /// </summary>
        internal static PathUtil SlowGet_ZipCloud() => new PathUtil(
            Flags.HasSepSlash_Forward | Flags.IsMainSepSlash_Forward | Flags.IsCaseSensitive, (byte)'/', (byte)'/');

        /// <summary>
        /// Accepts both slashes with forward slash main, and is case-sensitive.
        /// </summary>
        internal static PathUtil SlowGet_MsAzureBlob() => new PathUtil(
            Flags.HasSepSlash_Back | Flags.HasSepSlash_Forward | Flags.IsMainSepSlash_Forward | Flags.IsCaseSensitive, (byte)'/', (byte)'\\');

        /// <summary>
        /// Same separators as SlowGet_MsAzureBlob but case-insensitive, so the two compare unequal.
        /// </summary>
        internal static PathUtil SlowGet_MsAzureFile() => new PathUtil(
            Flags.HasSepSlash_Back | Flags.HasSepSlash_Forward | Flags.IsMainSepSlash_Forward, (byte)'/', (byte)'\\');

        /// <summary>
        /// Gives exactly the same flags as SlowGet_ZipCloud and SlowGet_Linux, so these three
        /// compare equal under == and hash alike.
        /// </summary>
        internal static PathUtil SlowGet_AwsS3() => new PathUtil(Flags.HasSepSlash_Forward | Flags.IsMainSepSlash_Forward | Flags.IsCaseSensitive, (byte)'/', (byte)'/');

        internal static PathUtil SlowGet_Linux() => new PathUtil(Flags.HasSepSlash_Forward | Flags.IsMainSepSlash_Forward | Flags.IsCaseSensitive, (byte)'/', (byte)'/');

        /// <summary>
        /// Bits are combined by the factories. HasSepSlash_BOTH is a mask for testing the two
        /// separator bits together, not a flag in its own right.
        /// </summary>
        [Flags]
        private enum Flags : byte
        {
            _NONE = 0,
            HasSepSlash_Back = 1,
            HasSepSlash_Forward = 2,
            IsMainSepSlash_Back = 4,
            IsMainSepSlash_Forward = 8,
            IsCaseSensitive = 16,
            IsWin32 = 32,
            HasSepSlash_BOTH = HasSepSlash_Back | HasSepSlash_Forward,
        }

        /// <summary>
        /// Sets every field before AssertValid runs, because the check reads the separator bytes
        /// through SepMainChar and SepSecondaryChar.
        /// </summary>
        private PathUtil(Flags _flags, byte _main, byte _secondary)
        {
            this.flags = _flags;
            this.main = _main;
            this.secondary = _secondary;
            this.comparison = ((_flags & Flags.IsCaseSensitive) == Flags.IsCaseSensitive) ? (byte)StringComparison.Ordinal : (byte)StringComparison.OrdinalIgnoreCase;

            this.AssertValid();
        }
        /// <summary>
        /// Requires at least one accepted separator and exactly one main-separator bit, and that
        /// bit's slash must be accepted. Supplying neither main bit throws CodeException directly.
        /// </summary>
        private void AssertValid()
        {
            ShipAssert.TestCode((this.flags & Flags.HasSepSlash_BOTH) != 0, "ABWS");
            if ((this.flags & Flags.IsMainSepSlash_Back) != 0)
            {
                ShipAssert.TestCode((this.flags & Flags.HasSepSlash_Back) == Flags.HasSepSlash_Back && (this.flags & Flags.IsMainSepSlash_Forward) == 0, "ABWR");
            }
            else if ((this.flags & Flags.IsMainSepSlash_Forward) != 0)
            {
                ShipAssert.TestCode((this.flags & Flags.HasSepSlash_Forward) == Flags.HasSepSlash_Forward && (this.flags & Flags.IsMainSepSlash_Back) == 0, "ABWQ");
            }
            else
            {
                throw new CodeException("ABWP");
            }

            // The stored bytes must match what the flags imply. For example, a forward-only flavor
            // must pass '/' for both main and secondary, and Windows must pass '\\' then '/'.
            ShipAssert.TestCode(this.SepMainChar == this.CalculateSepMainChar() && this.SepSecondaryChar == this.CalculateSepSecondaryChar(), "ABWO");
        }

        /// <summary>
        /// Empty body. Because of the Conditional attribute, calls to it are removed from non-DEBUG
        /// builds.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Diagnostics.Conditional("DEBUG")]
        private void Debug_AssertIsInitialized() { }

        /// <summary>
        /// True only when both slashes are accepted, which is the only case where SepSecondaryChar
        /// differs from SepMainChar.
        /// </summary>
        internal bool HasSepSecondary { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (this.flags & Flags.HasSepSlash_BOTH) == Flags.HasSepSlash_BOTH; } }

        internal bool HasSepSlash_BOTH { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (this.flags & Flags.HasSepSlash_BOTH) == Flags.HasSepSlash_BOTH; } }

        internal bool HasSepSlash_Back { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (this.flags & Flags.HasSepSlash_Back) != 0; } }

        internal bool HasSepSlash_Forward { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (this.flags & Flags.HasSepSlash_Forward) != 0; } }

        /// <summary>
        /// True when backslash is the single accepted separator.
        /// </summary>
        internal bool HasSepSlash_ONLY_Back { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (this.flags & Flags.HasSepSlash_BOTH) == Flags.HasSepSlash_Back; } }

        internal bool HasSepSlash_ONLY_Forward { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (this.flags & Flags.HasSepSlash_BOTH) == Flags.HasSepSlash_Forward; } }

        /// <summary>
        /// False for default(PathUtil). Every constructed instance passed AssertValid, which
        /// requires a separator bit.
        /// </summary>
        internal bool IsInitialized { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (this.flags & Flags.HasSepSlash_BOTH) != 0; } }

        internal bool IsMainSepSlash_Back { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (this.flags & Flags.IsMainSepSlash_Back) != 0; } }

        internal bool IsMainSepSlash_Forward { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (this.flags & Flags.IsMainSepSlash_Forward) != 0; } }

        internal bool IsCaseSensitive { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (this.flags & Flags.IsCaseSensitive) != 0; } }

        internal bool IsWin32 { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (this.flags & Flags.IsWin32) != 0; } }

        /// <summary>
        /// Widens the stored byte back to the separator char.
        /// </summary>
        internal char SepMainChar { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (char)this.main; } }

        internal char SepSecondaryChar { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (char)this.secondary; } }

        /// <summary>
        /// Casts the stored byte back. The constructor only ever stores Ordinal or
        /// OrdinalIgnoreCase.
        /// </summary>
        internal StringComparison Comparison { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (StringComparison)this.comparison; } }

        /// <summary>
        /// Returns one of two string literals, so no string is built per call.
        /// </summary>
        internal string SepMainStr { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return SeparatorAsString(this.SepMainChar); } }

        internal string SepSecondaryStr { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return SeparatorAsString(this.SepSecondaryChar); } }

        /// <summary>
        /// Maps a separator char to its one-character literal. Any other char throws CodeException.
        /// </summary>
        private static string SeparatorAsString(char wch)
        {
            if (wch == '\\') { return @"\"; }
            if (wch == '/') { return "/"; }
            throw new CodeException("ABWM");
        }

        /// <summary>
        /// Chooses the same case rule as Comparison, for use in dictionaries and sorting.
        /// </summary>
        internal System.StringComparer Comparer { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (!this.IsCaseSensitive) ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal; } }

        /// <summary>
        /// Forward slash is always main. Backslash is added as secondary only on request. For
        /// example, (true, false) gives the same flags as SlowGet_AwsS3 and equals it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static PathUtil CloudGeneric(bool isCaseSensitive, bool acceptsBackSlashToo) => new PathUtil(Flags.HasSepSlash_Forward | Flags.IsMainSepSlash_Forward | (acceptsBackSlashToo ? Flags.HasSepSlash_Back : Flags._NONE) | (isCaseSensitive ? Flags.IsCaseSensitive : Flags._NONE), (byte)'/', acceptsBackSlashToo ? (byte)'\\' : (byte)'/');

        /// <summary>
        /// Boxed comparison that unboxes and defers to the flags-only Equals.
        /// </summary>
        public override bool Equals(object other) => other is PathUtil ? this.Equals((PathUtil)other) : false;

        /// <summary>
        /// Hashes the flag byte, which stays consistent with equality because only flags are
        /// compared.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode() => (byte)this.flags;

        /// <summary>
        /// Two instances are equal when their flags match. The separator bytes follow from the
        /// flags through AssertValid, so they need no separate check.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool Equals(PathUtil other) => this.flags == other.flags;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(PathUtil p1, PathUtil p2) => p1.flags == p2.flags;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(PathUtil p1, PathUtil p2) => p1.flags != p2.flags;

        /// <summary>
        /// Non-inlined entry point for the same test.
        /// </summary>
        internal bool IsSeparator(char wch) => this.IsSeparator_Inline(wch);

        /// <summary>
        /// Only '\\' and '/' can be separators, and each one only when its bit is set. For Linux,
        /// '\\' is an ordinary character.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool IsSeparator_Inline(char wch) => (wch == '\\' && this.HasSepSlash_Back) || (wch == '/' && this.HasSepSlash_Forward);

        /// <summary>
        /// Derives the main separator from the main bit. AssertValid compares this with the stored
        /// byte.
        /// </summary>
        private char CalculateSepMainChar()
        {
            if (this.IsMainSepSlash_Back) { return '\\'; }
            if (this.IsMainSepSlash_Forward) { return '/'; }
            throw new CodeException("ABWL");
        }

        /// <summary>
        /// Returns the other slash when the flavor accepts both, and otherwise falls back to the
        /// main slash.
        /// </summary>
        private char CalculateSepSecondaryChar()
        {
            if (this.IsMainSepSlash_Back && this.HasSepSlash_Forward) { return '/'; }
            if (this.IsMainSepSlash_Forward && this.HasSepSlash_Back) { return '\\'; }

            return this.CalculateSepMainChar();
        }

        /// <summary>
        /// Counts leading separators, then trailing ones without overlapping the leading run, and
        /// returns the same instance when nothing is trimmed. For example, "//a/b/" gives front 2
        /// and back 1, so Substring(2, 3) = "a/b". An all-separator string gives "". A null string
        /// throws on .Length.
        /// </summary>
        internal string FastTrimSep(string str)
        {
            int iLen = str.Length;

            int iFrontTrimLen = 0;
            for (; iFrontTrimLen < iLen && this.IsSeparator(str[iFrontTrimLen]); iFrontTrimLen++) { }

            int iBackTrimLen = 0;
            for (; (iFrontTrimLen + iBackTrimLen) < iLen && this.IsSeparator(str[iLen - 1 - iBackTrimLen]); iBackTrimLen++) { }

            if (iFrontTrimLen == 0 && iBackTrimLen == 0) { return str; }

            return str.Substring(iFrontTrimLen, (iLen - iFrontTrimLen - iBackTrimLen));
        }
        /// <summary>
        /// Removes only the leading run of separators. For example, "\\\\a" on Windows gives "a".
        /// </summary>
        internal string FastTrimSepStart(string str)
        {
            int iLen = str.Length;

            int iFrontTrimLen = 0;
            for (; iFrontTrimLen < iLen && this.IsSeparator(str[iFrontTrimLen]); iFrontTrimLen++) { }

            if (iFrontTrimLen == 0) { return str; }

            return str.Substring(iFrontTrimLen);
        }
        /// <summary>
        /// Removes only the trailing run. For example, "a/b//" gives "a/b". Returns the input
        /// instance when it has no trailing separator.
        /// </summary>
        internal string FastTrimSepEnd(string str)
        {
            int iLen = str.Length;

            int iBackTrimLen = 0;
            for (; iBackTrimLen < iLen && this.IsSeparator(str[iLen - 1 - iBackTrimLen]); iBackTrimLen++) { }

            if (iBackTrimLen == 0) { return str; }

            return str.Substring(0, (iLen - iBackTrimLen));
        }

        /// <summary>
        /// Null-tolerant wrappers that pass null through unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal string SafeFastTrimSep(string str) => (str != null) ? this.FastTrimSep(str) : null;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal string SafeFastTrimSepStart(string str) => (str != null) ? this.FastTrimSepStart(str) : null;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal string SafeFastTrimSepEnd(string str) => (str != null) ? this.FastTrimSepEnd(str) : null;

        /// <summary>
        /// Requires a non-empty first part (on Win32 also not whitespace only) before doing the
        /// permissive join.
        /// </summary>
        internal string SafeConcat(string strPath1, string strPath2)
        {
            ShipAssert.TestCode(this.IsWin32 ? !string.IsNullOrWhiteSpace(strPath1) : !string.IsNullOrEmpty(strPath1), "AAKQ");
            return this.PermissiveSafeConcat(strPath1, strPath2);
        }

        /// <summary>
        /// Joins left to right, so the non-empty check also covers the combined first two parts.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal string SafeConcat(string strPath1, string strPath2, string strPath3) => this.SafeConcat(this.SafeConcat(strPath1, strPath2), strPath3);

        /// <summary>
        /// Joins two parts with exactly one separator. The second part must not be absolute. A null
        /// or empty part returns the other part.
        /// </summary>
        internal string PermissiveSafeConcat(string strPath1, string strPath2)
        {
            ShipAssert.TestCode(!this.IsAbsolutePath(strPath2), "ABBV");

            if (strPath2 == null) { return strPath1; }
            if (strPath2.Length == 0) { return strPath1 ?? string.Empty; }
            if (strPath1 == null) { return strPath2; }
            if (strPath1.Length == 0) { return strPath2 ?? string.Empty; }

            strPath1 = strPath1 ?? string.Empty;
            strPath2 = strPath2 ?? string.Empty;

            ShipAssert.TestCode(!this.IsAbsolutePath(strPath2) && !this.IsSeparator(strPath2.FirstOrZero()), "AAKP");

            // Only the first part's last char and the second part's first char are examined.
            // Separator runs elsewhere are left as they are.
            bool bEndsWithSlash = this.IsSeparator(strPath1.LastOrZero());
            bool bStartsWithSlash = this.IsSeparator(strPath2.FirstOrZero());

            // For example, on Windows "a" and "b" give "a\\b", while "a/" and "b" give "a/b" with
            // no extra separator.
            if (!bEndsWithSlash && !bStartsWithSlash) { return strPath1 + this.SepMainStr + strPath2; }
            if (bEndsWithSlash && bStartsWithSlash) { return strPath1 + strPath2.Substring(1); }

            return strPath1 + strPath2;
        }

        /// <summary>
        /// Returns everything before the last separator with trailing separators trimmed, or ""
        /// when there is no separator. The path must not end with a separator. For example, Linux
        /// "a//b" gives last index 2, then "a/", then "a".
        /// </summary>
        internal string GetParentFromPartialPath(string partialPath)
        {
            int iLastSepIndex = this.GetIndexOfLastSeparator(partialPath);
            if (iLastSepIndex < 0) { return string.Empty; }

            ShipAssert.TestCode((iLastSepIndex + 1) < partialPath.Length, "AAKG");
            return this.FastTrimSepEnd(partialPath.Substring(0, iLastSepIndex));
        }

        /// <summary>
        /// Walks right to left so that removing a char never shifts positions not yet visited. Each
        /// doubled separator loses one char, so runs collapse to one. Secondary separators are then
        /// mapped to main and the ends trimmed. For example, Windows "/a//b\\" becomes "/a/b\\",
        /// then "\\a\\b\\", then "a\\b".
        /// </summary>
        internal string FixSubPath(string subPath)
        {
            for (int iSlash = subPath.Length - 1; iSlash > 0; iSlash--)
            {
                if (this.IsSeparator(subPath[iSlash]) && this.IsSeparator(subPath[iSlash - 1])) { subPath = subPath.Remove(iSlash, 1); }
            }
            if (this.HasSepSecondary) { subPath = subPath.Replace(this.SepSecondaryChar, this.SepMainChar); }

            return this.FastTrimSep(subPath);
        }

        /// <summary>
        /// Normalizes first so that trailing separators cannot leave an empty last segment. For
        /// example, "a/b/c/" gives "c".
        /// </summary>
        internal string GetLastSegmentFromSubPath(string subPath)
        {
            subPath = this.FixSubPath(subPath);

            int iLastSep = this.GetIndexOfLastSeparator(subPath);
            // With no separator the index is -1, so the substring starts at 0 and the whole path
            // is returned.
            return subPath.Substring(Math.Max(-1, iLastSep) + 1);
        }

        /// <summary>
        /// The suffix must start on a segment boundary. For example, "x/ab" ends with "ab" because
        /// the char before it is '/', but not with "b" because the char before it is 'a'. The
        /// comparison then ignores which slash is used and follows the case rule.
        /// </summary>
        internal bool EndsWithPath(string pathFull, string pathSuffix)
        {
            if (pathFull.SafeLength() <= 0 || pathSuffix.SafeLength() <= 0 || pathFull.Length < pathSuffix.Length) { return false; }
            if (pathFull.Length > pathSuffix.Length && !this.IsSeparator(pathFull[pathFull.Length - pathSuffix.Length - 1])) { return false; }

            return this.StrEndsWithIgnoreSep(pathFull, pathSuffix);
        }

        /// <summary>
        /// Trailing separators on the prefix are dropped, and the full path must have a separator
        /// right after the prefix or end there. For example, "a/b/c" with "a/b/" is true, and
        /// "a/bc" with "a/b" is false.
        /// </summary>
        internal bool HasParentFolder(string pathFull, string pathPrefix)
        {
            if (pathFull.SafeLength() <= 0 || pathPrefix.SafeLength() <= 0 || pathFull.Length < pathPrefix.Length) { return false; }

            pathPrefix = this.FastTrimSepEnd(pathPrefix);
            if (pathFull.Length > pathPrefix.Length && !this.IsSeparator(pathFull[pathPrefix.Length])) { return false; }

            return this.StrStartsWithIgnoreSep(pathFull, pathPrefix);
        }

        /// <summary>
        /// The left part must be non-null. The right part is appended after a main separator when
        /// both are non-empty, then the result is normalized. For example, Linux ("a/", "/b") gives
        /// "a///b", then "a/b".
        /// </summary>
        internal string BuildSubPath(string subPathLeft, string subPathRight)
        {
            ShipAssert.TestCode(subPathLeft != null, "AATZ");
            string subWhole = subPathLeft;
            if (!string.IsNullOrEmpty(subPathRight))
            {
                if (subWhole.Length > 0) { subWhole += this.SepMainStr; }
                subWhole += subPathRight;
            }

            return this.FixSubPath(subWhole);
        }

        /// <summary>
        /// Returns the smaller index of the two separators, or -1 when neither occurs at or after
        /// start.
        /// </summary>
        internal int GetIndexOfFirstSeparator(string path, int start = 0)
        {
            int iFirstIndex = path.IndexOf(this.SepMainChar, start);
            if (this.HasSepSecondary)
            {
                int iFirstIndex2 = path.IndexOf(this.SepSecondaryChar, start);
                if (iFirstIndex2 >= 0) { iFirstIndex = (iFirstIndex >= 0) ? Math.Min(iFirstIndex, iFirstIndex2) : iFirstIndex2; }
            }
            return iFirstIndex;
        }

        /// <summary>
        /// Max works because the -1 for a missing separator loses to any found index.
        /// </summary>
        internal int GetIndexOfLastSeparator(string path)
        {
            int iLastIndex = path.LastIndexOf(this.SepMainChar);
            if (this.HasSepSecondary) { iLastIndex = Math.Max(iLastIndex, path.LastIndexOf(this.SepSecondaryChar)); }
            return iLastIndex;
        }

        /// <summary>
        /// Returns the separator array from PathUtils that matches the flags. The two-element array
        /// is asserted to hold backslash first and forward slash second.
        /// </summary>
        internal char[] GetSepArray()
        {
            if (this.HasSepSlash_BOTH)
            {
                char[] rgSeparators = PathUtils.RgSep_BOTH;
                ShipAssert.TestCode(rgSeparators.Length == 2 && rgSeparators[0] == '\\' && rgSeparators[1] == '/', "ABXQ");
                return rgSeparators;
            }
            if (this.IsMainSepSlash_Forward)
            {
                char[] rgSeparators = PathUtils.RgSep_OnlySlashForward;
                ShipAssert.TestCode(!HasSepSlash_Back, "ABXP");
                ShipAssert.TestCode(rgSeparators.Length == 1 && rgSeparators[0] == '/', "ABXO");
                return rgSeparators;
            }
            if (this.IsMainSepSlash_Back)
            {
                char[] rgSeparators = PathUtils.RgSep_OnlySlashBack;
                ShipAssert.TestCode(!HasSepSlash_Forward, "ABXN");
                ShipAssert.TestCode(rgSeparators.Length == 1 && rgSeparators[0] == '\\', "ABXM");
                return rgSeparators;
            }

            throw new CodeException("ABXL");
        }

        /// <summary>
        /// Only Win32 flavors treat these characters as trailing noise. GetAbsolutePath strips them
        /// from segment ends, and IsPathSegmentValid rejects segments that end with one.
        /// </summary>
        internal bool IsTrimmableTrailingChar(char wch)
        {
            if (!this.IsWin32) { return false; }

            // tab - carriage return | space | '.' | next line | no-break space
            switch ((ushort)wch)
            {
                // Cases U+0009 to U+000D cover tab, line feed, vertical tab, form feed and
                // carriage return.
                case '\u0009':
                case '\u000A':
                case '\u000B':
                case '\u000C':
                case '\u000D':
                case '\u0020':
                case '.':
                case '\u0085':
                case '\u00A0':
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Non-Win32 flavors accept every char here. On Win32, chars below space and the listed
        /// punctuation count as invalid.
        /// </summary>
        internal bool IsInvalidPathChar(char wch)
        {
            if (!this.IsWin32) { return false; }

            if (wch < ' ') { return true; } // control characters

            switch (wch)
            {
                case '"':
                case '*':
                // Forward slash is invalid inside a Win32 segment. Backslash is not listed because
                // IsPathSegmentValid rejects separators separately.
                case '/':
                case ':':
                case '<':
                case '>':
                case '?':
                case '|':
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Tests one name between separators. Drive roots are accepted only on Win32 and only when
        /// requested, and wildcards are accepted only when allowed.
        /// </summary>
        internal bool IsPathSegmentValid(string segment, bool allowDriveRoot, bool allowWildChars)
        {
            DebugAssert.TestCode(!allowDriveRoot || this.IsWin32, "ABXK");

            // An empty segment, or on Win32 one ending in a dot, space or other trimmable char, is
            // rejected. For example, "foo." is invalid.
            if (string.IsNullOrEmpty(segment) || this.IsTrimmableTrailingChar(segment[segment.Length - 1])) { return false; }

            // A two-char "X:" segment is decided solely by whether X is a volume letter.
            if (allowDriveRoot && segment.Length == 2 && segment[1] == ':' && this.IsWin32) { return Win32Path.IsVolumeLetter(segment[0]); }

            for (int iSegmentChIdx = 0; iSegmentChIdx < segment.Length; iSegmentChIdx++)
            {
                char chSegment = segment[iSegmentChIdx];
                // Wildcards are tested before the invalid-char check, so with allowWildChars "a*b"
                // passes even though '*' is in the Win32 invalid list.
                if (chSegment == '*' || chSegment == '?')
                {
                    if (!allowWildChars) { return false; }
                }
                else if (this.IsSeparator(chSegment) || this.IsInvalidPathChar(chSegment))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Off Win32, a path is absolute exactly when it starts with an accepted separator, so "/a"
        /// is absolute and "a/b" is not. On Win32 the decision goes to the two Win32Path checks.
        /// </summary>
        internal bool IsAbsolutePath(string path)
        {
            if (string.IsNullOrEmpty(path)) { return false; }

            if (!this.IsWin32)
            {
                ShipAssert.TestCode(this.IsMainSepSlash_Forward, "ABXJ");
                return path.Length > 0 && this.IsSeparator(path[0]);
            }
            if (path.Length < 2) { return false; }

            return (Win32Path.IsAbsolutePath_FileLevel(path) || Win32Path.IsAbsolutePath_SectorLevel(path));
        }

        /// <summary>
        /// Replaces the caller's string with the normalized result, which can itself be null when
        /// GetAbsolutePath rejects the input.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void AbsolutizePathIfNotNull(ref string path, bool useCurrentDirectory)
        {
            if (path != null) { path = this.GetAbsolutePath(path, useCurrentDirectory); }
        }

        /// <summary>
        /// The input must be non-empty and relative. On Win32 it must also not start with "\\\\" or
        /// '/'.
        /// </summary>
        private string AbsolutizeRelativePath(string relPath)
        {
            ShipAssert.TestCode(!this.IsAbsolutePath(relPath) && !string.IsNullOrEmpty(relPath), "ABBT");
            if (this.IsWin32) { ShipAssert.TestCode(!relPath.StartsWith(@"\\", this.Comparison) && !relPath.StartsWith('/'), "ABXI"); }

            if (!this.IsWin32)
            {
                ShipAssert.TestCode(this.IsMainSepSlash_Forward, "ABXH");
                // Off Win32 the root is just the main separator, so "a/b" becomes "/a/b".
                return this.SepMainStr + relPath;
            }

            string strCurDir = Environment.CurrentDirectory;                         // strCurDir = "C:\\files\\whatever"
            ShipAssert.TestCode(Win32Path.IsAbsolutePath_FileLevel(strCurDir), "AAKH");

            // strPath   = "r.cs"                                          => "C:\\files\\whatever" + "r.cs" = "C:\\files\\whatever\r.cs"
            //           = "\\r.cs"                                        => "C:" + "\\r.cs" = "C:\\r.cs"
            //           = "\\\\\\\\\\\\rdp.companion.zip"                 => "C:" + "\\\\\\\\\\\\rdp.companion.zip" = "C:\\rdp.companion.zip"

            return this.FastTrimSepEnd(this.SafeConcat(IsSeparator(relPath[0]) ? strCurDir.Substring(0, 2) : strCurDir, this.FastTrimSepStart(relPath)));
        }
        /// <summary>
        /// Returns null for any path it cannot accept. Otherwise it returns a path with "." and
        /// ".." resolved and trailing separators removed. useCurrentDirectory lets relative Win32
        /// input be resolved against Environment.CurrentDirectory.
        /// </summary>
        internal string GetAbsolutePath(string path, bool useCurrentDirectory = false)
        {
            if (useCurrentDirectory) { ShipAssert.TestCode(this.IsWin32, "ABXG"); }

            // With the current directory allowed, an empty path or "." means the current directory
            // itself.
            if (string.IsNullOrEmpty(path) || string.Equals(path, ".", StringComparison.Ordinal))
            {
                return (!useCurrentDirectory) ? null : Environment.CurrentDirectory;
            }

            int iSubStart;

            if (this.IsWin32)
            {
                PathUtil pu = PathUtils.Windows;
                // The scheme prefix is matched with Windows rules, ignoring case and slash style.
                // Such a path is returned untouched when it is sector-level absolute, and is null
                // otherwise.
                if (pu.StrStartsWithIgnoreSep(path, "pelreto-bakex://"))
                {
                    if (!Win32Path.IsAbsolutePath_SectorLevel(path)) { return null; }
                    return path;
                }
            }

            // After this step every separator is the main one, so the following checks only need
            // to look for backslashes on Win32.
            if (this.HasSepSecondary) { path = path.Replace(this.SepSecondaryChar, this.SepMainChar); }

            char charAtStart, charAtStartSecond;
            if (this.IsWin32)
            {
                // Trailing whitespace is removed. Only position 0 may hold a "\\\\" pair, so
                // "\\\\\\x" and "C:\\a\\\\b" are both rejected.
                path = path.TrimEnd();
                if (path.Length == 0) { return null; }
                if (path.StartsWith(@"\\\", StringComparison.Ordinal)
                 || path.LastIndexOf(@"\\", StringComparison.Ordinal) > 0) { return null; }

                charAtStart = path[0];
                charAtStartSecond = path.Length > 1 ? path[1] : '\0';
                // now we have to check if the path is semantically correct and convert it to a "strong absolute path"
                if (charAtStart == '\\')
                {
                    // A single leading backslash is rooted on the current drive, so it is resolved
                    // through AbsolutizeRelativePath or rejected.
                    if (charAtStartSecond != '\\')
                    {
                        path = useCurrentDirectory ? this.AbsolutizeRelativePath(path) : null;
                    }
                }
                else if (Win32Path.IsVolumeLetter(charAtStart))
                {
                    // A letter not followed by ':' starts a plain relative name such as "foo".
                    // "C:foo", which has no separator after the colon, is rejected.
                    if (charAtStartSecond != ':') { path = useCurrentDirectory ? this.AbsolutizeRelativePath(path) : null; }
                    else if (path.Length > 2 && !this.IsSeparator(path[2])) { path = null; }
                }
                else
                {
                    if (charAtStart == '/') { return null; }
                    if (IsSeparator(charAtStart) && IsSeparator(charAtStartSecond)) { return null; }
                    // Any other first char, such as a digit or '.', starts a relative path.
                    path = useCurrentDirectory ? this.AbsolutizeRelativePath(path) : null;
                }
            }
            if (string.IsNullOrEmpty(path)) { return null; }

            // These prefixes mark device and namespace paths. For them the root spans one more
            // char, and a '.' there is kept.
            bool bStartsWith_MS_DEVICE_NS = false;
            if (this.IsWin32)
            {
                bStartsWith_MS_DEVICE_NS = path.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"\\?\GLOBALROOT\Device\", StringComparison.OrdinalIgnoreCase);

                // Everything before this first separator (searched from index 2, or 3 for device
                // paths) is the root, which "." and ".." must not step into. For "C:\\a" it is 2.
                iSubStart = path.IndexOfAny(this.GetSepArray(), bStartsWith_MS_DEVICE_NS ? 3 : 2);
                if (iSubStart < 0) { iSubStart = path.Length; }

                // Created only when a char must actually be removed. Until then the loop reads the
                // original string.
                StringBuilder sbClean = null;
                // Walks from the end toward the start. When the path does not end with a
                // separator, the first index equals the length and acts as a virtual trailing
                // separator, so the last segment is checked too.
                for (int iFwdIdx = path.Length - ((this.IsSeparator(path.LastOrZero())) ? 1 : 0); iFwdIdx > 0; iFwdIdx--)
                {
                    int len = (sbClean != null) ? sbClean.Length : path.Length;
                    char charToChk = (iFwdIdx >= len) ? this.SepMainChar : ((sbClean != null) ? sbClean[iFwdIdx] : path[iFwdIdx]);
                    if (this.IsSeparator(charToChk))
                    {
                        bool bIsLastChar = iFwdIdx >= len;

                        char charPrev = (sbClean != null) ? sbClean[iFwdIdx - 1] : path[iFwdIdx - 1];
                        // A "." segment is skipped here and removed later. Inside the root it is
                        // rejected, except for the dot of a device prefix such as "\\\\.\\x",
                        // where index 3 is not greater than iSubStart.
                        if (charPrev == '.' && iFwdIdx >= 2)
                        { // look for ".." | "/..", "./../"
                            char charPrevPrev = (sbClean != null) ? sbClean[iFwdIdx - 2] : path[iFwdIdx - 2];
                            if (this.IsSeparator(charPrevPrev))
                            { // remove "." + "/"
                                if (iFwdIdx <= iSubStart)
                                {
                                    if (iFwdIdx > 3 || !bStartsWith_MS_DEVICE_NS) { return null; }
                                }
                                iFwdIdx--;
                                continue;
                            }
                            else if (charPrevPrev == '.' && iFwdIdx >= 3)
                            { // remove ".." + "/"
                                char charPrevPrevPrev = (sbClean != null) ? sbClean[iFwdIdx - 3] : path[iFwdIdx - 3];
                                if (this.IsSeparator(charPrevPrevPrev))
                                { // we have "/" on the other end too
                                    if (iFwdIdx <= iSubStart) { return null; }

                                    iFwdIdx -= 2;
                                    continue;
                                }
                            }
                        }
                        // Two adjacent separators inside the path, other than at the very start or
                        // at the virtual end, make the path invalid.
                        if (iFwdIdx > 1 && this.IsSeparator(charPrev) && !bIsLastChar) { return null; }
                        // Removes one trailing char per pass. The separator moves one left onto
                        // the index visited next, so the whole run is stripped. For example,
                        // "C:\\a. .\\b" loses '.', then ' ', then '.', giving "C:\\a\\b".
                        if (this.IsTrimmableTrailingChar(charPrev) && !(bStartsWith_MS_DEVICE_NS && charPrev == '.'))
                        {
                            if (iFwdIdx <= iSubStart) { return null; }
                            if (sbClean == null) { sbClean = new StringBuilder(path); }

                            sbClean.Remove(iFwdIdx - 1, 1);
                        }
                    }
                }

                if (sbClean != null) { path = sbClean.ToString(); }

                // Device paths finish here: they must be sector-level absolute and only lose
                // trailing separators. Other "\\\\" paths go on as network paths.
                if (path.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    if (bStartsWith_MS_DEVICE_NS)
                    {
                        if (Win32Path.IsAbsolutePath_SectorLevel(path)) { return this.FastTrimSepEnd(path); } // => sector match (volume not needed)
                        return null;
                    }
                }
            }

            bool isLocalPath = false, isNetworkPath = false;
            if (this.IsWin32)
            {
                // A network path loses its leading "\\\\" so that ".." resolution cannot climb
                // into them. They are added back on return.
                isLocalPath = Win32Path.IsAbsolutePath_Local(path);
                isNetworkPath = !isLocalPath && Win32Path.IsAbsolutePath_Network(path);
                if (isNetworkPath) { path = path.Substring(2); }
                else if (!isLocalPath) { return null; }

                ShipAssert.TestCode(isLocalPath || isNetworkPath, "ABBS");
            }

            string pathInitial;
            // Repeats until a pass changes nothing, because one replacement can create a new
            // match. For example, "a\\.\\b" becomes "a\\b". A leading "./" and a trailing "/." are
            // dropped as well.
            do
            {
                pathInitial = path;
                if (this.HasSepSlash_Back)
                {
                    for (; path.IndexOf(@"\.\", StringComparison.Ordinal) >= 0; path = path.Replace(@"\.\", this.SepMainStr)) { }
                    if (path.StartsWith(@".\", StringComparison.Ordinal)) { path = path.Substring(2); }
                    if (path.EndsWith(@"\.", StringComparison.Ordinal)) { path = path.Substring(0, path.Length - 2); }
                }
                if (this.HasSepSlash_Forward)
                {
                    for (; path.IndexOf(@"/./", StringComparison.Ordinal) >= 0; path = path.Replace(@"/./", this.SepMainStr)) { }
                    if (path.StartsWith("./", StringComparison.Ordinal)) { path = path.Substring(2); }
                    if (path.EndsWith("/.", StringComparison.Ordinal)) { path = path.Substring(0, path.Length - 2); }
                }
                if (this.HasSepSlash_Back && this.HasSepSlash_Forward)
                {
                    for (; path.IndexOf(@"\./", StringComparison.Ordinal) >= 0; path = path.Replace(@"\./", this.SepMainStr)) { }
                    for (; path.IndexOf(@"/.\", StringComparison.Ordinal) >= 0; path = path.Replace(@"/.\", this.SepMainStr)) { }
                }
            }
            while (!object.ReferenceEquals(path, pathInitial) && !string.Equals(path, pathInitial, StringComparison.Ordinal));

            //--ONLY: remove "src\foo\..\"' or "src/foo/../"
            int iStart = -1;
            // Finds the earliest "\\.." or "/.." after iStart. When it is a whole segment, it
            // removes that segment and the one before it. For example, "C:\\a\\b\\..\\c" has the
            // match at 6 and parent separator at 4, giving "C:\\a\\c". Names such as "..foo" are
            // skipped by moving iStart past them.
            while (iStart >= -1)
            {
                int idxBackDotDot = this.HasSepSlash_Back ? path.IndexOf(@"\..", iStart + 1, StringComparison.Ordinal) : -1, idxFwdDotDot = this.HasSepSlash_Forward ? path.IndexOf(@"/..", iStart + 1, StringComparison.Ordinal) : -1;
                int idxDotDot;
                if (idxBackDotDot >= 0 && idxFwdDotDot >= 0) { idxDotDot = Math.Min(idxBackDotDot, idxFwdDotDot); }
                else { idxDotDot = Math.Max(idxBackDotDot, idxFwdDotDot); }
                iStart = idxDotDot;
                if (idxDotDot < 0) { break; }
                // A ".." at the very start has no parent segment to remove.
                if (idxDotDot == 0) { return null; }
                if (idxDotDot + 3 >= path.Length || this.IsSeparator(path[idxDotDot + 3]))
                {
                    // A local path whose parent separator would be at index 0 or missing is trying
                    // to climb above its root, so "C:\\.." is rejected. On a network path a
                    // missing parent means the first segment is removed along with the separator
                    // after the ".." ("a\\..\\b" gives "b").
                    int idxParentSep = path.LastIndexOfAny(this.GetSepArray(), idxDotDot - 1);
                    if (idxParentSep < 0 && isNetworkPath) { idxParentSep = -1; }
                    else if (idxParentSep <= 0) { return null; }
                    int idxAfterDotDot = idxDotDot + ((idxParentSep > 0) ? 3 : 4);
                    path = ((idxParentSep > 0) ? path.Substring(0, idxParentSep) : string.Empty) + ((idxAfterDotDot < path.Length) ? path.Substring(idxAfterDotDot) : string.Empty);
                    if (string.IsNullOrEmpty(path)) { return null; }

                    // Restarts the search just before the join, because removing a segment can
                    // bring an earlier segment next to a following "..".
                    iStart = idxParentSep - 1;
                }
            }

            if (string.IsNullOrEmpty(path)) { return null; }

            // Restores the "\\\\" prefix removed from network paths and drops any trailing
            // separator.
            return (isNetworkPath ? @"\\" : string.Empty) + this.FastTrimSepEnd(path); //--ADD: network backslashes
        }

        /// <summary>
        /// Trailing separators are ignored, then the path is split at the last separator, with
        /// separator runs trimmed on both sides. For example, "C:\\a\\b\\" gives "C:\\a" and "b".
        /// With no separator, parent is "" and last keeps the input as given, trailing separators
        /// included.
        /// </summary>
        internal void ExtractParentFromAbsolutePath(string absolutePath, out string parent, out string last)
        {
            if (this.IsWin32) { ShipAssert.TestCode(absolutePath.LastIndexOf(@"\\", StringComparison.Ordinal) <= 0, "ABBR"); }
            parent = string.Empty; last = absolutePath;

            int idxTrail = 0;
            for (; idxTrail < absolutePath.Length; ++idxTrail)
            {
                char unit = absolutePath[absolutePath.Length - 1 - idxTrail];
                if (!this.IsSeparator(unit)) { break; }
            }
            if (idxTrail > 0) { absolutePath = absolutePath.Substring(0, absolutePath.Length - idxTrail); }

            int idxSlash = absolutePath.LastIndexOfAny(this.GetSepArray());
            if (idxSlash < 0) { return; }

            int idxFwd = idxSlash;
            for (; idxFwd > 0; --idxFwd)
            {
                char unit = absolutePath[idxFwd - 1];
                if (!this.IsSeparator(unit)) { break; }
            }

            parent = this.FastTrimSepEnd(absolutePath.Substring(0, idxFwd));
            last = this.FastTrimSepStart(absolutePath.Substring(idxSlash + 1));
        }
        /// <summary>
        /// A bare drive such as "C:" becomes "C:\\". Any other path, including null, is returned
        /// unchanged.
        /// </summary>
        internal string FixSearchableAbsPath(string path)
        {
            if (this.IsWin32 && path != null && path.Length == 2 && path[1] == ':' && Win32Path.IsVolumeLetter(path[0])) { path += this.SepMainStr; } // drive roots are accepted search paths (as they are valid paths)
            return path;
        }

        /// <summary>
        /// Returns the length of the longest common prefix that ends on a segment boundary in both
        /// paths. Separators are compared as literal chars under the case rule. iPrevPathLen is a
        /// hint, such as the result for an earlier pair, and a negative value means none.
        /// </summary>
        internal int CommonPathLen(string pathPrev, string pathNext, int iPrevPathLen)
        {
            int l1 = pathPrev.Length;
            int l2 = pathNext.Length;

            if (iPrevPathLen >= 0)
            {
                // Fast path: when both paths have a boundary at the hint and agree up to it, the
                // hint is returned without searching.
                if (iPrevPathLen == l1 || (iPrevPathLen < l1 && this.IsSeparator(pathPrev[iPrevPathLen])))
                {
                    if (iPrevPathLen == l2 || (iPrevPathLen < l2 && this.IsSeparator(pathNext[iPrevPathLen])))
                    {
                        if (string.Compare(pathPrev, 0, pathNext, 0, iPrevPathLen, this.Comparison) == 0) { return iPrevPathLen; }
                    }
                }
                iPrevPathLen = Math.Min(iPrevPathLen, Math.Min(l1, l2));
            }
            else { iPrevPathLen = Math.Min(l1, l2); }

            // Binary search over prefix length works because equality of the first n chars implies
            // equality of every shorter prefix. For example, "a/bc/d" vs "a/bx" tries 2 (equal),
            // then 3 (equal), then 4 (differs), settling on 3.
            int min = 0, max = iPrevPathLen;
            iPrevPathLen = 0; // NOTE: the correct answer CAN end up being (0)

            while (min <= max)
            {
                int idx = (min + max) / 2;
                if (string.Compare(pathPrev, 0, pathNext, 0, idx, this.Comparison) == 0)
                { // found a common path'ish' head
                    iPrevPathLen = idx;
                    min = idx + 1;
                }
                else { max = idx - 1; }
            }

            // Accepted as is when both paths end or have a separator at that length.
            if (iPrevPathLen == l1 || this.IsSeparator(pathPrev[iPrevPathLen]))
            {
                if (iPrevPathLen == l2 || this.IsSeparator(pathNext[iPrevPathLen])) { return iPrevPathLen; }
            }

            // Otherwise backs off to the previous separator in pathPrev, whose index equals the
            // prefix length without it. In the example, 3 drops to index 1, so "a" with length 1
            // is the result. Index 0 is never returned this way.
            iPrevPathLen--;
            for (; iPrevPathLen > 0; iPrevPathLen--)
            {
                if (this.IsSeparator(pathPrev[iPrevPathLen])) { return iPrevPathLen /*return the length of the path*/; }
            }

            return 0;
        }

        /// <summary>
        /// When only one slash is accepted, this is a plain string.Compare with the case rule.
        /// Otherwise chars are compared one by one, and '\\' and '/' match each other.
        /// </summary>
        internal int StrCompareIgnoreSep(
            string strA, int indexA,
            string strB, int indexB, int length)
        {
            if (!this.HasSepSecondary) { return string.Compare(strA, indexA, strB, indexB, length, this.Comparison); }

            // Bounds follow string.Compare: indexes may equal the string length but not exceed it,
            // and length must not be negative.
            if (indexA < 0 || indexB < 0 || length < 0 ||
                indexA > strA.Length || indexB > strB.Length)
                throw new ArgumentOutOfRangeException(nameof(PathUtil) + '.' + nameof(this.StrCompareIgnoreSep));

            if (strA == null || strB == null)
            {
                if (length > 0) { throw new ArgumentOutOfRangeException(nameof(PathUtil) + '.' + nameof(this.StrCompareIgnoreSep)); }
            }

            // Only the two ordinal modes the constructor can store are supported. Any other value
            // throws CodeException.
            bool isOrdinal = false;
            if (this.Comparison == StringComparison.Ordinal) { isOrdinal = true; }
            else if (this.Comparison == StringComparison.OrdinalIgnoreCase) { isOrdinal = false; }
            else { throw new CodeException("ABXS"); }

            // The count is clamped to what each string has left, so reading past either end is
            // impossible.
            int lenA = Math.Min(length, strA.Length - indexA), lenB = Math.Min(length, strB.Length - indexB);
            int _length = Math.Min(length /* requested length */, Math.Min(lenA /* indexA + length */, lenB /* indexB + length */));

            for (int _i = 0; _i < _length; _i++)
            {
                char chA = strA[indexA + _i];
                char chB = strB[indexB + _i];

                if (chA != chB)
                {
                    // Differing chars count as equal when both are accepted separators. Otherwise
                    // they are uppercased when case is ignored. For example, Windows "a\\B" vs
                    // "A/b" gives 0.
                    if (!IsSeparator(chA) || !IsSeparator(chB))
                    {
                        if (!isOrdinal)
                        {
                            chA = char.ToUpperInvariant(chA);
                            chB = char.ToUpperInvariant(chB);

                            if (chA == chB) { continue; }
                        }

                        return chA - chB;
                    }
                }
            }

            // When every compared char matched, the string with fewer chars left in range sorts
            // first, and equal counts give 0.
            return lenA - lenB;
        }

        /// <summary>
        /// Two nulls are equal, one null is unequal, and otherwise lengths must match before
        /// comparing.
        /// </summary>
        internal bool StrEqualsIgnoreSep(string strA, string strB)
        {
            if (strA == null && strB == null) { return true; }
            if (strA == null || strB == null) { return false; }

            return (strA.Length == strB.Length) && (this.StrCompareIgnoreSep(strA, 0, strB, 0, strA.Length) == 0);
        }

        /// <summary>
        /// Throws for null arguments. The prefix must be no longer than the string, and the
        /// comparison covers only its length.
        /// </summary>
        internal bool StrStartsWithIgnoreSep(string str, string substr)
        {
            if (str == null || substr == null) { throw new ArgumentNullException(nameof(PathUtil) + '.' + nameof(this.StrStartsWithIgnoreSep)); }

            return (str.Length >= substr.Length) && (this.StrCompareIgnoreSep(str, 0, substr, 0, substr.Length) == 0);
        }

        /// <summary>
        /// Compares the last substr.Length chars of str against substr, with either slash accepted
        /// for the other.
        /// </summary>
        internal bool StrEndsWithIgnoreSep(string str, string substr)
        {
            if (str == null || substr == null) { throw new ArgumentNullException(nameof(PathUtil) + '.' + nameof(this.StrEndsWithIgnoreSep)); }

            return (str.Length >= substr.Length) && (this.StrCompareIgnoreSep(str, str.Length - substr.Length, substr, 0, substr.Length) == 0);
        }
    }
}
