/*
 * A message-only exception type that GetOutlookVersion throws when the installed version cannot be
 * read.
 */
#region

using System;

#endregion

namespace Melmeto.CloudSignatureUpdateAgent
{
    [Serializable]
    internal sealed class OutlookNotInstalledException : Exception
    {
        public OutlookNotInstalledException(string message)
            : base(message) { }
    }
}
