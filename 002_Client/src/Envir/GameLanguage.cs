using Zircon.Localization;

namespace Client.Envir
{
    /// <summary>The language indices GameText.Language takes.</summary>
    public static class GameLanguage
    {
        public static readonly int Spanish = PreparedTextCatalog.LanguageIndex("Spanish");
    }
}
