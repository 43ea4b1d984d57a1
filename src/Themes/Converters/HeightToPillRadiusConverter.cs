/*
 * One-way converter that halves a positive double height into a pill-shaped corner radius; zero,
 * negatives and non-doubles give 0. A height of 40 gives CornerRadius(20) when the binding target
 * expects CornerRadius, and the bare double 20 otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LorveDor.Installer.Themes.Converters
{
    public class HeightToPillRadiusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = value is double doubleValue ? doubleValue > 0 ? doubleValue / 2 : 0 : 0;
            return targetType == typeof(CornerRadius) ? new CornerRadius(result) : result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
