using System;
using System.Windows.Data;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public class ShortenedStringValueConverter : IValueConverter
    {
        private const int MaxLength = 60;

        public object Convert(object value, System.Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            int maxLength = MaxLength;
            int parsedLength;
            // The parameter is used only for string values and only when it parses as a
            // non-negative integer; otherwise the limit is 60. With parameter "5", "Hello world"
            // becomes "Hello...", which is three characters over the limit.
            if (value is string && int.TryParse(parameter as string, out parsedLength) && parsedLength >= 0) // If parameter is not numerate, default length used, else use input from binding
                maxLength = parsedLength;

            // If passed value is not of type string, no conversion necessary.
            if ((value is string) && (value as string).Length > maxLength)
            {
                // If input string is longer than max length, take subset and Return edit & shortened input
                return (value as string).Substring(0, maxLength) + "...";
            }
            // Non-string values, including null, and strings within the limit are returned
            // unchanged.
            return value;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
