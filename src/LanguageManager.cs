/*
 * Chooses the UI language for a WPF application from a fixed set of two-letter codes and applies
 * it to the whole process. Initialize reads the current UI culture's code and passes it to
 * SetLanguage, or passes "en" if the code is not in the set. SetLanguage sets the current and
 * default thread cultures, reloads resource dictionaries, asks TenantResourceProvider to load
 * localized resources, then logs. All logging appends lines to App_log.txt in the application base
 * directory and ignores its own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    public class LanguageManager
    {
        /// <summary>
        /// Keys use the default case-sensitive comparer, so only lowercase codes match; values are
        /// native display names.
        /// </summary>
        private static readonly Dictionary<string, string> _supportedLanguages = new Dictionary<string, string>
        {
            { "en", "English" },
            { "sk", "Slovenčina" },
            { "cs", "Čeština" },
            { "pl", "Polski" },
            { "de", "Deutsch" },
            { "nl", "Nederlands" }
        };

        /// <summary>
        /// Returns the same mutable instance, so callers that change it change which codes
        /// SetLanguage accepts.
        /// </summary>
        public static Dictionary<string, string> SupportedLanguages => _supportedLanguages;

        public static string CurrentLanguage => Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;

        public static void Initialize()
        {
            try
            {
                CultureInfo systemCulture = CultureInfo.CurrentUICulture;
                // A culture such as de-AT yields "de", which is then matched against the keys.
                string systemLanguageCode = systemCulture.TwoLetterISOLanguageName.ToLower();

                if (_supportedLanguages.ContainsKey(systemLanguageCode))
                {
                    SetLanguage(systemLanguageCode);
                }
                else
                {
                    SetLanguage("en");
                }

                // Records the detected code even when it was unsupported and English was applied
                // instead.
                LogLanguageSelection(systemLanguageCode, systemCulture.DisplayName);
            }
            catch (Exception ex)
            {
                SetLanguage("en");
                LogError($"Error initializing language: {ex.Message}");
            }
        }

        public static void SetLanguage(string languageCode)
        {
            try
            {
                // A null, empty or unlisted code, including an uppercase one such as "DE", falls
                // back to "en".
                if (string.IsNullOrEmpty(languageCode) || !_supportedLanguages.ContainsKey(languageCode))
                {
                    languageCode = "en";
                }

                CultureInfo culture = new CultureInfo(languageCode);

                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                // The defaults apply to threads that have not set their own culture, not only the
                // calling thread.
                CultureInfo.DefaultThreadCurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;

                // Needs a running WPF Application; when Current is null the exception is caught,
                // so the rest of the method and the change log are skipped.
                System.Windows.Application.Current.Resources.MergedDictionaries
                    .Where(dict => dict.Source != null &&
                           dict.Source.OriginalString.Contains("/Resources/"))
                    .ToList()
                    .ForEach(dict => 
                    {
                        // Assigning a new Uri built from the same string reloads that dictionary
                        // from its path.
                        dict.Source = new Uri(dict.Source.OriginalString, UriKind.RelativeOrAbsolute);
                    });

                TenantResourceProvider.LoadLocalizedResources();

                LogLanguageChange(languageCode, culture.DisplayName);
            }
            catch (Exception ex)
            {
                // Culture changes made before the failure stay in effect.
                LogError($"Error setting language to {languageCode}: {ex.Message}");
            }
        }

        private static void LogLanguageSelection(string languageCode, string displayName)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_log.txt");
                File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - System language detected: {displayName} ({languageCode})\n");
            }
            catch 
            { 
            }
        }

        private static void LogLanguageChange(string languageCode, string displayName)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_log.txt");
                File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Application language set to: {displayName} ({languageCode})\n");
            }
            catch 
            { 
            }
        }

        private static void LogError(string message)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_log.txt");
                File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - ERROR: {message}\n");
            }
            catch 
            { 
            }
        }
    }
}
