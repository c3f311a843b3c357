/*
 * Exception carrying a release number, a minimum and an Offline flag alongside its message.
 */
namespace DoRelease.Core;

public sealed class ReleaseBelowMinimumException(string message, long release,
    long minimum, bool offline) : Exception(message)
{
    public long Release { get; } = release;
    public long Minimum { get; } = minimum;
    public bool Offline { get; } = offline;
}
