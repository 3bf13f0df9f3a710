/*
 * A one-way value converter that subtracts the binding parameter from the bound value; converting
 * back throws NotSupportedException.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace SafeGuard.WPFClient
{
    public class HeightWidthConverter : IValueConverter
    {

        public object Convert(object value, Type targetType,
           object parameter, System.Globalization.CultureInfo culture)
        {

            double dvalue = System.Convert.ToDouble(value) - System.Convert.ToDouble(parameter);

            // A negative result is replaced by 50; for example, value 30 with parameter 40 gives
            // -10 and returns 50, while exactly 0 is kept.
            if (dvalue < 0)
                dvalue = 50;

            return dvalue;

        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {

            throw new NotSupportedException();


        }
    }
}
