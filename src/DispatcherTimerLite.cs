/*
 * Invokes a callback on the creating thread's WPF dispatcher every given number of milliseconds,
 * from construction until Stop is called.
 */
using System;
using System.Windows.Threading;

namespace Wind
{
    /// <summary>
    /// Tiny wrapper around the WPF DispatcherTimer that starts ticking at once.
    /// </summary>
    internal class DispatcherTimerLite
    {
        private readonly DispatcherTimer timer;

        public DispatcherTimerLite(int ms, Action tick)
        {
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            timer.Tick += (s, e) => tick();
            // Starting here means callers need no separate start call; the first tick arrives one
            // interval after construction.
            timer.Start();
        }

        public void Stop() => timer.Stop();
    }
}
