namespace JalvaRa.Utils
{
    using SyncCommon.FileSystem.Windows;
    using System;
    using System.IO;

    /// <summary>
    /// Path comparison helper methods.
    /// </summary>
    public static class PathUtil
    {
        /// <summary>
        /// Default comparison to use for paths. On Windows, this is StringComparison.OrdinalIgnoreCase.
        /// </summary>
        public const StringComparison PathComparison = StringComparison.OrdinalIgnoreCase;

        /// <summary>
        /// Normalize a path so that it is safe to use for comparison.
        /// </summary>
        /// <param name="path">Path to normalize.</param>
        /// <returns>Normalized path.</returns>
        public static string NormalizePath(string path)
        {
            Uri uri;
            // Absolute URIs such as file URIs become local paths first. Trailing separators are
            // trimmed and the result is lowercased, so "C:\Dir\" and "c:\dir" both give "c:\dir".
            // A drive root comes out as "c:".
            return Path.GetFullPath(Uri.TryCreate(path, UriKind.Absolute, out uri) ? uri.LocalPath : path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToLowerInvariant();
        }

        /// <summary>
        /// Determine if a path is a direct child of another path.
        /// This does not check if the child path exists.
        /// </summary>
        /// <param name="parent">Path that is considered the parent.</param>
        /// <param name="child">Path that should fall under the parent path.</param>
        /// <param name="pathComparison">Whether to use comparisons case sensitive on ignore case.</param>
        /// <returns>True if child is a direct child of parent, false otherwise.</returns>
        public static bool IsChildPath(string parent, string child, StringComparison pathComparison = PathComparison)
        {
            // Any descendant matches, not only an immediate child, since only the character after
            // the prefix is checked: "C:\a" covers "C:\a\b\c" but not "C:\ab". parent must not end
            // in a separator, and '/' is not accepted after the prefix.
            return
                child.Length > parent.Length &&
                child.StartsWith(parent, pathComparison) &&
                child[parent.Length] == Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Determine if a path is equal or a direct child of another path.
        /// This does not check if the child path exists.
        /// </summary>
        /// <param name="parent">Path that is considered the parent.</param>
        /// <param name="child">Path that should fall under the parent path.</param>
        /// <param name="pathComparison">Whether to use comparisons case sensitive on ignore case.</param>
        /// <returns>True if child is equal or a direct child of parent, false otherwise.</returns>
        public static bool IsEqualOrChildPath(string parent, string child, StringComparison pathComparison = PathComparison)
        {
            // Same rules, plus an exact length match. With the default comparison, "C:\A" equals
            // "c:\a".
            return
                child.Length >= parent.Length &&
                child.StartsWith(parent, pathComparison) &&
                (
                    (child.Length > parent.Length && child[parent.Length] == Path.DirectorySeparatorChar) ||
                    (child.Length == parent.Length)
                );
        }

        /// <summary>
        /// Determine if a queried path is a child path, a parent path, or
        /// is equal to a given path.
        /// </summary>
        /// <param name="queryPath">Path to examine.</param>
        /// <param name="basePath">Path to use as starting comparison point.</param>
        /// <param name="pathComparison">Whether to use comparisons case sensitive on ignore case.</param>
        /// <returns>True if queryPath is child, parent, or equal path of basePath.</returns>
        public static bool IsChildOrParentOrEqualPath(string queryPath, string basePath, StringComparison pathComparison = PathComparison)
        {
            // The first clause tests queryPath under basePath; the second tests basePath equal to
            // or under queryPath.
            return
                IsChildPath(basePath, queryPath, pathComparison) ||
                IsEqualOrChildPath(queryPath, basePath, pathComparison);
        }

        /// <summary>
        /// Determin if the folder name is a junction link.
        /// </summary>
        /// <param name="path">Folder to look at type for.</param>
        /// <returns>True if this is a junction link,otherwise false.</returns>
        public static bool IsFolderLink(string path)
        {
            var reparsePoint = new ReparsePoint(path);
            // Counts as a link only when a reparse point exists and its Target differs from path,
            // ignoring case.
            return reparsePoint.Exists && !path.Equals(reparsePoint.Target, PathComparison);
        }
    }
}
