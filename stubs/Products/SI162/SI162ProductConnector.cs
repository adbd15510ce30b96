// Stand-in for the Aquaflex SI.162 sensor's connector: drives the simulated sensor (SimulatedSensor) on the opened port.
using System.IO.Ports;

namespace Velsavel.Products.SI162
{
    public class SI162ProductConnector : SimulatedProductConnector
    {
        public SI162ProductConnector(SerialPort port)
            : base(port, "SI.162", "162")
        {
        }

        public string Version { get { return "1.6.2"; } }

        public double BatteryVolts { get { return Sensor.BatteryVolts; } }

        public SI162SensorMode SensorMode
        {
            get { return Sensor.Mode; }
            set { Sensor.Mode = value; }
        }
    }
}
