/*
 * Open Word document that can be saved; disposing closes it.
 */
using System;
using Microsoft.Office.Interop.Word;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal interface IWordDocument : IDisposable
    {
        void Save();
    }
}
