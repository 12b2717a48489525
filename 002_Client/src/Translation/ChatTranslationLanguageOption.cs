namespace Client.Translation
{
    /// <summary>
    /// One choice for the chat translation target: a language code (or "off") and its label.
    /// </summary>
    public sealed record ChatTranslationLanguageOption(string Code, string Label);
}
