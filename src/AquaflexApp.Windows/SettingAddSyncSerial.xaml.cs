/*
 * Code-behind for the SettingAddSyncSerial page; its constructor only loads its XAML through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
    /// <summary>
    /// Interaction logic for SettingAddSyncSerial.xaml
    /// </summary>
    public partial class SettingAddSyncSerial : UserControl
    {
        public SettingAddSyncSerial()
        {
            InitializeComponent();
        }
    }
}
