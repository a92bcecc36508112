using System;
using System.IO;
using System.IO.Compression;
using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Unpacks the Studio payload: the zip archive the bundle ships, named
    /// by the StudioPayloadArchive variable (a relative name is looked up
    /// in the bundle's source folder, then beside this assembly).
    /// </summary>
    internal static class StudioExtractor
    {
        private const string PayloadArchiveVariable = "StudioPayloadArchive";
        private const string DefaultPayloadArchive = "iTwinStudio.zip";

        /// <summary>
        /// Replaces the contents of <paramref name="targetDirectory"/> with
        /// the payload archive's files. Throws when the archive is missing or
        /// unreadable; the target is left untouched in that case. Throws on an
        /// entry that lies outside the target.
        /// </summary>
        internal static void Extract(string targetDirectory)
        {
            string archive = ResolveArchivePath();
            WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension extracting Studio payload " + archive + " to " + targetDirectory);

            // Open the archive before touching the target so a bad payload
            // leaves what is there.
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                string target = StudioInstallPaths.ToLongPath(targetDirectory);
                // Files in the target that the archive lacks are gone after this.
                StudioInstallPaths.DeleteDirectoryIfExists(targetDirectory);
                Directory.CreateDirectory(target);
                string targetRoot = StudioInstallPaths.ToDirectoryPrefix(targetDirectory);
                int files = 0;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // "/bin/a.dll" and "\bin\a.dll" both land at bin\a.dll under the target. A
                    // name made only of slashes is skipped.
                    string relative = entry.FullName.Replace('\\', '/').TrimStart('/');
                    if (relative.Length == 0)
                        continue;
                    // the entry's full path, kept inside the target, in its long-path form
                    string destination = Path.GetFullPath(Path.Combine(targetRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
                    // The check runs on the full path before the long-path conversion, so both
                    // sides share one form. A throw here stops the extraction with the target
                    // already cleared and earlier entries already written.
                    if (!destination.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The Studio payload entry '" + entry.FullName + "' lies outside the target directory.");
                    destination = StudioInstallPaths.ToLongPath(destination);
                    // Entries ending in '/' are directories and are not counted as files.
                    if (relative.EndsWith("/", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    // A file's parent folder is created here because an archive may have no entry
                    // for it.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // With overwrite on, the last of two entries with the same name wins.
                    entry.ExtractToFile(destination, true);
                    files++;
                }
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format(
                    "StudioBAExtension extracted {0} file(s) of the Studio payload to {1}", files, targetDirectory));
            }
        }

        /// <summary>
        /// The payload archive's path: the StudioPayloadArchive variable
        /// (default iTwinStudio.zip), rooted, or found in the bundle's
        /// source folder or beside this assembly. Throws when missing.
        /// </summary>
        private static string ResolveArchivePath()
        {
            string name = WixBA.SetupModel.SafeStringVariable(PayloadArchiveVariable);
            if (string.IsNullOrWhiteSpace(name))
                name = DefaultPayloadArchive;
            // The name is formatted by Burn first, then environment-expanded, so "%TEMP%\p.zip"
            // becomes a rooted path.
            name = Environment.ExpandEnvironmentVariables(WixBA.SetupModel.Engine.FormatString(name)).Trim();

            // A rooted name must exist as given; no folder is searched for it.
            if (Path.IsPathRooted(name))
            {
                if (StudioInstallPaths.FileExists(name))
                    return name;
                throw new FileNotFoundException("The Studio payload archive is missing: " + name, name);
            }

            // The search order is the bundle's original source folder first, then this assembly's
            // folder; an empty entry is skipped.
            string[] folders =
            {
                WixBA.SetupModel.SafeStringVariable("WixBundleOriginalSourceFolder"),
                Path.GetDirectoryName(typeof(StudioExtractor).Assembly.Location),
            };
            foreach (string folder in folders)
            {
                if (string.IsNullOrEmpty(folder))
                    continue;
                string candidate = Path.Combine(folder, name);
                if (StudioInstallPaths.FileExists(candidate))
                    return candidate;
            }
            throw new FileNotFoundException("The Studio payload archive " + name + " is missing from the bundle.", name);
        }
    }
}
