using System.Collections.Generic;
using System.Net.Mail;
using Melmeto.CloudSignatureUpdateAgent.Download;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal sealed class ProfileAddress
    {
        private IReadOnlyCollection<RenderedSignature> _signatures;

        /// <summary>
        /// Creates an object that represents an address in an Outlook profile.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="canHaveDefaultSignatures">Whether the address is the sender of emails stored in the mailbox.</param>
        /// <param name="settings">Configuration for Outlook.</param>
        /// <param name="signatures">Signatures available in the mailbox.</param>
        public ProfileAddress(MailAddress address, bool canHaveDefaultSignatures, SignatureOutlookSettings settings = null, IReadOnlyCollection<RenderedSignature> signatures = null)
        {
            Address = address;
            CanHaveDefaultSignatures = canHaveDefaultSignatures;
            Settings = settings;
            Signatures = signatures;
        }

        /// <summary>
        /// The unique identifier of the mailbox.
        /// </summary>
        public MailAddress Address { get; }

        /// <summary>
        /// Whether the address can be the sender of emails stored in the mailbox.
        /// </summary>
        public bool CanHaveDefaultSignatures { get; }

        /// <summary>
        /// What kind of mailbox is this address the identifier for.
        /// </summary>
        public AddressStatus Status { get; set; }

        /// <summary>
        /// Configuration for Outlook.
        /// </summary>
        public SignatureOutlookSettings Settings { get; set; }

        /// <summary>
        /// Signatures available in the mailbox.
        /// </summary>
        public IReadOnlyCollection<RenderedSignature> Signatures
        {
            get { return _signatures ?? new RenderedSignature[0]; }
            set { _signatures = value; }
        }
    }
}
