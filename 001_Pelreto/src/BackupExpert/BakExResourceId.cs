namespace Pelreto.BackupExpert
{
    /// <summary>
    /// The resource identifiers
    /// </summary>
    internal enum BakExResourceId
    {
        _INVALID = 0,

        #region BRUSH
        
        Brush_Fore_Window,

        Brush_Back_Window,

        Brush_Fore_TextGray,

        Brush_Fore_Accent,

        Brush_Fore_Error,
        
        Brush_Back_Button,

        Brush_Back_Control,

        Brush_Fore_HeaderBorder,

        Brush_Back_HeaderSelect,

        Brush_Fore_DgvGridLines,

        Brush_Fore_DgvChecked,

        Brush_Back_DgvChecked,
        
        #endregion

        #region DOUBLE

        Double_UiScale,

        Double_Text_Large,

        Double_Text_Small,

        #endregion

        /// <summary>
        /// _COUNT is 16: twelve brushes (1 to 12) and three doubles (13 to 15). New members go
        /// above it.
        /// </summary>
        _COUNT
    }
}
