/*
 * Wraps a combo box with a heading and a description, and passes the combo box settings (items
 * source, display and value paths, selected value) through as dependency properties so a parent
 * view can bind them. SelectedValue binds two-way by default, so a choice the user makes is
 * written back to the bound source without extra binding setup. A selection change can also run a
 * bound command: the handler passes the newly selected item to SelectionChangedCommand. This lets
 * a view model react to each pick as well as to the bound value.
 */
using System.Collections;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using Velsavel.Data;
using System.Windows.Input;

namespace Velsavel.Products.AquaflexApp.Windows
{
	public partial class SettingComboBoxControl : UserControl
	{
		public static readonly DependencyProperty HeadingProperty = DependencyProperty.Register("Heading", typeof(string), typeof(SettingComboBoxControl));

		public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(SettingComboBoxControl));

		/// <summary>
		/// Two-way by default so a parent binding to SelectedValue gets the user's choice without
		/// setting Mode=TwoWay.
		/// </summary>
		public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register("SelectedValue", typeof(object), typeof(SettingComboBoxControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(SettingComboBoxControl));

		/// <summary>
		/// Optional command that receives the newly selected item; when unset, selection changes
		/// only update SelectedValue.
		/// </summary>
		public static readonly DependencyProperty SelectionChangedCommandProperty = DependencyProperty.Register("SelectionChangedCommand", typeof(ICommand), typeof(SettingComboBoxControl));

		public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register("DisplayMemberPath", typeof(string), typeof(SettingComboBoxControl));

		public static readonly DependencyProperty SelectedValuePathProperty = DependencyProperty.Register("SelectedValuePath", typeof(string), typeof(SettingComboBoxControl));

		public string Heading
		{
			get
			{
				return (string)GetValue(HeadingProperty);
			}
			set
			{
				SetValue(HeadingProperty, value);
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

		public object SelectedValue
		{
			get
			{
				return GetValue(SelectedValueProperty);
			}
			set
			{
				SetValue(SelectedValueProperty, value);
			}
		}

		public string DisplayMemberPath
		{
			get
			{
				return (string)this.GetValue(DisplayMemberPathProperty);
			}
			set
			{
				this.SetValue(DisplayMemberPathProperty, value);
			}
		}

		public string SelectedValuePath
		{
			get
			{
				return (string)this.GetValue(SelectedValuePathProperty);
			}
			set
			{
				this.SetValue(SelectedValuePathProperty, value);
			}
		}

		public ICommand SelectionChangedCommand
		{
			get
			{
				return (ICommand)this.GetValue(SelectionChangedCommandProperty);
			}
			set
			{
				this.SetValue(SelectionChangedCommandProperty, value);
			}
		}

		public IEnumerable ItemsSource
		{
			get
			{
				return (IEnumerable)this.GetValue(ItemsSourceProperty);
			}
			set
			{
				this.SetValue(ItemsSourceProperty, value);
			}
		}

		public SettingComboBoxControl()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Runs the command only when a command is bound and at least one item was added, so
		/// clearing the selection (AddedItems empty) does nothing. Only the first added item is
		/// passed, e.g. when switching from A to B the command gets B. CanExecute is not consulted
		/// before Execute.
		/// </summary>
		private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.SelectionChangedCommand != null && e.AddedItems.Count > 0)
			{
				this.SelectionChangedCommand.Execute(e.AddedItems[0]);
			}
		}
	}
}
