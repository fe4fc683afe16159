/*
 * Binding converter that negates a bool in both directions, so a control can show the opposite of
 * a boolean property and write the opposite back.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace BellaNiaTel
{
    public class InvBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;    // Invert
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;    // Invert back
        }
    }
}
