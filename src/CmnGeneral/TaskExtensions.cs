using System;
using System.Threading;

namespace CmnGeneral
{
public static class TaskExtensions
{
    public class RetryOptions
    {
        public TimeSpan          MaximumDelay { get; set; } = TimeSpan.MaxValue;
        public int               MaximumTries { get; set; } = 1;

        public bool              ExponentialBackoff { get; set; }
        public int               TriesBeforeBackoff { get; set; }

        public Action<Exception> ReportError { get; set; }
    }

    /// <summary>
    /// Runs the action until it succeeds or MaximumTries have failed; the last failure is rethrown.
    /// The wait between tries starts at one second and, with ExponentialBackoff, doubles after
    /// each try past TriesBeforeBackoff, capped by MaximumDelay.
    /// </summary>
    public static void PerformWithRetry(Action action, RetryOptions options)
    {
        TimeSpan delay = TimeSpan.FromSeconds(1);
        for (int tries = 1; ; tries++)
        {
            try
            {
                action();
                return;
            } catch (Exception exc)
            {
                options.ReportError?.Invoke(exc);
                if (tries >= options.MaximumTries) throw;
            }

            Thread.Sleep(delay < options.MaximumDelay ? delay : options.MaximumDelay);
            if (options.ExponentialBackoff && tries >= options.TriesBeforeBackoff) delay += delay;
        }
    }
}
}
