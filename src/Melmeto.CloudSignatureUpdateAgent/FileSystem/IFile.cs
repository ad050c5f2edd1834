/*
 * File operations behind an interface; ProtectedFileCache uses Exists, Copy, ReadAllBytes and
 * WriteAllBytes from it.
 */
using System.IO;

namespace Melmeto.CloudSignatureUpdateAgent.FileSystem
{
    internal interface IFile
    {
        Stream Create(string path, int bufferSize, FileOptions options);
        void Delete(string path);
        void Copy(string sourcePath, string destinationPath);
        bool Exists(string path);
        Stream OpenRead(string path, int bufferSize, FileOptions options);
        byte[] ReadAllBytes(string path);
        void SetAttributes(string path, FileAttributes fileAttributes);
        void WriteAllBytes(string path, byte[] bytes);
    }
}
