namespace SiegeUpgradesEnglish
{
    /// <summary>The Mode setting: when SiegeUpgrades is shown in English.</summary>
    public enum TranslationMode
    {
        Auto,
        AlwaysEnglish,
        Off,
    }
}
