using System.Diagnostics.CodeAnalysis;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// Values are 0, 1 and 2 in declaration order. Reordering the members changes those numbers.
    /// </summary>
    internal enum BodyPosition
    {
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
        Above, // signature above the reply/forward body, typically top posting

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
        Between, // signature between the reply/forward body and the quoted email, typically bottom posting

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
        Below // existing (quoted) content at front of message
    }
}
