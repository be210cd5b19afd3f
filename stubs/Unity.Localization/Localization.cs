// Stand-in of the engine's localization package (Unity.Localization): only the members that
// Plugin's GameLanguage binds. The host sets the settings present, the selected locale and, when it
// is done, the initialization.
using System;

namespace UnityEngine.Localization
{
    public class Locale
    {
        public Locale(string code) => Identifier = new LocaleIdentifier(code);

        public LocaleIdentifier Identifier { get; }
    }

    public class LocaleIdentifier
    {
        public LocaleIdentifier(string code) => Code = code;

        public string Code { get; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        private static Locale _selectedLocale;

        public static bool HasSettings { get; set; }
        public static AsyncOperationHandle InitializationOperation { get; } = new();

        /// <summary>Setting another locale raises SelectedLocaleChanged with it.</summary>
        public static Locale SelectedLocale
        {
            get => _selectedLocale;
            set
            {
                if (value == _selectedLocale)
                    return;
                _selectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        public static event Action<Locale> SelectedLocaleChanged;
    }

    /// <summary>The settings' initialization, done once the host says so.</summary>
    public class AsyncOperationHandle
    {
        public bool IsDone { get; set; }
    }
}
