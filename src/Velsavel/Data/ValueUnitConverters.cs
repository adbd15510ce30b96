using System;
using System.Collections.Generic;

namespace Velsavel.Data
{
    /// <summary>
    /// The units readings are shown in: rain is stored in metres and shown in mm or inches, temperature is stored in °C and shown in C or F.
    /// </summary>
    public class ValueUnitConverters
    {
        public const string Millimetres = "mm";
        public const string Inches = "inches";
        public const string Celsius = "C";
        public const string Fahrenheit = "F";

        public static ValueUnitConverters Default { get; } = new ValueUnitConverters();

        public string RainfallUnit { get; set; } = Millimetres;
        public string TemperatureUnit { get; set; } = Celsius;

        /// <summary>Stored metres to the rainfall unit (the inverse of RaingaugeValueConverter.ConvertBack).</summary>
        public double RainfallConvert(double metres)
        {
            return RainfallUnit == Inches ? metres * 39.3701 : metres * 1000;
        }

        /// <summary>Stored °C to the temperature unit.</summary>
        public double TemperatureConvert(double celsius)
        {
            return TemperatureUnit == Fahrenheit ? celsius * 9 / 5 + 32 : celsius;
        }
    }

    public class ValueUnitOption
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public static class ValueUnitOptions
    {
        public static IEnumerable<ValueUnitOption> RainfallUnitOptions { get; } = new[]
        {
            new ValueUnitOption { Name = "mm", Value = ValueUnitConverters.Millimetres },
            new ValueUnitOption { Name = "inches", Value = ValueUnitConverters.Inches },
        };

        public static IEnumerable<ValueUnitOption> TemperatureUnitOptions { get; } = new[]
        {
            new ValueUnitOption { Name = "°C", Value = ValueUnitConverters.Celsius },
            new ValueUnitOption { Name = "°F", Value = ValueUnitConverters.Fahrenheit },
        };
    }
}
