// A plain stand-in of Jotunn holding only the members this mod calls, so that its code runs; not the real Jotunn.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private readonly CustomLocalization localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => localization;
    }
}

namespace Jotunn.Entities
{
    /// <summary>The mod's words; those of the game's active language go into its Localization.</summary>
    public class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> localization)
        {
            if (language != Localization.instance.GetSelectedLanguage()) return;
            foreach (KeyValuePair<string, string> word in localization) Localization.instance.AddWord(word.Key, word.Value);
        }
    }
}
