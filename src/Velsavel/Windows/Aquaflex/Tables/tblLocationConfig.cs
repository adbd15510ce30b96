using System;
using Velsavel.Data.Types;

namespace Velsavel.Windows.Aquaflex.Tables
{
    /// <summary>
    /// A location of the Data Manager: a sensor (Type 1 an Aquaflex sensor, Type 2 a rain gauge; Type 0 is not a sensor),
    /// the meter it reads and the two fill lines shown with it.
    /// </summary>
    public class tblLocationConfig
    {
        internal const int TypeAquaflex = 1;
        internal const int TypeRaingauge = 2;

        public int LOCATION_ID { get; set; }
        public string LOCATION_NAME { get; set; }
        public int Type { get; set; }
        public string METER_ID { get; set; }

        public bool FILL_LINE_ENABLED_1 { get; set; }
        public string FILL_LINE_COMMENT_1 { get; set; }
        public double FILL_LINE_VALUE_1 { get; set; }

        public bool FILL_LINE_ENABLED_2 { get; set; }
        public string FILL_LINE_COMMENT_2 { get; set; }
        public double FILL_LINE_VALUE_2 { get; set; }

        public SensorProfile ToSensorProfile()
        {
            var profile = new SensorProfile
            {
                Created = DateTime.UtcNow,
                Uid = METER_ID,
                Name = LOCATION_NAME,
                ConnectionId = LOCATION_ID
            };

            switch (Type)
            {
                case TypeAquaflex:
                    profile.DataType = typeof(AquaflexData).FullName;
                    break;
                case TypeRaingauge:
                    profile.DataType = typeof(DepthData).FullName;
                    profile.DataTypeTag = "raingaugemanual";
                    break;
            }

            return profile;
        }
    }
}
