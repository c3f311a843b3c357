using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using DoRelease.Http;
using DoRelease.Trust;

namespace DoRelease.Core;

/// <summary>The launcher's embedded bootstrap: platform, channel, catalog roots, its own version and the player's path.</summary>
public sealed class BootstrapConfig
{
    private BootstrapConfig(string platform, string channel, IReadOnlyList<Uri> catalogRoots, long launcherVersion, string player)
    {
        Platform = platform;
        Channel = channel;
        CatalogRoots = catalogRoots;
        LauncherVersion = launcherVersion;
        Player = player;
    }

    /// <summary>The release platform (<see cref="ReleasePlatform"/>).</summary>
    public string Platform { get; }

    /// <summary>The catalog channel.</summary>
    public string Channel { get; }

    /// <summary>The https roots that serve the catalog.</summary>
    public IReadOnlyList<Uri> CatalogRoots { get; }

    /// <summary>The launcher release version this build was published as.</summary>
    public long LauncherVersion { get; }

    /// <summary>The player's program file, relative to the store root.</summary>
    public string Player { get; }

    private sealed record Document(string Platform, string Channel, string[] CatalogRoots, long LauncherVersion, string Player);

    /// <summary>Parses <c>bootstrap.json</c>; <see cref="InvalidDataException"/> unless every part is valid, with one to four https roots.</summary>
    public static BootstrapConfig Parse(byte[] utf8)
    {
        Document? document;
        try { document = JsonSerializer.Deserialize<Document>(utf8, ManifestCodec.Json); }
        catch (JsonException e) { throw new InvalidDataException("Bootstrap is not valid JSON of its format.", e); }
        if (document == null || !ReleasePlatform.IsKnown(document.Platform) || !ManifestCodec.IsChannel(document.Channel)
            || document.CatalogRoots.Length is < 1 or > 4 || document.LauncherVersion < 0)
            throw new InvalidDataException("Invalid bootstrap.");
        try { TransferPaths.Validate(document.Player); }
        catch (ArgumentException e) { throw new InvalidDataException("Invalid player path.", e); }
        return new BootstrapConfig(document.Platform, document.Channel, document.CatalogRoots.Select(CatalogTrust.HttpsRoot).ToArray(),
            document.LauncherVersion, document.Player);
    }
}

/// <summary>Where a launcher runs: the store root and its slot (<c>&lt;Root&gt;/Launcher/a</c> or <c>b</c>).</summary>
public sealed record LauncherLocation(string Root, string Slot);

/// <summary>The folders of an installation.</summary>
public static class InstallationLayout
{
    /// <summary>The location of a launcher in <paramref name="directory"/>; <see cref="InvalidDataException"/> outside <c>Launcher/a|b</c>.</summary>
    public static LauncherLocation FromLauncherDirectory(string directory)
    {
        var slot = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)));
        if (slot.Name is not ("a" or "b") || slot.Parent is not { Name: "Launcher", Parent: { } root })
            throw new InvalidDataException("The launcher does not run from Launcher/a or Launcher/b of an installation.");
        return new LauncherLocation(root.FullName, slot.Name);
    }
}

/// <summary>
/// The launcher's updater: its own update into the other slot first, then the game's update or
/// repair, and the check of the installed player before it starts.
/// </summary>
public sealed class LauncherSession : IDisposable
{
    private readonly string _root;
    private readonly string _slot;
    private readonly BootstrapConfig _bootstrap;
    private readonly RSA _key;
    private readonly GameUpdater _updater;
    private long _target;

