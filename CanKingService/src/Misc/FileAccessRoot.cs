namespace CanKingService.Misc;

/// <summary>
/// Confines remote clients to one directory tree.
/// </summary>
public static class FileAccessRoot
{
    /// <summary>
    /// Used when <see cref="CanKingServiceOptions.FileAccessRootPath"/> is not configured.
    /// </summary>
    public static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
         "Kvaser",
         "CanKing",
         "shared-files");

    private static string? _configuredPath;

    public static string Current => Resolve(_configuredPath);

    public static void Configure(string? configuredPath) =>
        _configuredPath = configuredPath;

    /// <summary>
    /// Blank or whitespace settings fall back to DefaultPath; the result is always absolute, so a
    /// relative setting depends on the working directory.
    /// </summary>
    public static string Resolve(string? configuredPath) =>
        Path.GetFullPath(string.IsNullOrWhiteSpace(configuredPath) ? DefaultPath : configuredPath);

    public static bool IsUnderRoot(string path, string root)
    {
        // Lexical only: the root itself, with or without a trailing separator, and
        // everything below it (case-insensitive on Windows).
        var fullPath = Path.GetFullPath(path);
        // Both sides are made absolute first so "." and ".." segments cannot lift a path out of
        // the root textually.
        var fullRoot = Path.GetFullPath(root);
        // The separator is appended before the prefix test so a sibling such as
        // "/data/shared-files2" does not match root "/data/shared-files".
        var rootWithSeparator = Path.EndsInDirectorySeparator(fullRoot)
            ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        // The first two checks accept the root itself, whether or not either side carries a
        // trailing separator.
        return fullPath.Equals(fullRoot.TrimEnd(Path.DirectorySeparatorChar), comparison)
            || fullPath.Equals(fullRoot, comparison)
            || fullPath.StartsWith(rootWithSeparator, comparison);
    }

    /// <summary>
    /// Checks that <paramref name="path"/> lies under the current
    /// <see cref="CanKingServiceOptions.FileAccessRootPath"/>.
    /// Unlike the lexical <see cref="IsUnderRoot"/>, this first resolves symbolic
    /// links along the path and the root, so a link under the shared directory
    /// that points elsewhere is refused as well.
    /// </summary>
    /// <exception cref="FileAccessDeniedException">
    /// Thrown when the path lies outside the file access root.
    /// </exception>
    public static void EnsureContains(string path)
    {
        EnsureContains(path, Current);
    }

    internal static void EnsureContains(string path, string root)
    {
        var contained = false;
        try
        {
            // Both the path and the root are resolved, so a root that is itself a link still
            // matches paths inside its target.
            contained = !string.IsNullOrWhiteSpace(path)
                && IsUnderRoot(ResolveLinks(path), ResolveLinks(root));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A path that cannot be resolved counts as outside the root.
            contained = false;
        }

        if (!contained)
        {
            throw FileAccessDeniedException.OutsideFileAccessRoot(path);
        }
    }

    /// <summary>
    /// Resolves every symlink along an absolute path (the path itself included), so
    /// the containment check following it acts on the real filesystem location rather
    /// than a textual prefix.
    /// </summary>
    internal static string ResolveLinks(string path)
    {
        // Example: "/srv/share/a/b.txt" splits into root "/" and segments "srv", "share", "a",
        // "b.txt", which are resolved one by one from the left.
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? string.Empty;
        var segments = full[root.Length..].Split(Path.DirectorySeparatorChar,
            StringSplitOptions.RemoveEmptyEntries);
        var resolved = root;

        for (var i = 0; i < segments.Length; i++)
        {
            var candidate = Path.Combine(resolved, segments[i]);
            var candidateInfo = Directory.Exists(candidate) ?
                (FileSystemInfo)new DirectoryInfo(candidate) :
                new FileInfo(candidate);

            // The remaining segments are appended unresolved; since none of them exist, none can
            // be a link at this time.
            if (!candidateInfo.Exists)
            {
                // Not existing yet (a path about to be created): nothing to resolve.
                return Path.GetFullPath(Path.Combine([resolved, .. segments[i..]]));
            }

            if (candidateInfo.LinkTarget != null)
            {
                // If the final target cannot be resolved, the link text is taken relative to the
                // directory holding the link.
                var target = candidateInfo.ResolveLinkTarget(returnFinalTarget: true)?.FullName
                    ?? Path.GetFullPath(Path.Combine(resolved, candidateInfo.LinkTarget));
                candidate = target;

                // Recursion only when the target differs from the link path itself, which keeps a
                // link resolving to its own path from recursing forever.
                if (!string.Equals(candidate, Path.Combine(resolved, segments[i]),
                    StringComparison.Ordinal))
                {
                    // The target is absolute, so the recursion restarts from its root and replaces
                    // everything resolved so far.
                    candidate = ResolveLinks(candidate); // the target may cross further links
                }
            }

            resolved = candidate;
        }

        return resolved;
    }
}
