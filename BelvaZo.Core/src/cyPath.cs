using System.IO;

namespace BelvaZo.Core
{
    /// <summary>
    /// Path helpers for paths that travel between machines: the hosts use Windows paths, the
    /// machine serving them may not.
    /// </summary>
    public static class cyPath
    {
        private const string EXTENDED_PREFIX = @"\\?\";
        private const string EXTENDED_UNC_PREFIX = @"\\?\UNC\";

        public static string PlatformNormalize(string path) => PlatformNormalize(path, false, out _, OsHelper.IsUnderWindows);

        /// <summary>
        /// Gives the path the separators of the platform named by windows, and with fullPath set
        /// resolves it against the current folder; changed tells whether the text differs.
        /// </summary>
        public static string PlatformNormalize(string path, bool fullPath, out bool changed, bool windows)
        {
            changed = false;
            if (string.IsNullOrEmpty(path))
                return path;

            var result = windows ? path.Replace('/', '\\') : path.Replace('\\', '/');
            if (fullPath)
                result = Path.GetFullPath(result);

            changed = !string.Equals(result, path, System.StringComparison.Ordinal);
            return result;
        }

        public static bool IsUncPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length < 3)
                return false;
            if (path.StartsWith(EXTENDED_UNC_PREFIX, System.StringComparison.OrdinalIgnoreCase))
                return true;
            // \\?\ and \\.\ are device paths, not shares.
            return IsSeparator(path[0]) && IsSeparator(path[1]) && path[2] != '?' && path[2] != '.';
        }

        /// <summary>
        /// On Windows the \\?\ form, which lifts the classic path length limit; elsewhere the
        /// normalized path.
        /// </summary>
        public static string GetUNCExtendedPath(string path)
        {
            if (!OsHelper.IsUnderWindows)
                return PlatformNormalize(path);

            path = PlatformNormalize(path);
            if (path.StartsWith(EXTENDED_PREFIX, System.StringComparison.Ordinal))
                return path;
            if (IsUncPath(path))
                return EXTENDED_UNC_PREFIX + path.Substring(2);
            return EXTENDED_PREFIX + Path.GetFullPath(path);
        }

        /// <summary>
        /// Joins with a backslash whatever platform runs this, for paths of a Windows host.
        /// </summary>
        public static string CombineWindows(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path2))
                return path1;
            if (string.IsNullOrEmpty(path1))
                return path2.Replace('/', '\\');
            return path1.TrimEnd('\\', '/') + "\\" + path2.Replace('/', '\\').TrimStart('\\');
        }

        private static bool IsSeparator(char c) => c == '\\' || c == '/';
    }
}
