using System;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Properties;
using Melmeto.CloudSignatureUpdateAgent.Time;

namespace Melmeto.CloudSignatureUpdateAgent
{
    /// <summary>
    /// Ties together all dependencies until the desired results are observable.
    /// </summary>
    internal sealed class SignatureUpdateAgent
    {
        private readonly IEventLog _log;
        private readonly ITimeProvider _time;
        private readonly ISignatureUpdater _updater;

        /// <summary>
        /// Creates a new object.
        /// </summary>
        /// <param name="updater">Does the signature updates.</param>
        /// <param name="log">Logs events to the Windows Event Log.</param>
        /// <param name="time">Something to cause the retry delay.</param>
        public SignatureUpdateAgent(ISignatureUpdater updater, IEventLog log, ITimeProvider time)
        {
            _updater = updater;
            _log = log;
            _time = time;
        }

        /// <summary>
        /// Runs the main agent.
        /// </summary>
        /// <param name="cancel">To be cancelled from another thread to close the agent.</param>
        /// <returns>An object to observe the operation's status.</returns>
        public async Task RunAsync(CancellationToken cancel)
        {
            _log.WriteEntry(EventId.AgentStarting, LogLevel.Information, Resources.AgentStarting);
            try
            {
                while (!cancel.IsCancellationRequested)
                {
                    var delay = await _updater.UpdateSignaturesAsync(cancel).ConfigureAwait(false);
                    await _time.DelayAsync(delay, cancel).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                _log.WriteEntry(EventId.AgentStopped, LogLevel.Error, e, Resources.AgentStopped);
                throw;
            }

            _log.WriteEntry(EventId.AgentStopped, LogLevel.Information, Resources.AgentStopped);
        }
    }
}
