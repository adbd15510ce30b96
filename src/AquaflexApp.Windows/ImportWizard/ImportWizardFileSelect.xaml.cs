/*
 * Code-behind for the import wizard's file selection page; its constructor just loads the XAML
 * content through InitializeComponent.
 */
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows.ImportWizard
{
    /// <summary>
    /// Interaction logic for ImportWizardFileSelect.xaml
    /// </summary>
    public partial class ImportWizardFileSelect : UserControl
    {
        public ImportWizardFileSelect()
        {
            InitializeComponent();
        }
    }
}
