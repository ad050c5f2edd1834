/*
 * An immutable pair of a profile's parsed addresses and the registry path of its account-details
 * key, as built by GetOutlookProfiles. Both values are stored as given.
 */
#region

using System.Collections.Generic;
using System.Net.Mail;

#endregion

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal sealed class OutlookProfile
    {
        #region Constructors

        public OutlookProfile(IReadOnlyCollection<ProfileAddress> addresses, string registryPath)
        {
            Addresses = addresses;
            RegistryPath = registryPath;
        }

        #endregion

        #region Properties

        public IReadOnlyCollection<ProfileAddress> Addresses { get; }

        public string RegistryPath { get; }

        #endregion
    }
}
