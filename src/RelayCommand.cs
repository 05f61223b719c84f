/*
 * Adapts two delegates to ICommand, attaching CanExecuteChanged subscribers to
 * CommandManager.RequerySuggested so that WPF's own requery triggers notify them.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace ConnectBA
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // A null predicate makes the command always executable, which is how both commands in
            // RootViewModel are created.
            return null == _canExecute || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
