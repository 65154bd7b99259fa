using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelbeTia
{
    /// <summary>
    /// With ConverterParameter=Not, a non-empty value is Visible and a null or empty one is
    /// Collapsed; without the parameter it is the other way round.
    /// </summary>
    public class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isEmpty = string.IsNullOrEmpty(value?.ToString());
            bool not = string.Equals(parameter?.ToString(), "Not", StringComparison.OrdinalIgnoreCase);
            return isEmpty != not ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
