/*
 * Carries the sender, machine info and context passed to the signature service client; the
 * constructor always sets ClientTypes to a single element holding the default ClientType value.
 */
using System.Collections.Generic;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal sealed class SignatureRequest
    {
        public SignatureRequest(string sender,
                                MachineInfo machineInfo,
                                IReadOnlyDictionary<string, string> context)
        {
            Sender = sender;
            MachineInfo = machineInfo;
            ClientTypes = new[] { default(ClientType) };
            Context = context;
        }

        public IReadOnlyCollection<ClientType> ClientTypes { get; }

        public IReadOnlyDictionary<string, string> Context { get; }

        public MachineInfo MachineInfo { get; }

        public string Sender { get; }
    }
}
