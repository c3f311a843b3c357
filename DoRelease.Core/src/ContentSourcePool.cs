namespace DoRelease.Core;

/// <summary>Tuning of the cross-host scheduler. All values are self-imposed and overridable.</summary>
public sealed class SourcePoolOptions
{
    /// <summary>Consecutive retryable failures before a host enters cooldown.</summary>
    public int FailuresBeforeCooldown { get; set; } = 3;

    /// <summary>First cooldown duration.</summary>
    public TimeSpan Cooldown { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Upper bound for the doubling cooldown and server-requested waits.</summary>
    public TimeSpan MaxCooldown { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Decay window of the throughput average. No baked-in link speed.</summary>
    public TimeSpan ThroughputWindow { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>Clock of the scheduler. Defaults to <see cref="TransferClock.Monotonic"/>.</summary>
    public TransferClock Clock { get; set; } = TransferClock.Monotonic;
}

/// <summary>One content host in a <see cref="ContentSourcePool"/>. The name is a display label only, not a security identity.</summary>
public sealed class ContentSource
{
    /// <summary>
    /// All mutable fields below are read and written only under the pool's Gate; the public
    /// properties take the same lock.
    /// </summary>
    private readonly ContentSourcePool _pool;
    internal double ThroughputValue;
    internal bool MeasuredValue;
    internal int InFlightValue;
    internal int Failures;
    internal int CooldownLevel;
    /// <summary>
    /// Measured on the pool clock; TimeSpan.Zero means no cooldown.
    /// </summary>
    internal TimeSpan CooldownUntil;
    /// <summary>
    /// True when the cooldown came from a server-requested wait, which placement never overrides
    /// and a later success does not clear early.
    /// </summary>
    internal bool HardCooldown;
    /// <summary>
    /// Set on every cooldown entry and cleared by a success; while set, a single failure restarts
    /// the cooldown and only one transfer at a time is placed on the host.
    /// </summary>
    internal bool Probation;
    internal TransferFailure Disabled;
    /// <summary>
    /// Archives this host answered NotFound for; created lazily, so null means none.
    /// </summary>
    internal HashSet<string> Missing;

    internal ContentSource(ContentSourcePool pool, int index, IContentTransport transport)
    {
        _pool = pool;
        Index = index;
        Transport = transport;
        Name = transport.Name;
    }

    public int Index { get; }
    public IContentTransport Transport { get; }
    public string Name { get; }
    public double Throughput { get { lock (_pool.Gate) return ThroughputValue; } }
    public bool IsMeasured { get { lock (_pool.Gate) return MeasuredValue; } }
    public int InFlight { get { lock (_pool.Gate) return InFlightValue; } }
    public int ConsecutiveFailures { get { lock (_pool.Gate) return Failures; } }
    public TransferFailure DisabledReason { get { lock (_pool.Gate) return Disabled; } }
    public bool OnProbation { get { lock (_pool.Gate) return Probation; } }

    public TimeSpan CooldownRemaining
    {
        get { lock (_pool.Gate) { var left = CooldownUntil - _pool.Clock.Now; return left > TimeSpan.Zero ? left : TimeSpan.Zero; } }
    }

    /// <summary>True when this host already answered NotFound for the archive.</summary>
    public bool IsArchiveMissing(string archivePath) { lock (_pool.Gate) return Missing != null && Missing.Contains(archivePath); }

    internal bool IsCooling(TimeSpan now) { return CooldownUntil > now; }

    /// <summary>
    /// A host on probation already carrying a transfer counts as busy even after its cooldown ends,
    /// so one probe at a time tests it.
    /// </summary>
    internal bool IsProbeBusy(TimeSpan now) { return Probation && InFlightValue > 0 && !IsCooling(now); }
}

/// <summary>Placement decision: a source, or a wait duration / final reason when none is usable.</summary>
public readonly struct SourcePick
{
    internal SourcePick(ContentSource source, TimeSpan retryIn, TransferFailure exhausted)
    {
        Source = source;
        RetryIn = retryIn;
        ExhaustedReason = exhausted;
    }

    public ContentSource Source { get; }

    /// <summary>Time until a cooling host is usable; <see cref="TimeSpan.Zero"/> when <see cref="Source"/> is set.</summary>
    public TimeSpan RetryIn { get; }

    /// <summary>Final reason once every host is exhausted; <see cref="TransferFailure.None"/> otherwise.</summary>
    public TransferFailure ExhaustedReason { get; }

    /// <summary>
    /// A pick carrying only a RetryIn is neither a source nor exhausted; callers wait and ask
    /// again.
    /// </summary>
    public bool Exhausted { get { return Source == null && ExhaustedReason != TransferFailure.None; } }
}

/// <summary>
/// Cross-host scheduler: available bandwidth divided by in-flight work (equal shares while nothing is measured),
/// with ordinary-burst cooldowns and measured-reoptimization probation. Lives past transfer sessions, so every
/// download sharing it uses one aggregate load model.
/// </summary>
public sealed class ContentSourcePool
{
    /// <summary>Hard ceiling of the protocol contract.</summary>
    public const int MaxSources = 32;

    private readonly ContentSource[] _sources;
    private readonly int _failuresBeforeCooldown;
    private readonly TimeSpan _cooldown;
    private readonly TimeSpan _maxCooldown;
    private readonly double _windowSeconds;
    internal readonly object Gate = new object();

    /// <summary>Wraps one transport per content host. Two gates: 1-<see cref="MaxSources"/> distinct transports.</summary>
    public ContentSourcePool(IReadOnlyList<IContentTransport> transports, SourcePoolOptions options = null)
    {
        if (transports == null) throw new ArgumentNullException("transports");
        // The count must stay within 1 to MaxSources, matching the message text.
        if (transports.Count == 0 || transports.Count > MaxSources)
            throw new ArgumentException("1-32 content sources required.", "transports");

        var o = options ?? new SourcePoolOptions();
        if (o.FailuresBeforeCooldown < 1 || o.Cooldown <= TimeSpan.Zero || o.MaxCooldown < o.Cooldown ||
            o.ThroughputWindow <= TimeSpan.Zero || o.Clock == null)
            throw new ArgumentOutOfRangeException("options");

        _failuresBeforeCooldown = o.FailuresBeforeCooldown;
        _cooldown = o.Cooldown;
        _maxCooldown = o.MaxCooldown;
        _windowSeconds = o.ThroughputWindow.TotalSeconds;
        Clock = o.Clock;

        _sources = new ContentSource[transports.Count];
        for (int i = 0; i < _sources.Length; i++)
        {
            var transport = transports[i];
            if (transport == null) throw new ArgumentException("Null transport.", "transports");
            // Duplicates are found by reference, so two distinct transports for the same host are
            // both accepted.
            for (int j = 0; j < i; j++)
                if (ReferenceEquals(_sources[j].Transport, transport)) throw new ArgumentException("Duplicate transport.", "transports");
            _sources[i] = new ContentSource(this, i, transport);
        }
        Sources = Array.AsReadOnly(_sources);
    }

    /// <summary>All sources in configuration order.</summary>
    public IReadOnlyList<ContentSource> Sources { get; }

    /// <summary>Clock of the scheduler.</summary>
    public TransferClock Clock { get; }

    /// <summary>Synchronous placement. See <see cref="SourcePick"/>.</summary>
    public SourcePick TryAcquire(string archivePath, ContentSource avoid = null) => TryAcquire(archivePath, avoid, null);

    /// <summary>As above, also passing over each source in <paramref name="passOver"/> while another is usable.</summary>
    internal SourcePick TryAcquire(string archivePath, ContentSource avoid, IReadOnlySet<ContentSource> passOver)
    {
        if (archivePath == null) throw new ArgumentNullException("archivePath");
        lock (Gate)
        {
            var now = Clock.Now;
            // Baseline for links never measured: the best known peer. No host, no baked-in rate.
            double known = 0;
            // Disabled hosts are left out so a dead fast link does not inflate the baseline for
            // unmeasured peers.
            foreach (var s in _sources)
                if (s.MeasuredValue && s.Disabled == TransferFailure.None && s.ThroughputValue > known) known = s.ThroughputValue;
            if (known <= 0) known = 1; // no measurement anywhere yet: equal shares.

            ContentSource bestIdle = null, bestAvoid = null, expiredCool = null;
            int bestIdleMeasured = -1, bestAvoidMeasured = -1;
            double bestIdleCapacity = 0, bestAvoidCapacity = 0;
            var soonestUnblock = TimeSpan.MaxValue;
            int eligible = 0;
            var firstFailure = TransferFailure.None;

            foreach (var s in _sources)
            {
                if (s.Disabled != TransferFailure.None)
                {
                    if (firstFailure == TransferFailure.None) firstFailure = s.Disabled;
                    continue;
                }
                // Counted as eligible so that when every host lacks the file the result is
                // NotFound and not a disabling reason.
                if (s.Missing != null && s.Missing.Contains(archivePath)) { eligible++; continue; }

                // Hard cooldowns are never borrowed early; they only set the time to wait.
                if (s.IsCooling(now) && s.HardCooldown)
                {
                    if (s.CooldownUntil < soonestUnblock) soonestUnblock = s.CooldownUntil;
                    continue;
                }
                // Soft-cooling or busy probation hosts are kept as a last resort, preferring the
                // one whose cooldown ends first.
                if (s.IsCooling(now) || s.IsProbeBusy(now))
                {
                    if (expiredCool == null || s.CooldownUntil < expiredCool.CooldownUntil) expiredCool = s;
                    continue;
                }

                // An idle never-measured host outranks every measured one, so each host gets
                // measured once before bandwidth decides.
                int measuredScore = s.MeasuredValue || s.InFlightValue != 0 ? 0 : 1;
                // Example: 10 MB/s with 1 transfer in flight scores 5 MB/s, the share a new
                // request would see.
                double capacity = s.MeasuredValue
                    ? s.ThroughputValue / (s.InFlightValue + 1) // division: the share this link would still see.
                    : s.InFlightValue == 0 ? known : 0;          // never measured and idle: equal shares with the peers.

                if (measuredScore > bestIdleMeasured || (measuredScore == bestIdleMeasured && capacity > bestIdleCapacity))
                {
                    bestIdle = s;
                    bestIdleMeasured = measuredScore;
                    bestIdleCapacity = capacity;
                }
                // A second best that skips the avoided source, so a retry moves to another host
                // whenever one exists.
                if (!ReferenceEquals(s, avoid) && passOver?.Contains(s) != true &&
                    (measuredScore > bestAvoidMeasured || (measuredScore == bestAvoidMeasured && capacity > bestAvoidCapacity)))
                {
                    bestAvoid = s;
                    bestAvoidMeasured = measuredScore;
                    bestAvoidCapacity = capacity;
                }
            }

            // Order matters: a non-avoided host first, then the avoided one, and a soft-cooling
            // host only when no other is usable.
            var pick = bestAvoid ?? bestIdle ?? expiredCool;
            if (pick != null)
            {
                // The slot is reserved inside the lock; each successful pick must be paired with
                // exactly one Release.
                pick.InFlightValue++;
                return new SourcePick(pick, TimeSpan.Zero, TransferFailure.None);
            }
            // Only hard cooldowns can produce a wait; the caller sleeps until the earliest one
            // ends.
            if (soonestUnblock != TimeSpan.MaxValue)
                return new SourcePick(null, soonestUnblock - now, TransferFailure.None);

            // With no disabled host the only remaining cause is missing content, so NotFound is
            // reported.
            var exhausted = eligible == _sources.Length || firstFailure == TransferFailure.None
                ? TransferFailure.NotFound
                : firstFailure;
            return new SourcePick(null, TimeSpan.Zero, exhausted);
        }
    }

    /// <summary>Blocking placement until a source is usable or every source is exhausted.</summary>
    public Task<SourcePick> AcquireAsync(string archivePath, ContentSource avoid, CancellationToken cancellationToken) =>
        AcquireAsync(archivePath, avoid, null, cancellationToken);

    internal async Task<SourcePick> AcquireAsync(string archivePath, ContentSource avoid, IReadOnlySet<ContentSource> passOver, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pick = TryAcquire(archivePath, avoid, passOver);
            if (pick.Source != null || pick.Exhausted) return pick;
            // A zero RetryIn cannot occur here because only a positive remaining hard cooldown
            // yields a waiting pick.
            await Task.Delay(pick.RetryIn, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Ends a fetch attempt. <paramref name="retryAfter"/> is the server-requested duration, clamped to the configured maximum.</summary>
    public void Release(ContentSource source, string archivePath, long bytes, TimeSpan elapsed, TransferFailure failure, TimeSpan? retryAfter = null)
    {
        if (source == null) throw new ArgumentNullException("source");
        lock (Gate)
        {
            var now = Clock.Now;
            // Balances the increment made by TryAcquire, whatever the outcome.
            source.InFlightValue--;
            // Partial bytes of a failed attempt still update the throughput estimate.
            if (bytes > 0 && elapsed > TimeSpan.Zero) Measure(source, bytes, elapsed.TotalSeconds);

            switch (failure)
            {
                case TransferFailure.None:
                    source.Failures = 0;
                    source.CooldownLevel = 0;
                    source.Probation = false;
                    // A server-placed penalty holds past successes handed out while it began.
                    if (source.HardCooldown && source.IsCooling(now)) break;
                    source.CooldownUntil = TimeSpan.Zero;
                    source.HardCooldown = false;
                    break;
                case TransferFailure.NotFound:
                    if (source.Missing == null) source.Missing = new HashSet<string>(StringComparer.Ordinal);
                    source.Missing.Add(archivePath);
                    break;
                // Cancellation says nothing about the host, so neither failures nor throughput
                // state change beyond the measurement.
                case TransferFailure.Cancelled:
                    break;
                default:
                    source.Failures++;
                    if (retryAfter is TimeSpan ra && ra > TimeSpan.Zero)
                    {
                        // A server wait is capped at MaxCooldown and never shortens an existing
                        // longer hard cooldown.
                        EnterCooldown(source, now, ra < _maxCooldown ? ra : _maxCooldown, true);
                    }
                    else if (!source.IsCooling(now) && (source.Probation || source.Failures >= _failuresBeforeCooldown))
                    {
                        EnterCooldown(source, now, NextCooldown(source), false);
                    }
                    break;
            }
        }
    }

    /// <summary>True when another source is usable for <paramref name="archivePath"/> — distinguishes a stall on <paramref name="exclude"/> from "content not on any source".</summary>
    public bool HasAlternative(string archivePath, ContentSource exclude)
    {
        lock (Gate)
        {
            var now = Clock.Now;
            foreach (var s in _sources)
            {
                if (ReferenceEquals(s, exclude)) continue;
                if (s.Disabled != TransferFailure.None || s.IsCooling(now) || s.IsProbeBusy(now)) continue;
                if (s.Missing == null || !s.Missing.Contains(archivePath)) return true;
            }
            return false;
        }
    }

    /// <summary>Removes a transport from every later placement (abort semantics).</summary>
    public void Disable(ContentSource source, TransferFailure reason)
    {
        if (source == null) throw new ArgumentNullException("source");
        if (reason == TransferFailure.None) throw new ArgumentOutOfRangeException("reason");
        // The first reason sticks; later calls do not overwrite it.
        lock (Gate) if (source.Disabled == TransferFailure.None) source.Disabled = reason;
    }

    private void Measure(ContentSource source, long bytes, double seconds)
    {
        double measuredNow = bytes / seconds;
        if (!source.MeasuredValue)
        {
            source.ThroughputValue = measuredNow;
            source.MeasuredValue = true;
            return;
        }
        // Time-weighted exponential average: with an 8 s window, a 2 s sample weighs 1 - e^-0.25,
        // about 0.22, and an 8 s sample about 0.63.
        double weight = 1 - Math.Exp(-seconds / _windowSeconds);
        source.ThroughputValue += weight * (measuredNow - source.ThroughputValue);
    }

    private TimeSpan NextCooldown(ContentSource source)
    {
        long ticks = _cooldown.Ticks;
        // Doubles per level and stops at the cap before ticks can overflow: 30 s, 60 s, 120 s, 240
        // s, then 300 s.
        for (int i = 0; i < source.CooldownLevel && ticks < _maxCooldown.Ticks; i++) ticks *= 2;
        source.CooldownLevel++;
        return ticks >= _maxCooldown.Ticks ? _maxCooldown : TimeSpan.FromTicks(ticks);
    }

    private static void EnterCooldown(ContentSource source, TimeSpan now, TimeSpan duration, bool hard)
    {
        var until = now + duration;
        // A shorter server wait never cuts short an ongoing cooldown.
        if (hard && source.IsCooling(now) && source.CooldownUntil > until) until = source.CooldownUntil;
        source.CooldownUntil = until;
        source.HardCooldown = hard;
        source.Probation = true;
        // Failures restart at zero so after cooldown the probation rule, not the count, decides
        // the next cooldown.
        source.Failures = 0;
    }
}
