/*
 * Flips a bound bool one way only: any non-bool value, null included, converts to true, and
 * converting back throws, so it suits one-way bindings only.
 */
using System;
using System.Windows.Data;

namespace SimpleImageConverter
{
    public class InvertBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool b)
            {
                return !b;
            }
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
