/*
 * Checks the per-address report: one line for each address added with AddRange, in that order,
 * with its status, its downloaded count and the error message when there is one.
 */
using System;
using System.IO;
using System.Net.Mail;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class StatsTests
    {
        [Fact]
        public void TheReportHasALineForEachAddressWithItsStatusCountAndError()
        {
            var stats = new Stats();
            MailAddress jane = new MailAddress("jane@contoso.com"), john = new MailAddress("john@contoso.com");
            stats.AddRange(new[] { jane, john });

            stats.SetDownloadedCount(jane, 2);
            stats.SetStatus(jane, AddressStatus.SavedToDisk);
            // SetError sets the status to Error and keeps the exception's message for the report.
            stats.SetError(john, new IOException("The disk is full."));
            // An address never added with AddRange does not appear in the report.
            stats.SetStatus(new MailAddress("bob@contoso.com"), AddressStatus.SavedToDisk);

            // The second address's count was never set, so it reports 0.
            Assert.Equal(
                "Address: jane@contoso.com Status: SavedToDisk, Downloaded 2 signatures." + Environment.NewLine +
                "Address: john@contoso.com Status: Error, Downloaded 0 signatures. Error: The disk is full." + Environment.NewLine,
                stats.Report);
        }
    }
}
