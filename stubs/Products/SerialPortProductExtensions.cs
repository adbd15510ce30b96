// Stand-in for the maker's product detection on a serial port: the product that answers on an opened port
// is the setting AQUAFLEX_SERIAL_PRODUCT (SI95 or SI162); unset, no product answers.
using System;
using System.IO.Ports;
using Velsavel.Products.SI162;
using Velsavel.Products.SI95;

namespace Velsavel.Products
{
    public static class SerialPortProductExtensions
    {
        /// <summary>The connector of the product answering on the opened port; throws when none answers.</summary>
        public static IProductConnector ConnectToVelsavelProduct(this SerialPort port)
        {
            IProductConnector connector;
            if (!port.TryConnectToVelsavelProduct(out connector))
            {
                throw new Exception("Sensor not detected on " + port.PortName);
            }
            return connector;
        }

        /// <summary>Looks for a product on the opened port.</summary>
        public static bool TryConnectToVelsavelProduct(this SerialPort port, out IProductConnector connector)
        {
            connector = null;
            if (!port.IsOpen)
            {
                return false;
            }

            var product = (Environment.GetEnvironmentVariable("AQUAFLEX_SERIAL_PRODUCT") ?? "").Replace(".", "").Trim().ToUpperInvariant();
            if (product == "SI95")
            {
                connector = new SI95ProductConnector(port);
            }
            else if (product == "SI162")
            {
                connector = new SI162ProductConnector(port);
            }
            return connector != null;
        }
    }
}
