/*
 * Implements ICommand by invoking a supplied action and an optional predicate, so a view can bind
 * controls to view-model code.
 */
using System;
using System.Windows.Input;

namespace Jalvovik.WMS.Interfaces
{
    /// <summary>
    /// A basic command that runs an Action
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Predicate<object> _canExecute;
        private readonly Action<object> _execute;

        private bool _isRunning;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<object> execute) : this(execute, null) { }

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            if (_canExecute == null)
            {
                return true;
            }

            return _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            // Ignores a call made while the action is still running on the same call stack. The
            // finally block clears the flag even when the action throws, so a failure does not
            // leave the command stuck.
            if (!_isRunning)
            {
                _isRunning = true;
                try
                {
                    _execute(parameter);
                }
                finally
                {
                    _isRunning = false;
                }
            }
        }

        /// <summary>
        /// Listeners re-query CanExecute only when this is called, because nothing else raises the
        /// event.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }
}
