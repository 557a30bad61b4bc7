/*
 * Gives derived argument parsers static helpers that match raw command-line tokens against
 * headers, ignoring case, either as bare flags or as a header followed by a value. On a first
 * match each matcher fills the caller's ref value; on a repeat it keeps the first value and adds
 * the header to a duplicates list that is created on first use. Quote filtering drops single
 * double quotes and turns each doubled pair into one.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Pelreto.Shared
{
internal abstract class ArgsBase
{
    protected static bool TryParseArg(
        string argRaw,
        string argHeader,
        ref string argValue,
        ref List<string> lstDuplicates)
    {
        // The whole token must equal the header. A flag is stored as an empty string rather than
        // null, so a second occurrence is recognised as a duplicate.
        if (!argRaw.Equals(argHeader, StringComparison.InvariantCultureIgnoreCase))
        {
            return false;
        }

        if (argValue != null)
        {
            if (lstDuplicates == null)
            {
                lstDuplicates = new List<string>(16);
            }

            lstDuplicates.Add(argHeader);
        }
        else
        {
            argValue = string.Empty;
        }

        return true;
    }

    protected static bool TryParseArgValue(
        string argRaw,
        string argHeader,
        bool filterOutQuotes,
        ref string argValue,
        ref List<string> lstDuplicates)
    {
        // This is a prefix match, so a header that is a prefix of another header also matches that
        // header's tokens.
        if (!argRaw.StartsWith(argHeader, StringComparison.InvariantCultureIgnoreCase))
        {
            return false;
        }

        if (argValue != null)
        {
            if (lstDuplicates == null)
            {
                lstDuplicates = new List<string>(16);
            }

            lstDuplicates.Add(argHeader);
        }
        else
        {
            // The value is everything after the header. For example, with header "/out:", the
            // token "/out:"a b"" yields ""a b"", which filtering turns into "a b".
            argValue = argRaw.Substring(argHeader.Length);
            if (filterOutQuotes)
            {
                argValue = FilterOutQuoteMarks(argValue);
            }
        }

        return true;
    }

    internal static string FilterOutQuoteMarks(string arg)
    {
        if (string.IsNullOrEmpty(arg) || arg.IndexOf('\"') < 0)
        {
            return arg;
        }

        var sb = new StringBuilder(arg.Length);

        for (var i = 0; i < arg.Length; ++i)
        {
            var ch = arg[i];
            if (ch == '\"')
            {
                // For example, a""b becomes a"b, while "x" becomes x.
                if (i + 1 < arg.Length && arg[i + 1] == '\"')
                {
                    sb.Append('\"');
                    ++i;
                }
            }
            else
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }

    protected static bool IsAliasValid(string alias)
    {
        return Util.IsSimpleIdValid(alias, 1);
    }

    protected static void AddToList(
        ref List<string> lst,
        string str)
    {
        if (lst == null)
        {
            lst = new List<string>(16);
        }

        lst.Add(str);
    }

    protected static readonly char[] aliasSpliters = new char[] { ' ', '\t', '\r', '\n', ',', ';' };
} // class ArgsBase
} // namespace Pelreto.Shared
