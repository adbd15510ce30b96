/*
 * Exposes a sync name, period and interval as dependency properties that bind two-way by default.
 * Edits made in the control's template therefore flow back to the bound source without an explicit
 * Mode setting.
 */
using Velsavel.Products.AquaflexApp.Windows.Sync;
using System.Windows;
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
    /// <summary>
    /// Interaction logic for SyncSettingControl.xaml
    /// </summary>
    public partial class SyncSettingControl : UserControl
    {
        /// <summary>
        /// SyncName is registered with type object and a null default; the wrapper casts the stored
        /// value to string.
        /// </summary>
        public static readonly DependencyProperty SyncNameProperty = DependencyProperty.Register("SyncName", typeof(object), typeof(SyncSettingControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public string SyncName
        {
            get
            {
                return (string)GetValue(SyncNameProperty);
            }

            set
            {
                SetValue(SyncNameProperty, value);
            }
        }

        /// <summary>
        /// The period and interval default to -1 until a binding or setter supplies a value.
        /// </summary>
        public static readonly DependencyProperty SyncPeriodProperty = DependencyProperty.Register("SyncPeriod", typeof(int), typeof(SyncSettingControl), new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public int SyncPeriod
        {
            get
            {
                return (int)GetValue(SyncPeriodProperty);
            }

            set
            {
                SetValue(SyncPeriodProperty, value);
            }
        }

        public static readonly DependencyProperty SyncIntervalProperty = DependencyProperty.Register("SyncInterval", typeof(int), typeof(SyncSettingControl), new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public int SyncInterval
        {
            get
            {
                return (int)GetValue(SyncIntervalProperty);
            }

            set
            {
                SetValue(SyncIntervalProperty, value);
            }
        }

        public SyncSettingControl()
        {
            InitializeComponent();
        }
    }
}
