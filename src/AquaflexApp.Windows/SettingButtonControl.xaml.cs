/*
 * Backs a settings row whose label, description, button text, button command and button background
 * are dependency properties, so XAML can bind or style them. The label is the only property with a
 * change hook, and that hook runs only when the CLR setter is used with a different value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Velsavel.Products.AquaflexApp.Windows
{
    /// <summary>
    /// Interaction logic for SettingButtonControl.xaml
    /// </summary>
    public partial class SettingButtonControl : UserControl
    {
        /// <summary>
        /// Registered without metadata, so the default is null and there is no property-changed
        /// callback.
        /// </summary>
        public static readonly DependencyProperty SettingLabelProperty = DependencyProperty.Register("SettingLabel", typeof(string), typeof(SettingButtonControl));
        public string SettingLabel
        {
            get
            {
                return (string)GetValue(SettingLabelProperty);
            }

            // Bindings and styles call SetValue directly and do not pass through this wrapper, so
            // OnSettingLabelChanged runs only for assignments made in code.
            set
            {
                // The old value is read before SetValue so the comparison sees the previous label.
                // A change from null to an empty string counts as a change.
                var oldLabel = SettingLabel;
                SetValue(SettingLabelProperty, value);
                if (oldLabel != value)
                    OnSettingLabelChanged(oldLabel, value);
            }
        }

        public static readonly DependencyProperty SettingDescriptionProperty = DependencyProperty.Register("SettingDescription", typeof(string), typeof(SettingButtonControl));
        public string SettingDescription
        {
            get
            {
                return (string)GetValue(SettingDescriptionProperty);
            }

            set
            {
                SetValue(SettingDescriptionProperty, value);
            }
        }

        public static readonly DependencyProperty SettingButtonContentProperty = DependencyProperty.Register("SettingButtonContent", typeof(string), typeof(SettingButtonControl));
        public string SettingButtonContent
        {
            get
            {
                return (string)GetValue(SettingButtonContentProperty);
            }

            set
            {
                SetValue(SettingButtonContentProperty, value);
            }
        }

        public static readonly DependencyProperty SettingButtonCommandProperty = DependencyProperty.Register("SettingButtonCommand", typeof(ICommand), typeof(SettingButtonControl));
        public ICommand SettingButtonCommand
        {
            get
            {
                return (ICommand)GetValue(SettingButtonCommandProperty);
            }

            set
            {
                SetValue(SettingButtonCommandProperty, value);
            }
        }

        /// <summary>
        /// Defaults to a transparent brush when nothing is set or bound.
        /// </summary>
        public static readonly DependencyProperty SettingButtonBackgroundProperty = DependencyProperty.Register("SettingButtonBackground", typeof(Brush), typeof(SettingButtonControl), new PropertyMetadata(Brushes.Transparent));
        public Brush SettingButtonBackground
        {
            get
            {
                return (Brush)GetValue(SettingButtonBackgroundProperty);
            }

            set
            {
                SetValue(SettingButtonBackgroundProperty, value);
            }
        }

        public SettingButtonControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called from the SettingLabel setter only when the new value differs from the old one.
        /// </summary>
        private void OnSettingLabelChanged(string oldLabel, string newLabel)
        {
        }

        private void OnNewDatabasePathSelected(string newPath)
        {
        }
    }
}
