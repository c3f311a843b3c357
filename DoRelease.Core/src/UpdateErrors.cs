using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;

namespace DoRelease.Core;

/// <summary>How update failures are told apart: retry, report, and the code a user quotes to support.</summary>
internal static class UpdateErrors
{
    /// <summary>A failure that trying again later may get past: network and host trouble, never bad data or missing content.</summary>
    public static bool IsTransient(Exception e) => e switch
    {
        ContentTransferException c => c.Kind is TransferFailure.Connect or TransferFailure.Timeout or TransferFailure.Server
            or TransferFailure.Protocol or TransferFailure.Io,
        ContentMissingException => false,
        DownloadFailedException => true,
        HttpRequestException or HttpIOException or SocketException or TimeoutException or AuthenticationException => true,
        IOException { InnerException: SocketException or HttpRequestException or HttpIOException } => true,
        _ => false,
    };

    public static UpdateFailure Classify(Exception e) => e switch
    {
        ReleaseBelowMinimumException => UpdateFailure.Outdated,
        InsufficientDiskSpaceException => UpdateFailure.NoSpace,
        IOException when (e.HResult & 0xFFFF) is 112 or 39 => UpdateFailure.NoSpace,
        CatalogUnreachableException => UpdateFailure.Offline,
        ContentMissingException or HostDataException { InnerException: ContentMissingException }
            or ContentTransferException { Kind: TransferFailure.NotFound } or HttpRequestException { StatusCode: not null } => UpdateFailure.Server,
        HostDataException => UpdateFailure.Rejected,
        ContentTransferException { Kind: TransferFailure.Corrupt } or InvalidDataException or CryptographicException => UpdateFailure.Corrupt,
        _ when IsTransient(e) => UpdateFailure.Network,
        _ => UpdateFailure.Write,
    };

    /// <summary><c>&lt;step&gt;&lt;failure&gt;-&lt;low 16 bits of the innermost error, 4 hex&gt;</c>, e.g. <c>D2-2746</c>.</summary>
    public static string FailureCode(char step, int failure, Exception? e)
    {
        int code = 0;
        for (var cursor = e; cursor != null; cursor = cursor.InnerException)
            code = cursor is SocketException socket ? (int)socket.SocketErrorCode : cursor.HResult; // the same code on every OS
        return step + failure.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-"
            + (code & 0xFFFF).ToString("x4", System.Globalization.CultureInfo.InvariantCulture);
    }
}
