/*
 * Translates another plugin's hard-coded text and config descriptions into English at runtime
 * without touching its files. Awake finds the target plugin, then uses Harmony to rewrite every
 * method holding a dictionary literal so each such string passes through T, and patches the
 * target's decimal formatter. The static English flag decides at call time whether those hooks
 * translate, so patches stay in place and only the flag changes. Update polls Unity Localization
 * until the game locale is known, then Refresh recomputes English, clears cached window text and
 * swaps config descriptions.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace SiegeUpgradesEnglish
{
    [BepInPlugin(Guid, "SiegeUpgradesEnglish", "1.0.0")]
    [BepInDependency(TargetGuid)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "examplemodder.stonewards.siegeupgrades.english";
        /// <summary>
        /// Must match the BepInDependency above; Awake looks this id up in the chainloader to find
        /// the assembly and config to translate.
        /// </summary>
        public const string TargetGuid = "tordania.stonewards.siegeupgrades";

        internal static ManualLogSource Log;
        private static ConfigEntry<TranslationMode> _mode;
        /// <summary>
        /// Read by T and DecPrefix on every call from the patched code, so flipping it changes
        /// output without repatching.
        /// </summary>
        internal static bool English;

        private Harmony _harmony;
        private Assembly _target;
        /// <summary>
        /// Written through reflection to replace an entry's description; if the field isn't found
        /// this is null and ApplyConfigLanguage does nothing.
        /// </summary>
        private static readonly FieldInfo DescriptionField = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
        private ConfigFile _targetConfig;
        /// <summary>
        /// Holds each entry's description as first seen, so switching back from English restores it
        /// rather than reusing a translated one.
        /// </summary>
        private readonly Dictionary<ConfigDefinition, ConfigDescription> _originalDescriptions = new();
        /// <summary>
        /// Null means never applied, so the first ApplyConfigLanguage call always runs, since null
        /// equals neither true nor false.
        /// </summary>
        private bool? _configLanguageApplied;
        private bool _localeResolved;
        private Delegate _localeChangedHandler;
        private float _nextPoll;

        private void Awake()
        {
            Log = Logger;
            _mode = Config.Bind("General", "Mode", TranslationMode.Auto,
                "Auto = English only when the game language is English. " +
                "AlwaysEnglish = always translate. Off = leave SiegeUpgrades untranslated.");
            // Forces a full Refresh so a changed Mode reapplies caches and config text even when
            // the English value itself is unchanged.
            _mode.SettingChanged += (_, _) => Refresh(true);

            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(TargetGuid, out var target) || target.Instance == null)
            {
                Log.LogError("SiegeUpgrades not found; nothing to translate.");
                // Returning here leaves _target null, so Update never polls and nothing is
                // patched.
                return;
            }

            _target = target.Instance.GetType().Assembly;
            _targetConfig = target.Instance.Config;
            // Only warns on a version mismatch; literals missing from the dictionary simply pass
            // through untranslated.
            if (target.Metadata.Version.ToString() != "1.1.0")
                Log.LogWarning($"Translations were written for SiegeUpgrades 1.1.0, found {target.Metadata.Version}. New or changed text will stay in Portuguese.");

            _harmony = new Harmony(Guid);
            PatchLiterals();
            PatchDecimalFormat();

            // The locale isn't known yet, so Auto starts as untranslated until Update resolves the
            // game language.
            English = _mode.Value == TranslationMode.AlwaysEnglish;
            ApplyConfigLanguage();
        }

        private void Update()
        {
            // Polls at most every 0.5 s of unscaled time, so pausing the game doesn't stop it;
            // once resolved it never polls again and later changes come through the locale event.
            if (_target == null || _localeResolved || Time.unscaledTime < _nextPoll)
                return;

            _nextPoll = Time.unscaledTime + 0.5f;
            try
            {
                if (!GameLanguage.Bind())
                {
                    // Marking resolved stops polling for good; in Auto mode English then stays
                    // false unless Mode changes.
                    _localeResolved = true;
                    Log.LogWarning("Couldn't find the game's language settings; falling back to Mode setting only.");
                    return;
                }

                if (!GameLanguage.IsReady())
                    return;

                _localeResolved = true;
                // ??= keeps a second subscription from being added; the result stays null when the
                // event wasn't found.
                _localeChangedHandler ??= GameLanguage.Subscribe(this, nameof(OnLocaleChanged));
                Refresh(false);
            }
            catch (Exception e)
            {
                _localeResolved = true;
                Log.LogWarning("Couldn't read the game language; falling back to Mode setting only. " + (e.InnerException ?? e).Message);
            }
        }

        private void OnLocaleChanged(object _) => Refresh(false);

        /// <summary>True when the game's selected locale code starts with "en".</summary>
        private static bool GameIsEnglish()
        {
            try
            {
                var code = GameLanguage.Code();
                return code != null && code.StartsWith("en", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void Refresh(bool force)
        {
            // Auto mode needs the locale to be resolved first. With a code of "en-GB" this gives
            // true, and with "pt-BR" it gives false.
            bool now = _mode.Value switch
            {
                TranslationMode.AlwaysEnglish => true,
                TranslationMode.Off => false,
                _ => _localeResolved && GameIsEnglish(),
            };
            // Skips clearing caches and saving the config when nothing changed, unless forced by a
            // Mode change.
            if (now == English && !force)
                return;

            English = now;
            Log.LogInfo("SiegeUpgrades text: " + (now ? "English" : "original (Portuguese)") + ".");
            ResetCachedTexts();
            ApplyConfigLanguage();
        }

        /// <summary>Looks a literal up in the dictionary. The injected calls run in every mode, so English decides here.</summary>
        public static string T(string s) => English && Translations.Literals.TryGetValue(s, out var t) ? t : s;

        private void PatchLiterals()
        {
            var transpiler = new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(Transpiler)));
            Type[] types;
            // If some types fail to load, the ones that did load are still patched.
            try { types = _target.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

            int patched = 0, failed = 0;
            foreach (var type in types)
            {
                if (type.ContainsGenericParameters || type.Name == "SiegeConfig" || type.Name == "SiegeArt")
                    continue;
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Methods with no dictionary literal are never patched, which keeps the
                    // patched count to methods that need it.
                    if (method.IsAbstract || method.ContainsGenericParameters || !HasTranslatableLiteral(method))
                        continue;
                    try
                    {
                        _harmony.Patch(method, transpiler: transpiler);
                        patched++;
                    }
                    catch (Exception e)
                    {
                        // One failed method is logged and counted without stopping the rest.
                        failed++;
                        Log.LogWarning($"Couldn't patch {type.FullName}.{method.Name}: {e.Message}");
                    }
                }
            }
            Log.LogInfo($"Patched {patched} SiegeUpgrades methods" + (failed > 0 ? $" ({failed} failed)." : "."));
        }

        private static bool HasTranslatableLiteral(MethodInfo method)
        {
            try
            {
                // ReadMethodBody gives opcode/operand pairs; any error reading the body means the
                // method is treated as having nothing to translate.
                return PatchProcessor.ReadMethodBody(method)
                    .Any(kv => kv.Key == OpCodes.Ldstr
                        && kv.Value is string s && Translations.Literals.ContainsKey(s));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>After each ldstr of a string that has a translation, adds a call that replaces it with T(s).</summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var translate = AccessTools.Method(typeof(Plugin), nameof(T));
            foreach (var instruction in instructions)
            {
                yield return instruction;
                // The added call takes the loaded string off the stack and pushes T(s), so stack
                // depth is unchanged, and labels stay on the ldstr so jumps into it still work.
                if (instruction.opcode == OpCodes.Ldstr && instruction.operand is string s && Translations.Literals.ContainsKey(s))
                    yield return new CodeInstruction(OpCodes.Call, translate);
            }
        }

        /// <summary>SiegeUpgrades formats decimals through its own Txt.Dec.
        /// While English is on, decimals are formatted invariant (0.25, not 0,25).</summary>
        private void PatchDecimalFormat()
        {
            // When the Txt type or its Dec method is missing, dec is null and decimals keep the
            // target's own formatting.
            var dec = AccessTools.Method(_target.GetType("SiegeUpgrades.UI.Txt"), "Dec");
            if (dec == null)
            {
                Log.LogWarning("Txt.Dec not found; decimals keep the comma.");
                return;
            }

            _harmony.Patch(dec, prefix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(DecPrefix))));
        }

        /// <summary>
        /// Parameter names must match Dec's for Harmony to inject them. Returning false skips the
        /// original, e.g. 0.25f with "0.00" gives "0.25" instead of a comma form; when English is
        /// off the original runs.
        /// </summary>
        private static bool DecPrefix(float value, string format, ref string __result)
        {
            if (!English)
                return true;

            __result = value.ToString(format, CultureInfo.InvariantCulture);
            return false;
        }

        /// <summary>Resets the CachedText fields of every SiegeWindow so open screens resolve their text again.</summary>
        private void ResetCachedTexts()
        {
            try
            {
                var window = _target.GetType("SiegeUpgrades.UI.SiegeWindow");
                var cached = _target.GetType("SiegeUpgrades.UI.CachedText");
                if (window == null || cached == null)
                    return;

                // Only windows that currently exist are reset; windows created later resolve their
                // text from scratch anyway.
                foreach (var instance in UnityEngine.Object.FindObjectsByType(window, FindObjectsSortMode.None))
                {
                    foreach (var field in window.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        // Single fields get a fresh instance, which needs a parameterless
                        // constructor; arrays are kept and cleared to default elements instead.
                        if (field.FieldType == cached)
                            field.SetValue(instance, Activator.CreateInstance(cached));
                        else if (field.FieldType.IsArray && field.FieldType.GetElementType() == cached
                                 && field.GetValue(instance) is Array array)
                            Array.Clear(array, 0, array.Length);
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Couldn't reset cached window text: " + e.Message);
            }
        }

        /// <summary>Swaps the descriptions of SiegeUpgrades' config entries in place: English ones while
        /// English is on, the original ones otherwise.</summary>
        private void ApplyConfigLanguage()
        {
            // Skips work when descriptions already match the current language.
            if (_targetConfig == null || DescriptionField == null || _configLanguageApplied == English)
                return;

            try
            {
                // Iterates a snapshot, so the entry collection isn't walked while entries are
                // being modified.
                foreach (var (definition, entry) in _targetConfig.ToList())
                {
                    if (!_originalDescriptions.TryGetValue(definition, out var original))
                        _originalDescriptions[definition] = original = entry.Description;

                    var wanted = original;
                    // Keys are "Section.Key", so section "General" and key "Mode" look up
                    // "General.Mode"; acceptable values and tags are carried over from the
                    // original.
                    if (English && Translations.Config.TryGetValue(definition.Section + "." + definition.Key, out var text))
                        wanted = new ConfigDescription(text, original.AcceptableValues, original.Tags);

                    DescriptionField.SetValue(entry, wanted);
                }
                // Saving rewrites the target's config file so its comments show the current
                // language.
                _targetConfig.Save();
                // Set only after success, so a failed attempt is retried on the next call.
                _configLanguageApplied = English;
            }
            catch (Exception e)
            {
                Log.LogWarning("Couldn't translate the SiegeUpgrades config descriptions: " + e.Message);
            }
        }

        /// <summary>
        /// The game's language switch. Unity's LocalizationSettings lives in its own assembly
        /// (Unity.Localization), so it is bound reflectively.
        /// </summary>
        private static class GameLanguage
        {
            private const BindingFlags Static = BindingFlags.Public | BindingFlags.Static;
            private const BindingFlags Instance = BindingFlags.Public | BindingFlags.Instance;

            private static bool _bound;
            private static PropertyInfo _hasSettings, _initializationOperation, _isDone;
            private static PropertyInfo _selectedLocale, _identifier, _code;
            private static EventInfo _selectedLocaleChanged;

            public static bool Bind()
            {
                if (_bound)
                    return true;

                // Assembly-qualified names return null when Unity.Localization isn't loaded, and
                // the ?. chain then leaves every member null so Bind fails.
                var settings = Type.GetType("UnityEngine.Localization.Settings.LocalizationSettings, Unity.Localization");
                var locale = Type.GetType("UnityEngine.Localization.Locale, Unity.Localization");
                _hasSettings = settings?.GetProperty("HasSettings", Static);
                _initializationOperation = settings?.GetProperty("InitializationOperation", Static);
                _isDone = _initializationOperation?.PropertyType.GetProperty("IsDone", Instance);
                _selectedLocale = settings?.GetProperty("SelectedLocale", Static);
                _selectedLocaleChanged = settings?.GetEvent("SelectedLocaleChanged", Static);
                _identifier = locale?.GetProperty("Identifier", Instance);
                _code = _identifier?.PropertyType.GetProperty("Code", Instance);

                // The change event isn't required; without it the locale is read once and
                // Subscribe returns null.
                _bound = _hasSettings != null && _isDone != null && _selectedLocale != null && _code != null;
                return _bound;
            }

            /// <summary>
            /// Both values must be true: settings exist and their initialization operation has
            /// finished.
            /// </summary>
            public static bool IsReady() => (bool)_hasSettings.GetValue(null)
                && (bool)_isDone.GetValue(_initializationOperation.GetValue(null));

            public static string Code()
            {
                var locale = _selectedLocale.GetValue(null);
                // Walks Locale to Identifier to Code, giving a string such as "en" or "pt-BR", or
                // null when no locale is selected.
                return locale == null ? null : _code.GetValue(_identifier.GetValue(locale)) as string;
            }

            public static Delegate Subscribe(object target, string method)
            {
                if (_selectedLocaleChanged == null)
                    return null;

                // The method must fit the event's delegate type, otherwise CreateDelegate throws
                // and Update's catch logs it.
                var handler = target.GetType().GetMethod(method, Instance | BindingFlags.NonPublic);
                var bound = Delegate.CreateDelegate(_selectedLocaleChanged.EventHandlerType, target, handler);
                // The event is static, so no target object is passed.
                _selectedLocaleChanged.AddEventHandler(null, bound);
                return bound;
            }

            public static void Unsubscribe(Delegate handler) => _selectedLocaleChanged?.RemoveEventHandler(null, handler);
        }

        private void OnDestroy()
        {
            if (_localeChangedHandler != null)
            {
                // Removes the handler from the static event so it stops calling into a destroyed
                // plugin; errors here are ignored.
                try { GameLanguage.Unsubscribe(_localeChangedHandler); } catch { }
            }
            // _harmony is null when the target wasn't found; otherwise this removes every patch
            // made under this plugin's id.
            _harmony?.UnpatchSelf();
        }
    }
}
