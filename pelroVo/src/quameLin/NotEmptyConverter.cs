/*
 * Converts a bound value to true when it is null, not a string, or empty; converting back always
 * returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace quameLin
{
    public class NotEmptyConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            String s = value as String;
            return String.IsNullOrEmpty(s);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
