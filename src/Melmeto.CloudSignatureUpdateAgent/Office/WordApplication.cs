namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    using System.Runtime.InteropServices;
    using Microsoft.Office.Interop.Word;

    /// <summary>
    /// Owns one Word COM instance. Disposing it quits Word.
    /// </summary>
    internal sealed class WordApplication : IWordApplication
    {
        private readonly Application _application;

        public WordApplication(Application application)
        {
            _application = application;
        }

        /// <summary>
        /// A new wrapper is created on every access; nothing is cached.
        /// </summary>
        public IEmailOptions EmailOptions => new EmailOptionsWrapper(_application.EmailOptions);

        /// <summary>
        /// The document opens in this Word instance, so dispose it before this object, whose
        /// Dispose quits Word.
        /// </summary>
        public IWordDocument OpenDocument(string path)
        {
            return new WordDocument(_application.Documents.Open(path));
        }

        public void Dispose()
        {
            // Quit must come before the release, because the released reference can no longer be
            // used to close Word.
            _application.Quit();
            // ReleaseComObject throws on objects that are not COM objects.
            if (Marshal.IsComObject(_application))
            {
                Marshal.ReleaseComObject(_application);
            }
        }

        private sealed class EmailOptionsWrapper : IEmailOptions
        {
            private readonly EmailOptions _options;

            public EmailOptionsWrapper(EmailOptions options)
            {
                _options = options;
            }

            public IEmailSignature EmailSignature => new EmailSignatureWrapper(_options.EmailSignature);
        }

        private sealed class EmailSignatureWrapper : IEmailSignature
        {
            private readonly EmailSignature _signature;

            public EmailSignatureWrapper(EmailSignature signature)
            {
                _signature = signature;
            }

            public string NewMessageSignature
            {
                get => _signature.NewMessageSignature;
                set => _signature.NewMessageSignature = value;
            }

            public string ReplyMessageSignature
            {
                get => _signature.ReplyMessageSignature;
                set => _signature.ReplyMessageSignature = value;
            }
        }

        private sealed class WordDocument : IWordDocument
        {
            private readonly Document _document;

            public WordDocument(Document document)
            {
                _document = document;
            }

            public void Save()
            {
                _document.Save();
            }

            public void Dispose()
            {
                // Closes the document in Word; its COM reference is not released here.
                _document.Close();
            }
        }
    }
}
