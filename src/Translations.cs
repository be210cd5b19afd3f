using System.Collections.Generic;

namespace SiegeUpgradesEnglish
{
    /// <summary>The English texts of SiegeUpgrades 1.1.0. Text without an entry stays as it is.</summary>
    internal static class Translations
    {
        /// <summary>A Portuguese string literal of SiegeUpgrades, mapped to its English text.</summary>
        public static readonly Dictionary<string, string> Literals = new()
        {
            ["Melhorias de cerco"] = "Siege upgrades",
            ["Dano extra: "] = "Extra damage: ",
        };

        /// <summary>"Section.Key" of a SiegeUpgrades config entry, mapped to its English description.</summary>
        public static readonly Dictionary<string, string> Config = new()
        {
            ["Siege.Damage"] = "Extra damage per upgrade level (0.25 = +25%).",
            ["Siege.Range"] = "Range of the towers, in meters.",
        };
    }
}
