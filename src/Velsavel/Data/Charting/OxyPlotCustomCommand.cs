using System;
using System.Windows.Input;

namespace Velsavel.Data.Charting
{
    /// <summary>
    /// A titled action on a selection of the chart (a context menu item): Execute runs it with the selection.
    /// </summary>
    public class OxyPlotCustomCommand<T> : ICommand
    {
        readonly Action<T> _action;

        public event EventHandler CanExecuteChanged;

        public string Title { get; private set; }

        /// <summary>Whether the item shows as checked.</summary>
        public bool IsChecked { get; private set; }

        public OxyPlotCustomCommand(string title, Action<T> action, bool isChecked)
        {
            Title = title;
            _action = action;
            IsChecked = isChecked;
        }

        public bool CanExecute(object parameter)
        {
            return parameter is T;
        }

        public void Execute(object parameter)
        {
            _action((T)parameter);
        }
    }
}
