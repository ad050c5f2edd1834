/*
 * Decides whether a failed attempt is retried and how long to wait.
 */
using System;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal interface IRetryStrategy
    {
        bool TryGetRetryDelay(int attempt, Exception exception, out TimeSpan delay);
    }
}
