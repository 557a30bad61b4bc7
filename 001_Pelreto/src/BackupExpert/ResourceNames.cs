/*
 * Resource keys are kept as string constants whose values spell their own names, so lookups use a
 * constant instead of a retyped key. They fall into color keys, brush keys, one double and one
 * style. Every color key has a brush key with the same stem, e.g. SystemAltHighColor and
 * SystemAltHighBrush, while several brush keys stand alone. Changing a value changes which
 * resource a lookup finds; renaming a constant does not.
 */
namespace Pelreto.BackupExpert
{
    /// <summary>
    /// The resource names
    /// </summary>
    internal static class ResourceNames
    {
        // Colors
        #region Colors: Don't care

        internal const string SystemAltHighColor = "SystemAltHighColor";

        /// <summary>
        /// Alt and Base each use the same five levels: High, Low, Medium, MediumHigh and MediumLow.
        /// </summary>
        internal const string SystemAltLowColor = "SystemAltLowColor";

        internal const string SystemAltMediumColor = "SystemAltMediumColor";
        
        internal const string SystemAltMediumHighColor = "SystemAltMediumHighColor";
        
        internal const string SystemAltMediumLowColor = "SystemAltMediumLowColor";


        /// <summary>
        /// Base repeats the five Alt levels, so either group can be picked by the same level
        /// suffix.
        /// </summary>
        internal const string SystemBaseHighColor = "SystemBaseHighColor";

        internal const string SystemBaseLowColor = "SystemBaseLowColor";

        internal const string SystemBaseMediumColor = "SystemBaseMediumColor";

        internal const string SystemBaseMediumHighColor = "SystemBaseMediumHighColor";
        
        internal const string SystemBaseMediumLowColor = "SystemBaseMediumLowColor";


        /// <summary>
        /// The Chrome group has twelve keys, each repeated as a brush key in the Brushes region.
        /// </summary>
        internal const string SystemChromeAltLowColor = "SystemChromeAltLowColor";

        internal const string SystemChromeBlackHighColor = "SystemChromeBlackHighColor";

        internal const string SystemChromeBlackLowColor = "SystemChromeBlackLowColor";
        
        internal const string SystemChromeBlackMediumLowColor = "SystemChromeBlackMediumLowColor";

        internal const string SystemChromeBlackMediumColor = "SystemChromeBlackMediumColor";
        
        internal const string SystemChromeDisabledHighColor = "SystemChromeDisabledHighColor";

        internal const string SystemChromeDisabledLowColor = "SystemChromeDisabledLowColor";

        internal const string SystemChromeHighColor = "SystemChromeHighColor";

        internal const string SystemChromeLowColor = "SystemChromeLowColor";

        internal const string SystemChromeMediumColor = "SystemChromeMediumColor";

        internal const string SystemChromeMediumLowColor = "SystemChromeMediumLowColor";

        internal const string SystemChromeWhiteColor = "SystemChromeWhiteColor";


        /// <summary>
        /// List keys exist only at the Low and Medium levels.
        /// </summary>
        internal const string SystemListLowColor = "SystemListLowColor";

        internal const string SystemListMediumColor = "SystemListMediumColor";


        /// <summary>
        /// This group has eight keys named after system elements such as button face and window
        /// text, each with a matching SystemColor...Brush key.
        /// </summary>
        internal const string SystemColorButtonFaceColor = "SystemColorButtonFaceColor";
        
        internal const string SystemColorButtonTextColor = "SystemColorButtonTextColor";
        
        internal const string SystemColorGrayTextColor = "SystemColorGrayTextColor";
        
        internal const string SystemColorHighlightColor = "SystemColorHighlightColor";
        
        internal const string SystemColorHighlightTextColor = "SystemColorHighlightTextColor";

        internal const string SystemColorHotlightColor = "SystemColorHotlightColor";
        
        internal const string SystemColorWindowColor = "SystemColorWindowColor";

        internal const string SystemColorWindowTextColor = "SystemColorWindowTextColor";


        /// <summary>
        /// Its brush twin, SystemControlBackgroundBaseLowBrush, is declared among the extra control
        /// background keys in the Brushes region.
        /// </summary>
        internal const string SystemControlBackgroundBaseLowColor = "SystemControlBackgroundBaseLowColor";

        #endregion

        // Brushes
        #region Brushes: Don't care

        internal const string SystemAltHighBrush = "SystemAltHighBrush";

        /// <summary>
        /// Brush keys follow the color keys group by group, with Color replaced by Brush in both
        /// name and value.
        /// </summary>
        internal const string SystemAltLowBrush = "SystemAltLowBrush";

