namespace Melmeto.CloudSignatureUpdateAgent.FileSystem
{
    using System.IO;

    internal sealed class FileSystemWrapper : IFileSystem
    {
        public IDirectory Directory { get; } = new DirectoryWrapper();

        public IFile File { get; } = new FileWrapper();

        /// <summary>
        /// Copies the whole folder tree, replacing the files that are already there.
        /// </summary>
        public void CopyDirectory(string sourceDirectory, string destinationDirectory)
        {
            string[] files = System.IO.Directory.GetFiles(sourceDirectory);
            System.IO.Directory.CreateDirectory(destinationDirectory);
            foreach (string file in files)
            {
                string destination = Path.Combine(destinationDirectory, Path.GetFileName(file));
                // File.Copy with overwrite fails on a read-only destination, so its attributes are
                // reset first.
                if (System.IO.File.Exists(destination))
                {
                    System.IO.File.SetAttributes(destination, FileAttributes.Normal);
                }

                System.IO.File.Copy(file, destination, true);
            }

            // Files and folders that exist only in the destination are left in place; nothing is
            // deleted.
            foreach (string directory in System.IO.Directory.GetDirectories(sourceDirectory))
            {
                CopyDirectory(directory, Path.Combine(destinationDirectory, Path.GetFileName(directory)));
            }
        }
    }
}
