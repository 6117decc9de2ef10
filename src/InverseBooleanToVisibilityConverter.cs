using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Cyteza.Ets4.Setup
{
    /// <summary>
    /// Converts a Boolean value to the Visibility enumeration by means of an inverse conversion. 
    /// This is a one-way conversion; the Visibility value cannot be converted back into the original Boolean value.
    /// </summary>
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Maps true to Collapsed and false to Visible. A null or non-bool value throws on the
        /// cast.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool b = (bool)value;
            return (b ? Visibility.Collapsed : Visibility.Visible);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
