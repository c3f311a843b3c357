/*
 * Runs LauncherSession end to end against releases published into a temporary folder. Each test
 * builds a session whose transport factory ignores the catalog URI and reads the folder's site
 * directory. Update, repair, launcher slot switching and player checks therefore all work on local
 * files, and their results are read straight from the store directory.
 */
using System.Text;
using DoRelease.Core;
using DoRelease.Tests.Support;
using Xunit;

namespace DoRelease.Tests;

public class SessionTests
{
    /// <summary>
    /// A shell script acting as the player. It writes its arguments to handoff.txt, which lands in
    /// the Game folder, so the player test can read back the handoff it was started with.
    /// </summary>
    private const string Player = "#!/bin/sh\necho \"$@\" > handoff.txt\n";
    private static readonly Dictionary<string, string> Files = new() { ["Game/Player.exe"] = Player, ["Game/lib.bin"] = Releases.Unique(5000) };
    private static readonly Dictionary<string, string> Resources = new() { ["maps/a.bin"] = Releases.Unique(9000) };

    /// <summary>
    /// launcherVersion is the version the running launcher claims to be; the launcher test passes 4
    /// to play a launcher that has already been updated.
    /// </summary>
    private static BootstrapConfig Bootstrap(long launcherVersion = 3) => BootstrapConfig.Parse(Encoding.UTF8.GetBytes(
        "{\"platform\":\"win-x64\",\"channel\":\"live\",\"catalogRoots\":[\"https://127.0.0.1:3/\"],\"launcherVersion\":" + launcherVersion + ",\"player\":\"Game/Player.exe\"}"));

    private static LauncherSession Session(TempDir dir, long launcherVersion = 3) =>
        new(dir.Full("store"), Releases.PublicPem, Bootstrap(launcherVersion), "a", _ => new DirectoryContentTransport(dir.Full("site")));

    [Fact]
    public async Task Update_reports_its_phases_and_installs_the_published_version()
    {
        using var dir = new TempDir();
        Releases.Publish(dir, 7, Files, Resources);
        using var session = Session(dir);
        var phases = new List<InstallPhase>();

        // A phase is added only when it differs from the last one. The Count == 0 clause matters
        // because LastOrDefault on an empty list returns the enum's default, and a first phase
        // equal to that default would otherwise be dropped.
        var result = await session.UpdateAsync(new Sync<InstallProgress>(p => { if (phases.LastOrDefault() != p.Phase || phases.Count == 0) phases.Add(p.Phase); }), default, new DownloadMeter());

        Assert.Equal([InstallPhase.Scanning, InstallPhase.Downloading, InstallPhase.Finalizing], phases);
        Assert.False(result.RestartRequired);
        Assert.Equal((7, 7, 7L), (result.Version, session.InstalledVersion, session.TargetVersion));
    }

    [Fact]
    public async Task Repair_restores_a_damaged_program_file()
    {
        using var dir = new TempDir();
        Releases.Publish(dir, 1, Files, Resources);
        using var session = Session(dir);
        await session.UpdateAsync(null, default, new DownloadMeter());
        // New random text of the same 5000-character length, so the damage is in the content and
        // not the size.
        File.WriteAllText(dir.Full("store/Game/lib.bin"), Releases.Unique(5000));

        await session.RepairAsync(null, default, new DownloadMeter());

        Assert.Equal(Files["Game/lib.bin"], File.ReadAllText(dir.Full("store/Game/lib.bin")));
    }

    [Fact]
    public async Task A_newer_launcher_goes_into_the_other_slot_before_the_game_and_is_kept_there()
    {
        using var dir = new TempDir();
        Releases.Publish(dir, 1, Files, Resources);
        // Launcher version 4 is published while the session claims version 3 from slot a. The
        // update therefore installs the launcher into slot b and asks for a restart before any
        // game install.
        Releases.Publish(dir, 4, new() { ["ValtaRex.exe"] = "launcher 4" }, launcher: true);
        dir.Write("store/Launcher/a/ValtaRex.exe", "launcher 3");

        using (var session = Session(dir))
        {
            var result = await session.UpdateAsync(null, default, new DownloadMeter());
            Assert.True(result.RestartRequired);
            Assert.Equal(new LauncherLocation(dir.Full("store"), "b"), result.Launcher);
            Assert.Equal(0, session.InstalledVersion);
        }
        Assert.Equal("launcher 4", File.ReadAllText(dir.Full("store/Launcher/b/ValtaRex.exe")));
        Assert.Equal("launcher 3", File.ReadAllText(dir.Full("store/Launcher/a/ValtaRex.exe")));

        // Started from slot a again, the launcher already in b is kept, not fetched anew.
        using (var again = Session(dir))
            Assert.Equal("b", (await again.UpdateAsync(null, default, new DownloadMeter())).Launcher!.Slot);
        // Counting launcher-scope lines in the update log is how the test tells reuse from a
        // second download.
        Assert.Single(File.ReadLines(dir.Full("store/" + GameUpdater.LogPath)), l => l.Contains("\"scope\":\"launcher\""));

        using var updated = Session(dir, launcherVersion: 4);
        var game = await updated.UpdateAsync(null, default, new DownloadMeter());
        Assert.False(game.RestartRequired);
        Assert.Equal(1, game.Version);
    }

    [Fact]
    public async Task VerifyPlayer_starts_an_intact_player_with_its_handoff_and_refuses_a_changed_file()
    {
        using var dir = new TempDir();
        Releases.Publish(dir, 1, Files, Resources);
        using var session = Session(dir);
        await session.UpdateAsync(null, default, new DownloadMeter());
        // Owner read and execute are set so the script can be started.
        File.SetUnixFileMode(dir.Full("store/Game/Player.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);

        using (var runtime = session.VerifyPlayer(default))
        {
            Assert.Equal(dir.Full("store/Game/Player.exe"), runtime.Executable);
            using var process = runtime.Start("abc123");
            await process.WaitForExitAsync();
        }
        // echo ends its output with a newline; the file shows that Start passed --handoff before
        // the token.
        Assert.Equal("--handoff abc123\n", File.ReadAllText(dir.Full("store/Game/handoff.txt")));

        // Changing lib.bin, not the player itself, is enough for VerifyPlayer to refuse.
        File.AppendAllText(dir.Full("store/Game/lib.bin"), "x");
        Assert.Throws<InvalidDataException>(() => session.VerifyPlayer(default));
    }

    [Fact]
    public void Bootstrap_and_layout_refuse_what_is_not_theirs()
    {
        // A plain http catalog root and an empty root list are each refused.
        Assert.Throws<InvalidDataException>(() => BootstrapConfig.Parse(Encoding.UTF8.GetBytes(
            "{\"platform\":\"win-x64\",\"channel\":\"live\",\"catalogRoots\":[\"http://127.0.0.1/\"],\"launcherVersion\":1,\"player\":\"Game/Player.exe\"}")));
        Assert.Throws<InvalidDataException>(() => BootstrapConfig.Parse(Encoding.UTF8.GetBytes(
            "{\"platform\":\"win-x64\",\"channel\":\"live\",\"catalogRoots\":[],\"launcherVersion\":1,\"player\":\"Game/Player.exe\"}")));
        // The trailing slash is accepted: the root is the folder above Launcher and the slot is
        // the last segment. A path without a Launcher segment is refused.
        Assert.Equal(new LauncherLocation("/games/x", "b"), InstallationLayout.FromLauncherDirectory("/games/x/Launcher/b/"));
        Assert.Throws<InvalidDataException>(() => InstallationLayout.FromLauncherDirectory("/games/x/Other/a"));
    }
}
