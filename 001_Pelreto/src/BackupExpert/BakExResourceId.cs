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

        Brush_Fore_LighterHighlight,

        Brush_Btn_HoverOver,

        Brush_Btn_Pressed,

        Brush_Btn_ErrEnabled,

        Brush_Btn_ErrInFocus,

        Brush_Btn_ErrHover,

        Brush_Btn_AccentHover,

        Brush_Btn_AccentPress,
        
        #endregion

        #region DOUBLE

        Double_UiScale,

        Double_Text_Large,

        Double_Text_Small,

        Double_BigScrollBar,

        Double_SmallScrollBar,

        #endregion

        /// <summary>
        /// _COUNT is 26: twenty brushes (1 to 20) and five doubles (21 to 25). New members go
        /// above it; BakExResources.InitResources sizes its array by it and fills every member.
        /// </summary>
        _COUNT
    }
}
