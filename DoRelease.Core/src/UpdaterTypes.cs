using System.Security.Cryptography;

namespace DoRelease.Core;

/// <summary>What a <see cref="GameUpdater"/> manages and trusts.</summary>
public sealed class GameUpdaterOptions
{
    public string StoreRoot { get; set; } = "";
    public string Platform { get; set; } = ReleasePlatform.Desktop;
    public string Channel { get; set; } = "live";

    /// <summary>The publisher's RSA key (3072 bits or more).</summary>
    public RSA? PublisherKey { get; set; }

    /// <summary>One to four https catalog roots.</summary>
    public IReadOnlyList<Uri>? CatalogRoots { get; set; }

    /// <summary>Makes the transport of a catalog or content root.</summary>
    public Func<Uri, IContentTransport>? TransportFactory { get; set; }

    public long MinimumCatalogVersion { get; set; }
    public long MinimumReleaseVersion { get; set; }

    /// <summary>The installed app's versionCode (android-arm64); 0 turns app delivery off.</summary>
    public long AppVersionCode { get; set; }
    public string AppPackageId { get; set; } = "";

    /// <summary>With no catalog host reachable, an intact installed store plans UpToDate offline.</summary>
    public bool OfflineFallback { get; set; }
    public RangeDownloaderOptions? Download { get; set; }
    public SourcePoolOptions? Sources { get; set; }
    public RangePlannerOptions? Ranges { get; set; }
    public TransferClock? Clock { get; set; }
    public DownloadMeter? Meter { get; set; }

    /// <summary>Free space that must remain after an install.</summary>
    public long ReserveBytes { get; set; }

    /// <summary>Free bytes of the drive holding a path; null asks the drive.</summary>
    public Func<string, long>? FreeSpace { get; set; }
}

/// <summary>The verified catalog an update plans from; offline states carry no content roots.</summary>
internal sealed record CatalogState(VerifiedCatalog Catalog, CatalogRelease Target, Uri[] ContentRoots, bool Offline, VerifiedRelease? Local);

/// <summary>What an update will do, from the catalog it verified.</summary>
public sealed class UpdatePlan
{
    internal UpdatePlan(UpdateKind kind, long targetVersion, long installedVersion, string catalogId, long catalogVersion,
        bool offline, PreparedInstall? prepared, AppPackagePlan? app)
    {
        Kind = kind;
        TargetVersion = targetVersion;
        InstalledVersion = installedVersion;
        CatalogId = catalogId;
        CatalogVersion = catalogVersion;
        Offline = offline;
        Prepared = prepared;
        App = app;
    }

    public UpdateKind Kind { get; }
    public long TargetVersion { get; }
    public long InstalledVersion { get; }
    public string CatalogId { get; }
    public long CatalogVersion { get; }

    /// <summary>Planned from the committed catalog because no host answered.</summary>
    public bool Offline { get; }
    internal PreparedInstall? Prepared { get; }

    /// <summary>A newer app package to stage first (<see cref="GameUpdater.StageAppAsync"/>); null when none.</summary>
    public AppPackagePlan? App { get; }
}

/// <summary>The step an updater is at and the bytes of it known so far.</summary>
public readonly struct UpdateActivity(UpdateStep step, long receivedBytes, long totalBytes)
{
    public UpdateStep Step { get; } = step;
    public long ReceivedBytes { get; } = receivedBytes;
    public long TotalBytes { get; } = totalBytes;
}

/// <summary>An app package a release offers.</summary>
public sealed class AppPackagePlan
{
    internal AppPackagePlan(VerifiedRelease release, CatalogState state)
    {
        Release = release;
        State = state;
    }

    internal VerifiedRelease Release { get; }
    internal CatalogState State { get; }
}

/// <summary>Stages a release's app package at <c>Local/Updates/App/&lt;id&gt;-&lt;versionCode&gt;.apk</c> through the app journal.</summary>
internal static class AppPackageStage
{
    private const string Folder = "Local/Updates/App";

    public static AppPackagePlan Plan(string root, VerifiedRelease release, CatalogState state) => new(release, state);

    /// <summary>Downloads the package's blocks and checks its hash; returns the full path. With no pool, only an already staged package serves.</summary>
    public static async Task<string> StageAsync(string root, VerifiedRelease release, ContentSourcePool? pool, InstallOptions options,
        IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
    {
        var app = release.Package ?? throw new InvalidOperationException("Release carries no app package.");
        string relative = Folder + "/" + app.Id + "-" + app.VersionCode + ".apk";
        string full = SafePaths.Under(root, relative);
        if (File.Exists(full) && PackInstaller.HashFile(full) == app.Hash) return full;
        if (pool == null) throw new CatalogUnreachableException("No update host answered and no app package is staged.");
        using var prepared = await PackInstaller.PrepareAsync(root, release, InstallScope.App, UpdateJournal.App,
            [new FileWork(relative, app.Length, app.Hash, app.Blocks)], options, progress, cancellationToken, null).ConfigureAwait(false);
        await PackInstaller.ExecuteAsync(prepared, pool, options, progress, cancellationToken).ConfigureAwait(false);
        return full;
    }

    /// <summary>Removes any staged package, so a stale one cannot be installed.</summary>
    public static void Discard(string root)
    {
        try
        {
            string folder = SafePaths.Under(root, Folder);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
