/*
 * Moves the token cache file from one root folder to another, creating the target folder if needed
 * and tracing, not throwing, any failure.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal sealed class UserData
    {
        private const string TokenCacheFileName = "TokenCache.dat";

        internal static void MigrateUserData(string sourceRootPath, string destinationRootPath)
        {
            try
            {
                string source = Path.Combine(sourceRootPath, TokenCacheFileName);
                string destination = Path.Combine(GetTokenCacheFilePath(destinationRootPath), TokenCacheFileName);

                // File.Move needs the target folder to exist, otherwise it throws
                // DirectoryNotFoundException.
                string dir = Path.GetDirectoryName(destination);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                MigrateFile(source, destination);
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("Failed to migrate data files from temp area. {0}", e));
            }
        }

        /// <summary>
        /// Returns the path unchanged, so the cache lands directly in the destination root.
        /// </summary>
        internal static string GetTokenCacheFilePath(string baseDirectory)
        {
            return baseDirectory;
        }

        private static void MigrateFile(string source, string destination)
        {
            // An existing destination is never overwritten; the source then stays where it is.
            if (File.Exists(source) && !File.Exists(destination))
            {
                Trace.WriteLine("Migrating " + source + " to " + destination);
                File.Move(source, destination);
            }
        }
    }
}
