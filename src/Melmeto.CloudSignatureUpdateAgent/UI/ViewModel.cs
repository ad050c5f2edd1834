using System;
using System.Windows.Input;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    /// <summary>
    /// Base of the dialogs' view models: a dialog closes when its view model asks.
    /// </summary>
    internal abstract class ViewModel
    {
        public event EventHandler<CloseDialogEventArgs> CloseDialog;

        protected void OnCloseDialog(bool? dialogResult)
        {
            CloseDialog?.Invoke(this, new CloseDialogEventArgs(dialogResult));
        }

        /// <summary>
        /// A command that runs a command handler of the view model.
        /// </summary>
        protected sealed class Command : ICommand
        {
            private readonly ExecutedRoutedEventHandler _execute;

            public Command(ExecutedRoutedEventHandler execute)
            {
                _execute = execute;
            }

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter) => _execute(this, null);
        }
    }
}
