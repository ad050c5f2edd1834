/*
 * Groups the file and directory abstractions and adds copying of a directory.
 */
namespace Melmeto.CloudSignatureUpdateAgent.FileSystem
{
    internal interface IFileSystem
    {
        IDirectory Directory { get; }
        IFile File { get; }

        void CopyDirectory(string sourceDirectory, string destinationDirectory);
    }
}
