using System;
using System.Globalization;
using System.Windows.Data;

namespace ZalleRia
{
    /// <summary>
    /// Shows a unit's default volume level as text, e.g. 4 as "Level 4", and reads that text back.
    /// </summary>
    public class DefaultVolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "Level " + value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return UInt16.Parse(value.ToString().Replace("Level", "").Trim());
        }
    }
}
