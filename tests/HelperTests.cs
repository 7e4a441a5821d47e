using System;
using CmnGeneral;
using CmnWebAppExt;
using Xunit;

namespace Tests
{
public class HelperTests
{
    [Fact]
    public void FormatLeavesUnknownNamesOnlyWithValidIdentifier()
    {
        // Placeholders are filled from the object's properties, and with ValidIdentifier a name
        // with no matching property, {ALL} here, is left as it is.
        Assert.Equal("SELECT {ALL} FROM T WHERE S = 2", StringEx.Format(StringEx.FormatOptions.ValidIdentifier, "SELECT {ALL} FROM {TABLE} WHERE S = {S}", new { TABLE = "T", S = 2 }));
        // Without ValidIdentifier the same unmatched name throws instead.
        Assert.Throws<FormatException>(() => StringEx.Format("SELECT {ALL} FROM {TABLE}", new { TABLE = "T" }));
    }

    [Fact]
    public void PerformWithRetryRetriesThenRethrowsTheLastFailure()
    {
        int tries = 0, reported = 0;
        TaskExtensions.RetryOptions options = new TaskExtensions.RetryOptions()
        {
            MaximumTries = 3, MaximumDelay = TimeSpan.FromMilliseconds(1), ExponentialBackoff = true, TriesBeforeBackoff = 1,
            ReportError = exc => reported++
        };

        // The first two tries fail and the third succeeds, so ReportError runs once per failed
        // try: 3 tries, 2 reports.
        TaskExtensions.PerformWithRetry(() => { if (++tries < 3) throw new Exception("try " + tries); }, options);
        Assert.Equal((3, 2), (tries, reported));

        tries = 0;
        // When every try fails, the exception that escapes is the one from the last try.
        Exception last = Assert.Throws<Exception>(() => TaskExtensions.PerformWithRetry(() => throw new Exception("try " + ++tries), options));
        Assert.Equal("try 3", last.Message);
    }

    [Fact]
    public void IsTimedOutOnlyPastASetWatchdog()
    {
        DateTime twentySecondsAgo = DateTime.UtcNow.AddSeconds(-20);
        // A watchdog of 0 seconds means none is set, so even 20 idle seconds never count as timed
        // out.
        Assert.False(new _WebApp_BackgroundTask() { WatchdogTimeoutSeconds = 0, LastActiveTime = twentySecondsAgo }.IsTimedOut);
        Assert.False(new _WebApp_BackgroundTask() { WatchdogTimeoutSeconds = 30, LastActiveTime = twentySecondsAgo }.IsTimedOut);
        Assert.True(new _WebApp_BackgroundTask() { WatchdogTimeoutSeconds = 10, LastActiveTime = twentySecondsAgo }.IsTimedOut);
    }
}
}
