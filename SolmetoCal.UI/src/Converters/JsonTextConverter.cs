using System;
using System.Globalization;
using System.Windows.Data;
using BranoTro.Common;

namespace SolmetoCal.UI.Converters
{
    /// <summary>
    /// Shows an object as its JSON text (read-only display; null shows as an empty string).
    /// </summary>
    public class JsonTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? string.Empty : value.ToJson();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
