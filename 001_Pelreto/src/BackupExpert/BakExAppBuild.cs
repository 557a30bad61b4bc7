namespace Pelreto.BackupExpert
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Text;
    using System.Runtime.CompilerServices;
    using Pelreto.BackupExpert.Nmssl;
    using Pelreto.Shared;
    using Pelreto.Shared.ErrorHandling;

    /// <summary>
    /// Application-level build configuration.
    /// CUSTOMIZE basically each aspect related to the application here.
    /// </summary>
    internal static class BakExAppBuild
    {
        #region Public construct

        /// <summary>
        /// Read once from assembly metadata; the update check compares release versions against
        /// this value to mark entries older, current or newer.
        /// </summary>
        internal static readonly Version AssemblyVersion = typeof(BakExAppBuild).Assembly.GetName().Version;

        /// <summary>
        /// Gets the application version string.
        /// Equivalent to <c>AssemblyVersion.ToString()</c>.
        /// </summary>
        internal static readonly string AssemblyVersionStr = AssemblyVersion.ToString();


        #region Static placeholders in application strings

        /// <summary>
        /// The placeholder marker character that opens the string.
        /// </summary>
        internal const char strPlchMarker = '*';

        /// <summary>
        /// The placeholder opening marker string.
        /// </summary>
        internal const string strPlchOpen = "/*#";

        /// <summary>
        /// The placeholder closing marker string.
        /// </summary>
        internal const string strPlchClose = "#*/";

        /// <summary>
        /// The application name
        /// (a.k.a. "product name", ex: <c>PELRETO Backup Expert</c>).
        /// </summary>
        private const string strPlchAppName = "/*#app-name#*/";

        /// <summary>
        /// The application name with edition and server/client flavor
        /// (ex: <c>SoldaVex Server</c>).
        /// </summary>
        private const string strPlchAppNameFull = "/*#app-name-full#*/";

        /// <summary>
        /// The application name with edition, server/client flavor and config
        /// (ex: <c>SoldaVex Server (32 bit)</c>).
        /// </summary>
        private const string strPlchAppNameFullCfg = "/*#app-name-full-config#*/";

        /// <summary>
        /// The application name with edition and server flavor
        /// (ex: <c>SoldaVex Server</c>).
        /// </summary>
        private const string strPlchAppNameServer = "/*#app-name-server#*/";

        /// <summary>
        /// The application's publisher company name.
        /// </summary>
        private const string strPlchAppCompany = "/*#app-company#*/";


        /// <summary>
        /// The resolved string: 'AS IS' - same as it is in the string table.
        /// </summary>
        private const string strPlchAppStringOpen = "/*#app-str:";

        /// <summary>
        /// The resolved string in string table
        /// + in the case of warning or error messages,
        /// also entire suffix characters <c>(:|.)</c>.
        /// </summary>
        private const string strPlchAppCtrlFullOpen = "/*#app-ctrl-full:";

        /// <summary>
        /// The resolved string in string table up to first ' (' segment.
        /// </summary>
        private const string strPlchAppCtrlLeftOpen = "/*#app-ctrl-left:";


        #endregion

        #region Static helper methods


        /// <summary>
        /// Determines whether this build is an agent or not.
        /// </summary>
        internal const bool IsAgent = false;

        /// <summary>
        /// Gets the <see cref="IsAgent"/> application flavor
        /// (used with a leading space character in the text formatting).
        /// </summary>
        internal const string AgentWithSpace = "";


        /// <summary>
        /// Gets the software publisher 'clear' company name.
        /// </summary>
        internal const string CompanyName = "Northwind Software Works";


        /// <summary>
        /// Gets the software 'clear' product name.
        /// Is <c>PELRETO Backup Expert</c>.
        /// May be different than full name which include version # eventually.
        /// </summary>
        internal const string ProductNameBase = "PELRETO Backup Expert";

        internal const string ProductRootId = "Pelreto.BackupExpert.";

        internal const string ProductRootFolder = "PelretoBackupExpert";


        internal const string Copyright = "Copyright © Northwind Software Works " + "2017-2021";


        private const string UpdateUrlRoot = "downloads.northwind-software.example/installers/pelreto";


        private const string ProductFlavorSuffix = " Server";


        private const string ProductFlavorSuffixRaw = "_Server";


        internal const string UpdateUrl = UpdateUrlRoot
                + "/server"
                + "-pro"
                + "-x86";


        /// <summary>
        /// Gets the software product level (a.k.a. edition).
        /// </summary>
        internal const string ProductLevel = "Pro";


        /// <summary>
        /// Gets the software product config (such as <c>(32 bit)</c> or <c>(64 bit)</c>).
        /// </summary>
        internal const string ProductConfig = "(32 bit)";

        internal const string ProductConfigRaw = "_x86";


        /// <summary>
        /// AgentWithSpace is empty, so this is "PELRETO Backup Expert Pro"; the two names below add
        /// " Server" and then " (32 bit)".
        /// </summary>
        internal const string ProductNameWithLevel = ProductNameBase + AgentWithSpace + " " + ProductLevel;

        internal const string ProductNameWithLevelAndFlavor = ProductNameWithLevel + ProductFlavorSuffix;

        internal const string ProductNameWithLevelAndFlavorAndConfig = ProductNameWithLevelAndFlavor + " " + ProductConfig;


        /// <summary>
        /// Evaluates to "PelretoBackupExpertPro.Server". Const fields may refer to
        /// ProductFlavorExeSuffix even though it is declared further down.
        /// </summary>
        internal const string ExeNameMainApp = "PelretoBackupExpert" + "Pro" + ProductFlavorExeSuffix;

        internal const string ExeNameUninstaller = ExeNameMainApp + ".Uninstall";


        /// <summary>
        /// Should always match the related Windows Installer explicit <c><![CDATA[<OutputName>]]></c> property.
        /// </summary>
        internal const string ExeNameSetup = "PelretoBackupExpert" + "Pro" + ProductFlavorExeSuffix + ".Setup" + ProductConfigRaw;


        /// <summary>
        /// The privately-held product group.
        /// </summary>
        internal const NmsslProductGroupId ProductGroup = NmsslProductGroupId.BakEx_Server;


        internal const string ProductFlavor = "Server";

        private const string ProductFlavorExeSuffix = ".Server";


        /// <summary>
        /// The privately-held product level ID.
        /// </summary>
        internal const NmsslProductLevelId ProductLevelId = NmsslProductLevelId.Pro;


        internal const string ToastActivatorGuid = "AC10F8BB-74CC-46B5-81AA-7A15C4002BD1";


        /// <summary>
        /// Evaluates to "PelretoBackupExpertProServer"; the registry launch name below has the same
        /// value.
        /// </summary>
        internal const string ProductLocalSubFolderName = ProductRootFolder + "Pro" + ProductFlavor;

        internal const string ProductLaunchRegName = ProductRootFolder + "Pro" + ProductFlavor;


        /// <summary>
        /// Gets the application AppModelId for explicit Win32 assignment.
        /// </summary>
        internal static string GetAppModelId()
        {
            // Embeds the assembly version, so the id changes with every build, e.g.
            // "Pelreto.BackupExpert.Pro.Server.8.1.0.0".
            return "Pelreto.BackupExpert.Pro" + ProductFlavorExeSuffix + (ProductFlavor.Length > 0 ? "." : "") + AssemblyVersionStr;
        }


        /// <summary>
        /// Gets the default name of the memory-mapped file for this product.
        /// </summary>
        internal static string GetMapFileName()
        {
            // "Local\" scopes the name to the current session. The "_Server_x86" suffix keeps
            // other flavors and configs from sharing the same mapping.
            return "Local" + "\\"
                + "MMF27DF45BF0E3449C8B54652183C1347EEBB38FEAD5E7E43C59E4F169629D676CF" + ProductFlavorSuffixRaw + ProductConfigRaw;
        }


        /// <summary>
        /// Gets the default name of the mutex for this product.
        /// </summary>
        internal static string GetMutexName()
        {
            // Uses the same session scope and suffix as the mapped-file name, so one instance per
            // flavor and config per session can be detected.
            return "Local" + "\\"
                + "MTX88EEED51B72E4A24AEF7CC2C87E807765D16BE4B4BC7432EBD8D0E9F6A5E16FE" + ProductFlavorSuffixRaw + ProductConfigRaw;
        }


        internal static string GetStoreProductId(bool isSubs)
        {
            if(isSubs)
            {
                return "STORE-SUBSCRIPTION-PRODUCT-ID";
            }

            return "STORE-PRODUCT-ID";
        }


        /// <summary>
        /// Appends the localized edition text in parentheses, e.g. "PELRETO Backup Expert Pro
        /// Server (32 bit) (&lt;text&gt;)". An empty lookup adds nothing. strLicenseExtra is never
        /// assigned here, so it contributes nothing.
        /// </summary>
        internal static string GetFullProductNameWithCustomInfo()
        {
            string strEditionExtra = null;
            string strLicenseExtra = null;


            strEditionExtra = "App_Name_Edition_Server";

            if(!string.IsNullOrEmpty(strEditionExtra))
                strEditionExtra = StringLoader.GetString(strEditionExtra);

            if(!string.IsNullOrEmpty(strEditionExtra))
                strEditionExtra = " (" + strEditionExtra + ")";
            else
                strEditionExtra = string.Empty;


            return ProductNameWithLevelAndFlavorAndConfig + (strEditionExtra ?? string.Empty) + (strLicenseExtra ?? string.Empty);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static string FixAppString(string strText, bool needsHtmlEncode)
        {
            return FixAppString(strText, (StringBuilder)null, needsHtmlEncode);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void FixAppString(StringBuilder strbText, bool needsHtmlEncode)
        {
            FixAppString((string)null, strbText, needsHtmlEncode);
        }


        #region private administration


        /// <summary>
        /// For private use as backbone implementation of
        /// <see cref="FixAppString(string, bool)" /> and
        /// <see cref="FixAppString(System.Text.StringBuilder, bool)" /> wrappers.
        /// </summary>
        private static string FixAppString(string strText, StringBuilder strbText, bool needsHtmlEncode)
        {
            // Null or empty input on both sides is returned unchanged, without taking the lock.
            if(Extensions.SafeLength(strText) <= 0
                    && Extensions.SafeLength(strbText) <= 0)
                return strText;

            ShipAssert.TestCode(!Util.EqualsEqNull(strText, strbText), "AANM");


            if(strText != null)
            {
                if(strText.Length <= 0
                        || strText.IndexOf(strPlchMarker) < 0
                        || strText.IndexOf(strPlchOpen, StringComparison.Ordinal) < 0)
                    return strText;
            }
            else if(strbText != null)
            {
                if(strbText.Length <= 0
                        || strbText.IndexOf(strPlchMarker) < 0)
                    return strText;
            }
            else
                throw new CodeException("AANL");


            // Guards both shared dictionaries. The Monitor lock is reentrant, so a nested
            // resolution on the same thread does not deadlock.
            lock(HelperData.objSync)
            {
                // Only plain output is cached. HTML-encoded results are rebuilt each time, so the
                // encoded and plain forms of one input never share a cache entry.
                if(!needsHtmlEncode && strText != null)
                {
                    string strOutPrev;
                    if(HelperData.dicFixedStrings.TryGetValue(strText, out strOutPrev))
                        return strOutPrev;
                }


                if(strbText == null)
                    strbText = new StringBuilder(strText, (strText.Length * 3) / 2);


                strbText.Replace(strPlchAppName, ApplyFilter(ProductNameWithLevel, needsHtmlEncode));
                strbText.Replace(strPlchAppNameFull, ApplyFilter(ProductNameWithLevelAndFlavor, needsHtmlEncode));
                strbText.Replace(strPlchAppNameFullCfg, ApplyFilter(ProductNameWithLevelAndFlavorAndConfig, needsHtmlEncode));
                strbText.Replace(strPlchAppNameServer, ApplyFilter(ProductNameWithLevelAndFlavor, needsHtmlEncode));
                strbText.Replace(strPlchAppCompany, ApplyFilter(CompanyName, needsHtmlEncode));


                // Any '*' left over may belong to a key-based placeholder, which needs a
                // string-table lookup.
                if(strbText.IndexOf(strPlchMarker) >= 0)
                {
                    string strSb = strbText.ToString();
                    int ix = strSb.Length;

                    // Scans from the end backwards. Each replacement only changes text at or after
                    // ix, so offsets found earlier in the snapshot strSb still match strbText.
                    while(ix > 0)
                    {
                        int iOpen = strSb.LastIndexOf(strPlchAppStringOpen, ix - 1);
                        int iOpenFull = strSb.LastIndexOf(strPlchAppCtrlFullOpen, ix - 1);
                        int iOpenLeft = strSb.LastIndexOf(strPlchAppCtrlLeftOpen, ix - 1);

                        if(iOpen < 0 && iOpenFull < 0 && iOpenLeft < 0)
                            break;

                        // Takes the rightmost opener of the three kinds. Only one kind can start
                        // at a given position.
                        ix = Math.Max(iOpen, Math.Max(iOpenFull, iOpenLeft));
                        bool isCtrlLeft = (ix == iOpenLeft);
                        // The left variant also gets the full variant's trailing ':' and '.'
                        // trimming.
                        bool isCtrlFull = isCtrlLeft || (ix == iOpenFull);

                        int iClose = strSb.IndexOf(strPlchClose, ix);
                        string strPlchOpenUse = isCtrlLeft ? strPlchAppCtrlLeftOpen : (isCtrlFull ? strPlchAppCtrlFullOpen : strPlchAppStringOpen);
                        int iOpenLen = strPlchOpenUse.Length;

                        // A missing closer stops the scan, leaving every earlier placeholder
                        // unresolved.
                        if(iClose < 0)
                        {
                            DebugAssert.TestCode(false, "AANK");
                            break;
                        }


                        string strKey = strSb.Substring(ix + iOpenLen, iClose - ix - iOpenLen).Trim();
                        // A key still present here is being resolved further up the same call
                        // chain, which would loop.
                        ShipAssert.TestCode(!(HelperData.dicFixCallStack.ContainsKey(strKey)), "AANJ");

                        try
                        {

                            HelperData.dicFixCallStack.Add(strKey, true);

                            string strFixText = StringLoader.GetString(strKey);
                            if(isCtrlLeft)
                            {
                                // Cuts at the first " (" and any whitespace before it: "Backup now
                                // (F5)" gives "Backup now". A " (" at index 0 or no " (" keeps the
                                // whole text.
                                int iSpaceLeftBlock = strFixText.IndexOf(" (");
                                while(iSpaceLeftBlock > 0 && char.IsWhiteSpace(strFixText[iSpaceLeftBlock - 1]))
                                    --iSpaceLeftBlock;
                                if(iSpaceLeftBlock > 0)
                                    strFixText = strFixText.Substring(0, iSpaceLeftBlock);
                            }
                            if(isCtrlFull)
                            {
                                strFixText = strFixText.Trim().FastTrimEnd(':').FastTrimEnd('.').Trim();
                            }


                            // Replaces opener through closer. Only the inserted text is
                            // HTML-encoded, after trimming.
                            strbText.ReplaceAt(ix, iClose + strPlchClose.Length - ix, ApplyFilter(strFixText, needsHtmlEncode));
                        }
                        finally
                        {
                            // Removed even when the lookup throws, so a failed key does not trip
                            // the loop check on later calls.
                            HelperData.dicFixCallStack.Remove(strKey);
                        }
                    }
                }


                string strOut = null;
                if(strText != null)
                {
                    strOut = strbText.ToString();

                    if(!needsHtmlEncode)
                    {
                        // Keyed by the original text. The dictionary has no eviction, so it keeps
                        // growing with distinct inputs.
                        HelperData.dicFixedStrings[strText] = strOut;
                    }
                }
                return strOut;
            }
        }


        private static string ApplyFilter(string str, bool needsHtmlEncode)
        {
            if(!needsHtmlEncode)
                return str;

            // Applied per inserted value only; the surrounding text is never encoded.
            return WebUtility.HtmlEncode(str);
        }


        /// <summary>
        /// Internal helper class.
        /// </summary>
        private static class HelperData
        {
            internal static readonly object objSync = new object();

            /// <summary>
            /// Simple exact-casing referece-based - gets the previously sanitized equivalent of a string-instance.
            /// </summary>
            internal static readonly Dictionary<string, string> dicFixedStrings
                = new Dictionary<string, string>(1027, StringComparer.Ordinal);

            /// <summary>
            /// Temp call stack for detecting filter call loops.
            /// </summary>
            internal static readonly Dictionary<string, bool> dicFixCallStack
                = new Dictionary<string, bool>(37, StringComparer.Ordinal);
        }


        #endregion

        #endregion

        #endregion
    }
}
