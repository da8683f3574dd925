using System;
using System.Globalization;
using System.Windows.Data;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Converter that transforms a boolean IsPlatformCredential value into a localized credential type string
    /// </summary>
    public class BoolToCredentialTypeConverter : IValueConverter
    {
        /// <summary>
        /// Converts a boolean IsPlatformCredential value to a localized credential type string
        /// </summary>
        /// <param name="value">The bool IsPlatformCredential value to convert</param>
        /// <param name="targetType">The type of the binding target property</param>
        /// <param name="parameter">An optional parameter to be used in the converter logic</param>
        /// <param name="culture">The culture to use in the converter</param>
        /// <returns>A string representing the credential type in the current UI language</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a bool, including null, falls through to the fixed fallback
            // string below.
            if (value is bool isPlatformCredential)
            {
                return isPlatformCredential 
                    ? ResourceProvider.GetString("CredentialTypePlatform")
                    : ResourceProvider.GetString("CredentialTypeCrossplatform");
            }
            
            // This fallback is not localized, unlike the two credential type strings above.
            return "Unknown";
        }


        /// <summary>
        /// Only the localized platform string maps back to true, compared ignoring case; the
        /// cross-platform string and any other text map to false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string stringValue)
            {
                return stringValue.Equals(ResourceProvider.GetString("CredentialTypePlatform"), 
                    StringComparison.OrdinalIgnoreCase);
            }
            
            // Non-string input, including null, is treated as a cross-platform credential.
            return false;
        }
    }
}
