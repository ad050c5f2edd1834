/*
 * Word's email options, narrowed to the signature settings.
 */
using Microsoft.Office.Interop.Word;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal interface IEmailOptions
    {
        IEmailSignature EmailSignature { get; }
    }
}
