/*
 * WPF user control with no code of its own beyond loading its XAML.
 */
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows.ConnectSensorWizard
{
    /// <summary>
    /// Interaction logic for ConnectSensorSI95.xaml
    /// </summary>
    public partial class ConnectSensorSI95 : UserControl
    {
        public ConnectSensorSI95()
        {
            // Creates the XAML-declared elements and assigns their named fields.
            InitializeComponent();
        }
    }
}
