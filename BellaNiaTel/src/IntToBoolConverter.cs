/*
 * Binding converter that maps an int to a bool, with zero as false and any other value true, and
 * maps back false to 0 and true to 1, so 5 comes back as 1.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace BellaNiaTel
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (int)value == 0 ? false : true;   
            
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
			return (bool)value == false ? 0 : 1;
                 
		}
    }
}
