/*
 * Code-behind for the import wizard's sensor selection page; the constructor does nothing beyond
 * loading its XAML content via InitializeComponent.
 */
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows.ImportWizard
{
    /// <summary>
    /// Interaction logic for ImportWizardSensorSelect.xaml
    /// </summary>
    public partial class ImportWizardSensorSelect : UserControl
    {
        public ImportWizardSensorSelect()
        {
            InitializeComponent();
        }
    }
}
