/*
 * Finds processes named OUTLOOK in the current process's session, so other sessions are ignored.
 * Each property queries the process list afresh, so two reads can disagree. The ID is that of the
 * first match, or null.
 */
#region

using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

#endregion

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal sealed class OutlookProcess : IOutlookProcess
    {
        private static IEnumerable<Process> GetOutlookProcesses()
        {
            int currentSessionID = Process.GetCurrentProcess().SessionId;
            return Process.GetProcessesByName(@"OUTLOOK")
                .Where(p => p.SessionId == currentSessionID);
        }

        #region Properties

        public bool IsRunning => GetOutlookProcesses().Any();

        public int? OutlookProcessId => GetOutlookProcesses().FirstOrDefault()?.Id;

        #endregion
    }
}
