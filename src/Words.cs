/*
 * Chooses between German and English strings by the game's selected language.
 */
namespace RunicStorage;

static class Words
{
    /// <summary>German text when German is the selected language, otherwise English.</summary>
    public static string Text(string de, string en) =>
        Localization.instance?.GetSelectedLanguage() == "German" ? de : en;
}
