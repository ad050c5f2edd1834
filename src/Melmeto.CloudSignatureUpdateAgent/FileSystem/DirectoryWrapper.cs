namespace Melmeto.CloudSignatureUpdateAgent.FileSystem
{
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Passes every call straight to System.IO.Directory, so its exceptions reach the caller
    /// unchanged.
    /// </summary>
    internal sealed class DirectoryWrapper : IDirectory
    {
        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public void Delete(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }

        public bool Exists(string directory)
        {
            return Directory.Exists(directory);
        }

        /// <summary>
        /// Returns full paths of the immediate subdirectories only; nothing is searched
        /// recursively.
        /// </summary>
        public IReadOnlyCollection<string> GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public IReadOnlyCollection<string> GetFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        public IReadOnlyCollection<string> GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(path, searchPattern, searchOption);
        }
    }
}
