// Plays the host: the game with its mod loader, around the real Plugin and the stand-ins of stubs/.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using SiegeUpgrades;
using SiegeUpgrades.UI;
using SiegeUpgradesEnglish;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace Game
{
    internal static class Program
    {
        private const string Help = "Commands: locale [CODE], mode Auto|AlwaysEnglish|Off, show, quit";
        private static BaseUnityPlugin[] _plugins;
        private static int _frame;

        /// <summary>The argument is the game's starting locale code.</summary>
        private static void Main(string[] args)
        {
            LocalizationSettings.HasSettings = true;
            LocalizationSettings.SelectedLocale = new Locale(args.FirstOrDefault() ?? "pt-BR");

            // As the loader does: each plug-in is created and sent Awake, the target first.
            _plugins = new BaseUnityPlugin[] { new SiegeUpgradesPlugin(), new Plugin() };
            foreach (var plugin in _plugins)
                plugin.SendMessage("Awake");
            var mode = (ConfigEntry<TranslationMode>)_plugins[1].Config.Single().Value;
            var window = new SiegeWindow();

            Console.WriteLine(Help);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                RunFrames(3);
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var argument = words.Length == 2 ? words[1] : null;
                switch (words.FirstOrDefault())
                {
                    case "locale" when words.Length <= 2:
                        LocalizationSettings.SelectedLocale = argument == null ? null : new Locale(argument);
                        break;
                    case "mode" when Enum.TryParse(argument, out TranslationMode value) && Enum.IsDefined(value):
                        mode.Value = value;
                        break;
                    case "show" when words.Length == 1:
                        Console.WriteLine(window.Text());
                        break;
                    default:
                        Console.WriteLine(Help);
                        break;
                }
            }

            foreach (var plugin in _plugins)
                UnityEngine.Object.Destroy(plugin);
        }

        /// <summary>Each frame advances the time and sends Update. The localization finishes
        /// initializing after the first few frames, so Plugin's first polls find it not ready.</summary>
        private static void RunFrames(int count)
        {
            for (var i = 0; i < count; i++)
            {
                Time.unscaledTime += 0.25f;
                LocalizationSettings.InitializationOperation.IsDone = ++_frame > 4;
                foreach (var plugin in _plugins)
                    plugin.SendMessage("Update");
            }
        }
    }
}
