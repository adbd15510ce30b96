/*
 * WPF user control whose layout and behaviour are declared wholly in its XAML.
 */
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows.ConnectSensorWizard
{
    /// <summary>
    /// Interaction logic for ConnectSensorSI162.xaml
    /// </summary>
    public partial class ConnectSensorSI162 : UserControl
    {
        public ConnectSensorSI162()
        {
            // Loads the XAML tree; code must not touch named elements before this runs.
            InitializeComponent();
        }
    }
}
