/*
 * Reports whether Outlook is running and its process id.
 */
namespace Melmeto.CloudSignatureUpdateAgent
{
    internal interface IOutlookProcess
    {
        bool IsRunning { get; }
        int? OutlookProcessId { get; }

    }
}
