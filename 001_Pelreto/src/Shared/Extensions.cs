/*
 * Provides culture-independent helpers that avoid extra allocations, as extension methods on
 * strings, StringBuilders, arrays, lists, dictionaries, dates, streams, IntPtr, file attributes
 * and hash algorithms. Most members are one-line wrappers that do one of three things: index from
 * the end, treat null as empty, or return a sentinel ('\0', default, -1 or the string length) in
 * place of a failed lookup. The rest are short loops that work in place or on a builder without
 * building intermediate strings. The class holds no mutable state. Several overloads forward to a
 * fuller overload, such as the TrimWs pair calling their Ex forms and the short StringBuilder
 * IndexOf and CompareOrdinal forms. Disposal, exception filtering and the hash-field lookup are
 * delegated to Util.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
#pragma warning disable 0162
#pragma warning disable 0168

namespace Pelreto.Shared
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1708:IdentifiersShouldDifferByMoreThanCase", Justification = "Alex Sample.")]
	internal static partial class Extensions
	{
		/// <summary>
		/// Bytes in a kilobyte, for size constants.
		/// </summary>
		internal const int KB = 1024;

	#region Fast Helper Extentions -----------------------------------------------------
	#region String
		// For instance arr[0] ----> arr.First(), arr[arr.Length - 1] ----> arr.Last()
		// However, these are also useful for clarity, to make the code lighter, and to avoid parenthesis and the chaining of methods.
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static char Last(this string str)
		{
			// An empty string gives index -1, which throws; callers must ensure at least one char
			// or use LastOrZero instead.
			return str[str.Length - 1];
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static char Last(this System.Text.StringBuilder strb)
		{
			// Same precondition as the string form: an empty builder makes the index -1 and the
			// indexer throws.
			return strb[strb.Length - 1];
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static char Last(this string str, int iOffset)
		{
			// iOffset counts back from the end, so 0 is the last char and 1 the one before;
			// "abc".Last(1) returns 'b'.
			return str[str.Length - 1 - iOffset];
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static char Last(this System.Text.StringBuilder strb, int iOffset)
		{
			return strb[strb.Length - 1 - iOffset];
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static int SafeLength(this string str)
		{
			// Null counts as length 0, so callers can test for content without a separate null
			// check.
			if (str == null)
				return 0;
			return str.Length;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static int SafeLength(this System.Text.StringBuilder strb)
		{
			if (strb == null)
				return 0;
			return strb.Length;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string RemoveFirst(this string str, int iCount)
		{
			// Drops the first iCount chars: "abcdef".RemoveFirst(2) gives "cdef"; a count above
			// the length throws.
			return str.Substring(iCount);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string RemoveLast(this string str, int iCount)
		{
			// Drops the last iCount chars: "abcdef".RemoveLast(2) gives "abcd".
			return str.Substring(0, str.Length - iCount);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static bool StartsWith(this string str, char wch)
		{
			// The length test keeps the indexer in range, so an empty string returns false; a null
			// string still throws.
			return str.Length >= 1 && str[0] == wch;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static bool EndsWith(this string str, char wch)
		{
			int iLen = str.Length;
			return iLen >= 1 && str[iLen - 1] == wch;
		}

		internal static bool StartsWithSkip(this string str, string substring, StringComparison comparison, int skip)
		{
			// skip is the offset where substring must begin; the guard returns false when it
			// cannot fit and keeps Compare in range, e.g. "  abc" with "ab" and skip 2 compares at
			// index 2 and matches.
			if (skip + substring.Length > str.Length)
				return false;
			return String.Compare(str, skip, substring, 0, substring.Length, comparison) == 0;
		}
		internal static bool EndsWithSkip(this string str, string substring, StringComparison comparison, int skip)
		{
			if (skip + substring.Length > str.Length)
				return false;
			// Here skip counts chars ignored at the end, so substring must finish skip chars
			// before the end: "abc;;" with "bc" and skip 2 compares from 5-2-2=1 and matches.
			return String.Compare(str, str.Length - substring.Length - skip, substring, 0, substring.Length, comparison) == 0;
		}

		internal static int StartsWithTrimWsEx(this string str, string substring, StringComparison comparison)
		{
			// Returns the count of leading whitespace when substring follows it, otherwise -1, so
			// one call gives both the test and where the match starts.
			int skip = 0;
			while (skip < str.Length && Char.IsWhiteSpace(str, skip))
				skip++;
			if (skip + substring.Length > str.Length)
				return -1;
			// Example: "  foo" with "fo" gives skip 2, compares at index 2, finds equality and
			// returns 2.
			int retValue = String.Compare(str, skip, substring, 0, substring.Length, comparison);
			if (retValue != 0)
				return -1;
			return skip;
		}
		internal static int EndsWithTrimWsEx(this string str, string substring, StringComparison comparison)
		{
			// skip counts trailing whitespace; substring must end right before it.
			int skip = 0;
			while (skip < str.Length && Char.IsWhiteSpace(str, str.Length - 1 - skip))
				skip++;
			// The length test runs first and the || short-circuits, so Compare never gets a
			// negative start index. Example: "foo  " with "oo" gives skip 2, start 5-2-2=1, a
			// match, and returns 2.
			if ((skip + substring.Length > str.Length) || (String.Compare(str, str.Length - substring.Length - skip, substring, 0, substring.Length, comparison) != 0))
				return -1;
			return skip;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static bool StartsWithTrimWs(this string str, string substring, StringComparison comparison)
		{
			// A result of 0 means a match with no leading whitespace, so any non-negative value
			// counts as true.
			return StartsWithTrimWsEx(str, substring, comparison) >= 0;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static bool EndsWithTrimWs(this string str, string substring, StringComparison comparison)
		{
			// Same mapping as StartsWithTrimWs: 0 trailing whitespace is still a match.
			return EndsWithTrimWsEx(str, substring, comparison) >= 0;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static char FirstOrZero(this string str)
		{
			// An empty string yields '\0' as a sentinel; a null string throws, unlike
			// SafeFirstOrZero.
			return str.Length == 0 ? '\0' : str[0];
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static char SafeFirstOrZero(this string str)
		{
			// Null and empty both yield '\0', so a real leading '\0' cannot be told apart from no
			// content.
			return str == null || str.Length == 0 ? '\0' : str[0];
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static char SafeFirstOrZero(this System.Text.StringBuilder strb)
		{
			// Builder form of the same rule: null or empty gives '\0'.
			return strb == null || strb.Length == 0 ? '\0' : strb[0];
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static char LastOrZero(this string str)
		{
			// Length is read once and reused for both the test and the index.
			int iLen = str.Length;
			return iLen == 0 ? '\0' : str[iLen - 1];
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static char SafeLastOrZero(this string str)
		{
			// Null is checked before Length is read, giving '\0' for null as well as for empty.
			if (str == null)
				return '\0';
			int iLen = str.Length;
			return iLen == 0 ? '\0' : str[iLen - 1];
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static char SafeLastOrZero(this System.Text.StringBuilder strb)
		{
			// Builder form: null or empty builder yields '\0'.
			if (strb == null)
				return '\0';
			int iLen = strb.Length;
			return iLen == 0 ? '\0' : strb[iLen - 1];
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static void RemoveLeft(this System.Text.StringBuilder strb, int iCharCountToRemove)
		{
			// Removes from the front in place; a count above the length throws.
			strb.Remove(0, iCharCountToRemove);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static void RemoveRight(this System.Text.StringBuilder strb, int iCharCountToRemove)
		{
			// Removes the last chars in place: "hello" with 2 leaves "hel".
			strb.Remove(strb.Length - iCharCountToRemove, iCharCountToRemove);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static void AppendFromLeftOf(this System.Text.StringBuilder strb, string strToAppend, int iCharCountToAppend)
		{
			// Appends only the first iCharCountToAppend chars of strToAppend, without building a
			// substring.
			strb.Append(strToAppend, 0, iCharCountToAppend);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static void AppendFromRightOf(this System.Text.StringBuilder strb, string strToAppend, int iCharCountToAppend)
		{
			// Appends the tail: "abcdef" with 2 appends "ef".
			strb.Append(strToAppend, strToAppend.Length - iCharCountToAppend, iCharCountToAppend);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static void AppendSkippingRight(this System.Text.StringBuilder strb, string strToAppend, int iCharCountToSkipFromTheRight)
		{
			// Appends all but the last chars: "abcdef" skipping 2 from the right appends "abcd".
			strb.Append(strToAppend, 0, strToAppend.Length - iCharCountToSkipFromTheRight);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static void AppendSkippingLeft(this System.Text.StringBuilder strb, string strToAppend, int iCharCountToSkipFromTheLeft)
		{
			// Appends all but the first chars: "abcdef" skipping 2 from the left appends "cdef".
			strb.Append(strToAppend, iCharCountToSkipFromTheLeft, strToAppend.Length - iCharCountToSkipFromTheLeft);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static int IndexOf(this System.Text.StringBuilder strb, char chr)
		{
			// Searches the whole builder by passing start 0 and its full length to the ranged
			// overload.
			return IndexOf(strb, chr, 0, SafeLength(strb));
		}
		internal static int IndexOf(this System.Text.StringBuilder strb, char chr, int iStart, int iCount)
		{
			// The end is clamped to the builder length, so iCount may run past the end: length 5,
			// start 3, count 10 scans indexes 3 and 4 only. iStart itself must not be negative.
			int iLen = Math.Min(strb.Length, iStart + iCount);
			for (int i = iStart; i < iLen; i++)
				if (strb[i] == chr)
					return i;
			return -1;
		}

		internal static int LastIndexOf(this System.Text.StringBuilder strb, char chr, int iStart, int iCount)
		{
			// Scans backward from iStart over at most iCount chars, stopping at 0: start 5, count
			// 3 gives iStop 3 and checks 5, 4, 3. iStart must be a valid index.
			int iStop = Math.Max(0, iStart - iCount + 1);
			for (int i = iStart; i >= iStop; i--)
				if (strb[i] == chr)
					return i;
			return -1;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static int CompareOrdinal(this System.Text.StringBuilder strb, string str)
		{
			// Only str.Length chars of the builder take part, so a builder "abcdef" compared with
			// "abc" returns 0: this tests for a prefix, not full equality.
			return CompareOrdinal(strb, 0, str, 0, str.Length);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static int CompareOrdinal(this System.Text.StringBuilder strb, int iMainIndex, string str)
		{
			return CompareOrdinal(strb, iMainIndex, str, 0, str.Length);
		}
		internal static int CompareOrdinal(this System.Text.StringBuilder strb, int iMainIndex, string str, int iSubstrIndex, int iCount)
		{
			// Each side is clamped both to iCount and to what remains after its own start index;
			// the loop runs over the shorter span and the lengths settle any tie.
			int iMainCount = Math.Min(iCount, strb.Length - iMainIndex);
			int iSubCount = Math.Min(iCount, str.Length - iSubstrIndex);
			int iCountMin = Math.Min(iMainCount, iSubCount);
			for (int i = 0; i < iCountMin; i++)
			{
				// Subtracting UTF-16 code units gives an ordinal, culture-free order; the
				// difference is reduced to -1 or 1 rather than returned raw.
				int iCompare = strb[iMainIndex + i] - str[iSubstrIndex + i];
				if (iCompare != 0)
				{
					if (iCompare < 0)
						return -1;
					return 1;
				}
			}
			// When every compared char is equal, the shorter span sorts first: builder "ab"
			// against "abc" with count 3 gives spans 2 and 3, so -1.
			if (iMainCount == iSubCount)
				return 0;
			if (iMainCount < iSubCount)
				return -1;
			return 1;
		}
		internal static bool StartsWithOrdinal(this System.Text.StringBuilder strb, string substring)
		{
			// A null substring throws ArgumentNullException up front instead of failing on its
			// Length.
			if (substring == null)
				throw new ArgumentNullException();
			// A builder shorter than substring cannot start with it, and the check keeps the loop
			// in range; an empty substring always returns true.
			if (strb.Length < substring.Length)
				return false;
			for (int i = 0; i < substring.Length; ++i)
				if (strb[i] != substring[i])
					return false;
			return true;
		}
		internal static bool EndsWithOrdinal(this System.Text.StringBuilder strb, string substring)
		{
			if (substring == null)
				throw new ArgumentNullException();
			if (strb.Length < substring.Length)
				return false;
			// iStart lines substring up with the builder's end so the same forward loop can
			// compare it.
			int iStart = strb.Length - substring.Length;
			for (int i = 0; i < substring.Length; ++i)
				if (strb[iStart + i] != substring[i])
					return false;
			return true;
		}
	#endregion
	#region StringBuilder
		internal static void Append(this System.Text.StringBuilder destination, System.Text.StringBuilder source)
		{
			// Copies char by char, so the source is never turned into an intermediate string.
			for (int i = 0; i < source.Length; i++)
				destination.Append(source[i]);
		}
		internal static void Append(this System.Text.StringBuilder destination, System.Text.StringBuilder source, int start, int count)
		{
			// Copies count chars from start; start + count past source.Length makes the indexer
			// throw.
			int iLen = start + count;
			for (int i = start; i < iLen; i++)
				destination.Append(source[i]);
		}
		internal static void ToUpper(this System.Text.StringBuilder strb, int iStart, int iCount, CultureInfo ci)
		{
			int iLen = iStart + iCount;
			// Converts in place one char at a time with the given culture; chars outside the range
			// are left as they are.
			for (int i = iStart; i < iLen; i++)
				strb[i] = Char.ToUpper(strb[i], ci);
		}
		internal static void ToLower(this System.Text.StringBuilder strb, int iStart, int iCount, CultureInfo ci)
		{
			int iLen = iStart + iCount;
			// Same loop as ToUpper, using Char.ToLower with the given culture.
			for (int i = iStart; i < iLen; i++)
				strb[i] = Char.ToLower(strb[i], ci);
		}
		/// <summary>
		/// Writes the decimal digits by arithmetic instead of ToString, so the output never depends
		/// on culture.
		/// </summary>
		internal static void AppendNumber(this System.Text.StringBuilder destination, long number)
		{
			if (number < 0)
			{
				// Int64.MinValue has no positive counterpart in a long, so negating it would
				// overflow; its digits are appended as a literal.
				if (number == Int64.MinValue)
				{
					destination.Append("-9223372036854775808");
					return;
				}
				destination.Append('-');
				number = -number;
			}
			// cMax starts at 10^18, the largest power of ten a long holds; each pass takes the
			// leading digit, drops it with %=, and moves to the next lower power.
			long cMax = 1000000000000000000L;
			bool bFirst = true;
			while(cMax > 0)
			{
				// Once the sign is removed the value is at most 9223372036854775807, so the first
				// quotient is at most 9 and the checked casts hold.
				byte b = checked((byte) (number / cMax));
				number %= cMax;
				cMax /= 10;
				// Leading zeros are skipped until the first non-zero digit; after that zeros are
				// kept, so 1020 appends 1, 0, 2, 0.
				if (b != 0 || !bFirst)
				{
					destination.Append(checked((char)('0' + b)));
					bFirst = false;
				}
			}
			// An input of 0 never clears bFirst, so a single '0' is appended.
			if (bFirst)
				destination.Append('0');
		}
		/// <summary>
		/// Appends a number rounded half up to at most precision fractional digits, dropping
		/// trailing zeros; the sign is written first and the magnitude is used from then on.
		/// </summary>
		internal static void AppendNumber(this System.Text.StringBuilder destination, double number, int precision)
		{
			if (number < 0)
			{
				destination.Append('-');
				number = -number;
			}
			// The 10^9 bound with precision at most 8 keeps number * 10^precision inside a long
			// for the checked cast below.
			if (number > 1000000000d)
			{
				throw new ArgumentException("Number too big.");
			}
			if (precision < 0 || precision > 8)
			{
				throw new ArgumentException("Precision negative or too big.");
			}
			// iPower becomes 10^precision, for example 1000 for precision 3.
			long iPower = 1;
			for (int i = precision; i > 0; i--)
				iPower *= 10;
			// Scaling and adding 0.5 before truncation rounds half up: 3.14159 at precision 2
			// gives 314.659, stored as 314.
			long iNbr = checked((long) ((number * iPower) + 0.5));
			// The integer part, 314 / 100 = 3 in the example, is written by the long overload.
			AppendNumber(destination, iNbr / iPower);
			long iFraction = iNbr % iPower;
			// A zero fraction writes no decimal point, so 2.0 at any precision prints "2".
			if (iFraction == 0)
				return;
			destination.Append('.');
			// Each pass moves iPower down one place to get the next digit, and stops after the
			// units place or once the rest of the fraction is zero. For fraction 14 with iPower
			// 100 it writes '1', then '4', giving "3.14"; 1.05 at precision 2 gives fraction 5 and
			// writes '0' then '5', keeping the leading zero.
			while (true)
			{
				iPower /= 10;
				destination.Append(checked((char)('0' + (iFraction / iPower))));
				if (iPower < 10)
					return;
				iFraction %= iPower;
				if (iFraction == 0)
					return;
			}
		}
	#endregion
	#region Replacements of String.SubString and StringBuilder.ToString (Faster)
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string SubstringLeft(this string str, int count)
		{
			// Returns the first count chars; a count above the length throws.
			return str.Substring(0, count);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string SubstringRight(this string str, int count)
		{
			// Returns the last count chars by starting at Length - count.
			return str.Substring(str.Length - count, count);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringLeft(this System.Text.StringBuilder strb, int count)
		{
			// Returns the builder's first count chars as a string.
			return strb.ToString(0, count);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringRight(this System.Text.StringBuilder strb, int count)
		{
			// Returns the builder's last count chars as a string.
			return strb.ToString(strb.Length - count, count);
		}
	#endregion
	#region ReplaceAt and FastTrim
		internal static void ReplaceAt(this System.Text.StringBuilder strbTarget, int targetIndex, int targetCount, string toInsert)
		{
			// A null insert is treated as empty, so the target range is simply deleted.
			toInsert = toInsert ?? String.Empty;
			int iInsertLen = toInsert.Length;
			// The builder is resized first so the range to overwrite matches the insert length. A
			// longer insert is padded with spaces that are overwritten next, and a shorter one
			// removes the surplus. Example: "Hello World" at 6, count 5, with "Earth!" gives diff
			// 1, inserts one space, then overwrites to "Hello Earth!".
			int iDiff = iInsertLen - targetCount;
			if (iDiff > 0)
				strbTarget.Insert(targetIndex, " ", iDiff);
			else if (iDiff < 0)
				strbTarget.Remove(targetIndex, -iDiff);
			// After resizing, the insert is copied over the range in place, starting at
			// targetIndex.
			for (int i = 0; i < iInsertLen; i++)
				strbTarget[targetIndex++] = toInsert[i];
		}
		internal static string FastTrim(this string str, char wch)
		{
			// Trims only the given char from both ends, not whitespace.
			int iLen = str.Length;
			int iStart = 0;
			while (iStart < iLen && str[iStart] == wch)
				iStart++;
			// iRemaining limits the end scan to chars after the leading run, so a string made only
			// of wch is not counted twice: "xxx" gives iStart 3, iEnd 0 and an empty result.
			int iRemaining = iLen - iStart;
			int iEnd = 0;
			while (iEnd < iRemaining && str[iLen - 1 - iEnd] == wch)
				iEnd++;
			// When nothing is trimmed the same instance is returned, avoiding an allocation.
			if (iStart == 0 && iEnd == 0)
				return str;
			return str.Substring(iStart, iRemaining - iEnd);
		}
		internal static string FastTrimStart(this string str, char wch)
		{
			int iLen = str.Length;
			int iStart = 0;
			while (iStart < iLen && str[iStart] == wch)
				iStart++;
			// Returns the input unchanged when it does not start with wch.
			if (iStart == 0)
				return str;
			return str.Substring(iStart);
		}
		internal static string FastTrimEnd(this string str, char wch)
		{
			int iLen = str.Length;
			int iEnd = 0;
			while (iEnd < iLen && str[iLen - 1 - iEnd] == wch)
				iEnd++;
			// Returns the input unchanged when it does not end with wch.
			if (iEnd == 0)
				return str;
			return str.Substring(0, iLen - iEnd);
		}
	#endregion
	#region Byte
		#region ToString ---- Culture-Independent: The Number String Representation (strRep) will be in US-En-871
		// This is a better "ToString()" implementation that doesn't depend on Culture. That means, the same strRep will be returned for all Cultures.
		// These methods are much faster too, because they avoid the overhead of the Culture Machinery and the string format "Mini-Parser".
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this SByte val) { return val.ToString("D", CultureInfo.InvariantCulture); }
		/// <summary>
		/// The "D" format with the invariant culture gives plain decimal digits with no group
		/// separators, the same in every culture.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Byte   val) { return val.ToString("D", CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Int16 val) { return val.ToString("D", CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this UInt16 val) { return val.ToString("D", CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Int32 val) { return val.ToString("D", CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this UInt32 val) { return val.ToString("D", CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Int64 val) { return val.ToString("D", CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this UInt64 val) { return val.ToString("D", CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Single val) { return val.ToString("F", CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Double val) { return val.ToString("F", CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Decimal val) { return val.ToString("F", CultureInfo.InvariantCulture); }

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this SByte val, string fmt) { return val.ToString(fmt, CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Byte val, string fmt) { return val.ToString(fmt, CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Int16 val, string fmt) { return val.ToString(fmt, CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this UInt16 val, string fmt) { return val.ToString(fmt, CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Int32 val, string fmt) { return val.ToString(fmt, CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this UInt32 val, string fmt) { return val.ToString(fmt, CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Int64 val, string fmt) { return val.ToString(fmt, CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this UInt64 val, string fmt) { return val.ToString(fmt, CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Single val, string fmt) { return val.ToString(fmt, CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Double val, string fmt) { return val.ToString(fmt, CultureInfo.InvariantCulture); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static string ToStringInvariant(this Decimal val, string fmt) { return val.ToString(fmt, CultureInfo.InvariantCulture); }
		#endregion ToString ---- Culture-Independent
	#endregion
	#region Extentions for Arrays and Collections -- Dictionary, HashSet, List, Stack, Queue, LinkedList, etc

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static int SafeLength<T>(this T[] arr)
		{
			// A null array counts as length 0.
			return arr == null ? 0 : arr.Length;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static long SafeLongLength<T>(this T[] arr)
		{
			// Same as SafeLength, but the length is widened to long.
			return arr == null ? 0 : arr.Length;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static T Last<T>(this T[] arr)
		{
			// An empty array gives index -1 and throws.
			return arr[arr.Length - 1];
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static T Last<T>(this T[] arr, int iOffset)
		{
			// iOffset counts back from the last element, so 0 is the last.
			return arr[arr.Length - 1 - iOffset];
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static T Last<T>(this List<T> lst)
		{
			// An empty list gives index -1 and the List indexer throws.
			return lst[lst.Count - 1];
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static T Last<T>(this List<T> lst, int iOffset)
		{
			// iOffset counts back from the last list element.
			return lst[lst.Count - 1 - iOffset];
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static void SetLast<T>(this List<T> lst, T value)
		{
			// Overwrites the last element in place; an empty list throws.
			lst[lst.Count - 1] = value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static void RemoveLast<T>(this List<T> lst)
		{
			// Removing at the end shifts no other elements.
			lst.RemoveAt(lst.Count - 1);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static int SafeCount<T>(this List<T> lst)
		{
			// A null list counts as 0 elements.
			return lst == null ? 0 : lst.Count;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static T SafeFirstOrDefault<T>(this T[] arr)
		{
			// Null and empty both give default(T), which for value types cannot be told apart from
			// a stored default.
			return (arr == null || arr.Length == 0) ? default(T) : arr[0];
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static T SafeFirstOrDefault<T>(this List<T> lst)
		{
			// List form of the same rule.
			return (lst == null || lst.Count == 0) ? default(T) : lst[0];
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static T SafeLastOrDefault<T>(this T[] arr)
		{
			// The null check comes before Length is read.
			if (arr == null)
				return default(T);
			int iLen = arr.Length;
			return iLen == 0 ? default(T) : arr[iLen - 1];
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static T SafeLastOrDefault<T>(this List<T> lst)
		{
			// The null check comes before Count is read.
			if (lst == null)
				return default(T);
			int iLen = lst.Count;
			return iLen == 0 ? default(T) : lst[iLen - 1];
		}

		#region Dictionary Specific
		/// <summary>
		/// On a miss a new TValue is created and stored, so later calls for the same key return
		/// that stored value; a hit never allocates.
		/// </summary>
		internal static TValue GetOrCreateValue<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key) where TValue: new()
		{
			TValue value;

			if (!dic.TryGetValue(key, out value))
			{
				value = new TValue();
				dic.Add(key, value);
			}

			return value;
		}
		internal static TValue TryGetValue<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key, TValue defaultValue)
		{
			TValue value;

			// On a miss defaultValue is returned but not added, so the dictionary stays unchanged.
			if (!dic.TryGetValue(key, out value))
				value = defaultValue;

			return value;
		}
		internal static TValue TryGetValue<TKey, TValue>(this RoDic<TKey, TValue> dic, TKey key, TValue defaultValue)
		{
			TValue value;

			// Same fallback as the Dictionary overload, relying on the TryGetValue of RoDic.
			if (!dic.TryGetValue(key, out value))
				value = defaultValue;

			return value;
		}
		#endregion
	#endregion
	#region Additional Extentions for DateTime

		internal static DateTime StartOfWeek(this DateTime dt)
		{
			// DayOfWeek counts Sunday as 0, so weeks start on Sunday: a Wednesday (3) steps back 3
			// days, and Date then drops the time of day.
			int diff = (int)dt.DayOfWeek;
			if (diff > 0)
				dt = dt.AddDays(-diff);
			return dt.Date;
		}
		internal static DateTime StartOfMonth(this DateTime dt)
		{
			// The constructor without a Kind gives DateTimeKind.Unspecified, whatever the Kind of
			// the input.
			return new DateTime(dt.Year, dt.Month, 1, 0, 0, 0, 0);
		}
		internal static DateTime StartOfYear(this DateTime dt)
		{
			return new DateTime(dt.Year, 1, 1, 0, 0, 0, 0);
		}
	#endregion
	#region Additional Extentions for Streams
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static void SetPosition(this Stream stream, long position)
		{
			// The setter is called only when the position differs, so a stream already in place is
			// not repositioned.
			if (stream.Position != position)
				stream.Position = position;
		}
	#endregion
	#region Additional Extentions for IDisposable
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static void VerySafeDisposeEx(this IDisposable idisp, ref Exception ex)
		{
			// The interface is passed by ref to Util, with ex passed through by ref as well.
			Util.VerySafeDisposeEx(ref idisp, ref ex);
		}
	#endregion
	#region Additional Extentions for IntPtr
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static bool IsNull(this IntPtr intPtr)
		{
			// ToInt64 makes the zero test work the same on 32-bit and 64-bit processes.
			return intPtr.ToInt64() == 0;
		}
	#endregion
	#region SafeGetHash
		internal static Byte [] SafeGetHash(this System.Security.Cryptography.HashAlgorithm hash)
		{
			try
			{
				// The field from Util.FldHashValue is read by reflection on hash; when its value
				// is null, an empty final block is run so that Hash can be read.
				FieldInfo fldInfo = Util.FldHashValue;
				if (fldInfo != null)
				{
					if (fldInfo.GetValue(hash) == null)
					{
						hash.TransformFinalBlock(Util.RgbEmpty, 0, 0);
					}
					return hash.Hash;
				}
			}
			catch ( Exception ex)
			{
				// Any exception from the reflection path goes to
				// Util.DoesInterpretedExceptionHaveToBeReThrown; those it does not rethrow fall
				// through to the second attempt below.
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
					throw;
			}

			try
			{
				// Reading Hash before the transform is finished throws
				// CryptographicUnexpectedOperationException; the handler then finishes with a
				// zero-length block and reads again.
				return hash.Hash;
			}
			catch (System.Security.Cryptography.CryptographicUnexpectedOperationException)
			{
				hash.TransformFinalBlock(Util.RgbEmpty, 0, 0);
				return hash.Hash;
			}
		}
	#endregion
	#region OverflowIndex

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static int OverflowIndexOf(this string str, char wch)
		{
			// A miss yields str.Length in place of -1, so the result works as an exclusive end for
			// Substring: "a,b" gives 1 and "ab" gives 2.
			int index = str.IndexOf(wch);
			return index >= 0 ? index : str.Length;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static int OverflowIndexOf(this string str, char wch, int start)
		{
			// Same mapping, searching from start.
			int index = str.IndexOf(wch, start);
			return index >= 0 ? index : str.Length;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static int OverflowIndexOf(this string str, string substr, StringComparison cmp)
		{
			// String search with the given comparison; a miss yields str.Length.
			int index = str.IndexOf(substr, cmp);
			return index >= 0 ? index : str.Length;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static int OverflowIndexOf(this string str, string substr, int start, StringComparison cmp)
		{
			// String search from start with the given comparison; a miss yields str.Length.
			int index = str.IndexOf(substr, start, cmp);
			return index >= 0 ? index : str.Length;
		}
	#endregion
	#region FileAttributes

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static bool HasFileAttrAny(this FileAttributes attrFile, FileAttributes attrCheck)
		{
			// True when at least one bit of attrCheck is set; an empty attrCheck always gives
			// false.
			return (attrFile & attrCheck) != (FileAttributes)0;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal static bool HasFileAttrAll(this FileAttributes attrFile, FileAttributes attrCheck)
		{
			// True only when every bit of attrCheck is set; an empty attrCheck always gives true.
			return (attrFile & attrCheck) == attrCheck;
		}
	#endregion
	#endregion Fast Helper Extentions
	}
}
