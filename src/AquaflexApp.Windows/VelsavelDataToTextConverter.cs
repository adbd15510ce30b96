/*
 * Turns a sensor reading into one line of display text for a one-way WPF binding. With a rain
 * gauge profile, depth readings become a date plus the rainfall converted to the default unit;
 * generic single values become a date and time plus the raw value; anything else becomes an empty
 * string.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;
using Velsavel.Data;
using Velsavel.Data.Formatting;
using Velsavel.Data.Types;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public sealed class VelsavelDataToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a SensorProfile parameter counts; without one the rainfall branch can never be
            // taken.
            SensorProfile profile = null;
            if (parameter != null && parameter is SensorProfile)
                profile = (parameter as SensorProfile);

            if (value != null && value is ISensorData)
            {
                // This branch needs three things together: a DepthData value, a profile, and a
                // profile tag beginning with "raingauge".
                if (value is DepthData && profile != null && profile.DataTypeTag != null && profile.DataTypeTag.StartsWith("raingauge"))
                    return string.Format("{0} {1}{2}", (value as DepthData).DataDateTime.ToString("yyyy-MM-dd"), ValueUnitConverters.Default.RainfallConvert((value as DepthData).Value), ValueUnitConverters.Default.RainfallUnit);
                else if (value is GenericSingleValueData)
                    return string.Format("{0} {1}", (value as GenericSingleValueData).DataDateTime.ToString("yyyy-MM-dd HHmm"), (value as GenericSingleValueData).Value);
            }
            // Used for null, for values that are not sensor data, and for sensor data matching
            // neither branch.
            return string.Empty;
        }


        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
