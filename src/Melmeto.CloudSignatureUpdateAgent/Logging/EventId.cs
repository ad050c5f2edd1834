/*
 * Event ids for the log, numbered upward from Offset, so AgentStarting is 29001 and CleanupFailure
 * is 29027.
 */
using System.Diagnostics.CodeAnalysis;

namespace Melmeto.CloudSignatureUpdateAgent.Logging
{
    [SuppressMessage("Microsoft.Naming", "CA1717:OnlyFlagsEnumsShouldHavePluralNames")]
    [SuppressMessage("Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName")]
    internal enum EventId
    {
        /// <summary>
        /// Members take consecutive values after this base, so inserting a member in the middle
        /// renumbers every later event; adding members at the end keeps existing ids unchanged.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
        Offset = 29000,
        AgentStarting,
        AgentStopped,
        UpdateStarting,
        UpdateStopped,
        GetSignaturesDownloadRetrying,
        AuthenticationSuccess,
        AuthenticationFailure,
        UnableToLoadOpenIdConfiguration,
        UnableToLocateSignatureService,
        SignatureUpdatePostponed,
        UnableToCreateWordApplication,
        AutoAuthenticationFailure,
        NotAuthenticatingOverPlainText,
        DownloadingSignatures,
        SignaturesNotFound,
        GetSignaturesAuthRetrying,
        AgentFailure,
        CacheReadFailure,
        CacheWriteFailure,
        CacheMigrationFailure,
        CacheUserMigrationFailure,
        UnableToParseEmailAddress,
        AcquiredSilentAuthToken,
        AcquiredSilentAuthTokenOnBehalf,
        CleanupStarted,
        CleanupCompleted,
        CleanupFailure
    }
}
