/*
 * Adapts an execute delegate and an optional predicate to ICommand. CanExecuteChanged forwards
 * subscriptions to CommandManager.RequerySuggested, so WPF re-queries CanExecute whenever it
 * suggests a requery rather than on explicit notification.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace Cyteza.Ets4.Setup
{
    public class RelayCommand : ICommand
    {
        #region Private Member

        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        #endregion

        #region Constructor

        public RelayCommand(Action<object> execute) : this(execute, null) { }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion

        #region Public Events

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        #endregion

        #region Public Methods

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // Without a predicate, the command is always enabled.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            // Does not consult CanExecute; WPF command sources check it before they call Execute.
            _execute(parameter);
        }

        #endregion
    }
}
