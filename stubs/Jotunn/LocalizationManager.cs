// Stand-in for the Jotunn library: LocalizationManager keeps the mods' translations and gives the lines of the game's
// selected language (English first, as the fallback) to the game's Localization, now and whenever it loads a language.
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private const string DefaultLanguage = "English";

        private static LocalizationManager s_instance;
        public static LocalizationManager Instance => s_instance ??= new LocalizationManager();

        private readonly Dictionary<Assembly, CustomLocalization> m_byMod = new Dictionary<Assembly, CustomLocalization>();
        private readonly List<CustomLocalization> m_localizations = new List<CustomLocalization>();

        private LocalizationManager()
        {
            GameHooks.Apply();
        }

        /// <summary>The calling mod's own translations.</summary>
        public CustomLocalization GetLocalization()
        {
            Assembly mod = Assembly.GetCallingAssembly();
            if (!m_byMod.TryGetValue(mod, out CustomLocalization localization))
            {
                m_byMod[mod] = localization = new CustomLocalization();
                m_localizations.Add(localization);
            }
            return localization;
        }

        /// <summary>Hands the lines to the game's Localization, if the game has one yet.</summary>
        internal void Apply()
        {
            Localization game = Localization.instance;
            if (game == null) return;
            string language = game.GetSelectedLanguage();
            foreach (string lang in language == DefaultLanguage ? new[] { DefaultLanguage } : new[] { DefaultLanguage, language })
                foreach (CustomLocalization localization in m_localizations)
                    if (localization.m_translations.TryGetValue(lang, out Dictionary<string, string> words))
                        foreach (KeyValuePair<string, string> word in words)
                            game.AddWord(word.Key, word.Value);
        }
    }
}
