using System.Diagnostics;

namespace Garvirio.Updater.Core;

/// <summary>
/// Rolling throughput estimate shown while files download, so a large client
/// does not just sit on a percentage with no sense of how long it will take.
/// Sampled at 4 Hz over the last 5 s, which smooths bursts and stalls.
/// </summary>
public sealed class SpeedMeter
{
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private readonly Queue<(double t, long bytes)> _samples = new();
    private double _lastSample = -1;

    public void Add(long totalBytes)
    {
        var t = _sw.Elapsed.TotalSeconds;
        // Calls closer than 0.25 s apart are dropped, which caps sampling at 4 Hz however often
        // progress reports arrive.
        if (t - _lastSample < 0.25) return;
        _lastSample = t;
        _samples.Enqueue((t, totalBytes));
        while (_samples.Count > 2 && t - _samples.Peek().t > 5) _samples.Dequeue();
    }

    public double BytesPerSecond
    {
        get
        {
            if (_samples.Count < 2) return 0;
            var (t0, b0) = _samples.Peek();
            var (t1, b1) = _samples.Last();
            // The rate is taken from the oldest to the newest sample. For example, 10 MB gained
            // over 4 s gives 2.5 MB/s. A falling byte count, such as after a restart, is clamped
            // to 0.
            return t1 > t0 ? Math.Max(0, (b1 - b0) / (t1 - t0)) : 0;
        }
    }

    /// <summary>Empty until there is enough history, so the first seconds do
    /// not flash a wildly wrong ETA.</summary>
    public string Describe(long remaining)
    {
        var bps = BytesPerSecond;
        if (bps <= 0) return "";
        // For example, 300 MB remaining at 2 MB/s gives 150 s, shown as "~3 min" because minutes
        // are rounded up.
        var eta = TimeSpan.FromSeconds(Math.Max(0, remaining) / bps);
        var left = eta.TotalHours >= 1 ? $"~{(int)eta.TotalHours} h {eta.Minutes} min"
                 : eta.TotalMinutes >= 1 ? $"~{(int)Math.Ceiling(eta.TotalMinutes)} min"
                 : $"~{Math.Max(1, (int)eta.TotalSeconds)} s";
        return "  ·  " + UpdateEngine.Fmt((long)bps) + "/s  ·  " + left;
    }
}
