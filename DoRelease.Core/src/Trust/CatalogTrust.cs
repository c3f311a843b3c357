namespace DoRelease.Trust;

/// <summary>The form a catalog or content root must have.</summary>
public static class CatalogTrust
{
    /// <summary>An absolute https root with no user info, query or fragment; its path ends with '/'. <see cref="InvalidDataException"/> otherwise.</summary>
    public static Uri HttpsRoot(string? uri)
    {
        if (uri == null || !Uri.TryCreate(uri, UriKind.Absolute, out Uri? root) || root.Scheme != Uri.UriSchemeHttps
            || root.Host.Length == 0 || root.UserInfo.Length > 0 || root.Query.Length > 0 || root.Fragment.Length > 0
            || !root.AbsolutePath.EndsWith('/'))
            throw new InvalidDataException("Not an https root: " + uri);
        return root;
    }
}
