/*
 * Test helpers for file work. TempDir gives each test its own temporary folder with path joining,
 * file writing and cleanup, and can read a ContentResponse to its end. ManualClock replaces the
 * transfer clock, so pool cooldowns can be moved past without waiting.
 */
using DoRelease.Core;

namespace DoRelease.Tests.Support;

/// <summary>A fresh folder under the temp folder, deleted on disposal.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("dorelease-").FullName;

    public string Full(string relative) => System.IO.Path.Combine(Path, relative);

    public void Write(string relative, string text)
    {
        // Parent folders are created first, so a nested relative path can be written in one call.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Full(relative))!);
        File.WriteAllText(Full(relative), text);
    }

    public static async Task<byte[]> ReadAll(ContentResponse response)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await response.ReadAsync(chunk)) > 0) buffer.Write(chunk, 0, read);
        return buffer.ToArray();
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>A clock the test moves by hand.</summary>
internal sealed class ManualClock : TransferClock
{
    private TimeSpan _now = TimeSpan.FromHours(1);
    public override TimeSpan Now => _now;
    public void Advance(TimeSpan by) => _now += by;
}
