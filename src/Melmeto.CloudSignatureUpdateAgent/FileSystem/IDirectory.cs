/*
 * Directory operations behind an interface, so code such as ProtectedFileCache can work without
 * touching the real disk.
 */
using System.Collections.Generic;
using System.IO;

namespace Melmeto.CloudSignatureUpdateAgent.FileSystem
{
    internal interface IDirectory
    {
        void CreateDirectory(string path);
        void Delete(string path, bool recursive);
        IReadOnlyCollection<string> GetDirectories(string path);
        IReadOnlyCollection<string> GetFiles(string path);
        IReadOnlyCollection<string> GetFiles(string path, string searchPattern, SearchOption searchOption);
        bool Exists(string directory);
    }
}
