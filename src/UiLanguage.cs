namespace StepGeomChecker
{
    /// <summary>
    /// The language of the window's captions; stored by name in AppSettings.
    /// </summary>
    public enum UiLanguage
    {
        Japanese,
        English
    }
}
