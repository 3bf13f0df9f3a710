/*
 * Turns a bound value into a Visibility by parsing the value's string form as a bool: true gives
 * Visible, false gives Collapsed, and a null value or text that bool.Parse rejects falls back to
 * Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace SafeGuard.WPFClient
{
    public class BooleanToHiddenVisibility : IValueConverter
    {
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            Visibility v = Visibility.Visible;
            
            try
            {
                // Parsing ToString() means both a real bool and strings such as "True" or "false"
                // work; a null value throws here and the catch leaves v at its Visible default.
                bool b = bool.Parse(value.ToString());
                if (b == true)
                {
                    v = Visibility.Visible;
                }
                else
                {
                    v = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
            }

            return v;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // The Visibility is passed back unchanged and is not turned into a bool.
            return value;
        }
    }
}
