/*
 * Two wrappers around MailAddress construction that log a warning through the optional IEventLog
 * when the text does not parse; a null logger just skips logging. ParseMailAddress then rethrows
 * with a bare throw, which keeps the original exception and stack. TryParseMailAddress reports
 * failure as false with a null address.
 */
#region

using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Properties;

using System;
using System.Net.Mail;

#endregion

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal static class MailAddressParser
    {
        #region internal methods

        public static MailAddress ParseMailAddress(string address, IEventLog logger)
        {
            try
            {
                return new MailAddress(address);
            }
            catch (Exception ex)
            {
                logger?.WriteEntry(
                    EventId.UnableToParseEmailAddress, LogLevel.Warning,
                    ex, string.Format(Resources.UnableToParseEmailAddress, address));
                throw;
            }
        }

        public static bool TryParseMailAddress(string address, IEventLog logger, out MailAddress mailAddress)
        {
            try
            {
                // Null or empty input also lands in the catch, since the MailAddress constructor
                // throws for it.
                mailAddress = new MailAddress(address);
                return true;
            }
            catch (Exception ex)
            {
                logger?.WriteEntry(
                    EventId.UnableToParseEmailAddress, LogLevel.Warning,
                    ex, string.Format(Resources.UnableToParseEmailAddress, address));
                mailAddress = null;
                return false;
            }
        }

        #endregion
    }
}
