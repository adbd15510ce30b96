/*
 * WPF user control adding no logic; its constructor only loads the XAML-declared controls.
 */
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows.ConnectSensorWizard
{
    public partial class ConnectSensorWizardStart : UserControl
    {
        public ConnectSensorWizardStart()
        {
            InitializeComponent();
        }
    }
}
