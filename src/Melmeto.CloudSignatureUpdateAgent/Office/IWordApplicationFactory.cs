/*
 * Starts a Word application instance.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal interface IWordApplicationFactory
    {
        IWordApplication CreateWordApplication();
    }
}
