using System;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// This class provides a convenient wrapper for the vanilla RoutedCommand.
    /// It allows the delegates to be set in the constructor, which reduces
    /// the amount of event handlers you normally need.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute = null;
        private readonly Predicate<object> _canExecute = null;

        /// <summary>
        /// Initialize a new RelayCommand instance.
        /// </summary>
        /// <param name="execute">The delegate that is called when Execute is invoked.</param>
        public RelayCommand(Action<object> execute) : this(execute, null)
        {
        }

        /// <summary>
        /// Initialize a new RelayCommand instance.
        /// </summary>
        /// <param name="execute">The delegate executed when the Execute method is invoked on the ICommand interface.</param>
        /// <param name="canExecute">The delegate executed when CanExecute is invoked on the ICommand interface.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // This overload rejects a null execute. The Action overload below accepts null, and
            // Execute then does nothing.
            if (execute == null)
                throw new ArgumentNullException(nameof(execute));

            _execute = execute;
            _canExecute = canExecute;
        }

        private Action executeBrowse;

        /// <summary>
        /// No predicate is set here, so CanExecute always returns true.
        /// </summary>
        public RelayCommand(Action executeBrowse)
        {
            this.executeBrowse = executeBrowse;
        }

        /// <summary>
        /// Returns whether the command can execute.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public event EventHandler? CanExecuteChanged
        {
            // CanExecute is re-queried whenever WPF's CommandManager suggests it, for example
            // after input or focus changes.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }


        /// <summary>
        /// The command's execute method.
        /// </summary>
        public void Execute(object parameter)
        {
            // When both delegates could be present, the Action<object> delegate takes precedence
            // over the parameterless one.
            if (_execute != null)
                _execute(parameter);
            else
                executeBrowse?.Invoke();
        }


    }
}
