/*
 * Code-behind for the ConnectSensorWizardComplete page; the constructor only loads its XAML
 * content through InitializeComponent.
 */
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows.ConnectSensorWizard
{
    /// <summary>
    /// Interaction logic for ConnectSensorWizardComplete.xaml
    /// </summary>
    public partial class ConnectSensorWizardComplete : UserControl
    {
        public ConnectSensorWizardComplete()
        {
            InitializeComponent();
        }
    }
}
