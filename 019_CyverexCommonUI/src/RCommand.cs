namespace Cyverex.CommonUI
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// A command that runs an action, enabled while its condition (if any) holds.
    /// </summary>
    public class RCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => _canExecuteWithParameter != null ? _canExecuteWithParameter(parameter) : _canExecute == null || _canExecute();

        public void Execute(object parameter)
        {
            if (_executeWithParameter != null)
            {
                _executeWithParameter(parameter);
                return;
            }
            _execute();
        }

        private readonly Func<object, bool> _canExecuteWithParameter;

        /// <summary>
        /// A command whose condition reads the command parameter.
        /// </summary>
        public RCommand(Action execute, Func<object, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecuteWithParameter = canExecute;
        }

        private readonly Action<object> _executeWithParameter;

        /// <summary>
        /// A command whose action (and condition, if any) reads the command parameter.
        /// </summary>
        public RCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _executeWithParameter = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecuteWithParameter = canExecute;
        }
    }
}
