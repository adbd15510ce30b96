/*
 * Code-behind for a user control that shows a sensor through three dependency properties:
 * SensorName, SensorDataType and SensorUid. SensorName and SensorUid bind two-way by default so
 * edits in the control flow back to the bound source, while SensorDataType binds one-way unless a
 * binding asks otherwise. Each CLR wrapper reads and writes its value through GetValue and
 * SetValue, so XAML bindings and code see the same value.
 */
using Velsavel.Data;
using System.Windows;
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
	public partial class SensorControl : UserControl
	{
		/// <summary>
		/// Registered as object but read back as string by the SensorName wrapper; the default
		/// value is null.
		/// </summary>
		public static readonly DependencyProperty SensorNameProperty = DependencyProperty.Register("SensorName", typeof(object), typeof(SensorControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		/// <summary>
		/// Registered without metadata, so the default is null and bindings are one-way unless a
		/// binding sets Mode.
		/// </summary>
		public static readonly DependencyProperty SensorDataTypeProperty = DependencyProperty.Register("SensorDataType", typeof(object), typeof(SensorControl));

		public static readonly DependencyProperty SensorUidProperty = DependencyProperty.Register("SensorUid", typeof(object), typeof(SensorControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public string SensorName
		{
			get
			{
				return (string)GetValue(SensorNameProperty);
			}
			set
			{
				SetValue(SensorNameProperty, value);
			}
		}

		public string SensorDataType
		{
			get
			{
				return (string)GetValue(SensorDataTypeProperty);
			}
			set
			{
				SetValue(SensorDataTypeProperty, value);
			}
		}

		public string SensorUid
		{
			get
			{
				return (string)GetValue(SensorUidProperty);
			}
			set
			{
				SetValue(SensorUidProperty, value);
			}
		}

		public SensorControl()
		{
			// Loads the XAML layout; the dependency properties above can be bound before or after
			// this runs.
			InitializeComponent();
		}
	}
}
