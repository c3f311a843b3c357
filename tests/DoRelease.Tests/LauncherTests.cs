/*
 * Checks launcher rules that need no installed game: what Start does on an unsupported machine,
 * how settings are clamped and size-limited, how the news feed is filtered and capped, the merge
 * of a GpuPreference entry string, and the Windows version and temp-folder rules.
 */
using System.Runtime.InteropServices;
using DoRelease.Tests.Support;
using ReleaseHost;
using ValtaRex;
using Xunit;

namespace DoRelease.Tests;

public class LauncherTests
{
    [Fact]
    public void Start_on_a_machine_that_is_not_windows_ends_unsupported_without_a_session()
    {
        using var controller = new LauncherController();

        controller.Start();

        Assert.Equal(LauncherPhase.Unsupported, controller.State.Phase);
        // The expected message comes from Texts, so rewording that string does not break the test.
        Assert.Equal(Texts.Get("Unsupported"), controller.State.Message);
    }

    [Fact]
    public void Settings_round_trip_clamped_and_an_oversized_file_is_ignored()
    {
        using var dir = new TempDir();
        // A limit of 5000 is above MaxSpeedLimitMBps, so Load returns the clamped maximum rather
        // than the saved value.
        new LauncherSettings(5000, true).Save(dir.Path);

        Assert.Equal(new LauncherSettings(LauncherSettings.MaxSpeedLimitMBps, true), LauncherSettings.Load(dir.Path));
        // Trailing spaces keep the JSON valid, so the fallback to Default shows that the file's
        // size alone makes Load reject it.
        File.AppendAllText(dir.Full("Local/Settings/launcher.json"), new string(' ', 4096));
        Assert.Equal(LauncherSettings.Default, LauncherSettings.Load(dir.Path));
    }

    [Fact]
    public async Task News_is_fetched_sanitised_to_allowed_links_and_an_oversized_feed_is_dropped()
    {
        using var dir = new TempDir();
        dir.Write("site/launcher/news.json", """
            {"format":1,
             "banners":[{"kicker":"New","title":"Season","subtitle":"s","image":"img/season.png","link":"https://evil.test/x"},
                        {"title":"Remote","image":"http://127.0.0.1/a.png","link":"https://game.test/season"}],
             "news":[{"category":"event","title":"Festival","date":"2026-12-01","link":"http://game.test/festival"},{"category":"bogus","title":"Other"},{"title":" "}]}
            """);
        await using var host = await SiteHost.StartAsync(dir.Full("site"), 0, http: true);

        var news = await NewsFeed.FetchAsync(host.Root, default);

        // The relative image path is kept, while the absolute http image URL of the second banner
        // is cleared to "".
        Assert.Equal(["img/season.png", ""], news!.Banners.Select(b => b.Image));
        // links.json of this test build allows game.test only, and only over https.
        Assert.Equal(["", "https://game.test/season"], news.Banners.Select(b => b.Link));
        // This link names game.test but uses http, so it is cleared too.
        Assert.Equal("", news.News[0].Link);
        // The unknown category "bogus" becomes "notice", and the item whose title is a single
        // space is dropped, leaving two items.
        Assert.Equal([("event", "Festival"), ("notice", "Other")], news.News.Select(n => (n.Category, n.Title)));
        // About 300 KiB of padding puts the feed over its size cap, and FetchAsync then returns
        // null rather than a partial feed.
        dir.Write("site/launcher/news.json", "{\"format\":1,\"news\":[],\"pad\":\"" + new string('x', 300 * 1024) + "\"}");
        Assert.Null(await NewsFeed.FetchAsync(host.Root, default));
    }

    [Fact]
    public void GpuPreference_merge_keeps_other_entries_and_one_high_performance_entry()
    {
        // The empty segment is dropped, and both GpuPreference entries, despite their different
        // case, give way to one GpuPreference=2. Every kept entry ends with ';'.
        Assert.Equal("SwapEffectUpgradeEnable=1;GpuPreference=2;", GpuPreference.Merge("SwapEffectUpgradeEnable=1;;GpuPreference=0;gpupreference=1"));
        Assert.Equal("GpuPreference=2;", GpuPreference.Merge(null));
    }

    [Fact]
    public void Windows_rules_and_the_temporary_location()
    {
        // Build 19045 is below the Windows 11 threshold of 22000, and 22631 is above it.
        Version windows10 = new(10, 0, 19045), windows11 = new(10, 0, 22631);
        Assert.True(WindowsCompatibility.RunsX64(Architecture.X64, windows10));
        Assert.False(WindowsCompatibility.RunsX64(Architecture.Arm64, windows10));
        Assert.True(WindowsCompatibility.RunsX64(Architecture.Arm64, windows11));
        Assert.True(WindowsCompatibility.CanRunPlayer(true, true, windows10));
        // Major version 6 is below 10, so an x64 machine is still refused.
        Assert.False(WindowsCompatibility.CanRunPlayer(true, true, new Version(6, 3, 9600)));
        Assert.False(WindowsCompatibility.CanRunPlayer(false, true, windows11));

        Assert.True(TemporaryLocation.IsTemporary(Path.Combine(Path.GetTempPath(), "x", "Game")));
        // This path is not under the temp folder on any platform, since the check compares full
        // paths by prefix.
        Assert.False(TemporaryLocation.IsTemporary("/opt/games/x"));
    }
}
