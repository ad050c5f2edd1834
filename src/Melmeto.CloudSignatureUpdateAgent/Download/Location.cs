namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal sealed class Location
    {
        public Location(string endpoint)
        {
            Endpoint = endpoint;
        }

        /// <summary>
        /// May be null or empty. SignatureDownloader then skips the address.
        /// </summary>
        public string Endpoint { get; }
    }
}
