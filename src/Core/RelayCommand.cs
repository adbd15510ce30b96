/*
 * Wraps a delegate as a WPF ICommand: Execute passes the command parameter straight to the action,
 * and CanExecute asks the optional predicate with that same parameter.
 */
using System;
using System.Windows.Input;

namespace Velsavel.Products.AquaflexApp.Windows
{
    /// <summary>
    /// An ICommand that runs an action, where the optional predicate allows it.
    /// </summary>
    public class RelayCommand : ICommand
    {
        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        public event EventHandler CanExecuteChanged;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate given, the command is enabled for every parameter.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
