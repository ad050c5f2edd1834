/*
 * Chooses the Azure application to use for a given region.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal interface IApplicationPicker
    {
        AzureApplication GetApplication(string region);
    }
}
