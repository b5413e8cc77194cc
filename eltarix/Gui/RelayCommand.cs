using System;
using System.Windows.Input;

namespace eltarix.Gui
{
    //--------------------------------------------------------------------
    /// <summary>
    /// A minimal <see cref="ICommand"/> implementation.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Func<bool> canExecute;
        private readonly Action execute;

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The action to execute.</param>
        /// <param name="canExecute">The action to check whether the actual action may be performed. Null permits the execution at any time.</param>
        public RelayCommand( Action execute, Func<bool> canExecute )
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        #region ICommand Members

        //--------------------------------------------------------------------
        /// <summary>
        /// Occurs when changes occur that affect whether or not the command should execute.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                // Command state follows WPF's global requery, so callers raise it with
                // CommandManager.InvalidateRequerySuggested and not with a per-command event.
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Defines the method that determines whether the command can execute in its
        /// current state.
        /// </summary>
        /// <param name="parameter">The data used by the command. Ignored.</param>
        /// <returns>True if this command can be executed</returns>
        public bool CanExecute( object parameter )
        {
            // A null predicate means the command is always enabled.
            return this.canExecute == null || this.canExecute();
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Defines the method to be called when the command is invoked.
        /// </summary>
        /// <param name="parameter">The data used by the command. Ignored.</param>
        public void Execute( object parameter )
        {
            this.execute();
        }

        #endregion ICommand Members
    }
}
