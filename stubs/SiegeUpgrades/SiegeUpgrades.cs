// Stand-in of the target plug-in, SiegeUpgrades 1.1.0: only what the translation reaches, with its
// text in Portuguese.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SiegeUpgrades
{
    [BepInPlugin("tordania.stonewards.siegeupgrades", "SiegeUpgrades", "1.1.0")]
    public class SiegeUpgradesPlugin : BaseUnityPlugin
    {
        private void Awake() => SiegeConfig.Bind(Config);
    }

    internal static class SiegeConfig
    {
        public static ConfigEntry<float> Damage;

        public static void Bind(ConfigFile config)
        {
            Damage = config.Bind("Siege", "Damage", 0.25f, "Dano extra por nível de melhoria (0.25 = +25%).");
            config.Bind("Siege", "Range", 12, "Alcance das torres, em metros.");
            config.Bind("Siege", "Cooldown", 1.5f, "Segundos entre dois disparos.");
        }
    }
}

namespace SiegeUpgrades.UI
{
    public static class Txt
    {
        private static readonly CultureInfo Portuguese = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>Formats a decimal for the windows: 0.25f with "0.00" gives "0,25".</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Dec(float value, string format) => value.ToString(format, Portuguese);
    }

    /// <summary>Holds a text once resolved, so a window doesn't rebuild it every frame.</summary>
    public class CachedText
    {
        private string _text;

        public string Get(Func<string> build) => _text ??= build();
    }

    /// <summary>The upgrades window. Its literals stay in methods that the JIT doesn't inline, so the
    /// callers reach the patched bodies.</summary>
    public class SiegeWindow : MonoBehaviour
    {
        private CachedText _title = new();
        private CachedText[] _lines = new CachedText[2];

        public string Text() => _title.Get(Title) + "\n"
            + (_lines[0] ??= new()).Get(DamageLine) + "\n"
            + (_lines[1] ??= new()).Get(Footer);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Title() => "Melhorias de cerco";

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string DamageLine() => "Dano extra: " + Txt.Dec(SiegeConfig.Damage.Value, "0.00");

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Footer() => "Bom cerco!";
    }
}
