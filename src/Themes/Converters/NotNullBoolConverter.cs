/*
 * One-way converter that returns true for any non-null value, including false, zero or an empty
 * string, and false only for null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LorveDor.Installer.Themes.Converters
{
    public class NotNullBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
