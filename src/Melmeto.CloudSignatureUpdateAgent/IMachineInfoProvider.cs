/*
 * Describes the machine the agent runs on.
 */
using Melmeto.CloudSignatureUpdateAgent.Download;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal interface IMachineInfoProvider
    {
        MachineInfo GetMachineInfo();
    }
}
