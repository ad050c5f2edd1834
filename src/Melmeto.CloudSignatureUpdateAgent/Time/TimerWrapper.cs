namespace Melmeto.CloudSignatureUpdateAgent.Time
{
    using System.Timers;

    internal sealed class TimerWrapper : ITimer
    {
        private readonly Timer _timer = new Timer();
        private ElapsedEventHandler _elapsedEventHandler;

        public TimerWrapper()
        {
            // Subscribed only once here. StartTimer just swaps the handler, so restarting never
            // stacks Elapsed subscriptions.
            _timer.Elapsed += OnElapsed;
        }

        public object StateInfo { get; private set; }

        /// <summary>
        /// interval is in milliseconds, and the timer repeats until StopTimer is called.
        /// </summary>
        public void StartTimer(ElapsedEventHandler elapsedEventHandler, double interval, object stateInfo)
        {
            _elapsedEventHandler = elapsedEventHandler;
            StateInfo = stateInfo;
            _timer.Interval = interval;
            _timer.Start();
        }

        public void StopTimer()
        {
            _timer.Stop();
        }

        public void OnElapsed(object sender, ElapsedEventArgs e)
        {
            _elapsedEventHandler?.Invoke(sender, e);
        }
    }
}
