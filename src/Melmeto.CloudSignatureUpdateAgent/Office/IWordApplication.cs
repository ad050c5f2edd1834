/*
 * Disposable Word instance that gives access to email options and opens documents.
 */
using System;
using Microsoft.Office.Interop.Word;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal interface IWordApplication : IDisposable
    {
        IEmailOptions EmailOptions { get; }

        IWordDocument OpenDocument(string path);
    }
}
