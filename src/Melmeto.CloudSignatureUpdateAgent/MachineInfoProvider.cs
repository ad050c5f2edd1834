/*
 * Collects MAC address strings of network adapters through a WMI query and wraps them in a
 * MachineInfo. The query keeps adapters that report a MACAddress, excluding one manufacturer and
 * any adapter whose PNPDeviceID starts with ROOT\. Each ManagementObject is disposed after its
 * address is read. Any exception yields null rather than an empty list, so MachineInfo can receive
 * null.
 */
namespace Melmeto.CloudSignatureUpdateAgent
{
    using Melmeto.CloudSignatureUpdateAgent.Download;

    using System.Collections.Generic;
    using System.Linq;
    using System.Management;

    internal sealed class MachineInfoProvider : IMachineInfoProvider
    {
        private static IReadOnlyCollection<string> GetMacAddresses()
        {
            try
            {
                using (var adapters = new ManagementObjectSearcher(
                    @"SELECT * FROM Win32_NetworkAdapter
                WHERE MACAddress IS NOT NULL
                AND Manufacturer != 'Microsoft'
                AND NOT PNPDeviceID LIKE 'ROOT\\%'"))
                {
                    using (ManagementObjectCollection nics = adapters.Get())
                    {
                        return nics.Cast<ManagementObject>()
                            .Select(nic => { using (nic) return nic["MACAddress"].ToString(); })
                            .ToArray();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        public MachineInfo GetMachineInfo()
        {
            return new MachineInfo(GetMacAddresses());
        }
    }
}
