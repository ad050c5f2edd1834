/*
 * Timer that calls a handler after each interval and keeps a state object that callers can read
 * back.
 */
using System.Timers;

namespace Melmeto.CloudSignatureUpdateAgent.Time
{
    internal interface ITimer
    {
        object StateInfo { get; }
        void StartTimer(ElapsedEventHandler elapsedEventHandler, double interval, object stateInfo);
        void StopTimer();
        void OnElapsed(object sender, ElapsedEventArgs e);
    }
}
