/*
 * Code-behind for the SettingAddSync2300A8II control; its constructor only loads the XAML-defined
 * content through InitializeComponent.
 */
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
    /// <summary>
    /// Interaction logic for SettingAddSync2300A8II.xaml
    /// </summary>
    public partial class SettingAddSync2300A8II : UserControl
    {
        public SettingAddSync2300A8II()
        {
            InitializeComponent();
        }
    }
}
