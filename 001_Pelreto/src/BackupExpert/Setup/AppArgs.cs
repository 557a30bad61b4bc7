/*
 * The command line is parsed into read-only fields: on/off switches such as /silent and two path
 * options, /install: and /license:, that take a value after the colon. Each argument is tested
 * case-insensitively against the known names in turn. The first match sets its field, a repeat
 * goes to the duplicate list, and anything unmatched goes to the unknown list.
 */
using System;
using System.Collections.Generic;
namespace Pelreto.BackupExpert.Setup
{
    /// <summary>
    /// Holds the command line arguments of the application
    /// </summary>
    internal sealed class AppArgs : Pelreto.Shared.ArgsBase
    {
        #region Private constants: Argument names

        /// <summary>
        /// Path options match by prefix, so the colon belongs to the name and the value starts
        /// right after it, e.g. "/install:D1" yields D1 before quote filtering.
        /// </summary>
        internal const string argName_path_Install = "/install:";

        internal const string argName_path_License = "/license:";

        /// <summary>
        /// Switches must match in full, ignoring case: "/SILENT" counts, but "/silent2" is unknown.
        /// </summary>
        internal const string argName_isUpdating = "/updating";

        internal const string argName_isSilent = "/silent";

        internal const string argName_isOverwrite = "/overwrite";

        internal const string argName_isWipeOut_Product = "/woProduct";

        internal const string argName_isWipeOut_License = "/woLicense";

        internal const string argName_isWipeOut_Settings = "/woSettings";

        #endregion
        #region Public intefrace: Constructor

        /// <summary>
        /// Constructor: Parses arguments
        /// </summary>
        /// <param name="args">The command line arguments</param>
        internal AppArgs(string[] args)
        {
            // With no arguments every field keeps its default: paths and both lists null, all
            // switches false.
            if (args == null || args.Length == 0)
            {
                return;
            }

            // Both lists start null and are passed by ref to AddToList. The fields at the end are
            // set only if a list is non-null.
            List<string> unknownList = null, duplicateList = null;

            for (int iA = 0; iA < args.Length; iA++)
            { string arg_iA = args[iA];
                // Switch checks run before the path checks. No switch ends in a colon, so a string
                // equal to a switch can never also start with a path prefix.
                if (arg_iA.Equals(AppArgs.argName_isUpdating, StringComparison.InvariantCultureIgnoreCase))
                {
                    // A repeated switch is recorded as typed, so "/silent /SILENT" leaves IsSilent
                    // true and DuplicateArgs holding "/SILENT".
                    if (!this.IsUpdating)
                    { this.IsUpdating = true; }
                    else
                    { AddToList(ref duplicateList, arg_iA); }
                }
                else if (arg_iA.Equals(AppArgs.argName_isSilent, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!this.IsSilent)
                    { this.IsSilent = true; }
                    else
                    { AddToList(ref duplicateList, arg_iA); }
                }
                else if (arg_iA.Equals(AppArgs.argName_isOverwrite, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!this.IsOverwrite)
                    { this.IsOverwrite = true; }
                    else
                    { AddToList(ref duplicateList, arg_iA); }
                }
                else if (arg_iA.Equals(AppArgs.argName_isWipeOut_Product, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!this.IsWipeOut_Product)
                    { this.IsWipeOut_Product = true; }
                    else
                    { AddToList(ref duplicateList, arg_iA); }
                }
                else if (arg_iA.Equals(AppArgs.argName_isWipeOut_License, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!this.IsWipeOut_License)
                    { this.IsWipeOut_License = true; }
                    else
                    { AddToList(ref duplicateList, arg_iA); }
                }
                else if (arg_iA.Equals(AppArgs.argName_isWipeOut_Settings, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!this.IsWipeOut_Settings)
                    { this.IsWipeOut_Settings = true; }
                    else
                    { AddToList(ref duplicateList, arg_iA); }
                }
                else if (arg_iA.StartsWith(AppArgs.argName_path_Install, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only the first accepted path is kept. A later /install: adds just the option
                    // name, not its value, to the duplicate list.
                    if (this.Path_Install == null)
                    {
                        this.Path_Install = FilterOutQuoteMarks(arg_iA.Substring(AppArgs.argName_path_Install.Length));

                        // A quote mark still present after filtering rejects the value: the path
                        // returns to null and the option name goes to the unknown list.
                        if (this.Path_Install.IndexOf('"') >= 0)
                        {
                            // Because the path is null again, a later /install: argument is still
                            // accepted rather than counted as a duplicate.
                            this.Path_Install = null;
                            AddToList(ref unknownList, AppArgs.argName_path_Install);
                        }
                    }
                    else
                    { AddToList(ref duplicateList, AppArgs.argName_path_Install); }
                }
                else if (arg_iA.StartsWith(AppArgs.argName_path_License, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Handles /license: the same way as /install:.
                    if (this.Path_License == null)
                    {
                        this.Path_License = FilterOutQuoteMarks(arg_iA.Substring(AppArgs.argName_path_License.Length));

                        if (this.Path_License.IndexOf('"') >= 0)
                        {
                            this.Path_License = null;
                            AddToList(ref unknownList, AppArgs.argName_path_License);
                        }
                    }
                    else
                    { AddToList(ref duplicateList, AppArgs.argName_path_License); }
                }
                else
                { AddToList(ref unknownList, arg_iA); }
            }

            // The lists are wrapped only when something was added, so a null UnknownArgs or
            // DuplicateArgs means nothing unknown or repeated.
            if (unknownList != null)
            { this.UnknownArgs = new Pelreto.Shared.RoArr<string>(unknownList); }
            if (duplicateList != null)
            { this.DuplicateArgs = new Pelreto.Shared.RoArr<string>(duplicateList); }
        }

        #endregion
        #region Public intefrace: Read-only fields

        /// <summary>
        /// Null unless a /install: value was given and passed the quote check.
        /// </summary>
        internal readonly string Path_Install;

        internal readonly string Path_License;

        internal readonly bool IsUpdating;

        internal readonly bool IsSilent;

        internal readonly bool IsOverwrite;

        internal readonly bool IsWipeOut_Product;

        internal readonly bool IsWipeOut_License;

        internal readonly bool IsWipeOut_Settings;

        internal readonly Pelreto.Shared.RoArr<string> UnknownArgs;

        internal readonly Pelreto.Shared.RoArr<string> DuplicateArgs;

        #endregion
    }
}
