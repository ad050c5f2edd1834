namespace Melmeto.CloudSignatureUpdateAgent
{
    /// <summary>
    /// ISignatureWriter extends this, so writers can also back up and restore signatures.
    /// </summary>
    internal interface IBackup
    {
        // Returns True if a current signature version is saved
        bool IsBackedUp { get; }

        // Backup signatures if they exist
        void Backup();

        // Restore signatures to the most recent backup
        void Restore();
    }
}
