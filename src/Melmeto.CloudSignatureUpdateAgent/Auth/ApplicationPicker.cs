/*
 * Chooses the Azure application for a region: a dictionary entry for that region wins, and a
 * missing key or a null entry falls back to the global application.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    using System.Collections.Generic;

    internal sealed class ApplicationPicker : IApplicationPicker
    {
        private readonly AzureApplication _globalApplication;
        private readonly IReadOnlyDictionary<string, AzureApplication> _applications;

        public ApplicationPicker(AzureApplication globalApplication, IReadOnlyDictionary<string, AzureApplication> applications)
        {
            _globalApplication = globalApplication;
            _applications = applications;
        }

        public AzureApplication GetApplication(string region)
        {
            return (_applications.TryGetValue(region, out AzureApplication app) && app != null) ? app : _globalApplication;
        }
    }
}
