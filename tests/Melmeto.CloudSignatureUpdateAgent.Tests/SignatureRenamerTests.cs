/*
 * Tests the clean-up of downloaded signature names, which escapes illegal characters and then
 * numbers duplicates. When more than one address is present, each name also gets its address
 * appended before numbering. A helper builds addresses whose signatures carry only names, so
 * nothing but the names affects the result.
 */
using System;
using System.Linq;
using System.Net.Mail;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class SignatureRenamerTests
    {
        /// <summary>
        /// Each signature gets a fresh id and empty bodies and attachments; only the name matters
        /// here.
        /// </summary>
        private static ProfileAddress Address(string address, params string[] names) =>
            new ProfileAddress(new MailAddress(address), true, null,
                names.Select(n => new RenderedSignature(Guid.NewGuid(), n, new RenderedBody[0], new RenderedAttachment[0], false)).ToArray());

        private static void Rename(params ProfileAddress[] addresses)
        {
            // Both steps change the addresses' signatures in place, in this order.
            SignatureRenamer.EscapeSignatureNames(addresses);
            SignatureRenamer.RenameDuplicateSignatures(addresses);
        }

        [Fact]
        public void OneAddressKeepsItsNamesWithoutIllegalCharactersAndNumbersDuplicates()
        {
            ProfileAddress jane = Address("jane@contoso.com", "Sales/EU", "Contoso", "Contoso", "Contoso");

            Rename(jane);

            // '/' becomes '_'. The first of the repeated names keeps its name, and the later ones
            // become (2) and (3).
            Assert.Equal(new[] { "Sales_EU", "Contoso", "Contoso (2)", "Contoso (3)" }, jane.Signatures.Select(s => s.Name));
        }

        [Fact]
        public void SeveralAddressesAddTheirAddressToTheNames()
        {
            ProfileAddress jane = Address("jane@contoso.com", "Contoso");
            ProfileAddress john = Address("john@contoso.com", "Contoso", "Contoso");

            Rename(jane, john);

            // The address suffix is added first, so numbering counts duplicates within one address
            // only: the second address's pair becomes the suffixed name and the same name with
            // (2).
            Assert.Equal("Contoso (jane@contoso.com)", jane.Signatures.Single().Name);
            Assert.Equal(new[] { "Contoso (john@contoso.com)", "Contoso (john@contoso.com) (2)" }, john.Signatures.Select(s => s.Name));
        }
    }
}
