/*
 * Maps a bound string to a WPF Visibility: a non-empty string shows the element, null or empty
 * collapses it, and a converter parameter of "inverse" (any letter case) swaps the two.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string strValue)
            {
                bool isHidden = string.IsNullOrEmpty(strValue);

                // Check for inverse parameter
                if (parameter is string param && param.Equals("inverse", StringComparison.OrdinalIgnoreCase))
                {
                    isHidden = !isHidden;
                }

                return isHidden ? Visibility.Collapsed : Visibility.Visible;
            }

            // Values that aren't strings, including null, always collapse, even with "inverse".
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: writing back through a two-way binding throws.
            throw new NotSupportedException();
        }
    }
}
