/*
 * WPF user control whose content comes entirely from its XAML, with no logic added here.
 */
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows.ConnectSensorWizard
{
    /// <summary>
    /// Interaction logic for ConnectLoggerSI177.xaml
    /// </summary>
    public partial class ConnectLoggerSI177 : UserControl
    {
        public ConnectLoggerSI177()
        {
            // Named XAML elements stay null until this call has built the tree.
            InitializeComponent();
        }
    }
}
