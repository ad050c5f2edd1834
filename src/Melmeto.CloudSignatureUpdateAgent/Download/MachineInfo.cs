using System.Collections.Generic;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal sealed class MachineInfo
    {
        public MachineInfo(IReadOnlyCollection<string> macAddresses)
        {
            MacAddresses = macAddresses;
        }

        /// <summary>
        /// Sent with every signature request that SignatureDownloader builds.
        /// </summary>
        public IReadOnlyCollection<string> MacAddresses { get; }
    }
}
