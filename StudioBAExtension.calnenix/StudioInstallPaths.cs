using System;
using System.IO;
using System.Linq;
using WixBA = WixInstallBA.WixInstallBA;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// The Studio install folders: the live folder named by the
    /// InstallDirectory variable and its .staged and .old siblings under
    /// the same install root, plus file helpers that work on long paths.
    /// </summary>
    internal static class StudioInstallPaths
    {
        private const string StagedSuffix = ".staged";
        private const string OldSuffix = ".old";
        private const string LongPathPrefix = @"\\?\";
        private const string LongUncPathPrefix = @"\\?\UNC\";
        /// <summary>Paths from this length on get the long-path prefix (MAX_PATH less room for a file name).</summary>
        private const int LongPathThreshold = 248;

        /// <summary>
        /// The live install folder: the InstallDirectory variable with its
        /// [Variables] and %environment% references expanded, made absolute,
        /// without trailing separators. Throws when InstallDirectory is not set.
        /// </summary>
        internal static string LiveDir
        {
            get
            {
                string value = WixBA.SetupModel.SafeStringVariable("InstallDirectory");
                if (string.IsNullOrWhiteSpace(value))
                    throw new InvalidOperationException("The InstallDirectory variable is not set.");

                return ExpandPath(value);
            }
        }

        /// <summary>
        /// A folder variable's value with its [Variables] and %environment%
        /// references expanded, made absolute, without trailing separators.
        /// </summary>
        internal static string ExpandPath(string value)
        {
            // Engine [Variables] are formatted first and %environment% references after, so a
            // variable whose value holds %VAR% is expanded too; Trim runs before GetFullPath so
            // stray spaces cannot become part of the path.
            string expanded = Environment.ExpandEnvironmentVariables(WixBA.SetupModel.Engine.FormatString(value)).Trim();
            // Off Windows, backslashes from the variable become the platform separator so
            // GetFullPath sees a single path.
            if (Path.DirectorySeparatorChar != '\\')
                expanded = expanded.Replace('\\', Path.DirectorySeparatorChar);
            return TrimTrailingSeparators(Path.GetFullPath(expanded));
        }

        /// <summary>Sibling of the live folder the new payload is extracted to before the swap.</summary>
        internal static string StagedDir
        {
            // LiveDir never ends in a separator, so the suffix lands on the folder name:
            // C:\Apps\Studio becomes C:\Apps\Studio.staged, a sibling under the same install root
            // rather than a child.
            get { return LiveDir + StagedSuffix; }
        }

        /// <summary>Sibling of the live folder the previous install is moved to during the swap.</summary>
        internal static string OldDir
        {
            get { return LiveDir + OldSuffix; }
        }

        /// <summary>
        /// True when the live folder exists and holds at least one file.
        /// </summary>
        internal static bool LiveExists()
        {
            string liveDir = LiveDir;
            if (!DirectoryExists(liveDir))
                return false;
            // Any() stops at the first file. A folder holding only empty subfolders counts as not
            // installed.
            return Directory.EnumerateFiles(ToLongPath(liveDir), "*", SearchOption.AllDirectories).Any();
        }

        /// <summary>
        /// Deletes <paramref name="path"/> and everything below it when it
        /// exists; read-only files are made writable first.
        /// </summary>
        internal static void DeleteDirectoryIfExists(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            string longPath = ToLongPath(path);
            if (!Directory.Exists(longPath))
                return;
            // Directory.Delete with recursion fails on read-only files, so the flag is cleared on
            // every file first.
            foreach (string file in Directory.EnumerateFiles(longPath, "*", SearchOption.AllDirectories))
            {
                FileAttributes attributes = File.GetAttributes(file);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
            }
            Directory.Delete(longPath, true);
        }

        /// <summary>Directory.Exists on the long-path form of <paramref name="path"/>.</summary>
        internal static bool DirectoryExists(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && Directory.Exists(ToLongPath(path));
        }

        /// <summary>File.Exists on the long-path form of <paramref name="path"/>.</summary>
        internal static bool FileExists(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(ToLongPath(path));
        }

        /// <summary>
        /// The \\?\ (or \\?\UNC\) form of a rooted Windows path that is too
        /// long for the classic APIs; any other path is returned unchanged.
        /// </summary>
        internal static string ToLongPath(string path)
        {
            // Short paths, paths that already carry \\?\ (so the prefix is never doubled),
            // relative paths and non-Windows paths come back unchanged.
            if (string.IsNullOrEmpty(path) ||
                Path.DirectorySeparatorChar != '\\' ||
                path.Length < LongPathThreshold ||
                path.StartsWith(LongPathPrefix, StringComparison.Ordinal) ||
                !Path.IsPathRooted(path))
            {
                return path;
            }

            // UNC example: \\server\share\dir becomes \\?\UNC\server\share\dir; the leading two
            // backslashes are replaced, not kept.
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
                return LongUncPathPrefix + path.Substring(2);
            // \\?\ paths are not normalized by Windows, so forward slashes must become backslashes
            // here: C:/a/b becomes \\?\C:\a\b.
            if (path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/'))
                return LongPathPrefix + path.Replace('/', '\\');
            return path; // rooted but drive-relative ("\dir"): leave as is.
        }

        /// <summary>
        /// <paramref name="path"/> without trailing directory separators; a
        /// root ("C:\", "/") keeps its separator.
        /// </summary>
        internal static string TrimTrailingSeparators(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A path made only of separators ("/" or "\\") trims to nothing; the first separator
            // is kept as the root.
            if (trimmed.Length == 0)
                return path.Substring(0, 1);
            // "C:\\" trims to "C:", which is drive-relative, so the root keeps one separator:
            // "C:\\" gives "C:\". A bare "C:" stays "C:".
            if (trimmed.Length == 2 && trimmed[1] == ':' && path.Length > 2)
                return path.Substring(0, 3);
            return trimmed;
        }

        /// <summary>
        /// The full path of <paramref name="directory"/> ending in one directory
        /// separator: the prefix of every path that lies inside it.
        /// </summary>
        internal static string ToDirectoryPrefix(string directory)
        {
            // Exactly one trailing separator, so a StartsWith test on "C:\Apps\Studio\" does not
            // match "C:\Apps\Studio2\x". The root "C:\" stays "C:\".
            return TrimTrailingSeparators(Path.GetFullPath(directory)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Creates (or truncates) <paramref name="path"/> as an empty file.
        /// </summary>
        internal static void WriteEmptyFile(string path)
        {
            File.WriteAllBytes(ToLongPath(path), new byte[0]);
        }
    }
}
