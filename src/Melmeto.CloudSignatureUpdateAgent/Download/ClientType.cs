/*
 * Mail client kinds, written to JSON as their member names.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// With StringEnumConverter a value is written as text, for example "MacMail", rather than as
    /// its number 2.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    internal enum ClientType
    {
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
        WindowsOutlook,

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
        MacOutlook,

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
        MacMail
    }
}
