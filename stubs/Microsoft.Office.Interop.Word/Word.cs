// Stand-in for Microsoft Word's COM interop assembly (Microsoft.Office.Interop.Word), which is not served here.
// Word is not rebuilt: only the members that the agent's Word wrapper calls, keeping the e-mail signature
// defaults in memory for as long as the application object lives.
namespace Microsoft.Office.Interop.Word
{
    public class Application
    {
        public EmailOptions EmailOptions { get; } = new EmailOptions();

        public Documents Documents { get; } = new Documents();

        public void Quit()
        {
        }
    }

    public class EmailOptions
    {
        public EmailSignature EmailSignature { get; } = new EmailSignature();
    }

    public class EmailSignature
    {
        public string NewMessageSignature { get; set; }

        public string ReplyMessageSignature { get; set; }
    }

    public class Documents
    {
        public Document Open(string fileName)
        {
            return new Document(fileName);
        }
    }

    public class Document
    {
        public Document(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }

        public void Save()
        {
        }

        public void Close()
        {
        }
    }
}
