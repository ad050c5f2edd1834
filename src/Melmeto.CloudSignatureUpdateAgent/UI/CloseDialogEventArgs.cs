/*
 * Event data holding a nullable dialog result, set once at construction and read-only afterwards.
 */
using System;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    internal sealed class CloseDialogEventArgs : EventArgs
    {
        public CloseDialogEventArgs(bool? dialogResult)
        {
            this.DialogResult = dialogResult;
        }

        public bool? DialogResult
        {
            get;
        }
    }
}
