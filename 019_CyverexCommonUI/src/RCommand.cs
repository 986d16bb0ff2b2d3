namespace Cyverex.CommonUI
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// A command that runs an action, enabled while its condition (if any) holds.
    /// </summary>
    public class RCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        /// <summary>
        /// An anonymous method with no parameter list (delegate { return true; }) fits this form and the forms below
        /// alike; the priority makes the compiler take this one then.
        /// </summary>
        [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public RCommand(Action execute, Func<bool> canExecute = null)
            : this(execute, canExecute == null ? null : new Func<object, bool>(_ => canExecute()))
        {
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);

        /// <summary>
        /// A command whose condition reads the command parameter.
        /// </summary>
        public RCommand(Action execute, Func<object, bool> canExecute)
            : this(execute == null ? null : new Action<object>(_ => execute()), canExecute)
        {
        }

        /// <summary>
        /// A command whose action reads the command parameter and whose condition does not.
        /// </summary>
        public RCommand(Action<object> execute, Func<bool> canExecute)
            : this(execute, canExecute == null ? null : new Func<object, bool>(_ => canExecute()))
        {
        }

        /// <summary>
        /// A command whose action (and condition, if any) reads the command parameter.
        /// </summary>
        public RCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }
    }
}
