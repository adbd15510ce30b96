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

				double meters = 0;

				if (!Double.TryParse(text, out meters))
					return System.Windows.DependencyProperty.UnsetValue;

				switch (ValueUnitConverters.Default.RainfallUnit)
				{
					case "inches":
						return meters / 39.3701;

					case "mm":
					default:
						return meters / 1000;
				}
			}

			return 0;
		}


		#endregion


	}

}
