using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Finds the running processes whose executable lies under given
    /// folders (other than this process); processes whose image cannot be
    /// read (access denied, exited meanwhile) are skipped.
    /// </summary>
    internal static class LockingProcessDetector
    {
        /// <summary>
        /// Ids of the running processes whose executable lies under one of
        /// <paramref name="directories"/>, this process excluded.
        /// </summary>
        internal static IReadOnlyCollection<int> GetRunningProcessIds(string[] directories)
        {
            // Null input counts as no folders. Blank entries, and entries whose prefix cannot be
            // built, are dropped before matching.
            List<string> roots = (directories ?? new string[0])
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(ToDirectoryPrefix)
                .Where(d => d != null)
                .ToList();
            var ids = new List<int>();
            // With no usable root, processes are not enumerated at all.
            if (roots.Count == 0)
                return ids;

            int self;
            using (Process current = Process.GetCurrentProcess())
                self = current.Id;

            foreach (Process process in Process.GetProcesses())
            {
                // Every Process from GetProcesses is disposed, matched or not. Only its id is
                // kept.
                using (process)
                {
                    if (process.Id == self)
                        continue;
                    string image = TryGetImagePath(process);
                    // A process matches when its image path starts with a root prefix, compared
                    // case-insensitively when the separator is a backslash.
                    if (image != null && roots.Any(root => image.StartsWith(root, PathComparison)))
                        ids.Add(process.Id);
                }
            }
            return ids;
        }

        /// <summary>
        /// The running process with id <paramref name="processId"/>, or null
        /// when it is gone. The caller disposes it.
        /// </summary>
        internal static Process TryGetProcessById(int processId)
        {
            Process process = null;
            try
            {
                process = Process.GetProcessById(processId);
                // A process that has already exited is disposed below and null is returned.
                if (!process.HasExited)
                    return process;
            }
            catch (ArgumentException)
            {
                // not running
            }
            catch (InvalidOperationException)
            {
                // exited meanwhile
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // cannot be queried (HasExited): still return it, waiting decides
                return process;
            }
            process?.Dispose();
            return null;
        }

        private static StringComparison PathComparison
        {
            // A backslash separator means Windows paths, which compare case-insensitively. Any
            // other separator compares ordinally.
            get { return Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; }
        }

        private static string ToDirectoryPrefix(string directory)
        {
            try
            {
                return StudioInstallPaths.ToDirectoryPrefix(directory);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string TryGetImagePath(Process process)
        {
            try
            {
                string fileName = process.MainModule?.FileName;
                // GetFullPath normalises the module path before the prefix test. An empty path
                // counts as unreadable.
                return string.IsNullOrEmpty(fileName) ? null : Path.GetFullPath(fileName);
            }
            catch (Exception)
            {
                // access denied, 32/64-bit mismatch, exited meanwhile
                return null;
            }
        }
    }
}
