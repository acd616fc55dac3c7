using System;
using System.Windows.Input;

namespace VdnTray
{
    /// <summary>
    /// A command that runs CommandAction; it can always execute.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        public Action CommandAction { get; set; }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            CommandAction();
        }
    }
}
