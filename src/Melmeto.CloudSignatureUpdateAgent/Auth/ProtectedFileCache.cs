/*
 * Keeps the identity client's serialized token cache in a file under a given directory, encrypted
 * with Windows data protection for the current user. LoadCache first copies a legacy cache file to
 * the current name when only the legacy file exists, then reads and decrypts the current file.
 * SaveCache encrypts and writes only to the current name. Read, write and migration failures are
 * logged as errors and swallowed, so callers get a null load or a failed save instead of an
 * exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Melmeto.CloudSignatureUpdateAgent.FileSystem;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using EventId = Melmeto.CloudSignatureUpdateAgent.Logging.EventId;
using Resources = Melmeto.CloudSignatureUpdateAgent.Properties.Resources;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal sealed class ProtectedFileCache
        : ITokenStore
    {
        private const string AdalCacheFile = "TokenCache.dat";
        private const string MsalCacheFile = "TokenCache.msal.dat";
        private readonly IFileSystem _fileSystem;
        private readonly IEventLog _log;
        private readonly string _path;

        public ProtectedFileCache(IFileSystem fileSystem, string path, IEventLog log)
        {
            _fileSystem = fileSystem;
            _path = path;
            _log = log;
        }

        public void SaveCache(byte[] data)
        {
            try
            {
                _fileSystem.Directory.CreateDirectory(_path);
                byte[] encrypted = Encrypt(data);
                _fileSystem.File.WriteAllBytes(Path.Combine(_path, MsalCacheFile), encrypted);
            }
            catch (Exception ex)
            {
                _log.WriteEntry(
                    EventId.CacheWriteFailure, 
                    LogLevel.Error,
                    ex,
                    Resources.CacheWriteFailure);
            }
        }

        /// <summary>
        /// Set on every LoadCache, and true only when the current file already existed, so it is
        /// false on a run that migrates a legacy file.
        /// </summary>
        public bool IsMsal { get; set; }

        private static byte[] Decrypt(byte[] bytes)
        {
            // With CurrentUser scope only the same Windows user can decrypt, so a file protected
            // for another user fails here and LoadCache returns null.
            return ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
        }

        private static byte[] Encrypt(byte[] bytes)
        {
            return ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        }

        // MSAL
        public byte[] LoadCache()
        {
            byte[] cache = null;
            
            // Migration runs before the existence check so that a copied legacy file is read on
            // the same call.
            MigrateAdal();

            if (_fileSystem.File.Exists(Path.Combine(_path, MsalCacheFile)))
            {
                try
                {
                    cache = Decrypt(_fileSystem.File.ReadAllBytes(Path.Combine(_path, MsalCacheFile)));
                }
                catch (Exception ex)
                {
                    _log.WriteEntry(
                        EventId.CacheReadFailure, 
                        LogLevel.Error,
                        ex,
                        Resources.CacheReadFailure);
                }
            }

            return cache;
        }
     
        // ADAL
        private void MigrateAdal()
        {
            try
            {
                IsMsal = _fileSystem.File.Exists(Path.Combine(_path, MsalCacheFile));

                if (!IsMsal && _fileSystem.File.Exists(Path.Combine(_path, AdalCacheFile)))
                {
                    // The copy is byte for byte, so the legacy file must already be in the format
                    // Decrypt expects; the legacy file is kept.
                    _fileSystem.File.Copy(Path.Combine(_path, AdalCacheFile), Path.Combine(_path, MsalCacheFile));
                }
            }
            catch (Exception ex)
            {
                _log.WriteEntry(
                    EventId.CacheMigrationFailure, 
                    LogLevel.Error,
                    ex,
                    Resources.CacheMigrationFailure);
            }
        }
    }
}
