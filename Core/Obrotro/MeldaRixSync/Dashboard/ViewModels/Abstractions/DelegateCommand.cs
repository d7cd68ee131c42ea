using System;
using System.Windows.Input;

namespace Obrotro.MeldaRixSync.Dashboard.ViewModels.Abstractions
{
    /// <summary>
    /// A command that is always enabled and runs its action with the command's parameter.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;

        public DelegateCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
