namespace Melmeto.CloudSignatureUpdateAgent.FileSystem
{
    using System.IO;

    internal sealed class FileWrapper : IFile
    {
        /// <summary>
        /// Never overwrites; this throws if the destination already exists.
        /// </summary>
        public void Copy(string sourcePath, string destinationPath)
        {
            File.Copy(sourcePath, destinationPath);
        }

        /// <summary>
        /// An existing file at this path is truncated, not appended to.
        /// </summary>
        public Stream Create(string path, int bufferSize, FileOptions options)
        {
            return File.Create(path, bufferSize, options);
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }

        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// FileShare.Read lets other readers open the file at the same time but blocks writers
        /// until the stream is disposed.
        /// </summary>
        public Stream OpenRead(string path, int bufferSize, FileOptions options)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, options);
        }

        public byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public void SetAttributes(string path, FileAttributes fileAttributes)
        {
            File.SetAttributes(path, fileAttributes);
        }

        public void WriteAllBytes(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
        }
    }
}
