/*
 * Reads and writes mail-signature settings in the current user's registry through the injected
 * IRegistry. Key paths are built from the major version that GetOutlookVersion parses from the
 * Outlook.Application CurVer ProgID. Common defaults sit in the version's MailSettings key, the
 * roaming toggle and its backup in the Setup key, and per-account defaults in account subkeys
 * found by Account Name under a profile's details key. GetOutlookProfiles builds the
 * OutlookProfile objects whose RegistryPath the per-account getters, setters and clears take back.
 * Duplicate values are separate copies stored next to the originals, and nothing is cached between
 * calls.
 */
#region

using Melmeto.CloudSignatureUpdateAgent.Registry;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.Win32;

#endregion

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal sealed class OutlookRegistryEditor : IOutlookRegistryEditor
    {
        #region constants
        
        /// <summary>
        /// {0} is the major version from GetOutlookVersion, so version 16 uses the 16.0 key. The
        /// General, Setup and Profiles formats below follow the same pattern.
        /// </summary>
        private const string CommonMailSettingsFormat = @"Software\Microsoft\Office\{0}.0\Common\MailSettings";
        private const string CommonNewSignatureKey = @"NewSignature";
        private const string CommonReplySignatureKey = @"ReplySignature";
        private const string DefaultSignaturesDirectoryName = @"Signatures";
        /// <summary>
        /// Each duplicate name is the matching original value name with DuplicatePrefix in front,
        /// and it is stored in the same key as that original.
        /// </summary>
        private const string DuplicateNewSignatureKey = @"Melmeto.Duplicate.NewSignature";
        private const string DuplicatePrefix = @"Melmeto.Duplicate.";
        private const string DuplicateReplySignatureKey = @"Melmeto.Duplicate.ReplySignature";
        private const string DuplicateProfileNewSignatureKey = @"Melmeto.Duplicate.New Signature";

        private const string DuplicateProfileReplySignatureKey =
            @"Melmeto.Duplicate.Reply-Forward Signature";

        private const string OfficeGeneralKeyFormat = @"Software\Microsoft\Office\{0}.0\Common\General";
        /// <summary>
        /// GetProfilePaths uses this fixed path for versions below OutlookVersion2013 (15) and the
        /// version-specific format for 15 and up.
        /// </summary>
        private const string Outlook2010ProfilesKeyPath = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles";
        private const string Outlook2013ProfilesKeyPathFormat = @"Software\Microsoft\Office\{0}.0\Outlook\Profiles";
        /// <summary>
        /// The backup value sits in the same Setup key as the value it shadows, but it is read and
        /// written independently.
        /// </summary>
        private const string OutlookDisableRoamingSignaturesBackupRegistryKey = @"Melmeto.Backup.DisableRoamingSignaturesTemporaryToggle";
        private const string OutlookDisableRoamingSignaturesRegistryKey = @"DisableRoamingSignaturesTemporaryToggle";
        private const string OutlookSetupRegistryPath = @"Software\Microsoft\Office\{0}.0\Outlook\Setup";
        private const int OutlookVersion2013 = 15;
        private const string OutlookVersionKeyPath = @"\Outlook.Application\CurVer";
        /// <summary>
        /// Appended to each profile path. Account subkeys are enumerated under it, and the
        /// resulting path becomes OutlookProfile.RegistryPath.
        /// </summary>
        private const string ProfileDetailsKey = @"9375CFF0413111d3B88A00104B2A6676";
        private const string ProfileNewSignatureKey = @"New Signature";
        private const string ProfileReplySignatureKey = @"Reply-Forward Signature";
        #endregion
        #region Constructors

        public OutlookRegistryEditor(IRegistry registry)
        {
            _registry = registry;
        }

        #endregion

        #region Static methods

        /// <summary>
        /// With an int NextAccountID, account subkeys are probed by index as eight-digit lowercase
        /// hex, from 1 up to but excluding that value. NextAccountID 4 tries 00000001, 00000002 and
        /// 00000003 and skips missing ones. Otherwise every subkey is opened. Keys are yielded
        /// undisposed, and the consumer owns each one.
        /// </summary>
        private static IEnumerable<IRegistryKey> EnumerateAccountKeys(IRegistryKey profileKey, bool writable)
        {
            if (profileKey.GetValue(@"NextAccountID") is int nextAccountID)
            {
                for (int i = 1; i < nextAccountID; i++)
                {
                    IRegistryKey accountKey = profileKey.OpenSubKey(i.ToString(@"x8"), writable);
                    if (accountKey != null)
                    {
                        yield return accountKey;
                    }
                }
            }
            else
            {
                // can't find the account in the same place as existing code, look through all names
                foreach (string subKeyName in profileKey.GetSubKeyNames())
                {
                    IRegistryKey accountKey = profileKey.OpenSubKey(subKeyName, writable);
                    if (accountKey != null)
                    {
                        yield return accountKey;
                    }
                }
            }
        }

        /// <summary>
        /// Each account key is disposed right after its Account Name is read. Accounts with no name
        /// or an empty name are skipped.
        /// </summary>
        private static IEnumerable<string> EnumerateAccountNames(IRegistryKey profileKey)
        {
            foreach (IRegistryKey accountKey in EnumerateAccountKeys(profileKey, false))
            {
                string accountName;
                using (accountKey)
                {
                    accountName = GetString(accountKey, @"Account Name");
                }
                if (!string.IsNullOrEmpty(accountName))
                {
                    yield return accountName;
                }
            }
        }

        /// <summary>
        /// Returns null instead of an exception for any text MailAddress rejects, null and empty
        /// included.
        /// </summary>
        private static MailAddress GetMailAddress(string address)
        {
            try
            {
                return new MailAddress(address);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Binary values are decoded as UTF-16LE and cut at the first NUL, so the bytes of "a"
        /// followed by two zero bytes give "a". String values pass through, and any other type
        /// yields null.
        /// </summary>
        private static string GetString(IRegistryKey key, string name)
        {
            // we may have to handle null-termination ourselves
            object value = key.GetValue(name);
            if (value is byte[] bytes)
            {
                string str = Encoding.Unicode.GetString(bytes);
                int nullTerm = str.IndexOf('\0');
                if (nullTerm < 0)
                {
                    return str;
                }
                return str.Substring(0, nullTerm);
            }
            return value as string;
        }
        #endregion
        #region IOutlookRegistryEditor methods

        /// <summary>
        /// Scans every direct subkey of the profile root, not only the details key, and yields each
        /// non-empty 001f6641 value. No deduplication happens here, and a missing profile key
        /// yields nothing.
        /// </summary>
        private IEnumerable<string> EnumerateAdditionalMailboxes(string profilePath)
        {
            using (IRegistryKey profile = _registry.CurrentUser.OpenSubKey(profilePath, false))
            {
                if (profile == null)
                {
                    yield break;
                }
                foreach (string accountName in profile.GetSubKeyNames())
                {
                    using (IRegistryKey account = profile.OpenSubKey(accountName, false))
                    {
                        if (account == null)
                        {
                            continue;
                        }
                        string emailAddress = GetString(account, @"001f6641");
                        if (!string.IsNullOrEmpty(emailAddress))
                        {
                            Match smtpMatch = SmtpColonRegex.Match(emailAddress);
                            if (smtpMatch.Success)
                            {
                                yield return smtpMatch.Groups[1].Value;
                            }
                            else
                            {
                                yield return emailAddress;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first account whose Account Name equals profileName exactly, case included,
        /// and disposes every key that does not match; the caller disposes the one returned. It
        /// returns null when the profile or account is missing, which makes the per-account getters
        /// return null and the setters and clears do nothing.
        /// </summary>
        private IRegistryKey GetAccountKey(string profilePath, string profileName, bool writable)
        {
            using (IRegistryKey profileKey = _registry.CurrentUser.OpenSubKey(profilePath, false))
            {
                if (profileKey != null)
                {
                    foreach (IRegistryKey accountKey in EnumerateAccountKeys(profileKey, writable))
                    {
                        if (string.Equals(GetString(accountKey, @"Account Name"), profileName))
                        {
                            return accountKey;
                        }
                        accountKey.Dispose();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves the version again on each call. Returns null when the MailSettings key or the
        /// value is missing.
        /// </summary>
        private object GetCommonMailSettingsValue(string name)
        {
            int outlookVersion = GetOutlookVersion();
            using (IRegistryKey key = OpenCommonMailSettingsKey(outlookVersion, false))
            {
                return key?.GetValue(name);
            }
        }

        /// <summary>
        /// GetSubKeyNames runs before the key is disposed, so only the path formatting is deferred.
        /// Each result is the profiles path, a backslash and the profile name. A missing profiles
        /// key gives an empty sequence.
        /// </summary>
        private IEnumerable<string> GetProfilePaths(int outlookVersion)
        {
            string profilesKeyPath = (outlookVersion < OutlookVersion2013)
                ? Outlook2010ProfilesKeyPath
                : string.Format(Outlook2013ProfilesKeyPathFormat, outlookVersion);
            using (IRegistryKey key = _registry.CurrentUser.OpenSubKey(profilesKeyPath, false))
            {
                return key?.GetSubKeyNames().Select(n => $@"{profilesKeyPath}\{n}")
                       ?? Enumerable.Empty<string>();
            }
        }

        private IRegistryKey OpenCommonMailSettingsKey(int outlookVersion, bool writable)
        {
            return _registry.CurrentUser.OpenSubKey(
                string.Format(CommonMailSettingsFormat, outlookVersion), writable);
        }

        /// <summary>
        /// Opens the existing MailSettings key and skips the write when it is absent. Unlike the
        /// Setup properties, this never creates the key.
        /// </summary>
        private void SetCommonMailSettingsValue(string name, object value)
        {
            int outlookVersion = GetOutlookVersion();
            using (IRegistryKey key = OpenCommonMailSettingsKey(outlookVersion, true))
            {
                key?.SetValue(name, value);
            }
        }

        /// <summary>
        /// Reads the default value of Outlook.Application\CurVer under ClassesRoot, such as
        /// Outlook.Application.16, and returns 16. A missing key, an empty value and a non-matching
        /// value each throw OutlookNotInstalledException with its own message. Nothing is cached,
        /// so every caller repeats this lookup.
        /// </summary>
        public int GetOutlookVersion()
        {
            using (IRegistryKey versionKey = _registry.ClassesRoot.OpenSubKey(OutlookVersionKeyPath, false))
            {
                if (versionKey == null)
                {
                    throw new OutlookNotInstalledException(Properties.Resources
                        .OutlookVersionRegistryKeyDoesNotExist);
                }
                string progId = versionKey.GetValue(null) as string;
                if (string.IsNullOrEmpty(progId))
                {
                    throw new OutlookNotInstalledException(Properties.Resources
                        .OutlookVersionRegistryKeyHasNoValue);
                }
                Match match = VersionNumberRegex.Match(progId);
                if (!match.Success)
                {
                    throw new OutlookNotInstalledException(string.Format(
                        Properties.Resources.OutlookVersionRegistryKeyHasInvalidValue, progId));
                }
                return int.Parse(match.Groups[1].Value);
            }
        }

        /// <summary>
        /// The result is the ApplicationData folder, then the fixed subfolder in the code, then the
        /// General key's Signatures value when it is non-empty. Otherwise the literal Signatures is
        /// used, and a missing General key also falls back to it. A value of MySigs ends the path
        /// in MySigs.
        /// </summary>
        public string GetSignaturesDirectory()
        {
            // try to determine signature directory path from registry
            int outlookVersion = GetOutlookVersion();
            using (IRegistryKey key = _registry.CurrentUser.OpenSubKey(string.Format(OfficeGeneralKeyFormat,
                outlookVersion), false))
            {
                var signaturesDirectoryName = key?.GetValue(DefaultSignaturesDirectoryName) as string;
                string directoryName = !string.IsNullOrEmpty(signaturesDirectoryName)
                    ? signaturesDirectoryName
                    : DefaultSignaturesDirectoryName;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Microsoft", directoryName);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The common getters return null for a missing key or a non-string value. The setters
        /// write only when MailSettings already exists.
        /// </summary>
        public string CommonNewSignature
        {
            get { return GetCommonMailSettingsValue(CommonNewSignatureKey) as string; }
            set { SetCommonMailSettingsValue(CommonNewSignatureKey, value); }
        }

        public string CommonReplySignature
        {
            get { return GetCommonMailSettingsValue(CommonReplySignatureKey) as string; }
            set { SetCommonMailSettingsValue(CommonReplySignatureKey, value); }
        }

        /// <summary>
        /// The getter returns null when the Setup key or the value is missing or not a DWORD. The
        /// setter creates the Setup key if needed, writes a DWORD for a value and deletes the value
        /// for null.
        /// </summary>
        public int? DisableRoamingSignatures
        {
            get
            {
                int outlookVersion = GetOutlookVersion();
                using (IRegistryKey key = _registry.CurrentUser.OpenSubKey(string.Format(OutlookSetupRegistryPath,
                    outlookVersion), false))
                {
                    return key?.GetValue(OutlookDisableRoamingSignaturesRegistryKey) as int?;
                }
            }
            set
            {
                int outlookVersion = GetOutlookVersion();
                using (IRegistryKey key =
                    _registry.CurrentUser.CreateSubKey(string.Format(OutlookSetupRegistryPath, outlookVersion)))
                {
                    if (value != null)
                    {
                        // Written explicitly as a DWORD so the getter's int? cast reads it back.
                        key?.SetValue(OutlookDisableRoamingSignaturesRegistryKey, value.Value, RegistryValueKind.DWord);
                    }
                    else
                    {
                        key?.DeleteValue(OutlookDisableRoamingSignaturesRegistryKey);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same access rules as DisableRoamingSignatures, under its own value name in
        /// the same Setup key.
        /// </summary>
        public int? DisableRoamingSignaturesBackup
        {
            get
            {
                int outlookVersion = GetOutlookVersion();
                using (IRegistryKey key = _registry.CurrentUser.OpenSubKey(string.Format(OutlookSetupRegistryPath,
                    outlookVersion), false))
                {
                    return key?.GetValue(OutlookDisableRoamingSignaturesBackupRegistryKey) as int?;
                }
            }
            set
            {
                int outlookVersion = GetOutlookVersion();
                using (IRegistryKey key =
                    _registry.CurrentUser.CreateSubKey(string.Format(OutlookSetupRegistryPath, outlookVersion)))
                {
                    if (value != null)
                    {
                        key?.SetValue(OutlookDisableRoamingSignaturesBackupRegistryKey, value.Value,
                            RegistryValueKind.DWord);
                    }
                    else
                    {
                        key?.DeleteValue(OutlookDisableRoamingSignaturesBackupRegistryKey);
                    }
                }
            }
        }

        /// <summary>
        /// Duplicate common values share the MailSettings key and the access rules of
        /// CommonNewSignature and CommonReplySignature.
        /// </summary>
        public string DuplicateCommonNewSignature
        {
            get { return GetCommonMailSettingsValue(DuplicateNewSignatureKey) as string; }
            set { SetCommonMailSettingsValue(DuplicateNewSignatureKey, value); }
        }

        public string DuplicateCommonReplySignature
        {
            get { return GetCommonMailSettingsValue(DuplicateReplySignatureKey) as string; }
            set { SetCommonMailSettingsValue(DuplicateReplySignatureKey, value); }
        }

        /// <summary>
        /// Deletes both original values only when MailSettings exists. The duplicate values are
        /// left in place.
        /// </summary>
        public void ClearCommonMailSettings()
        {
            int outlookVersion = GetOutlookVersion();
            using (IRegistryKey key = OpenCommonMailSettingsKey(outlookVersion, true))
            {
                if (key != null)
                {
                    key.DeleteValue(CommonNewSignatureKey);
                    key.DeleteValue(CommonReplySignatureKey);
                }
            }
        }

        /// <summary>
        /// Mirror of ClearCommonMailSettings for the duplicate values; the originals stay.
        /// </summary>
        public void ClearDuplicateCommonMailSettings()
        {
            int outlookVersion = GetOutlookVersion();
            using (var key = OpenCommonMailSettingsKey(outlookVersion, true))
            {
                if (key != null)
                {
                    key.DeleteValue(DuplicateNewSignatureKey);
                    key.DeleteValue(DuplicateReplySignatureKey);
                }
            }
        }

        /// <summary>
        /// An iterator: nothing runs until enumeration starts, not even GetOutlookVersion, so its
        /// OutlookNotInstalledException surfaces on the first MoveNext. One profile is yielded per
        /// profile subkey that has at least one address MailAddress accepts.
        /// </summary>
        public IEnumerable<OutlookProfile> GetOutlookProfiles(bool includeAdditionalMailboxes)
        {
            int outlookVersion = GetOutlookVersion();
            foreach (string rootPath in GetProfilePaths(outlookVersion))
            {
                // case-insensitive dictionary to track email addresses
                Dictionary<string, bool> addresses = new Dictionary<string, bool>(
                    StringComparer.OrdinalIgnoreCase);

                string accountsKeyPath = rootPath + @"\" + ProfileDetailsKey;
                using (IRegistryKey key = _registry.CurrentUser.OpenSubKey(accountsKeyPath, false))
                {
                    if (key != null)
                    {
                        foreach (string accountName in EnumerateAccountNames(key))
                        {
                            // account names are generally considered more authoritative,
                            // add them first
                            if (!addresses.ContainsKey(accountName))
                            {
                                addresses.Add(accountName, true);
                            }
                        }
                    }
                }

                // Check profile for additional mailboxes 
                if (includeAdditionalMailboxes)
                {
                    // Additional mailboxes come from the whole profile root, not the details key.
                    // They are added as non-primary only when no account name has matched already.
                    foreach (string userAddress in EnumerateAdditionalMailboxes(rootPath))
                    {
                        if (!addresses.ContainsKey(userAddress))
                        {
                            addresses.Add(userAddress, false);
                        }
                    }
                }

                List<ProfileAddress> profileAddresses = new List<ProfileAddress>();
                foreach (KeyValuePair<string, bool> pair in addresses)
                {
                    // pre-emptively try to convert to MailAddress
                    MailAddress mailAddress = GetMailAddress(pair.Key);
                    if (mailAddress != null)
                    {
                        bool isPrimary = pair.Value;
                        profileAddresses.Add(new ProfileAddress(mailAddress, isPrimary, null, null));
                    }
                }
                // Profiles left with no usable address are not yielded.
                if (profileAddresses.Count > 0)
                {
                    // The details key path, not the profile root, becomes RegistryPath, which
                    // GetAccountKey opens to find accounts.
                    yield return new OutlookProfile(profileAddresses, accountsKeyPath);
                }
            }
        }

        /// <summary>
        /// Looks the account up by matching address.Address against Account Name. An address with
        /// no matching account, such as an additional mailbox, reads as null.
        /// </summary>
        public string GetProfileNewSignature(OutlookProfile profile, MailAddress address)
        {
            using (IRegistryKey key = GetAccountKey(profile.RegistryPath, address.Address, false))
            {
                return key?.GetValue(ProfileNewSignatureKey) as string;
            }
        }

        public string GetProfileReplySignature(OutlookProfile profile, MailAddress address)
        {
            using (IRegistryKey key = GetAccountKey(profile.RegistryPath, address.Address, false))
            {
                return key?.GetValue(ProfileReplySignatureKey) as string;
            }
        }

        /// <summary>
        /// The per-account setters write into the matching account key and do nothing when no
        /// account matches.
        /// </summary>
        public void SetProfileNewSignature(OutlookProfile profile, MailAddress address, string defaultNew)
        {
            using (IRegistryKey key = GetAccountKey(profile.RegistryPath, address.Address, true))
            {
                key?.SetValue(ProfileNewSignatureKey, defaultNew);
            }
        }

        public void SetProfileReplySignature(OutlookProfile profile, MailAddress address, string defaultReply)
        {
            using (IRegistryKey key = GetAccountKey(profile.RegistryPath, address.Address, true))
            {
                key?.SetValue(ProfileReplySignatureKey, defaultReply);
            }
        }

        /// <summary>
        /// Duplicate per-account values live in the same account key as New Signature and
        /// Reply-Forward Signature.
        /// </summary>
        public string GetDuplicateProfileNewSignature(OutlookProfile profile, MailAddress address)
        {
            using (IRegistryKey key = GetAccountKey(profile.RegistryPath, address.Address, false))
            {
                return key?.GetValue(DuplicateProfileNewSignatureKey) as string;
            }
        }

        public string GetDuplicateProfileReplySignature(OutlookProfile profile, MailAddress address)
        {
            using (IRegistryKey key = GetAccountKey(profile.RegistryPath, address.Address, false))
            {
                return key?.GetValue(DuplicateProfileReplySignatureKey) as string;
            }
        }

        public void SetDuplicateProfileNewSignature(OutlookProfile profile, MailAddress address, string defaultNew)
        {
            using (IRegistryKey key = GetAccountKey(profile.RegistryPath, address.Address, true))
            {
                key?.SetValue(DuplicateProfileNewSignatureKey, defaultNew);
            }
        }

        public void SetDuplicateProfileReplySignature(OutlookProfile profile, MailAddress address, string defaultReply)
        {
            using (IRegistryKey key = GetAccountKey(profile.RegistryPath, address.Address, true))
            {
                key?.SetValue(DuplicateProfileReplySignatureKey, defaultReply);
            }
        }

        /// <summary>
        /// Removes only the duplicate value and does nothing when no account matches.
        /// </summary>
        public void ClearDuplicateProfileNewSignature(OutlookProfile profile, MailAddress address)
        {
            using (IRegistryKey key = GetAccountKey(profile.RegistryPath, address.Address, true))
            {
                key?.DeleteValue(DuplicateProfileNewSignatureKey);
            }
        }

        public void ClearDuplicateProfileReplySignature(OutlookProfile profile, MailAddress address)
        {
            using (IRegistryKey key = GetAccountKey(profile.RegistryPath, address.Address, true))
            {
                key?.DeleteValue(DuplicateProfileReplySignatureKey);
            }
        }
        /// <summary>
        /// Group 1 holds everything after the SMTP: prefix.
        /// </summary>
        private static readonly Regex SmtpColonRegex = new Regex(@"^SMTP\:(.+)\0?");
        /// <summary>
        /// Anchored at both ends, so only a ProgID ending in digits, such as
        /// Outlook.Application.16, matches.
        /// </summary>
        private static readonly Regex VersionNumberRegex = new Regex(@"^Outlook\.Application\.(\d+)$");

        #endregion
        /// <summary>
        /// Source of the CurrentUser and ClassesRoot roots for every lookup.
        /// </summary>
        private readonly IRegistry _registry;
    }
}
