using System;
using System.Globalization;
using System.Resources;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Provides access to localized resources for the application.
    /// </summary>
    public static class ResourceProvider
    {
        /// <summary>
        /// The base name must match the embedded resource name; a mismatch only shows up when a
        /// lookup runs and makes every call fall back to its key.
        /// </summary>
        private static readonly ResourceManager _resourceManager = new ResourceManager("DSInternals.Win32.WebAuthn.Fido2UI.Resources.Strings", typeof(ResourceProvider).Assembly);

        /// <summary>
        /// Gets a localized string by key.
        /// </summary>
        /// <param name="key">The resource key.</param>
        /// <returns>The localized string, or the key itself if not found.</returns>
        public static string GetString(string key)
        {
            try
            {
                // A missing key returns the key itself, so untranslated entries show as their key
                // rather than as blank.
                return _resourceManager.GetString(key, CultureInfo.CurrentUICulture) ?? key;
            }
            catch (Exception)
            {
                // A failed lookup, such as a missing resource file, also falls back to the key, so
                // callers never get null here.
                return key;
            }
        }

        /// <summary>
        /// Gets a localized string by key with formatting.
        /// </summary>
        /// <param name="key">The resource key.</param>
        /// <param name="args">Format arguments.</param>
        /// <returns>The formatted localized string, or the key itself if not found.</returns>
        public static string GetString(string key, params object[] args)
        {
            try
            {
                // The key is translated first and then formatted, so placeholders come from the
                // translated text.
                return string.Format(GetString(key), args);
            }
            catch (Exception)
            {
                // On a format error, such as too few args for the placeholders, the raw key is
                // returned instead of the text.
                return key;
            }
        }
    }
}
