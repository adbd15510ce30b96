/*
 * Code-behind for the import wizard's completion page; the constructor only loads the XAML-defined
 * content via InitializeComponent.
 */
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows.ImportWizard
{
    /// <summary>
    /// Interaction logic for ImportWizardComplete.xaml
    /// </summary>
    public partial class ImportWizardComplete : UserControl
    {
        public ImportWizardComplete()
        {
            InitializeComponent();
        }
    }
}
