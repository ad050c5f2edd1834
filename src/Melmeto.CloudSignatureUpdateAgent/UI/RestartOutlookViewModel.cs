/*
 * Backs a two-button dialog: Cancel passes false and OK passes true to the base class's
 * OnCloseDialog.
 */
using System.Windows.Input;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    internal sealed class RestartOutlookViewModel : ViewModel
    {
        /// <summary>
        /// Each command wraps a private handler that ignores its sender and event arguments.
        /// </summary>
        public RestartOutlookViewModel()
        {
            CancelCommand = new Command(Cancel);
            OkCommand = new Command(Ok);
        }

        public ICommand CancelCommand { get; }

        public ICommand OkCommand { get; }

        private void Cancel(object sender, ExecutedRoutedEventArgs e)
        {
            this.OnCloseDialog(false);
        }

        private void Ok(object sender, ExecutedRoutedEventArgs e)
        {
            this.OnCloseDialog(true);
        }
    }
}