    /// <summary>A session on the store at <paramref name="root"/> for the launcher running from <paramref name="slot"/> (a or b).</summary>
    public LauncherSession(string root, string publisherPem, BootstrapConfig bootstrap, string slot)
        : this(root, publisherPem, bootstrap, slot, uri => new HttpContentTransport(uri, DesktopTransport.WithDnsFallback(
            new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })))
    { }

    /// <summary>Test seam: the transport of each root.</summary>
    internal LauncherSession(string root, string publisherPem, BootstrapConfig bootstrap, string slot, Func<Uri, IContentTransport> transports)
    {
        _root = Path.GetFullPath(root);
        _slot = slot is "a" or "b" ? slot : throw new ArgumentException("Slot must be a or b.", nameof(slot));
        _bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));
        _key = RSA.Create();
        _key.ImportFromPem(publisherPem);
        _updater = new GameUpdater(new GameUpdaterOptions
        {
            StoreRoot = _root, Platform = bootstrap.Platform, Channel = bootstrap.Channel, PublisherKey = _key,
            CatalogRoots = bootstrap.CatalogRoots, TransportFactory = transports, OfflineFallback = true,
        });
    }

    /// <summary>The installed game version; 0 when none is.</summary>
    public long InstalledVersion => _updater.InstalledVersion;

    /// <summary>The version the last plan aimed at; 0 before one.</summary>
    public long TargetVersion => Volatile.Read(ref _target);

    /// <summary>Updates the launcher when the catalog has a newer one (then a restart is required), else installs or updates the game.</summary>
    public Task<InstallResult> UpdateAsync(IProgress<InstallProgress>? progress, CancellationToken ct, DownloadMeter meter) => RunAsync(false, progress, ct, meter);

    /// <summary>As <see cref="UpdateAsync"/>, but the game's kept blocks and files are hashed and the damaged ones fetched again.</summary>
    public Task<InstallResult> RepairAsync(IProgress<InstallProgress>? progress, CancellationToken ct, DownloadMeter meter) => RunAsync(true, progress, ct, meter);

    private async Task<InstallResult> RunAsync(bool repair, IProgress<InstallProgress>? progress, CancellationToken ct, DownloadMeter meter)
    {
        _updater.Enter();
        try
        {
            CatalogState state = await _updater.RefreshCatalogAsync(ct).ConfigureAwait(false);
            CatalogRelease? launcher = state.Offline ? null : state.Catalog.Launcher(_bootstrap.Platform);
            if (launcher != null && launcher.Version > _bootstrap.LauncherVersion)
                return await UpdateLauncherAsync(state, launcher, progress, ct, meter).ConfigureAwait(false);
            UpdatePlan plan = await _updater.PlanAsync(state, repair, progress, ct).ConfigureAwait(false);
            Volatile.Write(ref _target, plan.TargetVersion);
            await _updater.ExecutePlanAsync(plan, progress, meter, ct).ConfigureAwait(false);
            return new InstallResult { Version = _updater.InstalledVersion };
        }
        finally
        {
            _updater.Exit();
        }
    }

    /// <summary>Installs the launcher manifest's files into the other slot; the running slot stays as it is.</summary>
    private async Task<InstallResult> UpdateLauncherAsync(CatalogState state, CatalogRelease launcher,
        IProgress<InstallProgress>? progress, CancellationToken ct, DownloadMeter meter)
    {
        string platform = _bootstrap.Platform;
        Uri[] roots = launcher.ContentUris.Select(u => GameUpdater.FromHost(() => CatalogTrust.HttpsRoot(u))).ToArray();
        ContentSourcePool pool = _updater.ContentPool(state with { Target = launcher, ContentRoots = roots, Local = null });
        var options = _updater.DownloadOptions;
        VerifiedRelease release;
        try
        {
            byte[] manifest = await PoolMetadata.FetchAsync(pool, ReleasePaths.LauncherManifest(platform, launcher.Version), bytes =>
                ReleaseFormat.Hash(bytes) == launcher.ManifestHash ? bytes : throw new HostDataException("Launcher manifest does not match the catalog."),
                options, ct, null).ConfigureAwait(false);
            release = await PoolMetadata.FetchAsync(pool, ReleasePaths.LauncherSignature(platform, launcher.Version),
                signature => GameUpdater.FromHost(() => state.Catalog.VerifyRelease(platform, manifest, signature, _key, 0, DateTimeOffset.UtcNow)),
                options, ct, null).ConfigureAwait(false);
        }
        catch (ContentMissingException missing)
        {
            throw new HostDataException("Launcher manifest missing on every source: " + missing.ArchivePath, missing);
        }
        string other = _slot == "a" ? "b" : "a";
        var files = release.Manifest.Files.Select(f => new FileWork("Launcher/" + other + "/" + f.Path, f.Length, f.Hash, f.Blocks)).ToList();
        var telemetry = new DownloadTelemetry(TransferClock.Monotonic) { Scope = "launcher" };
        var install = _updater.InstallOptions(false, telemetry, meter);
        try
        {
            using var prepared = await PackInstaller.PrepareAsync(_root, release, InstallScope.Launcher, UpdateJournal.Launcher, files,
                install, progress, ct, null).ConfigureAwait(false);
            await PackInstaller.ExecuteAsync(prepared, pool, install, progress, ct).ConfigureAwait(false);
        }
        catch (ContentMissingException missing)
        {
            throw new HostDataException("Launcher content missing on every source: " + missing.ArchivePath, missing);
        }
        finally
        {
            _updater.AppendLog(telemetry);
        }
        return new InstallResult { Version = _updater.InstalledVersion, RestartRequired = true, Launcher = new LauncherLocation(_root, other) };
    }

    /// <summary>
    /// Checks the active release's stored manifest (signature, id) and every program file (length,
    /// hash), keeping them open for reading until the runtime is disposed.
    /// </summary>
    public PlayerRuntime VerifyPlayer(CancellationToken ct)
    {
        var active = PackStore.ReadActive(_root) ?? throw new InvalidDataException("No release is installed.");
        byte[] manifest = SafePaths.ReadBounded(_root, StorePaths.Manifest(active.Generation), PoolMetadata.MaxBytes);
        byte[] signature = SafePaths.ReadBounded(_root, StorePaths.Signature(active.Generation), 1024);
        if (!_key.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Installed manifest signature does not verify.");
        if (ReleaseFormat.Hash(manifest) != active.ReleaseId) throw new InvalidDataException("Installed manifest is not the active release.");
        var files = ManifestCodec.Decode(manifest).Files;
        if (!files.Any(f => f.Path == _bootstrap.Player)) throw new InvalidDataException("The release has no player at " + _bootstrap.Player + ".");
        var open = new List<FileStream>();
        try
        {
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                var stream = new FileStream(SafePaths.Under(_root, file.Path), FileMode.Open, FileAccess.Read, FileShare.Read);
                open.Add(stream);
                if (stream.Length != file.Length || ContentHash.FromDigest(SHA256.HashData(stream)) != file.Hash)
                    throw new InvalidDataException("Program file changed: " + file.Path);
            }
            return new PlayerRuntime(SafePaths.Under(_root, _bootstrap.Player), open);
        }
        catch
        {
            foreach (var stream in open) stream.Dispose();
            throw;
        }
    }

    /// <summary>Refused while an update runs (<see cref="InvalidOperationException"/>).</summary>
    public void Dispose()
    {
        _updater.Dispose();
        _key.Dispose();
    }
}

/// <summary>A verified player whose program files stay open for reading until disposal.</summary>
public sealed class PlayerRuntime : IDisposable
{
    private readonly List<FileStream> _files;

    internal PlayerRuntime(string executable, List<FileStream> files)
    {
        Executable = executable;
        _files = files;
    }

    /// <summary>Full path of the player.</summary>
    public string Executable { get; }

    /// <summary>Starts the player in its folder with <c>--handoff &lt;id&gt;</c>.</summary>
    public Process Start(string id)
    {
        var info = new ProcessStartInfo(Executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Executable)! };
        info.ArgumentList.Add("--handoff");
        info.ArgumentList.Add(id);
        return Process.Start(info) ?? throw new IOException("The player did not start.");
    }

    /// <summary>Closes the program files.</summary>
    public void Dispose()
    {
        foreach (var file in _files) file.Dispose();
    }
}
