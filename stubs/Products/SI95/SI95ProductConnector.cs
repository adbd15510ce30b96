// Stand-in for the Aquaflex SI.95 sensor's connector: drives the simulated sensor (SimulatedSensor) on the opened port.
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Velsavel.Products.SI95
{
    /// <summary>The SI.95's configuration block.</summary>
    public class SI95ConfigBlock
    {
        public double BatteryVoltage { get; set; }
    }

    public class SI95ProductConnector : SimulatedProductConnector
    {
        public SI95ProductConnector(SerialPort port)
            : base(port, "SI.95", "95")
        {
        }

        public int BoardVersion { get { return 3; } }

        public SI95ConfigBlock GetConfigBlock(int block = 0)
        {
            return new SI95ConfigBlock { BatteryVoltage = Sensor.BatteryVolts };
        }

        public Dictionary<string, string> DownloadMemory(Action<double> progress)
        {
            return Sensor.DumpMemory(progress);
        }
    }
}
