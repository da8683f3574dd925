using System;
using System.Collections.Generic;
using System.Windows;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Provides access to localized resources for the tenant management dialog.
    /// </summary>
    public static class TenantResourceProvider
    {
        /// <summary>
        /// Loads localized resources for the tenant management dialog.
        /// </summary>
        public static void LoadLocalizedResources()
        {
            try
            {
                // Get current language
                string languageCode = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                
                // Check if we have supported language for tenant management
                if (LanguageManager.SupportedLanguages.ContainsKey(languageCode))
                {
                    // Create the resource URI for the specific language
                    string resourceUri = $"/Resources/TenantManagementResources.{languageCode}.xaml";
                    
                    // First remove any existing merged dictionary for tenant management
                    ResourceDictionary oldDict = null;
                    // Only the first match is removed, so earlier duplicate dictionaries stay
                    // merged.
                    foreach (ResourceDictionary dict in Application.Current.Resources.MergedDictionaries)
                    {
                        if (dict.Source != null && 
                            (dict.Source.OriginalString.Contains("TenantManagementResources.xaml") ||
                             dict.Source.OriginalString.Contains($"TenantManagementResources.{languageCode}.xaml")))
                        {
                            oldDict = dict;
                            break;
                        }
                    }
                    
                    if (oldDict != null)
                    {
                        Application.Current.Resources.MergedDictionaries.Remove(oldDict);
                    }
                    
                    // Load the localized resource dictionary
                    try 
                    {
                        // Create the resource dictionary for the specific language
                        ResourceDictionary langDict = new ResourceDictionary();
                        // A missing language file throws here, which leads to the default
                        // dictionary below.
                        langDict.Source = new Uri(resourceUri, UriKind.Relative);
                        Application.Current.Resources.MergedDictionaries.Add(langDict);
                        LogResourceLoading($"Loaded localized tenant resources for {languageCode}");
                    }
                    catch
                    {
                        // Fallback to default tenant resources
                        ResourceDictionary defaultDict = new ResourceDictionary();
                        // The fallback has no catch of its own; if it fails too, the outer catch
                        // only logs it.
                        defaultDict.Source = new Uri("/Resources/TenantManagementResources.xaml", UriKind.Relative);
                        Application.Current.Resources.MergedDictionaries.Add(defaultDict);
                        LogResourceLoading($"Fallback to default tenant resources (localized resources for {languageCode} not found)");
                    }
                }
                else
                {
                    // Load default tenant resources
                    ResourceDictionary defaultDict = new ResourceDictionary();
                    defaultDict.Source = new Uri("/Resources/TenantManagementResources.xaml", UriKind.Relative);
                    
                    // First remove any existing merged dictionary for tenant management
                    ResourceDictionary oldDict = null;
                    foreach (ResourceDictionary dict in Application.Current.Resources.MergedDictionaries)
                    {
                        // Here any tenant dictionary matches, localized or not, so switching back
                        // to default removes the last localized one.
                        if (dict.Source != null && dict.Source.OriginalString.Contains("TenantManagementResources"))
                        {
                            oldDict = dict;
                            break;
                        }
                    }
                    
                    if (oldDict != null)
                    {
                        Application.Current.Resources.MergedDictionaries.Remove(oldDict);
                    }
                    
                    Application.Current.Resources.MergedDictionaries.Add(defaultDict);
                    LogResourceLoading("Loaded default tenant resources");
                }
            }
            catch (Exception ex)
            {
                LogError($"Error loading tenant resources: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Logs a message about resource loading
        /// </summary>
        private static void LogResourceLoading(string message)
        {
            try
            {
                string logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_log.txt");
                // A plain newline is used, unlike the other logs, and times lack milliseconds.
                System.IO.File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}\n");
            }
            catch
            {
                // Ignore logging errors
            }
        }
        
        /// <summary>
        /// Logs an error message
        /// </summary>
        private static void LogError(string message)
        {
            try
            {
                string logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_log.txt");
                System.IO.File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - ERROR: {message}\n");
            }
            catch
            {
                // Ignore logging errors
            }
        }
    }
}
