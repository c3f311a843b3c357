/*
 * Drives an installed game launcher: it finds the installation, checks that the platform can run
 * the player, loads the embedded key and bootstrap config, and then runs one update, repair or
 * player start at a time. Background work goes through LauncherSession on Task.Run, and progress
 * comes back through a direct callback into a volatile field. A 250 ms timer samples the download
 * meter for speed, starts scheduled retries and re-emits state. BuildState condenses phase,
 * message, progress and flags into a LauncherState that Emit publishes when it differs from the
 * last one. Failures become a user message plus a step-prefixed failure code, and close, restart
 * or auto-play are raised only after the running task has cleared its own state.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using DoRelease.Core;

namespace ValtaRex;

/// <summary>The UI-thread controller. One background task at a time, owned here.</summary>
internal sealed class LauncherController : IDisposable
{
    /// <summary>
    /// Width of the sliding window used for the speed estimate, in TickCount64 milliseconds.
    /// </summary>
    private const long SpeedWindowMs = 4_000;
    /// <summary>
    /// Relative path of a marker file. It is written before a self-update restart and consumed on
    /// the next start to show a one-time notice.
    /// </summary>
    private const string UpdatedMarker = "Local/Updates/launcher.updated";
    /// <summary>
    /// Single-letter step tags passed to FailureCode, so the code shown to the user records which
    /// stage failed.
    /// </summary>
    private const char StepStart = 'C';
    private const char StepCheck = 'P';
    private const char StepScan = 'S';
    private const char StepDownload = 'D';
    private const char StepFinalize = 'F';
    private const char StepLauncher = 'U';
    private const char StepVerify = 'V';
    private const char StepGame = 'G';
    /// <summary>
    /// Retry delays in seconds, indexed by attempt and capped at the last entry: attempt 0 waits 5
    /// s, and attempt 7 uses index min(7, 4) = 4, so 60 s.
    /// </summary>
    private static readonly int[] RetryDelays = [5, 10, 20, 40, 60];
    private readonly DownloadMeter _meter = new();
    /// <summary>
    /// Timestamped samples of cumulative received bytes. Only the samples inside SpeedWindowMs are
    /// kept.
    /// </summary>
    private readonly Queue<(long Time, long Bytes)> _samples = new();
    private LauncherSession? _session;
    private Uri? _catalogRoot;
    private CancellationTokenSource? _cts;
    private Task? _work;
    private PeriodicTimer? _timer;
    private LauncherPhase _phase;
    private string _message = "";
    private string? _code;
    private bool _repair, _pauseRequested, _closing, _playing, _disposed;
    private InstallProgress? _progress;
    private int _retryAttempt;
    /// <summary>
    /// Absolute TickCount64 time at which Tick starts the next automatic retry.
    /// </summary>
    private long _retryDeadline;
    private double? _speed;
    private long _installedVersion;
    private LauncherSettings _settings = LauncherSettings.Default;
    /// <summary>
    /// Last state emitted, reused by State and compared against by Emit.
    /// </summary>
    private LauncherState? _last;
    private string? _notice;
    /// <summary>
    /// Slot returned by a launcher self-update. While it is set, no new update or repair may start.
    /// </summary>
    private string? _restartSlot;

    public string? Root { get; private set; }
    public string? Slot { get; private set; }
    /// <summary>
    /// Hidden while closing, so a pending close does not also turn into a restart.
    /// </summary>
    public string? RestartSlot => _closing ? null : _restartSlot;
    public LauncherSettings Settings => _settings;
    public NewsDocument News { get; private set; } = NewsFeed.Default();
    /// <summary>
    /// Before the first Emit there is no cached state, so one is built on demand.
    /// </summary>
    public LauncherState State => _last ?? BuildState();

    /// <summary>A check, download or player start is in flight and cannot be interrupted. <see cref="_cts"/> is
    /// still there while the UI is paused, so it must not decide this.</summary>
    public bool IsBusy => _work != null || _playing;

    /// <summary>True while the player is being verified and started.</summary>
    public bool IsPlaying => _playing;

    public event Action<LauncherState>? StateChanged;
    public event Action<NewsDocument>? NewsChanged;
    public event Action? CloseRequested;
    public event Action? RestartRequested;

    /// <summary>
    /// Atomically reads and clears the notice, so each notice is handed out at most once.
    /// </summary>
    public string? TakeNotice() => Interlocked.Exchange(ref _notice, null);

    public void Start()
    {
        // The timer doubles as a started flag, which makes repeated calls no-ops. It starts before
        // any early return, so ticks keep emitting state even in the error phases.
        if (_timer != null) return;
        _message = Texts.Get("Starting");
        _timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
        _ = TickLoopAsync(_timer);
        Exception? error = null;
        try
        {
            var location = InstallationLayout.FromLauncherDirectory(AppContext.BaseDirectory);
            Root = location.Root;
            Slot = location.Slot;
            _settings = LauncherSettings.Load(Root);
            ApplySpeedLimit();
        }
        catch (Exception layoutError) when (layoutError is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Root = null;
            error = layoutError;
        }
        Version ver = Environment.OSVersion.Version;
        var x64 = WindowsCompatibility.RunsX64(RuntimeInformation.OSArchitecture, ver);
        if (!WindowsCompatibility.CanRunPlayer(OperatingSystem.IsWindows(), x64, ver))
        {
            SetPhase(LauncherPhase.Unsupported,
                Texts.Get(!x64 && RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "UnsupportedArm" : "Unsupported"));
            return;
        }
        if (Root == null)
        {
            SetPhase(LauncherPhase.Error, Texts.Get("NativeStartError"), FailureCode(StepStart, error));
            return;
        }
        if (TemporaryLocation.IsTemporary(Root))
        {
            SetPhase(LauncherPhase.ExtractRequired, Texts.Get("ExtractRequired"));
            return;
        }
        try
        {
            // A missing key or bootstrap resource means an unconfigured build. That is reported as
            // SetupRequired, not as an error.
            var key = Embedded.Read("publisher.pem");
            var boot = Embedded.Read("bootstrap.json");
            if (key == null || boot == null) { SetPhase(LauncherPhase.SetupRequired, Texts.Get("SetupRequired")); return; }
            var bootstrap = BootstrapConfig.Parse(System.Text.Encoding.UTF8.GetBytes(boot));
            if (bootstrap.Platform != "win-x64") throw new InvalidDataException("Wrong launcher platform.");
            // Only the first catalog root is kept, and it is used for the news feed.
            _catalogRoot = bootstrap.CatalogRoots[0];
            _session = new LauncherSession(Root, key, bootstrap, Slot!);
            _installedVersion = _session.InstalledVersion;
            // Runs after the session exists, so a notice about a finished launcher self-update
            // appears on the start that follows it.
            TakeUpdatedMarker();
        }
        catch (Exception startError)
        {
            var code = FailureCode(StepStart, startError);
            LauncherLog.Write(Root, startError, code);
            SetPhase(LauncherPhase.Error, Texts.Get(IsLockBusy(startError) ? "ErrorBusy" : "Error"), code);
            return;
        }
        _ = RefreshNewsAsync();
        // Every successful start goes straight into a normal update check.
        StartUpdate(repair: false);
    }

    public void Play()
    {
        if (_phase == LauncherPhase.Ready) _ = PlayAsync();
    }

    public void Pause()
    {
        // Pausing is allowed only while a cancellable update phase is running. _pauseRequested
        // stops a second click from cancelling again while the task winds down.
        if (_cts == null || _pauseRequested || _phase is not (LauncherPhase.Checking or LauncherPhase.Scanning or LauncherPhase.Downloading)) return;
        _pauseRequested = true;
        _cts.Cancel();
        SetPhase(LauncherPhase.Paused, Texts.Get("Paused"));
    }

    public void Resume()
    {
        // Resume waits until the cancelled task has finished, because StartUpdate refuses while
        // _work is set.
        if (_phase == LauncherPhase.Paused && _work == null) StartUpdate(_repair);
    }

    public void Retry()
    {
        if (_phase is not (LauncherPhase.Retrying or LauncherPhase.Error) || _work != null) return;
        // A manual retry resets the backoff, so the next network failure waits the shortest delay
        // again.
        _retryAttempt = 0;
        StartUpdate(_repair);
    }

    public void Repair()
    {
        if (CanRepair()) StartUpdate(repair: true);
    }

    public void UpdateSettings(int speedLimitMBps, bool autoPlay)
    {
        // Sanitized bounds the values before they reach the meter and are saved.
        _settings = new LauncherSettings(speedLimitMBps, autoPlay).Sanitized();
        ApplySpeedLimit();
        _settings.Save(Root!);
    }

    public bool OpenLink(string id) => id != null && NewsFeed.LinkConfig.Links.TryGetValue(id, out var url) && NewsFeed.TryOpen(url);
    public bool OpenNews(int index) => index >= 0 && index < News.News.Count && NewsFeed.TryOpen(News.News[index].Link);
    public bool OpenBanner(int index) => index >= 0 && index < News.Banners.Count && NewsFeed.TryOpen(News.Banners[index].Link);

    public void OpenFolder(string which)
    {
        // Only the two known names map to folders, and any other value is ignored.
        var rel = which switch { "screenshots" => "Screenshots", "logs" => "Local/Logs", _ => null };
        if (Root == null || rel == null) return;
        try
        {
            var path = SafePaths.Under(Root, rel);
            Directory.CreateDirectory(path);
            // Explorer gets the path as a single argument through ArgumentList, without shell
            // execution.
            var info = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            info.ArgumentList.Add(path);
            Process.Start(info)?.Dispose();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidDataException) { LauncherLog.Write(Root, error); }
    }

    /// <summary>Closing is deferred while a check, a download or a player start is in flight.</summary>
    public bool RequestClose()
    {
        // True tells the caller it may close now. Otherwise _closing is set, and CloseRequested is
        // raised once the running task ends.
        if (_work == null && !_playing) return true;
        _closing = true;
        // A player start is never cancelled. It runs to handoff or failure, and PlayAsync then
        // raises the close.
        if (!_playing) _cts?.Cancel();
        return false;
    }

    /// <summary>
    /// Repair is offered only when a session exists, nothing is running, no restart is pending and
    /// the player is not being started.
    /// </summary>
    private bool CanRepair() => _session != null && _work == null && !_playing && _restartSlot == null
        && _phase is not (LauncherPhase.Playing or LauncherPhase.Launching or LauncherPhase.VerifyingPlayer
            or LauncherPhase.Restarting);

    /// <summary>
    /// The limit is in MiB per second. Zero stays zero after Sanitized and is passed through to the
    /// meter unchanged.
    /// </summary>
    private void ApplySpeedLimit() => _meter.BytesPerSecondLimit = _settings.SpeedLimitMBps * 1024L * 1024;

    private void StartUpdate(bool repair)
    {
        // Guards keep the one-task-at-a-time rule and block new work once closing or a self-update
        // restart is pending.
        if (_session == null || _work != null || _playing || _closing || _restartSlot != null) return;
        // Progress is kept only when resuming or retrying the same mode, so the bar continues from
        // where it stopped. Switching between update and repair, or starting fresh, clears it.
        if (repair != _repair || _phase is not (LauncherPhase.Paused or LauncherPhase.Retrying)) Volatile.Write(ref _progress, null);
        _repair = repair;
        _pauseRequested = false;
        _samples.Clear();
        _speed = null;
        _cts = new CancellationTokenSource();
        SetPhase(LauncherPhase.Checking, Texts.Get("Checking"));
        // _work stays set until RunUpdateAsync's finally block runs. IsBusy, Resume and Retry rely
        // on that.
        _work = RunUpdateAsync(_session, repair, _cts.Token);
    }

    private async Task RunUpdateAsync(LauncherSession session, bool repair, CancellationToken ct)
    {
        // Holds the latest progress of this run only, so StepOf can tag a failure with the stage
        // it happened in.
        InstallProgress? last = null;
        // The callback runs on the reporting thread, not the UI thread, so both writes are
        // volatile.
        var progress = new CallbackProgress(p => { Volatile.Write(ref last, p); Volatile.Write(ref _progress, p); });
        var autoPlay = false;
        try
        {
            // Passing ct to Task.Run also cancels before the delegate starts, and that surfaces as
            // an OperationCanceledException caught below.
            var result = await Task.Run(() => repair ? session.RepairAsync(progress, ct, _meter)
                                                     : session.UpdateAsync(progress, ct, _meter), ct);
            _retryAttempt = 0;
            Volatile.Write(ref _progress, null);
            if (result.RestartRequired)
            {
                // The marker is written before the restart, so the next launcher start can report
                // the update.
                WriteUpdatedMarker();
                _restartSlot = result.Launcher.Slot;
                SetPhase(LauncherPhase.Restarting, Texts.Get("Restarting"));
                return;
            }
            _installedVersion = result.Version;
            if (repair)
            {
                SetPhase(LauncherPhase.VerifyingPlayer, Texts.Get("VerifyingPlayer"));
                // After a repair the player is verified as well. Non-cancellation errors are
                // wrapped, so HandleFailure tags them as verification failures.
                try { using var runtime = await Task.Run(() => session.VerifyPlayer(ct), ct); }
                catch (Exception e) when (e is not OperationCanceledException) { throw new PlayerVerificationException(e); }
            }
            SetPhase(LauncherPhase.Ready, Texts.Format(repair ? "RepairComplete" : "Complete", Texts.Version(result.Version)));
            // Auto-play applies only to normal updates, never to repairs.
            autoPlay = !repair && _settings.AutoPlay;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation from Pause or RequestClose lands here. When closing, the phase is left
            // as is, because the window is about to close.
            if (!_closing) SetPhase(LauncherPhase.Paused, Texts.Get("Paused"));
        }
        catch (Exception error)
        {
            // Cancellation not triggered by ct falls through to here instead.
            HandleFailure(error, StepOf(Volatile.Read(ref last)));
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            _work = null;
            // Re-read from the session even after a failure or pause, because a partial run may
            // have changed the installed version.
            _installedVersion = session.InstalledVersion;
            Emit();
        }
        // These run after the finally block, so _work is already null. PlayAsync returns early
        // while _work is set, so auto-play would do nothing before this point.
        if (_closing) CloseRequested?.Invoke();
        else if (_restartSlot != null) RestartRequested?.Invoke();
        else if (autoPlay) await PlayAsync();
    }

    private void WriteUpdatedMarker()
    {
        // Written atomically. A failed write is only logged, and then the restart simply shows no
        // notice.
        try { SafePaths.AtomicWrite(SafePaths.Under(Root!, UpdatedMarker), "1"u8); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { LauncherLog.Write(Root, error); }
    }

    private void TakeUpdatedMarker()
    {
        try
        {
            var path = SafePaths.Under(Root!, UpdatedMarker);
            // An absent marker is the normal case: the last run was not a self-update.
            if (!File.Exists(path)) return;
            File.Delete(path);
            _notice = Texts.Get("LauncherUpdated");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { LauncherLog.Write(Root, error); }
    }

    private async Task PlayAsync()
    {
        // The same guards as Play are checked again, because auto-play reaches here directly from
        // RunUpdateAsync.
        if (_session == null || _work != null || _playing || _phase != LauncherPhase.Ready) return;
        var session = _session;
        _playing = true;
        var handedOff = false;
        try
        {
            SetPhase(LauncherPhase.VerifyingPlayer, Texts.Get("VerifyingPlayer"));
            PlayerRuntime runtime;
            // Verification uses no cancellation token, so a close request cannot interrupt it. Any
            // failure is wrapped to be reported under the verify step.
            try { runtime = await Task.Run(() => session.VerifyPlayer(CancellationToken.None)); }
            catch (Exception error) { throw new PlayerVerificationException(error); }
            using (runtime)
            {
                SetPhase(LauncherPhase.Launching, Texts.Get("Launching"));
                // The GPU preference is best effort. Failure is logged and the launch goes on.
                try { GpuPreference.PreferHighPerformance(runtime.Executable); }
                catch (Exception error) when (error is UnauthorizedAccessException or System.Security.SecurityException or IOException) { LauncherLog.Write(Root, error); }
                var id = Guid.NewGuid().ToString("N");
                // A uniquely named event is created before the process starts, so the player can
                // signal it as soon as it has taken over the runtime.
                using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\DoRuntime-" + id);
                using var process = runtime.Start(id);
                try { await Task.Run(() =>
                {
                    var waited = Stopwatch.StartNew();
                    // Polls every 200 ms. The wait fails if the player exits before signalling or
                    // if three minutes pass without a signal.
                    while (!ready.WaitOne(200))
                    {
                        if (process.HasExited) throw new IOException("Player exited before runtime handoff.");
                        if (waited.Elapsed > TimeSpan.FromMinutes(3)) throw new TimeoutException("Player runtime handoff timed out.");
                    }
                    if (process.HasExited) throw new IOException("Player exited during runtime handoff.");
                }); }
                catch
                {
                    // On any handoff failure the player's whole process tree is killed and awaited
                    // before rethrowing, so no half-started player is left running.
                    if (!process.HasExited) process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync();
                    throw;
                }
            }
            SetPhase(LauncherPhase.Playing, Texts.Get("Playing"));
            // Set only after a successful handoff. The launcher then closes, leaving the player
            // running.
            handedOff = true;
        }
        catch (PlayerVerificationException error) { HandleFailure(error, StepVerify); }
        catch (Exception error)
        {
            var code = FailureCode(StepGame, error);
            LauncherLog.Write(Root, error, code);
            SetPhase(LauncherPhase.Error, Texts.Get(IsLockBusy(error) ? "ErrorBusy" : "Error"), code);
        }
        finally
        {
            _playing = false;
            Emit();
        }
        if (handedOff || _closing) CloseRequested?.Invoke();
    }

    /// <summary>Technical detail never appears in the page; the code is the user's support channel.</summary>
    private void HandleFailure(Exception e, char step)
    {
        // A verification wrapper is unwrapped, so classification and logging see the real cause,
        // while the step stays the verify step.
        var inner = e is PlayerVerificationException wrap ? wrap.InnerException! : e;
        if (e is PlayerVerificationException) step = StepVerify;
        var code = FailureCode(step, inner);
        LauncherLog.Write(Root, inner, code);
        if (inner is InsufficientDiskSpaceException disk)
        {
            SetPhase(LauncherPhase.Error, Texts.Format("ErrorDisk", Texts.Bytes(disk.RequiredBytes - disk.AvailableBytes)), code);
            return;
        }
        // The checks run in priority order, so disk and lock problems win over the player or
        // server messages. The first match decides the message.
        if (IsDiskFull(inner))
        {
            var p = Volatile.Read(ref _progress);
            // Estimates the space needed as the remaining download plus 512 MiB of headroom. For
            // example, 2,000 of 3,000 MiB downloaded gives 1,000 + 512 = 1,512 MiB.
            var needed = (p == null ? 0 : Math.Max(0, p.DownloadTotalBytes - p.DownloadedBytes)) + 512L * 1024 * 1024;
            SetPhase(LauncherPhase.Error, Texts.Format("ErrorDisk", Texts.Bytes(needed)), code);
            return;
        }
        if (IsLockBusy(inner))
        {
            SetPhase(LauncherPhase.Error, Texts.Get("ErrorBusy"), code);
            return;
        }
        if (e is PlayerVerificationException)
        {
            SetPhase(LauncherPhase.Error, Texts.Get("ErrorPlayer"), code);
            return;
        }
        // This runs before the HostDataException check, so host data that wraps missing content
        // reports ErrorServerData, not ErrorServerInvalid.
        if (IsMissingOnHost(inner))
        {
            SetPhase(LauncherPhase.Error, Texts.Get("ErrorServerData"), code);
            return;
        }
        if (inner is HostDataException)
        {
            SetPhase(LauncherPhase.Error, Texts.Get("ErrorServerInvalid"), code);
            return;
        }
        if (IsNetwork(inner))
        {
            // Schedules an automatic retry instead of an error. Tick starts it once the deadline
            // passes.
            var delay = RetryDelays[Math.Min(_retryAttempt, RetryDelays.Length - 1)];
            _retryAttempt++;
            _retryDeadline = Environment.TickCount64 + delay * 1000L;
            SetPhase(LauncherPhase.Retrying, Texts.Get("Retrying"), code);
            return;
        }
        SetPhase(LauncherPhase.Error, Texts.Get("Error"), code);
    }

    /// <summary>
    /// No progress at all means the failure happened during the initial check. Launcher-scope
    /// progress always maps to the launcher step, whatever its phase.
    /// </summary>
    private static char StepOf(InstallProgress? p) => p == null ? StepCheck
        : p.Scope == InstallScope.Launcher ? StepLauncher
        : p.Phase switch
        {
            InstallPhase.Scanning => StepScan,
            InstallPhase.Downloading => StepDownload,
            _ => StepFinalize,
        };

    /// <summary>
    /// A null exception is classified as 0.
    /// </summary>
    private static string FailureCode(char step, Exception? e) => UpdateErrors.FailureCode(step, e is null ? 0 : (int)UpdateErrors.Classify(e), e);

    /// <summary>
    /// A DownloadFailedException counts as transient unless it is also a ContentMissingException.
    /// Transfer failures are transient only when UpdateErrors says so.
    /// </summary>
    private static bool IsNetwork(Exception e) => e switch
    {
        DownloadFailedException and not ContentMissingException => true,
        ContentTransferException ct => UpdateErrors.IsTransient(ct),
        HttpRequestException or HttpIOException or TimeoutException or System.Net.Sockets.SocketException
            or TaskCanceledException => true,
        IOException { InnerException: System.Net.Sockets.SocketException or HttpRequestException } => true,
        _ => false,
    };

    /// <summary>
    /// HTTP 404, 410 and 403 all count as content missing on the host.
    /// </summary>
    private static bool IsMissingOnHost(Exception e) => e switch
    {
        HostDataException { InnerException: ContentMissingException } => true,
        ContentMissingException => true,
        ContentTransferException { Kind: TransferFailure.NotFound } => true,
        HttpRequestException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Gone or HttpStatusCode.Forbidden } => true,
        _ => false,
    };

    /// <summary>
    /// Compares the Win32 code in the low 16 bits of HResult against two fixed values.
    /// </summary>
    private static bool IsDiskFull(Exception e) => e is IOException && (e.HResult & 0xFFFF) is 112 or 39;

    private static bool IsLockBusy(Exception e) => e is IOException && (e.HResult & 0xFFFF) is 32 or 33;

    private async Task RefreshNewsAsync()
    {
        if (_catalogRoot == null) return;
        try
        {
            // A failed or empty fetch keeps the current news. Nothing is raised once the
            // controller is disposed.
            var fresh = await NewsFeed.FetchAsync(_catalogRoot, CancellationToken.None);
            if (fresh == null || _disposed) return;
            News = fresh;
            NewsChanged?.Invoke(fresh);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException or InvalidDataException) { }
    }

    /// <summary>
    /// Every phase change emits immediately, without waiting for the next tick.
    /// </summary>
    private void SetPhase(LauncherPhase phase, string message, string? code = null)
    {
        _phase = phase;
        _message = message;
        _code = code;
        Emit();
    }

    private async Task TickLoopAsync(PeriodicTimer timer)
    {
        try
        {
            while (await timer.WaitForNextTickAsync()) Tick();
        }
        catch (ObjectDisposedException) { }
    }

    private void Tick()
    {
        var now = Environment.TickCount64;
        if (_work != null)
        {
            var received = _meter.ReceivedBytes;
            _samples.Enqueue((now, received));
            while (_samples.Count > 1 && now - _samples.Peek().Time > SpeedWindowMs) _samples.Dequeue();
            var (t0, r0) = _samples.Peek();
            // Speed is updated only once the window covers at least a second, and otherwise the
            // old value is kept. For example, 0 bytes at t=0 and 4,000,000 bytes at t=2,000 give
            // 2,000,000 B/s.
            _speed = now - t0 >= 1000 ? (received - r0) * 1000.0 / (now - t0) : _speed;
        }
        // Automatic retry. StartUpdate already emits through SetPhase, so this returns without
        // emitting again.
        if (_phase == LauncherPhase.Retrying && _work == null && now >= _retryDeadline)
        {
            StartUpdate(_repair);
            return;
        }
        Emit();
    }

    private void Emit()
    {
        if (_disposed) return;
        var state = BuildState();
        // Ticks call this every 250 ms, so listeners are raised only when the built state compares
        // unequal with ==.
        if (state == _last) return;
        _last = state;
        StateChanged?.Invoke(state);
    }

    private LauncherState BuildState()
    {
        var p = Volatile.Read(ref _progress);
        var phase = _phase;
        var message = _message;
        var selfPhase = p != null && p.Scope == InstallScope.Launcher;
        // While work runs and no pause is pending, the displayed phase and message follow the
        // reported progress, not _phase.
        if (_work != null && !_pauseRequested && p != null && phase is LauncherPhase.Checking or LauncherPhase.Scanning or LauncherPhase.Downloading or LauncherPhase.Finalizing)
        {
            phase = p.Phase switch
            {
                InstallPhase.Scanning => LauncherPhase.Scanning,
                InstallPhase.Downloading => LauncherPhase.Downloading,
                _ => LauncherPhase.Finalizing,
            };
            message = (selfPhase ? Texts.Get("UpdatingLauncher")
                : p.Phase switch
                {
                    InstallPhase.Scanning => Texts.Get("Scanning"),
                    InstallPhase.Downloading => Texts.Get(_repair ? "Repairing" : "Downloading"),
                    _ => Texts.Get("Finalizing"),
                });
        }
        double? progress = null;
        if (p != null)
        {
            // Scanning shows scanned over total bytes, even while paused or retrying during a
            // scan. Downloading shows downloaded over total bytes, falling back to a file count
            // when the byte total is unknown. For example, 300 of 1,200 MiB gives 25.
            if (phase == LauncherPhase.Scanning || (p.Phase == InstallPhase.Scanning && phase is LauncherPhase.Paused or LauncherPhase.Retrying))
                progress = p.ScanTotalBytes <= 0 ? null : 100.0 * p.ScannedBytes / p.ScanTotalBytes;
            else if (phase is LauncherPhase.Downloading or LauncherPhase.Paused or LauncherPhase.Retrying)
                progress = p.DownloadTotalBytes <= 0
                    ? p.Total <= 0 ? null : 100.0 * p.Completed / p.Total
                    : 100.0 * p.DownloadedBytes / p.DownloadTotalBytes;
        }
        var speed = phase == LauncherPhase.Downloading ? _speed : null;
        // The remaining time is shown only when speed is above 1 B/s. For example, 10,000,000
        // bytes left at 2,000,000 B/s gives 5 s.
        double? seconds = speed is > 1 && p is not null
            ? Math.Max(0, p.DownloadTotalBytes - p.DownloadedBytes) / speed : null;
        // Rounded up, so 4,300 ms left shows as 5 s, and the value never goes below zero.
        int? retry = phase == LauncherPhase.Retrying
            ? (int)Math.Max(0, Math.Ceiling((_retryDeadline - Environment.TickCount64) / 1000.0)) : null;
        var target = _session?.TargetVersion ?? 0;
        var updateKind = selfPhase ? "launcher" : _repair ? "repair" : "update";
        var version = _installedVersion > 0 ? Texts.Version(_installedVersion) : null;
        var targetVersion = target > 0 ? Texts.Version(target) : null;
        // The trailing flags are can-play, can-pause, can-resume, can-retry and can-repair. Each
        // mirrors the guard of its action method.
        return new LauncherState(phase, updateKind, version, targetVersion,
            progress is { } d ? Math.Round(Math.Clamp(d, 0, 100), 2) : null,
            p?.DownloadedBytes ?? 0, p?.DownloadTotalBytes ?? 0, p?.ReusedBytes ?? 0,
            p?.ScannedBytes ?? 0, p?.ScanTotalBytes ?? 0,
            speed is { } s ? Math.Round(s) : null,
            seconds is { } secs ? Math.Round(secs) : null, retry, message,
            phase is LauncherPhase.Retrying or LauncherPhase.Error ? _code : null,
            phase == LauncherPhase.Ready && _work == null && !_playing,
            _work != null && !_pauseRequested && phase is LauncherPhase.Scanning or LauncherPhase.Downloading,
            phase == LauncherPhase.Paused && _work == null,
            phase is LauncherPhase.Retrying or LauncherPhase.Error && _work == null && _session != null,
            CanRepair());
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so Emit and the news refresh stop raising events afterwards. Disposing the
        // timer also ends TickLoopAsync.
        _disposed = true;
        _timer?.Dispose();
        try { _session?.Dispose(); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Calls the callback synchronously on the reporting thread, with no marshalling to the UI
    /// thread.
    /// </summary>
    private sealed class CallbackProgress(Action<InstallProgress> callback) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => callback(value);
    }

    /// <summary>
    /// Marks a failure that happened while verifying the player, so HandleFailure reports it under
    /// the verify step and with the player message.
    /// </summary>
    private sealed class PlayerVerificationException : Exception
    {
        public PlayerVerificationException(Exception inner) : base("Player verification failed.", inner) { }
    }
}
