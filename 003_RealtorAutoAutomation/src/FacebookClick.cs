/*
 * Serializes clicks across processes through an exclusively opened clock file holding the tick
 * stamp of the last click, waiting a random 4 to 9 second interval since that click. The extension
 * methods all route to SpacedAsync; trial actions, which do not actually click, bypass it.
 */
using Microsoft.Playwright;

namespace RealtorAuto.Automation;

static class FacebookClick
{
    /// <summary>
    /// Settable, like IntervalMilliseconds, so the clock file and the interval source can be
    /// replaced.
    /// </summary>
    internal static string ClockPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RealtorAuto", "facebook-click.clock");
    internal static Func<int> IntervalMilliseconds { get; set; } = ProductionInterval;
    /// <summary>
    /// The upper bound is exclusive, giving 4000 to 9000 ms inclusive.
    /// </summary>
    internal static int ProductionInterval()
        => Random.Shared.Next(4000, 9001);

    internal static Task ClickFacebookAsync(
        this ILocator target, LocatorClickOptions? options = null,
        CancellationToken ct = default)
        => ClickSpacedAsync(target, options, ct);

    internal static Task CheckFacebookAsync(
        this ILocator target, LocatorCheckOptions? options = null,
        CancellationToken ct = default)
        => CheckSpacedAsync(target, options, ct);

    internal static Task ClickSpacedAsync(
        this ILocator target, LocatorClickOptions? options = null,
        CancellationToken ct = default)
    {
        // Several clicks in one call would share a single spacing slot, so they are rejected.
        if (options?.ClickCount is > 1)
            throw new ArgumentException("請將多次點擊分開執行。", nameof(options));
        // Trial clicks do not touch the clock file, so they neither wait nor delay the next real
        // click.
        return options?.Trial == true
            ? target.ClickAsync(options).WaitAsync(ct)
            : SpacedAsync(() => target.ClickAsync(options), ct);
    }

    internal static Task CheckSpacedAsync(
        this ILocator target, LocatorCheckOptions? options = null,
        CancellationToken ct = default)
        => options?.Trial == true
            ? target.CheckAsync(options).WaitAsync(ct)
            : SpacedAsync(() => target.CheckAsync(options), ct);

    internal static Task UncheckSpacedAsync(this ILocator target,
        CancellationToken ct = default)
        => SpacedAsync(() => target.UncheckAsync(), ct);

    internal static async Task<T> SpacedResultAsync<T>(Func<Task<T>> action,
        CancellationToken ct)
    {
        T result = default!;
        await SpacedAsync(async () => result = await action(), ct);
        return result;
    }

    internal static async Task SpacedAsync(Func<Task> click, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClockPath)!);
        FileStream gate;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the open file act as the lock; HResult low words 32 and 33
                // are the Windows sharing and lock violations, retried every 50 ms.
                gate = new FileStream(ClockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                break;
            }
            catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33)
            {
                await Task.Delay(50, ct);
            }
        }
        using (gate)
        {
            var buffer = new byte[8];
            var interval = IntervalMilliseconds();
            // An 8-byte file holds a TickCount64 stamp. For example, a stamp of 100000, a current
            // tick of 103000 and an interval of 6000 give a 3000 ms wait.
            if (gate.Length == buffer.Length)
            {
                gate.ReadExactly(buffer);
                var previous = BitConverter.ToInt64(buffer);
                // -1 means a click started but never recorded completion, so the full interval is
                // waited. A stamp from before a reboot gives a negative elapsed, which Math.Max
                // clamps to 0, also producing a full wait.
                var elapsed = previous < 0 ? 0 : Environment.TickCount64 - previous;
                if (elapsed < interval)
                    await Task.Delay((int)(interval - Math.Max(0, elapsed)), ct);
            }
            else if (gate.Length != 0)
            {
                await Task.Delay(interval, ct);
            }
            ct.ThrowIfCancellationRequested();
            // -1 is written before clicking so a process that dies mid-click forces the next
            // caller to wait the full interval.
            Record(-1);
            try { await click(); }
            finally { Record(Environment.TickCount64); }

            void Record(long stamp)
            {
                gate.Position = 0;
                gate.Write(BitConverter.GetBytes(stamp));
                // Truncates to exactly 8 bytes, and Flush(true) writes through to disk before the
                // lock is released.
                gate.SetLength(buffer.Length);
                gate.Flush(true);
            }
        }
    }
}
