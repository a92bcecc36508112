using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// The Studio apps (extensions) installed for the user: one folder each
    /// in the folder named by the StudioAppsDirectory variable; listing and
    /// uninstalling them, and the machine-wide uninstall. Called from
    /// background threads.
    /// </summary>
    internal static class StudioAppOperations
    {
        private const string AppsDirectoryVariable = "StudioAppsDirectory";
        private const int ErrorCancelled = 1223; // the user declined the UAC prompt

        /// <summary>
        /// Names of the installed Studio apps (their folders), sorted; empty
        /// when there are none or the folder cannot be read.
        /// </summary>
        internal static List<string> ListInstalledStudioApps()
        {
            var apps = new List<string>();
            try
            {
                string appsDirectory = GetAppsDirectory();
                if (appsDirectory != null && StudioInstallPaths.DirectoryExists(appsDirectory))
                {
                    // Only subfolders count as apps, so loose files in the apps folder are
                    // ignored. Names are sorted case-insensitively, giving a stable order.
                    apps.AddRange(Directory.GetDirectories(StudioInstallPaths.ToLongPath(appsDirectory))
                        .Select(Path.GetFileName)
                        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
                }
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format(
                    "StudioBAExtension found {0} installed Studio app(s) in {1}", apps.Count, appsDirectory ?? "<none>"));
            }
            catch (Exception ex)
            {
                // A failure is logged and the list is returned as filled so far, so callers never
                // see an exception.
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension could not list the installed Studio apps: " + ex.Message);
            }
            return apps;
        }

        /// <summary>
        /// Uninstalls every installed Studio app (removes its folder), then
        /// the apps folder when it is left empty. Best-effort: failures are
        /// logged.
        /// </summary>
        internal static void UninstallStudioApps()
        {
            string appsDirectory;
            try
            {
                appsDirectory = GetAppsDirectory();
            }
            catch (Exception ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension could not resolve the Studio apps folder: " + ex.Message);
                return;
            }
            if (appsDirectory == null || !StudioInstallPaths.DirectoryExists(appsDirectory))
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension no Studio apps to uninstall in " + (appsDirectory ?? "<none>"));
                return;
            }

            // Lists the apps again, which resolves the folder a second time. Each app is removed
            // on its own, so one failure does not stop the rest.
            foreach (string app in ListInstalledStudioApps())
            {
                string appDirectory = Path.Combine(appsDirectory, app);
                try
                {
                    StudioInstallPaths.DeleteDirectoryIfExists(appDirectory);
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension uninstalled Studio app " + app);
                }
                catch (Exception ex)
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension could not uninstall Studio app " + app + ": " + ex.Message);
                }
            }

            try
            {
                // The apps folder is removed only when nothing is left in it. An app that failed
                // to delete keeps the folder, and that failure logs at Standard level, not Error.
                if (!Directory.EnumerateFileSystemEntries(StudioInstallPaths.ToLongPath(appsDirectory)).Any())
                    Directory.Delete(StudioInstallPaths.ToLongPath(appsDirectory));
            }
            catch (Exception ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension could not remove the Studio apps folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts the machine-wide registration's uninstall command elevated.
        /// True when it started (this installer should then shut down);
        /// false when there is none, the user declined elevation or it failed.
        /// </summary>
        internal static bool UninstallMachineWide()
        {
            string command;
            try
            {
                command = StudioInstallRegistry.FindMachineWideUninstallCommand();
            }
            catch (Exception ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension could not read the machine-wide registration: " + ex.Message);
                return false;
            }
            if (string.IsNullOrWhiteSpace(command))
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension no machine-wide Studio registration with an uninstall command was found.");
                return false;
            }

            string fileName;
            string arguments;
            SplitCommandLine(command, out fileName, out arguments);
            try
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension starting the machine-wide uninstall elevated: " + command);
                // UseShellExecute must be true for the "runas" verb to take effect. The returned
                // Process is disposed at once, so this does not wait for the uninstall to finish.
                using (Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true, Verb = "runas" }))
                {
                }
                return true;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension the user declined elevation for the machine-wide uninstall.");
                return false;
            }
            catch (Exception ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension could not start the machine-wide uninstall: " + ex.Message);
                return false;
            }
        }

        /// <summary>The expanded apps folder, or null when none is configured.</summary>
        private static string GetAppsDirectory()
        {
            string value = WixBA.SetupModel.SafeStringVariable(AppsDirectoryVariable);
            // A blank value counts as not configured.
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return StudioInstallPaths.ExpandPath(value);
        }

        /// <summary>Splits "\"exe path\" args" (or "exe args") into file and arguments.</summary>
        private static void SplitCommandLine(string command, out string fileName, out string arguments)
        {
            // Trimming first lets a leading quote be found even after leading whitespace.
            command = command.Trim();
            int split;
            if (command.StartsWith("\"", StringComparison.Ordinal))
            {
                int close = command.IndexOf('"', 1);
                fileName = close < 0 ? command.Trim('"') : command.Substring(1, close - 1);
                split = close < 0 ? command.Length : close + 1;
            }
            else
            {
                // An unquoted path may hold spaces: split after ".exe" when present.
                int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                int end = exe >= 0 ? exe + 4 : command.IndexOf(' ');
                fileName = end < 0 ? command : command.Substring(0, end);
                split = end < 0 ? command.Length : end;
            }
            arguments = command.Substring(split).Trim();
        }
    }
}
