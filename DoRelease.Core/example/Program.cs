// The part a game host plays: one updater for a store folder, a catalog root and the publisher key;
// prepare, show the plan, install with progress, show the installed version.
using System.Security.Cryptography;
using DoRelease.Core;
using DoRelease.Http;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: <store> <catalog-root> <publisher.pem> [platform] [channel]");
    return 2;
}
using var key = RSA.Create();
key.ImportFromPem(File.ReadAllText(args[2]));
using var updater = new GameUpdater(new GameUpdaterOptions
{
    StoreRoot = args[0],
    CatalogRoots = [new Uri(args[1])],
    PublisherKey = key,
    Platform = args.Length > 3 ? args[3] : ReleasePlatform.Desktop,
    Channel = args.Length > 4 ? args[4] : "live",
    TransportFactory = root => new HttpContentTransport(root, DesktopTransport.WithDnsFallback(new SocketsHttpHandler())),
});

var plan = await updater.PrepareAsync(repair: false, progress: null);
Console.WriteLine($"plan: {plan.Kind}, installed {plan.InstalledVersion}, target {plan.TargetVersion} (catalog {plan.CatalogVersion})");
var progress = new Progress<InstallProgress>(p =>
    Console.WriteLine($"  {p.Phase}: {p.Completed}/{p.Total} blocks, {p.DownloadedBytes}/{p.DownloadTotalBytes} bytes downloaded, {p.ReusedBytes} reused"));
await updater.ExecuteAsync(plan, progress);
Console.WriteLine($"installed version: {updater.InstalledVersion}");
return 0;
