using System.Windows;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    /// <summary>
    /// Asks the user to restart Outlook; bound to <see cref="RestartOutlookViewModel"/>, whose OK and Cancel close it.
    /// </summary>
    internal partial class RestartOutlookWindow : Window
    {
        public RestartOutlookWindow(RestartOutlookViewModel viewModel)
        {
            InitializeComponent();
            Title = Properties.UI.Title;
            Message.Text = Properties.UI.RestartOutlook;
            OkButton.Content = Properties.UI.Ok;
            CancelButton.Content = Properties.UI.Cancel;
            DataContext = viewModel;
            viewModel.CloseDialog += (sender, e) => DialogResult = e.DialogResult;
        }
    }
}
