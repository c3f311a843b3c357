using System.Text.RegularExpressions;

#if NET8_0_OR_GREATER
// Validates relative image paths such as img/name.png.
internal static partial class Regexes
{
    [GeneratedRegex(@"^img/[a-z0-9_-]{1,64}\.(jpg|png|webp)$",
        RegexOptions.CultureInvariant)]
    internal static partial Regex LauncherSafeImgRe();
}
#endif