        internal const string SystemAltMediumBrush = "SystemAltMediumBrush";
        
        internal const string SystemAltMediumHighBrush = "SystemAltMediumHighBrush";
        
        internal const string SystemAltMediumLowBrush = "SystemAltMediumLowBrush";


        /// <summary>
        /// Base brushes mirror the Base colors above, level for level.
        /// </summary>
        internal const string SystemBaseHighBrush = "SystemBaseHighBrush";

        internal const string SystemBaseLowBrush = "SystemBaseLowBrush";

        internal const string SystemBaseMediumBrush = "SystemBaseMediumBrush";

        internal const string SystemBaseMediumHighBrush = "SystemBaseMediumHighBrush";

        internal const string SystemBaseMediumLowBrush = "SystemBaseMediumLowBrush";


        internal const string SystemChromeAltLowBrush = "SystemChromeAltLowBrush";

        internal const string SystemChromeBlackHighBrush = "SystemChromeBlackHighBrush";

        internal const string SystemChromeBlackLowBrush = "SystemChromeBlackLowBrush";
        
        internal const string SystemChromeBlackMediumLowBrush = "SystemChromeBlackMediumLowBrush";

        internal const string SystemChromeBlackMediumBrush = "SystemChromeBlackMediumBrush";
        
        internal const string SystemChromeDisabledHighBrush = "SystemChromeDisabledHighBrush";

        internal const string SystemChromeDisabledLowBrush = "SystemChromeDisabledLowBrush";

        internal const string SystemChromeHighBrush = "SystemChromeHighBrush";

        internal const string SystemChromeLowBrush = "SystemChromeLowBrush";

        internal const string SystemChromeMediumBrush = "SystemChromeMediumBrush";

        internal const string SystemChromeMediumLowBrush = "SystemChromeMediumLowBrush";

        internal const string SystemChromeWhiteBrush = "SystemChromeWhiteBrush";


        internal const string SystemListLowBrush = "SystemListLowBrush";

        internal const string SystemListMediumBrush = "SystemListMediumBrush";


        /// <summary>
        /// Eight brushes, one for each SystemColor color key above.
        /// </summary>
        internal const string SystemColorButtonFaceBrush = "SystemColorButtonFaceBrush";
        
        internal const string SystemColorButtonTextBrush = "SystemColorButtonTextBrush";
        
        internal const string SystemColorGrayTextBrush = "SystemColorGrayTextBrush";
        
        internal const string SystemColorHighlightBrush = "SystemColorHighlightBrush";
        
        internal const string SystemColorHighlightTextBrush = "SystemColorHighlightTextBrush";

        internal const string SystemColorHotlightBrush = "SystemColorHotlightBrush";
        
        internal const string SystemColorWindowBrush = "SystemColorWindowBrush";

        internal const string SystemColorWindowTextBrush = "SystemColorWindowTextBrush";


        /// <summary>
        /// Of this key and the six after it, all but SystemControlBackgroundBaseLowBrush have no
        /// color key here. This one carries Color in its name, yet it names a brush.
        /// </summary>
        internal const string SystemAccentColorBrush = "SystemAccentColorBrush";

        internal const string SystemControlDisabledAccentBrush = "SystemControlDisabledAccentBrush";


        internal const string SystemControlBackgroundBaseLowBrush = "SystemControlBackgroundBaseLowBrush";

        internal const string SystemControlBackgroundBaseMediumBrush = "SystemControlBackgroundBaseMediumBrush";


        /// <summary>
        /// The only key in the class whose value lacks the System prefix.
        /// </summary>
        internal const string ApplicationPageBackgroundThemeBrush = "ApplicationPageBackgroundThemeBrush";

        /// <summary>
        /// Extends the SystemControlBackgroundBaseLow stem, so a prefix search on that stem also
        /// finds this key.
        /// </summary>
        internal const string SystemControlBackgroundBaseLowRevealBackgroundBrush = "SystemControlBackgroundBaseLowRevealBackgroundBrush";


        /// <summary>
        /// The only error-related brush key in the class.
        /// </summary>
        internal const string SystemControlErrorTextForegroundBrush = "SystemControlErrorTextForegroundBrush";

        #endregion

        #region Double: Don't care

        /// <summary>
        /// Sits alone in the Double region, apart from the color and brush keys.
        /// </summary>
        internal const string TextStyleLargeFontSize = "TextStyleLargeFontSize";

        #endregion

        // Styles
        #region Styles: Don't care

        internal const string HeaderTextBlockStyle = "HeaderTextBlockStyle";

        #endregion
    }
}
