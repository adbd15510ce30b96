/*
 * WPF value converter for rainfall. Convert passes a DepthData's Value, or a double, through
 * RainfallConvert. ConvertBack parses typed text and scales it back by the current rainfall unit.
 */
using System;
using System.Globalization;

using Xamarin.Velsavel;
using Velsavel.Data;

namespace Velsavel.Products.AquaflexApp.Windows
{
	public sealed class RaingaugeValueConverter : System.Windows.Data.IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value != null && value is Velsavel.Data.Types.DepthData)
			{
				return ValueUnitConverters.Default.RainfallConvert((value as Velsavel.Data.Types.DepthData).Value);
			}

			if(value != null && value is double)
			{
				return ValueUnitConverters.Default.RainfallConvert((double)value);
			}

			return String.Empty;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value != null && value is string)
			{
				var text = (value as string).Replace(ValueUnitConverters.Default.RainfallUnit, "");

				double rainfall = 0;

				// Parsing uses the current culture, not the culture argument; text that fails to
				// parse leaves the binding source unset.
				if (!Double.TryParse(text, out rainfall))
					return System.Windows.DependencyProperty.UnsetValue;

				switch (ValueUnitConverters.Default.RainfallUnit)
				{
					case ValueUnitConverters.Inches:
						// Divides by the inches in a metre, or by 1000 for millimetres; for
						// example, 25 typed in millimetres becomes 0.025.
						return rainfall / 39.3701;

					case ValueUnitConverters.Millimetres:
					default:
						return rainfall / 1000;
				}
			}

			// Non-string input gives 0 rather than UnsetValue.
			return 0;
		}


		#endregion


	}

}
