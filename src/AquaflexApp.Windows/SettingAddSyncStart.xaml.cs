/*
 * Code-behind that only loads the XAML layout for the first add-sync wizard page.
 */
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
    /// <summary>
    /// Interaction logic for SettingAddSyncStart.xaml
    /// </summary>
    public partial class SettingAddSyncStart : UserControl
    {
        public SettingAddSyncStart()
        {
            InitializeComponent();
        }
    }
}
