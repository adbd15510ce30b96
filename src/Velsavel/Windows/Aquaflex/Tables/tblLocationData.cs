using System;
using Velsavel.Data.Types;

namespace Velsavel.Windows.Aquaflex.Tables
{
    /// <summary>
    /// A reading of a location at DATE_TIME (local time): an Aquaflex sensor's moisture (%) in VALUE_1 and temperature (°C) in VALUE_2,
    /// a rain gauge's rainfall (mm) in VALUE_1.
    /// </summary>
    public class tblLocationData
    {
        public int LOCATION_ID { get; set; }
        public DateTime DATE_TIME { get; set; }
        public double VALUE_1 { get; set; }
        public double VALUE_2 { get; set; }

        /// <summary>The reading for a location of that Type (see tblLocationConfig), with rainfall in metres as readings store it.</summary>
        public ISensorData ToSensorData(int type, string meterId, int profileId)
        {
            SensorDataBase data;
            switch (type)
            {
                case tblLocationConfig.TypeAquaflex:
                    data = new AquaflexData { Moisture = VALUE_1, Temperature = VALUE_2 };
                    break;
                case tblLocationConfig.TypeRaingauge:
                    data = new DepthData { Value = VALUE_1 / 1000 };
                    break;
                default:
                    throw new NotSupportedException(string.Format("Location type {0} has no readings", type));
            }

            data.SensorUid = meterId;
            data.SensorId = profileId;
            data.DataDateTime = DATE_TIME;
            return data;
        }
    }
}
