/*
 * Names of Word's default signatures for new messages and replies.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal interface IEmailSignature
    {
        string NewMessageSignature { get; set; }
        string ReplyMessageSignature { get; set; }
    }
}
