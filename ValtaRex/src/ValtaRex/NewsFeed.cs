/*
 * Loads and saves launcher settings, and gets, checks and prepares news content for the UI.
 * LauncherSettings reads a small JSON file under a caller-supplied root through SafePaths and
 * clamps the speed limit. It falls back to defaults on the expected I/O and parse failures, writes
 * atomically, and logs failures when saving. NewsFeed takes a news document from an embedded
 * default or fetches it over HTTP from a catalog root. Sanitize caps its counts and lengths and
 * filters its images and links, and ToUi projects the result for the UI. Link checks depend on a
 * host allow-list that the static LinkConfig loads once from embedded links.json.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using DoRelease.Core;

namespace ValtaRex;

internal sealed record LauncherSettings(int SpeedLimitMBps, bool AutoPlay)
{
    public static readonly LauncherSettings Default = new(0, false);
    public const int MaxSpeedLimitMBps = 1000;
    private const string RelativePath = "Local/Settings/launcher.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Only the speed limit is constrained, so 5000 becomes 1000 and -3 becomes 0, while AutoPlay
    /// passes through unchanged.
    /// </summary>
    public LauncherSettings Sanitized()
    {
        return this with
        {
            SpeedLimitMBps = Math.Clamp(SpeedLimitMBps, 0, MaxSpeedLimitMBps),
        };
    }

    public static LauncherSettings Load(string root)
    {
        if (root == null)
            return Default;
        try
        {
            var path = SafePaths.Under(root, RelativePath);
            // A missing file, or one over 4096 bytes, is treated as absent, so an oversized file
            // never reaches the deserializer.
            if (!File.Exists(path) || new FileInfo(path).Length > 4096)
                return Default;
            // A JSON literal null deserializes to null, which falls back to Default before
            // clamping.
            return (JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllBytes(path)) ?? Default).Sanitized();
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException || ex is InvalidDataException)
        {
            return Default;
        }
    }

    public void Save(string root)
    {
        if (root == null)
            return;
        try
        {
            var path = SafePaths.Under(root, RelativePath);
            // Exceptions other than the three listed below propagate to the caller.
            SafePaths.AtomicWrite(path, JsonSerializer.SerializeToUtf8Bytes(this, Json));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
        {
            LauncherLog.Write(root, ex);
        }
    }
}

internal sealed record NewsBanner(string Kicker, string Title, string Subtitle, string Image, string Link);
internal sealed record NewsItem(string Category, string Title, string Date, string Link);
internal sealed record NewsDocument(int Format, List<NewsBanner> Banners, List<NewsItem> News);
internal sealed record LinkConfig(Dictionary<string, string> Links, List<string> AllowedHosts);

internal static partial class NewsFeed
{
    /// <summary>
    /// This 262144-byte cap is checked against both the declared Content-Length and the bytes
    /// actually read.
    /// </summary>
    private const int MaxBytes = 256 * 1024;
    private static readonly HashSet<string> Categories = new(StringComparer.Ordinal) { "update", "event", "notice", "guide" };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, MaxDepth = 8 };
    /// <summary>
    /// Accepts relative paths such as img/hero_01.png: 1 to 64 lowercase letters, digits,
    /// underscores or hyphens, plus one of three extensions.
    /// </summary>
    [GeneratedRegex(@"^img/[a-z0-9_-]{1,64}\.(jpg|png|webp)$", RegexOptions.CultureInvariant)]
    private static partial Regex LocalImage();

    /// <summary>
    /// Initialised once per type, so a missing or malformed links.json yields empty lists and
    /// IsAllowedLink then rejects every link.
    /// </summary>
    public static readonly LinkConfig LinkConfig = LoadLinks();
    private static LinkConfig LoadLinks()
    {
        try
        {
            var raw = JsonSerializer.Deserialize<LinkConfig>(Embedded.Read("links.json") ?? "{}", Json);
            // Replaces null members from partial JSON with empty collections, so callers need no
            // null checks.
            return new((raw?.Links ?? []), (raw?.AllowedHosts ?? []));
        }
        catch (JsonException)
        {
            return new([], []);
        }
    }

    public static NewsDocument Default()
    {
        using var stream = Embedded.OpenUi("news.default.json");
        if (stream == null)
            return new(1, [], []);
        // Unlike FetchAsync, this falls back to an empty format-1 document when the embedded copy
        // fails sanitization.
        return Sanitize(JsonSerializer.Deserialize<NewsDocument>(stream, Json)) ?? new(1, [], []);
    }

    public static async Task<NewsDocument> FetchAsync(Uri catalogRoot, CancellationToken ct)
    {
        // Redirects are disabled, so a 3xx answer fails the status check below and returns null,
        // as does any status other than 200.
        using var client = new HttpClient(DesktopTransport.WithDnsFallback(new SocketsHttpHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate, UseCookies = false })) { Timeout = TimeSpan.FromSeconds(10) };
        using var response = await client.GetAsync(new Uri(catalogRoot, "launcher/news.json"), HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > MaxBytes)
            return null;
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await input.ReadAsync(chunk, ct)) > 0)
        {
            // Guards against servers that omit or understate Content-Length: with 250 KiB
            // buffered, a further full 16 KiB chunk passes 256 KiB and aborts.
            if (buffer.Length + read > MaxBytes)
                return null;
            buffer.Write(chunk, 0, read);
        }
        ReadOnlySpan<byte> bytes = buffer.ToArray();
        // Strips a UTF-8 byte order mark, since the deserializer is given raw bytes.
        if (bytes.StartsWith<byte>([0xef, 0xbb, 0xbf]))
            bytes = bytes[3..];
        return Sanitize(JsonSerializer.Deserialize<NewsDocument>(bytes, Json));
    }

    private static NewsDocument Sanitize(NewsDocument doc)
    {
        if (doc == null || doc.Format != 1)
            return null;
        // Keeps at most six banners after dropping nulls, and an unsafe image or link becomes an
        // empty string instead of removing the banner.
        var banners = (doc.Banners ?? []).Where(b => b != null).Take(6).Select(b => new NewsBanner(Clip(b.Kicker, 40), Clip(b.Title, 120), Clip(b.Subtitle, 160), SafeImage(b.Image), SafeLink(b.Link))).ToList();
        // Unknown or missing categories become "notice", and because the set is ordinal, "Update"
        // maps to notice too.
        var news = (doc.News ?? []).Where(n => n != null && !string.IsNullOrWhiteSpace(n.Title)).Take(30).Select(n => new NewsItem(Categories.Contains(n.Category ?? "") ? n.Category : "notice", Clip(n.Title, 120), Clip(n.Date, 20), SafeLink(n.Link))).ToList();
        return new(1, banners, news);
    }

    private static string Clip(string value, int max)
    {
        value = (value ?? "").Trim();
        // Truncates after trimming, so a 130-character title keeps its first 120 characters.
        return value.Length <= max ? value : value[..max];
    }
    private static string SafeImage(string value)
    {
        value = (value ?? "").Trim();
        if (LocalImage().IsMatch(value)) return value;
        // An absolute URL must be https, with no user info and at most 512 characters; anything
        // else yields an empty string.
        return Uri.TryCreate(value, UriKind.Absolute, out Uri u) && u.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(u.UserInfo) && value.Length <= 512 ? u.AbsoluteUri : "";
    }

    private static string SafeLink(string value)
    {
        return IsAllowedLink(value) ? new Uri(value.Trim()).AbsoluteUri : "";
    }

    public static bool IsAllowedLink(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512 || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var u))
            return false;
        if (u.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo) || !u.IsDefaultPort)
            return false;
        var host = u.IdnHost.ToLowerInvariant();
        // Matches a host equal to an allowed entry or any subdomain of it: with example.org
        // allowed, news.example.org passes but badexample.org does not. Entries are compared
        // without case folding.
        return LinkConfig.AllowedHosts.Any(h => host == h || host.EndsWith("." + h, StringComparison.Ordinal));
    }

    public static bool TryOpen(string url)
    {
        if (!IsAllowedLink(url)) return false;
        // Checks again, then opens the normalised URI through the shell, and a failure to launch
        // returns false instead of throwing.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new Uri(url.Trim()).AbsoluteUri) { UseShellExecute = true })?.Dispose(); return true; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException) { return false; }
    }

    public static object ToUi(NewsDocument doc)
    {
        // Omits the Link fields and expects non-null lists, as Sanitize produces.
        return new { banners = doc.Banners.Select(b => new { kicker = b.Kicker, title = b.Title, sub = b.Subtitle, img = b.Image }), news = doc.News.Select(n => new { cat = n.Category, title = n.Title, date = n.Date }) };
    }
}
