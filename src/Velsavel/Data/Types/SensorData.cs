using System;
using System.Globalization;
using SQLite;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// A reading: the sensor it belongs to and its time as UTC unix seconds. Each reading class is a table of its own.
    /// </summary>
    public interface ISensorData
    {
        int Id { get; set; }
        int SensorId { get; set; }
        string SensorUid { get; set; }
        int Timestamp { get; set; }
        DateTime DataDateTimeUtc { get; }
    }

    public abstract class SensorDataBase : ISensorData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public int SensorId { get; set; }

        [Indexed]
        public string SensorUid { get; set; }

        [Indexed]
        public int Timestamp { get; set; }

        [Ignore]
        public DateTime DataDateTimeUtc
        {
            get { return VelsavelDataDateTimeConverter.FromSensorDataTimestampUtc(Timestamp); }
        }

        /// <summary>The reading's time on this machine's clock.</summary>
        [Ignore]
        public DateTime DataDateTime
        {
            get { return DataDateTimeUtc.ToLocalTime(); }
            set { Timestamp = VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(value); }
        }
    }

    /// <summary>A reading with one value.</summary>
    public abstract class GenericSingleValueData : SensorDataBase
    {
        public double Value { get; set; }
    }

    /// <summary>A depth, such as rainfall, stored in metres.</summary>
    public class DepthData : GenericSingleValueData
    {
    }

    /// <summary>A raw analog input value.</summary>
    public class AnalogData : GenericSingleValueData
    {
    }

    /// <summary>An Aquaflex sensor's reading: soil moisture in % and temperature in °C.</summary>
    public class AquaflexData : SensorDataBase
    {
        public double Moisture { get; set; }
        public double Temperature { get; set; }

        public string MoistureToString(bool includeUnit)
        {
            return Moisture.ToString("0.0", CultureInfo.CurrentCulture) + (includeUnit ? "%" : "");
        }

        public string TemperatureToString(bool includeUnit)
        {
            return Temperature.ToString("0.0", CultureInfo.CurrentCulture) + (includeUnit ? "°C" : "");
        }
    }
}

namespace Velsavel.Data.Enumerations
{
    /// <summary>The soil an Aquaflex sensor's moisture is calibrated for.</summary>
    public enum AquaflexSoilType
    {
        Standard
    }
}
