/*
 * Tests the translation plug-in Plugin against SiegeUpgradesPlugin under xUnit, calling their
 * Awake and Update by hand through SendMessage. The constructor resets the static state each test
 * starts from. Each test writes Plugin's Mode into its .cfg, loads the plug-ins, and then checks
 * the SiegeWindow text, the target's .cfg descriptions, Harmony patches and log output while the
 * mode, locale and plug-in lifetime change.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SiegeUpgrades;
using SiegeUpgrades.UI;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace SiegeUpgradesEnglish.Tests
{
    /// <summary>Each test loads the plug-ins as the loader does; Dispose destroys Plugin, which unpatches.</summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// The two texts differ in the heading, the label and the decimal separator (0,25 against
        /// 0.25), while the last line is the same in both, so translation leaves that line as it
        /// is.
        /// </summary>
        private const string Portuguese = "Melhorias de cerco\nDano extra: 0,25\nBom cerco!";
        private const string English = "Siege upgrades\nExtra damage: 0.25\nBom cerco!";
        private readonly StringWriter _log = new();
        private Plugin _plugin;

        public PluginTests()
        {
            // Each run gets its own temporary config folder, which Dispose deletes, and console
            // output goes into _log so tests can search it for log messages.
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            Chainloader.PluginInfos.Clear();
            LocalizationSettings.HasSettings = true;
            LocalizationSettings.InitializationOperation.IsDone = false;
            LocalizationSettings.SelectedLocale = null;
            Console.SetOut(_log);
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(_plugin);
            Directory.Delete(Paths.ConfigPath, true);
        }

        /// <summary>Sets Mode in Plugin's .cfg, loads the target (unless told not to), then Plugin, and runs a frame.</summary>
        private void Load(TranslationMode mode, bool target = true)
        {
            // The file is written before Plugin's Awake so the Mode binding reads this value; the
            // target wakes first because Plugin looks for it when it wakes, as the test without a
            // target shows.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), $"[General]\nMode = {mode}\n");
            if (target)
                new SiegeUpgradesPlugin().SendMessage("Awake");
            _plugin = new Plugin();
            _plugin.SendMessage("Awake");
            Frame();
        }

        private void Frame()
        {
            // Advances Time.unscaledTime by one before each Update, so Update always sees time
            // move forward between frames.
            Time.unscaledTime += 1;
            _plugin.SendMessage("Update");
        }

        /// <summary>
        /// Single throws unless Plugin has exactly one config entry; setting Value saves Plugin's
        /// file and raises SettingChanged, which is how a runtime mode change reaches Plugin.
        /// </summary>
        private void SetMode(TranslationMode mode) => ((ConfigEntry<TranslationMode>)_plugin.Config.Single().Value).Value = mode;

        private static string TargetConfig() => File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.TargetGuid + ".cfg"));

        [Theory]
        [InlineData(TranslationMode.AlwaysEnglish, English)]
        [InlineData(TranslationMode.Off, Portuguese)]
        public void WindowTextFollowsModeFromConfigFile(TranslationMode mode, string text)
        {
            Load(mode);

            Assert.Contains("Patched 2 SiegeUpgrades methods.", _log.ToString());
            Assert.Equal(text, new SiegeWindow().Text());
        }

        [Fact]
        public void ConfigDescriptionsAreSwappedAndRestored()
        {
            Load(TranslationMode.AlwaysEnglish);
            Assert.Contains("## Extra damage per upgrade level (0.25 = +25%).\nDamage = 0.25", TargetConfig());
            // This description stays in Portuguese under AlwaysEnglish, so not every description
            // is swapped.
            Assert.Contains("## Segundos entre dois disparos.", TargetConfig());

            SetMode(TranslationMode.Off);
            Assert.Contains("## Dano extra por nível de melhoria (0.25 = +25%).\nDamage = 0.25", TargetConfig());
            Assert.Contains("## Alcance das torres, em metros.", TargetConfig());
        }

        [Fact]
        public void ModeChangeAtRuntimeResetsOpenWindows()
        {
            Load(TranslationMode.Off);
            var window = new SiegeWindow();
            Assert.Equal(Portuguese, window.Text());

            SetMode(TranslationMode.AlwaysEnglish);
            // The window created before the change shows English without being recreated.
            Assert.Equal(English, window.Text());
        }

        [Fact]
        public void WithoutTargetLogsErrorAndPatchesNothing()
        {
            Load(TranslationMode.AlwaysEnglish, target: false);

            Assert.Contains("SiegeUpgrades not found; nothing to translate.", _log.ToString());
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        }

        [Fact]
        public void OtherTargetVersionIsWarnedOfAndStillTranslated()
        {
            new SiegeUpgradesPlugin().SendMessage("Awake");
            Chainloader.PluginInfos[Plugin.TargetGuid].Metadata = new BepInPlugin(Plugin.TargetGuid, "SiegeUpgrades", "1.2.0");
            // Metadata is overwritten after the target's Awake, so Load must not wake the target a
            // second time.
            Load(TranslationMode.AlwaysEnglish, target: false);

            Assert.Contains("Translations were written for SiegeUpgrades 1.1.0, found 1.2.0.", _log.ToString());
            Assert.Equal(English, new SiegeWindow().Text());
        }

        [Fact]
        public void OnDestroyRemovesPatches()
        {
            Load(TranslationMode.AlwaysEnglish);
            Assert.Equal(English, new SiegeWindow().Text());

            UnityEngine.Object.Destroy(_plugin);
            Assert.Equal(Portuguese, new SiegeWindow().Text());
        }

        [Fact]
        public void AutoFollowsGameLanguageOnceInitialized()
        {
            LocalizationSettings.SelectedLocale = new Locale("en-US");
            Load(TranslationMode.Auto);
            var window = new SiegeWindow();
            // Before InitializationOperation is done, Auto keeps Portuguese even with an English
            // locale; English appears only after the next Frame.
            Assert.Equal(Portuguese, window.Text());

            LocalizationSettings.InitializationOperation.IsDone = true;
            Frame();
            Assert.Equal(English, window.Text());

            // Later locale changes apply without a Frame, and matching goes by language regardless
            // of case and region, so EN-gb counts as English and es does not.
            LocalizationSettings.SelectedLocale = new Locale("es");
            Assert.Equal(Portuguese, window.Text());
            LocalizationSettings.SelectedLocale = new Locale("EN-gb");
            Assert.Equal(English, window.Text());
        }

        [Fact]
        public void OnDestroyUnsubscribesFromLocaleChanges()
        {
            LocalizationSettings.InitializationOperation.IsDone = true;
            Load(TranslationMode.Auto);

            UnityEngine.Object.Destroy(_plugin);
            LocalizationSettings.SelectedLocale = new Locale("en");
            // This log line is absent when the destroyed Plugin no longer reacts to locale
            // changes.
            Assert.DoesNotContain("SiegeUpgrades text: English", _log.ToString());
        }
    }
}
