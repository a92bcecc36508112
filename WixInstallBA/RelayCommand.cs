// ---------------------------------------------------------------
// Class : - RelayCommand
// ---------------------------------------------------------------
// Summary :
//    ICommand that runs an action
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using System;
    using System.Windows.Input;

    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
        {
            this._execute = execute;
        }

        /// <summary>
        /// The command can always execute, so there is no change to announce and handlers are not
        /// kept.
        /// </summary>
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
            this._execute(parameter);
        }
    }
}
