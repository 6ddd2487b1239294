namespace AboutBox
{
    /// <summary>
    /// Culture LCIDs that LanguageTextBlockSetter picks a font for.
    /// </summary>
    public enum DialogLanguage
    {
        English = 1033,
        Japanese = 1041
    }

    /// <summary>
    /// FontType values the window's text bindings select a font by.
    /// </summary>
    public enum LanguageFont
    {
        Segoe_UI = 0,
        NotoSansJP = 1,
        Office_Outlook = 2
    }
}
