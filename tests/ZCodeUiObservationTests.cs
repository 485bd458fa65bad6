/*
 * Checks ZCodeUiObservationPolicy and ZCodeUiObservationRetryBudget, which decide whether a failed
 * UI observation is retried. Only COM exceptions with listed HResults count as transient. The
 * budget caps both consecutive and total retries, refuses a time earlier than an accepted one, and
 * refuses times from its deadline on. InspectVerifiedWindows filters windows through delegates
 * supplied by the caller.
 */
using System.Runtime.InteropServices;

namespace VideoToObsidian.Setup.Tests;

public sealed class ZCodeUiObservationTests
{
    /// <summary>
    /// Its HResult is among the ones listed as transient below.
    /// </summary>
    private static readonly Exception Transient = new COMException("busy", unchecked((int)0x8001010A));

    [Fact]
    public void AllowsThreeRetriesInARowAndSixInAll()
    {
        var budget = new ZCodeUiObservationRetryBudget(TimeSpan.FromSeconds(60));
        var results = new List<bool>();
        // Attempts 1-3 pass and attempt 4 fails as the fourth in a row. Successes after attempts 4
        // and 6 reset that count, so 5-7 pass and bring the total to six; 8 and 9 then fail.
        for (var i = 1; i <= 9; i++)
        {
            results.Add(budget.TryRetry(Transient, TimeSpan.FromSeconds(i)));
            if (i is 4 or 6) budget.ObservationSucceeded();
        }

        Assert.Equal([true, true, true, false, true, true, true, false, false], results);
    }

    [Fact]
    public void RefusesAPermanentErrorAnEarlierTimeAndTheDeadline()
    {
        var budget = new ZCodeUiObservationRetryBudget(TimeSpan.FromSeconds(60));

        Assert.False(budget.TryRetry(new InvalidOperationException(), TimeSpan.FromSeconds(1)));
        Assert.True(budget.TryRetry(Transient, TimeSpan.FromSeconds(5)));
        // A time earlier than the accepted 5 s is refused, and 60 s equals the deadline. 59 s is
        // then accepted, so the refused 60 s call left no later reference time.
        Assert.False(budget.TryRetry(Transient, TimeSpan.FromSeconds(4)));
        Assert.False(budget.TryRetry(Transient, TimeSpan.FromSeconds(60)));
        Assert.True(budget.TryRetry(Transient, TimeSpan.FromSeconds(59)));
    }

    [Fact]
    public void OnlyListedComFailuresAreTransient()
    {
        foreach (var hresult in new[] { 0x80010001, 0x80010108, 0x8001010A, 0x80040201, 0x800706BA, 0x80131505 })
        {
            Assert.True(ZCodeUiObservationPolicy.IsTransientObservationFailure(new COMException("", unchecked((int)hresult))));
        }
        // Other COM HResults and exceptions that are not COM exceptions are not transient.
        Assert.False(ZCodeUiObservationPolicy.IsTransientObservationFailure(new COMException("", unchecked((int)0x80004005))));
        Assert.False(ZCodeUiObservationPolicy.IsTransientObservationFailure(new TimeoutException()));
    }

    private sealed record Window(int Id, bool Visible, int Pid, string Class, bool Presentable = true);

    [Fact]
    public void KeepsOnlyVerifiedWindowsInOrder()
    {
        // Windows 1 and 7 are kept. Window 2 is hidden, 3 has process id 0, 4 belongs to an
        // unverified process, 5 has an unlisted class, and 6 yields null from the inspector.
        var windows = new[]
        {
            new Window(1, true, 10, "#32770"),
            new Window(2, false, 10, "Chrome_WidgetWin_1"),
            new Window(3, true, 0, "Chrome_WidgetWin_1"),
            new Window(4, true, 11, "Chrome_WidgetWin_1"),
            new Window(5, true, 10, "Notepad"),
            new Window(6, true, 10, "Chrome_WidgetWin_1", Presentable: false),
            new Window(7, true, 10, "Chrome_WidgetWin_1")
        };
        var asked = new List<int>();

        var kept = ZCodeUiObservationPolicy.InspectVerifiedWindows(windows, w => w.Visible, w => w.Pid,
            pid => { asked.Add(pid); return pid == 10; }, w => w.Class,
            (w, pid, cls) => w.Presentable ? $"{w.Id}:{pid}:{cls}" : null);

        Assert.Equal(["1:10:#32770", "7:10:Chrome_WidgetWin_1"], kept);
        // A window with process id 0 is dropped before the process check is called.
        Assert.DoesNotContain(0, asked);
    }
}
