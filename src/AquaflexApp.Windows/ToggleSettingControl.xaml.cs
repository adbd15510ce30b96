/*
 * Code-behind for a user control that shows a titled, described on/off setting through three
 * dependency properties: Title, Description and State. None is registered with metadata, so State
 * defaults to false and none binds two-way by default; a binding that must carry a toggle back to
 * its source needs Mode=TwoWay.
 */
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using Velsavel.Data;

namespace Velsavel.Products.AquaflexApp.Windows
{
	public partial class ToggleSettingControl : UserControl
	{
		public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(ToggleSettingControl));

		public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(ToggleSettingControl));

		/// <summary>
		/// No metadata, so the default is false and a binding writes back only when Mode=TwoWay is
		/// set.
		/// </summary>
		public static readonly DependencyProperty StateProperty = DependencyProperty.Register("State", typeof(bool), typeof(ToggleSettingControl));

		public string Title
		{
			get
			{
				return (string)GetValue(TitleProperty);
			}
			set
			{
				SetValue(TitleProperty, value);
			}
		}

		public string Description
		{
			get
			{
				return (string)GetValue(DescriptionProperty);
			}
			set
			{
				SetValue(DescriptionProperty, value);
			}
		}

		public bool State
		{
			get
			{
				// Unboxed to bool; the value is never null because the property type is bool and
				// its default is false.
				return (bool)GetValue(StateProperty);
			}
			set
			{
				SetValue(StateProperty, value);
			}
		}

		public ToggleSettingControl()
		{
			this.InitializeComponent();
		}
	}
}
