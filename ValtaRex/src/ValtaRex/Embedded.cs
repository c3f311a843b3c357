namespace ValtaRex;

/// <summary>The resources a build embeds (see ValtaRex.csproj): set-up files and the page's <c>ui/</c> files.</summary>
internal static class Embedded
{
    /// <summary>The text of an embedded resource, or null when the build has none.</summary>
    public static string? Read(string name)
    {
        using var stream = typeof(Embedded).Assembly.GetManifestResourceStream(name);
        if (stream == null) return null;
        using var reader = new StreamReader(stream, DoRelease.Core.FormatText.StrictUtf8);
        return reader.ReadToEnd();
    }

    /// <summary>The stream of <c>ui/&lt;name&gt;</c>, or null.</summary>
    public static Stream? OpenUi(string name) => typeof(Embedded).Assembly.GetManifestResourceStream("ui/" + name);
}
