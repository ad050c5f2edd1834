/*
 * One object plays Outlook's process and Word's application, options and signature. Signatures set
 * through Word therefore land in two properties that tests read.
 */
using Melmeto.CloudSignatureUpdateAgent.Office;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    /// <summary>Outlook's process and Word's e-mail signature defaults, as the agent sees them over COM.</summary>
    internal sealed class FakeOffice : IOutlookProcess, IWordApplicationFactory, IWordApplication, IEmailOptions, IEmailSignature
    {
        public bool IsRunning { get; set; }
        public int? OutlookProcessId => null;
        public string NewMessageSignature { get; set; }
        public string ReplyMessageSignature { get; set; }
        public IEmailOptions EmailOptions => this;
        public IEmailSignature EmailSignature => this;

        public IWordApplication CreateWordApplication() => this;

        /// <summary>
        /// Opening a Word document is not supported and throws.
        /// </summary>
        public IWordDocument OpenDocument(string path) => throw new System.NotSupportedException();

        /// <summary>
        /// Does nothing, so the object stays usable after the code under test disposes it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
