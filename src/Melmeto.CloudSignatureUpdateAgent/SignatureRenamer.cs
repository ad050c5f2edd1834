using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Melmeto.CloudSignatureUpdateAgent
{
    /// <summary>
    /// Renames <see cref="RenderedSignature"/> objects with names that are illegal for file names or conflict with other signatures.
    /// </summary>
    internal static class SignatureRenamer
    {
        /// <summary>
        /// Escapes the signature names in the sequence <paramref name="addressSignatures"/> where necessary to avoid conflicts in file system or file naming.
        /// </summary>
        /// <param name="addressSignatures">The signatures in each mailbox.</param>
        internal static void EscapeSignatureNames(IReadOnlyCollection<ProfileAddress> addressSignatures)
        {
            foreach (ProfileAddress address in addressSignatures)
            {
                foreach (RenderedSignature signature in address.Signatures)
                {
                    string originalName = signature.Name;
                    string escapedName = SignatureWriter.EscapeFileName(originalName);
                    if (escapedName != originalName)
                    {
                        signature.Name = escapedName;
                        Trace.TraceInformation("Signature '{0}' was renamed to '{1}' to avoid illegal characters on the path.", originalName, signature.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the signature names in the sequence <paramref name="addressSignatures"/> for conflicts using the most efficient method and renames them to avoid any conflicts.
        /// </summary>
        /// <param name="addressSignatures">The signatures in each mailbox.</param>
        internal static void RenameDuplicateSignatures(IReadOnlyCollection<ProfileAddress> addressSignatures)
        {
            bool addAddresses = addressSignatures.Count > 1;
            var names = new HashSet<string>();
            foreach (ProfileAddress address in addressSignatures)
            {
                foreach (RenderedSignature signature in address.Signatures)
                {
                    string originalName = signature.Name;
                    string name = addAddresses
                        ? $"{signature.Name} ({address.Address})"
                        : signature.Name;

                    signature.Name = CheckForDuplicates(names, name);
                    if (signature.Name != originalName)
                    {
                        Trace.TraceInformation("Signature '{0}' was renamed to '{1}' to avoid conflicting with another signature.", originalName, signature.Name);
                    }
                }
            }
        }

        private static string CheckForDuplicates(HashSet<string> names, string originalName)
        {
            string name = originalName;
            int counter = 2;
            while (names.Contains(name))
            {
                name = $"{originalName} ({counter})";
                counter++;
            }

            names.Add(name);
            return name;
        }
    }
}
