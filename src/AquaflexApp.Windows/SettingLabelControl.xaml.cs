/*
 * User control that exposes a label and a description as string dependency properties, so XAML can
 * set or bind both. The CLR properties only wrap GetValue and SetValue. Bindings and styles write
 * to the dependency properties directly, so extra logic added to these setters would not run for
 * them.
 */
using System.Windows;
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
    /// <summary>
    /// Interaction logic for SettingLabelControl.xaml
    /// </summary>
    public partial class SettingLabelControl : UserControl
    {
        public string SettingLabel
        {
            get { return (string)GetValue(SettingLabelProperty); }
            set
            {
                SetValue(SettingLabelProperty, value);
            }
        }

        public string SettingDescription
        {
            get { return (string)GetValue(SettingDescriptionProperty); }
            set { SetValue(SettingDescriptionProperty, value); }
        }

        public static readonly DependencyProperty SettingLabelProperty =
            DependencyProperty.Register("SettingLabel", typeof(string), typeof(SettingLabelControl));

        public static readonly DependencyProperty SettingDescriptionProperty =
            DependencyProperty.Register("SettingDescription", typeof(string), typeof(SettingLabelControl));

        public SettingLabelControl()
        {
            InitializeComponent();
        }
    }
}
