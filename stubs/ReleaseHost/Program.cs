// Stand-in for the publisher's signing pipeline and content host: keygen, publish and serve, so the
// engine and the launcher can be run and tested against a real https host on 127.0.0.1.
namespace ReleaseHost;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 1) return Usage();
        var options = Options(args.Skip(1).ToArray());
        switch (args[0])
        {
            case "keygen" when args.Length == 2:
                Publisher.Keygen(args[1]);
                Console.WriteLine("Wrote publisher.pem and publisher.key to " + args[1]);
                return 0;
            case "publish":
                var request = new PublishRequest(options["site"], File.ReadAllText(options["key"]), options["channel"],
                    options["platform"], long.Parse(options["version"]), options["content-root"])
                {
                    Launcher = options.GetValueOrDefault("kind", "release") == "launcher",
                    Files = options.GetValueOrDefault("files"),
                    Resources = options.GetValueOrDefault("resources"),
                    BlockSize = int.Parse(options.GetValueOrDefault("block-size", "1048576")),
                    App = options.GetValueOrDefault("app"),
                    AppId = options.GetValueOrDefault("app-id"),
                    AppVersionCode = long.Parse(options.GetValueOrDefault("app-version-code", "0")),
                };
                Console.WriteLine("Published " + Publisher.Publish(request));
                return 0;
            case "serve":
                await using (var host = await SiteHost.StartAsync(options["site"], int.Parse(options["port"]), options.ContainsKey("http")))
                {
                    Console.WriteLine("Serving " + options["site"] + " on " + host.Root + " (Ctrl+C stops)");
                    var stop = new TaskCompletionSource();
                    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
                    // The web host takes SIGTERM for itself; `kill` must end the process as Ctrl+C does.
                    using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(
                        System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
                    await stop.Task;
                }
                return 0;
            default:
                return Usage();
        }
    }

    private static Dictionary<string, string> Options(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
            bool flag = i + 1 == args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal);
            options[args[i][2..]] = flag ? "" : args[++i];
        }
        return options;
    }

    private static int Usage()
    {
        Console.Error.WriteLine("""
            usage:
              keygen <dir>
              publish --site <dir> --key <publisher.key> --channel <c> --platform <p> --version <n> --content-root <url>
                      [--kind release|launcher] [--files <dir>] [--resources <dir>] [--block-size <bytes>]
                      [--app <apk> --app-id <id> --app-version-code <n>]
              serve --site <dir> --port <n> [--http]
            """);
        return 2;
    }
}
