using System.Diagnostics;

namespace DoRelease.Core;

/// <summary>Time source of the transfer scheduler: a span since an arbitrary start, never moved by wall-clock changes.</summary>
public abstract class TransferClock
{
    /// <summary>Time elapsed since the clock's start.</summary>
    public abstract TimeSpan Now { get; }

    /// <summary>Stopwatch-based clock of the process.</summary>
    public static TransferClock Monotonic { get; } = new StopwatchClock();

    private sealed class StopwatchClock : TransferClock
    {
        private readonly long _start = Stopwatch.GetTimestamp();

        public override TimeSpan Now => Stopwatch.GetElapsedTime(_start);
    }
}
