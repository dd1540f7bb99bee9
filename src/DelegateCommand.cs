/*
 * An ICommand that forwards Execute to a supplied action and CanExecute to an optional predicate;
 * with no predicate, the command can always execute. CanExecuteChanged subscriptions are passed on
 * to CommandManager.RequerySuggested, so WPF re-queries CanExecute whenever the command manager
 * suggests it.
 */
using System;
using System.Windows.Input;

namespace FreedomPlatform
{
    public class DelegateCommand : ICommand
    {
        public Action<object> CommandAction { get; set; }
        public Func<bool> CanExecuteFunc { get; set; }

        public DelegateCommand(Action<object> commandAction): this(commandAction, null)
        {

        }

        public DelegateCommand(Action<object> commandAction, Func<bool> canExecuteFunc)
        {
            CommandAction = commandAction;
            CanExecuteFunc = canExecuteFunc;
        }

        public void Execute(object parameter)
        {
            CommandAction(parameter);
        }

        public bool CanExecute(object parameter)
        {
            return CanExecuteFunc == null || CanExecuteFunc();
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
