using System;

namespace Melmeto.CloudSignatureUpdateAgent
{
    /// <summary>
    /// Identifies a signature saved to an Outlook profile.
    /// </summary>
    internal sealed class SignatureMetadata
    {
        /// <summary>
        /// Creates a new <see cref="SignatureMetadata"/> object to store the <see cref="Name"/> and <see cref="Id"/>.
        /// </summary>
        /// <param name="id">Unique identifier.</param>
        /// <param name="name">Display name.</param>
        /// <param name="profile">The name of the Outlook profile it was saved to.</param>
        public SignatureMetadata(Guid id, string name, string profile)
        {
            Id = id;
            Name = name;
            Profile = profile;
        }

        /// <summary>
        /// The unique identifier of the signature.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// The name of the signature without extensions or directory path.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The name of the Outlook profile it was saved to.
        /// </summary>
        public string Profile { get; }
    }
}
