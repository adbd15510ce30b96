/*
 * Works like RaingaugeValueConverter, except that Convert returns text with the rainfall unit
 * placed directly after the number. Anything other than a DepthData or a double gives an empty
 * string.
 */
using System;
using System.Globalization;

namespace Velsavel.Products.AquaflexApp.Windows
{
	public sealed class RaingaugeValueToTextConverter : System.Windows.Data.IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value != null && value is Velsavel.Data.Types.DepthData)
			{
				return String.Format("{0}{1}", Velsavel.Data.ValueUnitConverters.Default.RainfallConvert((value as Velsavel.Data.Types.DepthData).Value), Velsavel.Data.ValueUnitConverters.Default.RainfallUnit);
			}

			if(value != null && value is double)
			{
				return String.Format("{0}{1}", Velsavel.Data.ValueUnitConverters.Default.RainfallConvert((double)value), Velsavel.Data.ValueUnitConverters.Default.RainfallUnit);
			}

			return String.Empty;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value != null && value is string)
			{
				// Stripping the unit text lets a value shown by Convert parse back, so a number
				// followed by the unit becomes just the number.
				var text = (value as string).Replace(Velsavel.Data.ValueUnitConverters.Default.RainfallUnit, "");

				double rainfall = 0;

				if (!Double.TryParse(text, out rainfall))
					return System.Windows.DependencyProperty.UnsetValue;

				switch (Velsavel.Data.ValueUnitConverters.Default.RainfallUnit)
				{
					// Inches are divided by the inches in a metre and millimetres by 1000, so 1
					// inch gives about 0.0254.
					case Velsavel.Data.ValueUnitConverters.Inches:
						return rainfall / 39.3701;

					case Velsavel.Data.ValueUnitConverters.Millimetres:
					default:
						return rainfall / 1000;
				}
			}

			// Non-string input returns 0.
			return 0;
		}


		#endregion


	}

}
