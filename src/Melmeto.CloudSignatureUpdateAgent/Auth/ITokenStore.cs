/*
 * Loads and saves the serialized token cache as raw bytes.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal interface ITokenStore
    {
        byte[] LoadCache();
        void SaveCache(byte[] data);
        bool IsMsal { get; set; }
    }
}
