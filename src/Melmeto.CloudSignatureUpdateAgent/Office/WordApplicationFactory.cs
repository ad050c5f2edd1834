namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    using Microsoft.Office.Interop.Word;

    internal sealed class WordApplicationFactory : IWordApplicationFactory
    {
        /// <summary>
        /// Each call starts a separate Word instance that the caller must dispose.
        /// </summary>
        public IWordApplication CreateWordApplication()
        {
            return new WordApplication(new Application());
        }
    }
}
