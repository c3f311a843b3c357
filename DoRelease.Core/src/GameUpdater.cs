/*
 * Runs a game host's release updates against one store root. Construction validates the options
 * and fixes the platform, channel, key and catalog roots. PrepareAsync fetches and verifies the
 * signed catalog (falling back to the last committed catalog when offline), rejects rollbacks and
 * identity changes, then builds an UpdatePlan held in _plan. Only that exact plan instance can
 * then be consumed, by ExecuteAsync for data or StageAppAsync for an app package. Enter/Exit keep
 * operations exclusive through _busy, while Activity and LastTelemetry stay readable from other
 * threads. Transports are cached per root URI and shared by the catalog sources and the content
 * pool until Dispose.
 */
using System.Security.Cryptography;
using DoRelease.Http;
using DoRelease.Trust;

namespace DoRelease.Core;

/// <summary>
/// The runtime entry point a game host links. Facade over catalog trust, rollout policy, active
/// release selection, and the range-downloader file install. One instance per store root; each
/// prepare call reloads the logical catalog.
/// </summary>
public sealed class GameUpdater : IDisposable
{
    /// <summary>
    /// Relative to the store root; resolved through SafePaths.Under by both AppendLog and LogFile.
    /// </summary>
    public const string LogPath = "Local/Logs/download.log";

    private readonly string _root;
    private readonly string _platform;
    private readonly string _channel;
    /// <summary>
    /// Catalog versions below this fail refresh even when the signature verifies.
    /// </summary>
    private readonly long _minimumCatalogVersion;
    /// <summary>
    /// Release floor; a target below it yields only an app plan or a ReleaseBelowMinimumException.
    /// </summary>
    private readonly long _minimumReleaseVersion;
    private readonly RSA _key;
    private readonly Uri[] _catalogRoots;
    private readonly Func<Uri, IContentTransport> _factory;
    private readonly RangeDownloaderOptions _download;
    private readonly SourcePoolOptions _sourceOptions;
    private readonly RangePlannerOptions _ranges;
    private readonly TransferClock _clock;
    /// <summary>
    /// Clamped to zero or more in the constructor before being passed into every InstallOptions.
    /// </summary>
    private readonly long _reserve;
    private readonly Func<string, long>? _freeSpace;
    private readonly bool _offlineFallback;
    private readonly string _appPackageId;
    private readonly long _appVersionCode;
    /// <summary>
    /// Keyed by AbsoluteUri with ordinal comparison, so a root listed as both catalog and content
    /// source gets one transport, disposed once in Dispose.
    /// </summary>
    private readonly Dictionary<string, IContentTransport> _transports =
        new Dictionary<string, IContentTransport>(StringComparer.Ordinal);
    /// <summary>
    /// Built lazily on the first catalog refresh, then reused for the updater's lifetime.
    /// </summary>
    private IMetadataSource[]? _catalogSources;
    /// <summary>
    /// Reused while _poolKey matches the newline-joined content URIs of the current catalog state;
    /// rebuilt when that list changes.
    /// </summary>
    private ContentSourcePool? _pool;
    private string? _poolKey;
    /// <summary>
    /// Latest unconsumed plan; execution compares by reference, so a copy or older plan is
    /// rejected.
    /// </summary>
    private UpdatePlan? _plan;
    /// <summary>
    /// Written with Volatile.Write and read with Volatile.Read, so LastTelemetry never takes
    /// _activityGate or waits on _busy.
    /// </summary>
    private DownloadTelemetry? _lastTelemetry;
    private readonly IProgress<MetadataProgress> _manifestBytes;
    /// <summary>
    /// Guards only _activity; _busy is handled separately with Interlocked.
    /// </summary>
    private readonly object _activityGate = new object();
    private UpdateActivity _activity;
    /// <summary>
    /// 0 when idle, 1 while an operation runs; claimed by compare-exchange in Enter.
    /// </summary>
    private int _busy;
    private bool _disposed;

