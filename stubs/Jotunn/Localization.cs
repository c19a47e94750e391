// Stand-in for Jotunn's LocalizationManager and CustomLocalization (mod library, not served by any
// registry). Translations are kept per language; Jotunn hands them to the game's Localization, which
// does the "$token" translating: each AddTranslation pushes the words of the game's selected language
// (English words fill any gap). Host-side addition: Jotunn re-pushes from its hook into the game's
// language set-up; here the host calls LocalizationManager.Instance.Apply() after changing language.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> languages = new();

        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            if (!languages.TryGetValue(language, out var words)) languages.Add(language, words = new Dictionary<string, string>());
            foreach (var kv in tokens) words[kv.Key] = kv.Value;
            Managers.LocalizationManager.Instance.Apply();
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly Entities.CustomLocalization localization = new();

        public Entities.CustomLocalization GetLocalization() => localization;

        /// <summary>Host-side: adds the words of the game's selected language to the game's Localization.</summary>
        public void Apply()
        {
            var game = Localization.instance;
            if (game == null) return;
            foreach (var language in new[] { "English", game.GetSelectedLanguage() })
                if (language != null && localization.languages.TryGetValue(language, out var words))
                    foreach (var kv in words) game.AddWord(kv.Key, kv.Value);
        }
    }
}
