/*
 * Lets a group of radio buttons bind to one enum property, each button passing its enum member's
 * name as the converter parameter.
 */
using System;
using System.Windows.Data;

namespace SimpleImageConverter
{
    // EnumをBool値（RadioButton用）に相互変換するバインディングコンバーター。
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || parameter == null)
            {
                return false;
            }
            return value.ToString().Equals(parameter.ToString(), System.StringComparison.InvariantCultureIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool isChecked && isChecked && parameter != null)
            {
                // Only a button turning on writes back, parsing the parameter as a member of the
                // target enum; a button turning off returns DoNothing so it cannot overwrite the
                // new choice.
                return Enum.Parse(targetType, parameter.ToString());
            }
            return Binding.DoNothing;
        }
    }
}