    public GameUpdater(GameUpdaterOptions options)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));
        if (string.IsNullOrEmpty(options.StoreRoot)) throw new ArgumentException("Store root required.", nameof(options));
        if (!ReleasePlatform.IsKnown(options.Platform)) throw new ArgumentException("Unknown platform.", nameof(options));
        if (!ManifestCodec.IsChannel(options.Channel)) throw new ArgumentException("Invalid channel.", nameof(options));
        if (options.MinimumCatalogVersion < 0) throw new ArgumentOutOfRangeException(nameof(options));
        if (options.MinimumReleaseVersion < 0) throw new ArgumentOutOfRangeException(
            nameof(options), "Minimum release version out of range.");
        // The publisher key must be RSA with a key size of at least 3072 bits.
        if (options.PublisherKey == null || options.PublisherKey.KeySize < 3072) throw new ArgumentException("Publisher key (RSA-3072+) required.", nameof(options));
        // Between one and four catalog roots are accepted.
        if (options.CatalogRoots == null || options.CatalogRoots.Count < 1 || options.CatalogRoots.Count > 4) throw new ArgumentException("Invalid catalog root count.", nameof(options));
        // A versionCode of 0 turns app package handling off; values above 2100000000 are refused.
        if (options.AppVersionCode < 0 || options.AppVersionCode > 2100000000L)
            throw new ArgumentOutOfRangeException(nameof(options), "App versionCode out of range.");
        // A nonzero versionCode is only valid on a platform that carries an app package and with a
        // well-formed application id.
        if (options.AppVersionCode > 0 &&
            (!ReleasePlatform.CarriesAppPackage(options.Platform) ||
             !ReleaseFormat.IsAppPackageId(options.AppPackageId)))
            throw new ArgumentException("An app versionCode needs android-arm64 and a valid application id.", nameof(options));
        // Copied into a private array so later changes to the caller's list have no effect; null
        // entries are rejected here.
        _catalogRoots = new Uri[options.CatalogRoots.Count];
        for (var index = 0; index < _catalogRoots.Length; index++)
            _catalogRoots[index] = options.CatalogRoots[index] ?? throw new ArgumentException("Null catalog root.", nameof(options));
        _factory = options.TransportFactory ?? throw new ArgumentException("Transport factory required.", nameof(options));
        // Resolved to a full path so every SafePaths.Under and ReadBounded call works from one
        // absolute root.
        _root = Path.GetFullPath(options.StoreRoot);
        _platform = options.Platform;
        _channel = options.Channel;
        _minimumCatalogVersion = options.MinimumCatalogVersion;
        _minimumReleaseVersion = options.MinimumReleaseVersion;
        _key = options.PublisherKey;
        // When no download options are given, desktop platforms get the desktop profile and all
        // others the mobile one.
        _download = options.Download ?? (ReleasePlatform.IsDesktop(options.Platform)
            ? RangeDownloaderOptions.Desktop() : RangeDownloaderOptions.Mobile());
        _sourceOptions = options.Sources;
        _ranges = options.Ranges;
        _clock = options.Clock ?? TransferClock.Monotonic;
        _reserve = Math.Max(0, options.ReserveBytes);
        _freeSpace = options.FreeSpace;
        _offlineFallback = options.OfflineFallback;
        _appVersionCode = options.AppVersionCode;
        // The package id is kept only when app handling is on; NewerApp returns before comparing
        // it when the versionCode is 0.
        _appPackageId = _appVersionCode > 0 ? options.AppPackageId : string.Empty;
        Meter = options.Meter ?? new DownloadMeter(_clock);
        _manifestBytes = new ManifestBytes(this);
        // Creates the update and log directories up front, so staging and log appends find them
        // present.
        Directory.CreateDirectory(SafePaths.Under(_root, "Local/Updates"));
        Directory.CreateDirectory(SafePaths.Under(_root, "Local/Logs"));
    }

    /// <summary>
    /// Forwards manifest download byte counts into Activity. A report is applied only while the
    /// step is still Manifest, so a late report cannot overwrite a later step.
    /// </summary>
    private sealed class ManifestBytes : IProgress<MetadataProgress>
    {
        private readonly GameUpdater _owner;

        public ManifestBytes(GameUpdater owner) => _owner = owner;

        public void Report(MetadataProgress value)
        {
            lock (_owner._activityGate)
            {
                if (_owner._activity.Step == UpdateStep.Manifest)
                    _owner._activity = new UpdateActivity(
                        UpdateStep.Manifest, value.Received, value.Total);
            }
        }
    }

    /// <summary>Live transfer speed for UI; retains the last completed sample when idle.</summary>
    public DownloadMeter Meter { get; }

    /// <summary>Store root this updater manages.</summary>
    public string StoreRoot => _root;

    /// <summary>Installed logical release version; 0 before the first install.</summary>
    public long InstalledVersion => PackStore.ReadActive(_root)?.Version ?? 0;

    /// <summary>Snapshot of the most recent download attempt; <c>null</c> before the first one.
    /// Never involves this updater's lock, so a host's watchdog (the case that needs this data most) can't block.</summary>
    public DownloadTelemetry? LastTelemetry => Volatile.Read(ref _lastTelemetry);

    /// <summary>Step and known payload bytes. Safe to read while an update runs.</summary>
    public UpdateActivity Activity
    {
        // Same lock as SetStep and ManifestBytes, so a reader sees the step and byte counts from
        // one write.
        get { lock (_activityGate) return _activity; }
    }

    /// <summary>Current non-blocking step, including manifest before payload bytes are known.</summary>
    public UpdateStep LastStep => Activity.Step;

    /// <summary>
    /// Exposes the options chosen at construction (explicit or platform default) to other members
    /// of the assembly.
    /// </summary>
    internal RangeDownloaderOptions DownloadOptions => _download;

    /// <summary>Fetch catalog and manifest, verify everything, and compute planned ranges. Does not download payload.</summary>
    public Task<UpdatePlan> PrepareAsync(CancellationToken ct = default)
        => PrepareAsync(false, null, ct);

    /// <summary>
    /// Claims the busy flag, refreshes the catalog, then plans from that state. Exit runs in
    /// finally, so a failed or cancelled prepare frees the updater; the plan it returns becomes
    /// _plan.
    /// </summary>
    public async Task<UpdatePlan> PrepareAsync(bool repair, IProgress<InstallProgress>? progress, CancellationToken ct = default)
    {
        Enter();
        try
        {
            CatalogState state = await RefreshCatalogAsync(ct).ConfigureAwait(false);
            return await PlanAsync(state, repair, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            Exit();
        }
    }

    /// <summary>Resume and finalize the plan PrepareAsync verified. A consumed plan cannot run twice.</summary>
    public async Task<InstallResult> ExecuteAsync(UpdatePlan plan, IProgress<InstallProgress>? progress,
        CancellationToken ct = default)
    {
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        // Checked before Enter. A plan that offers an app package goes through StageAppAsync,
        // which consumes it and disposes its prepared install.
        if (plan.App != null)
            throw new InvalidOperationException("Plan needs the app update first (StageAppAsync).");
        Enter();
        try
        {
            return await ExecutePlanAsync(plan, progress, Meter, ct).ConfigureAwait(false);
        }
        finally
        {
            Exit();
        }
    }

    /// <summary>Fetch, verify, and stage the release's app package (android-arm64, once
    /// <see cref="GameUpdaterOptions.AppVersionCode"/> is set). Returns the staged artifact's path
    /// for the host's installer; nothing is switched here. A consumed plan cannot run twice.</summary>
    public async Task<string> StageAppAsync(UpdatePlan plan, IProgress<InstallProgress>? progress,
        CancellationToken ct = default)
    {
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        Enter();
        try
        {
            // Only the plan most recently returned by PrepareAsync is accepted; a plan already
            // consumed or replaced fails here.
            if (!ReferenceEquals(plan, _plan))
                throw new InvalidOperationException("Plan is not the latest prepared by this updater.");
            AppPackagePlan app = plan.App
                ?? throw new InvalidOperationException("Plan carries no app package.");
            // _plan is cleared and the prepared install disposed before any download, so the plan
            // is consumed and its held resources released even if staging fails.
            SetStep(UpdateStep.App);
            _plan = null;
            plan.Prepared?.Dispose();
            CatalogState state = app.State;
            // An offline catalog state carries no content roots, so no pool is built and the stage
            // call gets null.
            ContentSourcePool? pool = state.ContentRoots.Length == 0 ? null : ContentPool(state);
            var telemetry = new DownloadTelemetry(_clock) { Scope = "app" };
            try
            {
                return await AppPackageStage.StageAsync(
                        _root, app.Release, pool, InstallOptions(false, telemetry, Meter), progress, ct)
                    .ConfigureAwait(false);
            }
            catch (ContentMissingException missing)
            {
                throw new HostDataException(
                    "App package content missing on every source: " + missing.ArchivePath, missing);
            }
            finally
            {
                // Runs on success and failure alike; AppendLog ignores attempts that sent no
                // requests.
                AppendLog(telemetry);
            }
        }
        finally
        {
            Exit();
        }
    }

    /// <summary>
    /// Consumes the plan before checking for work. A plan with no prepared install (up to date or
    /// offline) returns null yet still clears _plan, so it cannot be run again.
    /// </summary>
    internal async Task<InstallResult?> ExecutePlanAsync(UpdatePlan plan,
        IProgress<InstallProgress>? progress, DownloadMeter meter, CancellationToken ct)
    {
        if (!ReferenceEquals(plan, _plan))
            throw new InvalidOperationException("Plan is not the latest prepared by this updater.");
        SetStep(UpdateStep.Download);
        _plan = null;
        PreparedInstall? prepared = plan.Prepared;
        if (prepared == null) return null;
        try
        {
            // _pool was set by ContentPool while the plan was being created; its absence means the
            // plan was never prepared online.
            ContentSourcePool pool = _pool
                ?? throw new InvalidOperationException("No content sources prepared.");
            var telemetry = new DownloadTelemetry(_clock) { Scope = "game" };
            try
            {
                return await PackInstaller.ExecuteAsync(prepared, pool, InstallOptions(
                        prepared.Repair, telemetry, meter), progress, ct)
                    .ConfigureAwait(false);
            }
            catch (ContentMissingException missing)
            {
                throw new HostDataException(
                    "Release content missing on every source: " + missing.ArchivePath, missing);
            }
            finally
            {
                AppendLog(telemetry);
            }
        }
        finally
        {
            // The prepared install is always disposed, whether installation succeeded, threw or
            // was cancelled.
            prepared.Dispose();
        }
    }

    /// <summary>
    /// The repair flag becomes VerifyExisting; everything else comes from construction options plus
    /// the given telemetry and meter.
    /// </summary>
    internal InstallOptions InstallOptions(bool repair, DownloadTelemetry? telemetry, DownloadMeter meter) =>
        new InstallOptions
        {
            VerifyExisting = repair,
            Download = _download,
            Ranges = _ranges,
            Meter = meter,
            Telemetry = telemetry,
            ReserveBytes = _reserve,
            FreeSpace = _freeSpace,
        };

    /// <summary>
    /// An attempt with zero requests leaves LastTelemetry and the log file untouched. Otherwise the
    /// snapshot is published first, then appended to the log under the store root.
    /// </summary>
    internal void AppendLog(DownloadTelemetry telemetry)
    {
        if (telemetry.Requests == 0) return;
        Volatile.Write(ref _lastTelemetry, telemetry);
        DownloadLog.TryAppend(SafePaths.Under(_root, LogPath), telemetry);
    }

    /// <summary>
    /// Reads the last committed checkpoint, fetches the newest signed catalog and applies the
    /// version checks in order. Only a catalog that passes every check and meets the release floor
    /// is committed; a below-floor target is returned uncommitted when the build delivers an app.
    /// </summary>
    internal async Task<CatalogState> RefreshCatalogAsync(CancellationToken ct)
    {
        SetStep(UpdateStep.Catalog);
        CatalogCheckpoint? checkpoint = CatalogStore.ReadCheckpoint(_root);
        FetchedCatalog fetched;
        try
        {
            fetched = await CatalogFetch.FetchNewestAsync(
                    CatalogSources(), _key, _channel, checkpoint, UpdateErrors.IsTransient, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (_offlineFallback && !ct.IsCancellationRequested && UpdateErrors.IsTransient(ex))
        {
            return OfflineState(checkpoint, ex);
        }
        VerifiedCatalog catalog = fetched.Catalog;
        // The verified catalog version is compared against the build's floor before any target is
        // read.
        if (catalog.Version < _minimumCatalogVersion)
            throw new HostDataException("Catalog is older than this build accepts.",
                new CryptographicException("Catalog version below the build minimum."));
        // Target lookup failures of the verification kinds become HostDataException through
        // FromHost.
        CatalogRelease target = FromHost(() => catalog.Target(_platform));
        Uri[] roots = ContentRoots(target);
        ActiveStore? active = PackStore.ReadActive(_root);
        // Rollback check: with installed version 12 and a catalog target of 11, the refresh fails
        // here.
        if (active != null && active.Version > target.Version)
            throw new HostDataException("Catalog would roll back installed data.",
                new CryptographicException("Rollback rejected."));
        // Same version, different manifest hash: the release identity would change in place, so it
        // is refused.
        if (active != null && active.Version == target.Version && active.ReleaseId != target.ManifestHash)
            throw new HostDataException("Same-version release identity changed.",
                new CryptographicException("Identity change rejected."));
        if (target.Version < _minimumReleaseVersion)
        {
            if (_appVersionCode == 0)
                // A build that delivers no app has nothing to apply for its own floor.
                throw new ReleaseBelowMinimumException(
                    "Catalog release is older than this build accepts.",
                    target.Version, _minimumReleaseVersion, false);
            // Data stands down; continuity failures were rejected above. Planning still runs so
            // the host can apply a newer app the data rollout has not yet reached.
            return new CatalogState(catalog, target, roots, false, null);
        }
        // The checkpoint read earlier is passed along with the catalog JSON and signature being
        // committed.
        CatalogStore.Commit(_root, catalog, fetched.Json, fetched.Signature, checkpoint);
        return new CatalogState(catalog, target, roots, false, null);
    }

    /// <summary>
    /// Builds an offline state from the committed catalog. It succeeds only when that catalog still
    /// verifies and the active install matches its target and is fully installed; every other case
    /// becomes CatalogUnreachableException carrying the original transport error.
    /// </summary>
    private CatalogState OfflineState(CatalogCheckpoint? checkpoint, Exception transport)
    {
        // With no committed checkpoint there is nothing to fall back on.
        if (checkpoint == null) throw new CatalogUnreachableException("No update host answered.", transport);
        VerifiedCatalog catalog;
        CatalogRelease target;
        try
        {
            // Files are read with size caps, and verified against the larger of the checkpoint
            // version and the build floor, so a committed catalog below the floor is refused.
            catalog = VerifiedCatalog.Verify(
                SafePaths.ReadBounded(_root, "Data/Catalogs/" + checkpoint.Id + ".json", 33554432),
                SafePaths.ReadBounded(_root, "Data/Catalogs/" + checkpoint.Id + ".sig", 1024),
                _key, _channel, Math.Max(checkpoint.Version, _minimumCatalogVersion),
                DateTimeOffset.UtcNow);
            // The file on disk must be the catalog the checkpoint names.
            if (catalog.Id != checkpoint.Id) throw new InvalidDataException("Committed catalog identity mismatch.");
            target = catalog.Target(_platform);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or CryptographicException)
        {
            // Local read or verification failures are reported as the unreachable host, not as the
            // local error.
            throw new CatalogUnreachableException("No update host answered.", transport);
        }
        // TryActive maps a missing or unreadable active record to null instead of throwing.
        ActiveStore? active = TryActive();
        VerifiedRelease? local = active == null ? null : TryLocalRelease(catalog, target, active);
        if (active == null || local == null || !PackInstaller.IsInstalled(_root, local, active))
            throw new CatalogUnreachableException("No update host answered.", transport);
        // Offline: no network, no content pool.
        return new CatalogState(catalog, target, Array.Empty<Uri>(), true, local);
    }

    /// <summary>
    /// Drops any unconsumed plan before building, so its held install is released; if creation
    /// throws, _plan stays null.
    /// </summary>
    internal async Task<UpdatePlan> PlanAsync(CatalogState state, bool repair,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        DropPlan();
        UpdatePlan created = await CreatePlanAsync(state, repair, progress, ct).ConfigureAwait(false);
        _plan = created;
        return created;
    }

    /// <summary>
    /// Picks one of several outcomes: the below-floor path, offline up to date, installed and up to
    /// date, a damage recheck, or a prepared install or repair. A prepared install also sets _pool
    /// through ContentPool.
    /// </summary>
    private async Task<UpdatePlan> CreatePlanAsync(CatalogState state, bool repair,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        SetStep(UpdateStep.Prepare);
        VerifiedCatalog catalog = state.Catalog;
        CatalogRelease target = state.Target;
        ActiveStore? active = PackStore.ReadActive(_root);
        long installed = active?.Version ?? 0;
        if (target.Version < _minimumReleaseVersion)
            return await BelowMinimumPlanAsync(state, active, installed, ct).ConfigureAwait(false);
        // Offline states never prepare an install; the plan reports up to date with only a
        // possible app offer.
        if (state.Offline)
            return new UpdatePlan(UpdateKind.UpToDate, target.Version, installed,
                catalog.Id, catalog.Version, true, null, AppPlan(state, state.Local));
        VerifiedRelease? local = active == null ? null : TryLocalRelease(catalog, target, active);
        FileStream? writer = null;
        AppPackagePlan? app = null;
        // An installed release that matches the target returns up to date unless damage marks
        // exist and the store writer can be taken for a recheck.
        if (!repair && local != null && PackInstaller.IsInstalled(_root, local, active!))
        {
            app = AppPlan(state, local);
            // Recorded damage marks are rechecked under the store writer even on an installed tree.
            HashSet<string> held = DamageMarks.Read(_root, false);
            if (held.Count > 0)
            {
                writer = SafePaths.TryAcquireWriter(_root);
                // Another holder owns the writer; the recheck is logged as deferred and the plan
                // reports up to date.
                if (writer == null) DamageMarks.Log(LogFile, "deferred", false, held.Count, 0, 0, 0);
            }
            if (writer == null) return new UpdatePlan(UpdateKind.UpToDate, target.Version, installed,
                catalog.Id, catalog.Version, false, null, app);
        }
        // A held writer at this point means the prepare below is only a damage recheck of an
        // installed release.
        bool damageCheck = writer != null;
        PreparedInstall created;
        try
        {
            ContentSourcePool pool = ContentPool(state);
            if (local == null)
            {
                local = await FetchReleaseAsync(pool, catalog, target, installed, ct).ConfigureAwait(false);
                SetStep(UpdateStep.Prepare);
            }
            // In the damage-recheck case the app plan was already chosen above from the installed
            // release.
            if (!damageCheck) app = AppPlan(state, local);
            // Ownership of the writer passes to PackInstaller.PrepareAsync; clearing the local
            // keeps the finally block from closing a handle it no longer owns.
            FileStream? handedWriter = writer;
            writer = null;
            created = await PackInstaller.PrepareAsync(_root, local, InstallOptions(repair, null, Meter),
                progress, ct, handedWriter).ConfigureAwait(false);
        }
        finally
        {
            // Failures before the hand-off close here.
            writer?.Dispose();
        }
        // No active store gives Install, an older active version gives Update, anything else gives
        // Repair; with active 5 and target 5, a repair prepare or a recheck that found work yields
        // Repair.
        UpdateKind kind = active == null ? UpdateKind.Install : active.Version < target.Version
            ? UpdateKind.Update : UpdateKind.Repair;
        // A recheck that found no work counts as clean: its marks are cleared, the prepared
        // install disposed, and up to date reported.
        bool clean = damageCheck && !created.HasWork;
        // Logged only when marks were involved, as clean or planned with the pack and block
        // counts.
        if (created.Marks.Count > 0)
            DamageMarks.Log(LogFile, clean ? "clean" : "planned", repair, created.Marks.Count,
                created.SuspectPacks, created.ScannedBlocks, created.DamagedBlocks);
        if (clean)
        {
            DamageMarks.Clear(_root, created.Marks);
            created.Dispose();
            return new UpdatePlan(UpdateKind.UpToDate, target.Version, installed,
                catalog.Id, catalog.Version, false, null, app);
        }
        return new UpdatePlan(kind, target.Version, installed, catalog.Id, catalog.Version,
            false, created, app);
    }

    private string LogFile => SafePaths.Under(_root, LogPath);

    /// <summary>App package to offer for a release; any staged artifact is discarded when none is offered.</summary>
    private AppPackagePlan? AppPlan(CatalogState state, VerifiedRelease? release)
    {
        AppPackagePlan? app = NewerApp(state, release);
        if (app == null) AppPackageStage.Discard(_root);
        return app;
    }

    /// <summary>App package to offer for a release: only a greater versionCode is offered; a
    /// mismatched application id is rejected as a hostile package.</summary>
    private AppPackagePlan? NewerApp(CatalogState state, VerifiedRelease? release)
    {
        AppPackage? app = release?.Package;
        // Only a strictly greater versionCode is offered: installed 40 with release 41 yields a
        // plan, release 40 yields null.
        if (_appVersionCode == 0 || app == null || app.VersionCode <= _appVersionCode) return null;
        if (app.Id != _appPackageId)
            throw new HostDataException("Release app package belongs to another application.");
        return AppPackageStage.Plan(_root, release!, state);
    }

    /// <summary>
    /// Below the release floor the data is never installed. A plan is returned only when the
    /// release offers a newer app; otherwise the exception's flag tells whether the offline
    /// installed release or the online catalog release was too old.
    /// </summary>
    private async Task<UpdatePlan> BelowMinimumPlanAsync(
        CatalogState state, ActiveStore? active, long installed, CancellationToken ct)
    {
        VerifiedCatalog catalog = state.Catalog;
        CatalogRelease target = state.Target;
        VerifiedRelease? local = state.Offline ? state.Local
            : (active == null ? null : TryLocalRelease(catalog, target, active));
        // Fetched only online, with app handling on and no matching local release, because the
        // manifest says which app it carries.
        if (local == null && !state.Offline && _appVersionCode > 0)
        {
            // The release is needed to learn whether it carries a newer app for this host.
            local = await FetchReleaseAsync(ContentPool(state), catalog, target, installed, ct)
                .ConfigureAwait(false);
            SetStep(UpdateStep.Prepare);
        }
        AppPackagePlan? app = NewerApp(state, local);
        if (app != null) return new UpdatePlan(UpdateKind.UpToDate, target.Version, installed,
            catalog.Id, catalog.Version, state.Offline, null, app);
        if (state.Offline)
            throw new ReleaseBelowMinimumException(
                "Installed release is older than this build accepts.", target.Version, _minimumReleaseVersion, true);
        throw new ReleaseBelowMinimumException(
            "Catalog release is older than this build accepts.", target.Version, _minimumReleaseVersion, false);
    }

    /// <summary>
    /// Downloads the manifest first and checks its hash against the catalog before fetching the
    /// signature. The signature is verified with the installed version as floor. Callers reset the
    /// step to Prepare afterwards, since this sets Manifest for progress reporting.
    /// </summary>
    private async Task<VerifiedRelease> FetchReleaseAsync(ContentSourcePool pool, VerifiedCatalog catalog,
        CatalogRelease target, long installed, CancellationToken ct)
    {
        SetStep(UpdateStep.Manifest);
        try
        {
            byte[] payload = await PoolMetadata.FetchAsync(pool, ReleasePaths.Manifest(_platform, target.Version),
                    bytes =>
                    {
                        // A manifest whose hash differs from the catalog entry is rejected before
                        // its signature is fetched.
                        if (ReleaseFormat.Hash(bytes) != target.ManifestHash)
                            throw new HostDataException("Release manifest does not match the catalog.");
                        return bytes;
                    }, _download, ct, _manifestBytes)
                .ConfigureAwait(false);
            return await PoolMetadata.FetchAsync(pool, ReleasePaths.Signature(_platform, target.Version),
                bytes => FromHost(() => catalog.VerifyRelease(
                    _platform, payload, bytes, _key, installed, DateTimeOffset.UtcNow)),
                _download, ct, null).ConfigureAwait(false);
        }
        catch (ContentMissingException missing)
        {
            throw new HostDataException("Release manifest missing on every source: " + missing.ArchivePath, missing);
        }
    }

    /// <summary>
    /// Reuses the manifest and signature stored for the active generation. It only tries when the
    /// active version and release id match the target, and it returns null on any mismatch or local
    /// read or verification failure.
    /// </summary>
    private VerifiedRelease? TryLocalRelease(VerifiedCatalog catalog, CatalogRelease target, ActiveStore active)
    {
        if (active.Version != target.Version || active.ReleaseId != target.ManifestHash) return null;
        try
        {
            VerifiedRelease release = catalog.VerifyRelease(_platform,
                SafePaths.ReadBounded(_root, StorePaths.Manifest(active.Generation), PoolMetadata.MaxBytes),
                SafePaths.ReadBounded(_root, StorePaths.Signature(active.Generation), 1024),
                _key, active.Version, DateTimeOffset.UtcNow);
            // The verified release id must also equal the active record's id, or the cache is not
            // used.
            return release.Id == active.ReleaseId ? release : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or CryptographicException)
        {
            // A missing or damaged local cache means no usable local release.
            return null;
        }
    }

    /// <summary>
    /// Offline use only: a missing or unreadable active record is treated as nothing installed.
    /// </summary>
    private ActiveStore? TryActive()
    {
        try { return PackStore.ReadActive(_root); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { return null; }
    }

    /// <summary>
    /// Builds or reuses the pool for the state's content roots. The key keeps order, so the same
    /// URIs in another order build a new pool; roots that resolve to one cached transport are added
    /// once.
    /// </summary>
    internal ContentSourcePool ContentPool(CatalogState state)
    {
        var key = string.Join("\n", Array.ConvertAll(state.ContentRoots, u => u.AbsoluteUri));
        if (_pool != null && _poolKey == key) return _pool;
        var transports = new List<IContentTransport>(state.ContentRoots.Length);
        foreach (Uri root in state.ContentRoots)
        {
            IContentTransport transport = Transport(root);
            if (!transports.Contains(transport)) transports.Add(transport);
        }
        _pool = new ContentSourcePool(transports, _sourceOptions);
        _poolKey = key;
        return _pool;
    }

    /// <summary>Metadata sources for the catalog roots, built once and reused.</summary>
    private IMetadataSource[] CatalogSources()
    {
        if (_catalogSources != null) return _catalogSources;
        var sources = new IMetadataSource[_catalogRoots.Length];
        for (var index = 0; index < sources.Length; index++)
            sources[index] = new TransportMetadataSource(Transport(_catalogRoots[index]));
        _catalogSources = sources;
        return sources;
    }

    /// <summary>
    /// Returns the cached transport for a root's absolute URI or creates one through the factory; a
    /// null from the factory is an error and nothing is cached.
    /// </summary>
    private IContentTransport Transport(Uri root)
    {
        if (_transports.TryGetValue(root.AbsoluteUri, out IContentTransport? transport)) return transport;
        transport = _factory(root) ?? throw new InvalidOperationException("Transport factory returned null.");
        _transports.Add(root.AbsoluteUri, transport);
        return transport;
    }

    /// <summary>
    /// Each listed content URI must pass CatalogTrust.HttpsRoot; an empty list is refused after the
    /// loop.
    /// </summary>
    private static Uri[] ContentRoots(CatalogRelease target)
    {
        var roots = new Uri[target.ContentUris.Count];
        for (var index = 0; index < roots.Length; index++)
        {
            var uri = target.ContentUris[index];
            roots[index] = FromHost(() => CatalogTrust.HttpsRoot(uri));
        }
        if (roots.Length == 0) throw new HostDataException("Catalog lists no content source.");
        return roots;
    }

    /// <summary>
    /// Maps InvalidDataException, CryptographicException and FormatException to HostDataException;
    /// other exceptions pass through unchanged.
    /// </summary>
    internal static T FromHost<T>(Func<T> verify)
    {
        try { return verify(); }
        catch (Exception ex) when (ex is InvalidDataException or CryptographicException or FormatException)
        {
            throw new HostDataException("Update host metadata failed verification.", ex);
        }
    }

    /// <summary>
    /// Clears _plan before disposing, so the plan is gone even if disposal throws.
    /// </summary>
    private void DropPlan()
    {
        UpdatePlan? stale = _plan;
        _plan = null;
        if (stale == null) return;
        // Replacing an unconsumed plan releases what it holds.
        stale.Prepared?.Dispose();
    }

    private void SetStep(UpdateStep step)
    {
        lock (_activityGate) _activity = new UpdateActivity(step, 0, 0);
    }

    /// <summary>
    /// Refuses use after disposal, then claims _busy with a compare-exchange; a second concurrent
    /// call fails instead of waiting.
    /// </summary>
    internal void Enter()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(GameUpdater));
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            throw new InvalidOperationException("An update is already running.");
    }

    /// <summary>
    /// The volatile write publishes the release of _busy to the next Enter on any thread.
    /// </summary>
    internal void Exit() => Volatile.Write(ref _busy, 0);

    /// <summary>Release transports and any plan's lock, including the catalog pool shared with <c>_transports</c>.
    /// Must not race <see cref="PrepareAsync(CancellationToken)"/> or <see cref="ExecuteAsync"/>: cancel and await
    /// all operations first.</summary>
    public void Dispose()
    {
        // A second Dispose does nothing; disposal while an operation holds _busy throws and leaves
        // the updater usable.
        if (_disposed) return;
        if (Volatile.Read(ref _busy) != 0)
            throw new InvalidOperationException("Cancel and await the update before disposal.");
        _disposed = true;
        DropPlan();
        // Each cached transport is disposed once, covering both the catalog sources and the
        // content pool, which share these instances.
        foreach (IContentTransport transport in _transports.Values) transport.Dispose();
        _transports.Clear();
    }
}
