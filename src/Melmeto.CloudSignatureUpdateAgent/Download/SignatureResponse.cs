/*
 * Carries the signature service's answer: a response pairs optional settings with a collection of
 * rendered signatures, each made of bodies and attachments. The downloader copies Settings and
 * Signatures straight onto the profile address, so later code reads these objects directly. Every
 * constructor stores its arguments as given, collections and byte arrays included, with no copying
 * or null checks.
 */
using System;
using System.Collections.Generic;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal sealed class SignatureResponse
    {
        public SignatureResponse(SignatureOutlookSettings settings,
                                 IReadOnlyCollection<RenderedSignature> signatures)
        {
            Settings = settings;
            Signatures = signatures;
        }

        public SignatureOutlookSettings Settings { get; }

        public IReadOnlyCollection<RenderedSignature> Signatures { get;}
    }

    /// <summary>
    /// DefaultNew and DefaultReply are nullable, so either may be absent; when set, they have the
    /// same Guid type as RenderedSignature.Id.
    /// </summary>
    internal sealed class SignatureOutlookSettings
    {
        public SignatureOutlookSettings(Guid? defaultNew,
                                        Guid? defaultReply,
                                        bool disableSignatureSelection,
                                        int updateFrequency,
                                        bool removeExistingSignatures, bool allowRoamingSignatures)
        {
            DefaultNew = defaultNew;
            DefaultReply = defaultReply;
            DisableSignatureSelection = disableSignatureSelection;
            UpdateFrequency = updateFrequency;
            RemoveExistingSignatures = removeExistingSignatures;
            AllowRoamingSignatures = allowRoamingSignatures;
        }

        public bool AllowRoamingSignatures { get; }

        public Guid? DefaultNew { get; }

        public Guid? DefaultReply { get; }

        public bool DisableSignatureSelection { get; }

        public bool RemoveExistingSignatures { get; }

        public int UpdateFrequency { get; }
    }

    /// <summary>
    /// Name is the only settable property in this file, so it can change after construction while
    /// every other value stays fixed once built.
    /// </summary>
    internal sealed class RenderedSignature
    {
        public RenderedSignature(Guid id,
                                 string name,
                                 IReadOnlyCollection<RenderedBody> bodies,
                                 IReadOnlyCollection<RenderedAttachment> attachments,
                                 bool readOnly)
        {
            Id = id;
            Bodies = bodies;
            Attachments = attachments;
            ReadOnly = readOnly;
            Name = name;
        }

        public IReadOnlyCollection<RenderedAttachment> Attachments { get; }

        public IReadOnlyCollection<RenderedBody> Bodies { get; }

        public Guid Id { get; }

        public string Name { get; set; }

        public bool ReadOnly { get; }
    }

    /// <summary>
    /// A signature can carry several bodies, each tagged with its own content type and a
    /// BodyPosition.
    /// </summary>
    internal sealed class RenderedBody
    {
        public RenderedBody(string content,
                            string contentType,
                            BodyPosition position)
        {
            Content = content;
            ContentType = contentType;
            Position = position;
        }

        public string Content { get; }

        public string ContentType { get; }

        public BodyPosition Position { get; }
    }

    /// <summary>
    /// Content keeps the caller's array reference, so later changes to that array show through this
    /// property.
    /// </summary>
    internal sealed class RenderedAttachment
    {
        public RenderedAttachment(byte[] content,
                                  string contentType,
                                  string contentId,
                                  string name,
                                  bool inline)
        {
            Content = content;
            ContentType = contentType;
            ContentId = contentId;
            Name = name;
            Inline = inline;
        }

        public byte[] Content { get; }

        public string ContentId { get; }

        public string ContentType { get; }

        /// <summary>
        /// Inline and ContentId are stored side by side as given; nothing here ties one to the
        /// other.
        /// </summary>
        public bool Inline { get; }

        public string Name { get; }
    }
}
