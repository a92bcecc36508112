using System;
using System.IO;
using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Uninstall-time actions: the installed Studio apps are uninstalled
    /// once per run (BeStudioAppsUninstallHandled), unless SKIPAPPS is "1",
    /// and the install folder and its siblings are removed once Studio has
    /// exited. A related-bundle run (an upgrade removing this version) keeps
    /// both: the new version owns them.
    /// </summary>
    internal static class StudioUninstallSupport
    {
        private const string AppsUninstallHandledVariable = "BeStudioAppsUninstallHandled";

        /// <summary>
        /// Uninstalls the Studio apps at detect time when no full UI runs
        /// (the uninstall page does it otherwise).
        /// </summary>
        internal static void UninstallAppsIfSilent()
        {
            // A null Command gives a null Display, which is not Full, so the run is treated as
            // silent and the apps are uninstalled here.
            if (WixBA.SetupModel.Command?.Display == Display.Full)
                return;
            UninstallAppsOnce("silent uninstall");
        }

        /// <summary>
        /// Uninstalls the Studio apps before the bundle's packages are
        /// removed, unless the uninstall page already did.
        /// </summary>
        internal static void UninstallAppsBeforeBundle()
        {
            UninstallAppsOnce("before the bundle uninstall");
        }

        /// <summary>
        /// Waits for Studio to exit from the live folder, then removes the
        /// live folder and its .staged and .old siblings (best-effort).
        /// Throws OperationCanceledException when the user cancels a wait or
        /// a locked-files prompt.
        /// </summary>
        internal static void RemoveInstallDirectoryForUninstall()
        {
            // Checked before LiveDir is read: on a related-bundle run the new version owns the
            // folder, so nothing is removed.
            if (IsRelatedBundleRun())
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension keeping the Studio install directory: this uninstall is a related-bundle run.");
                return;
            }

            string liveDir;
            try
            {
                // An unset InstallDirectory means there is nothing to remove and is not an error.
                liveDir = StudioInstallPaths.LiveDir;
            }
            catch (InvalidOperationException ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension no install directory to remove: " + ex.Message);
                return;
            }

            try
            {
                // A cancel by the user stops the uninstall. Any other failure, such as a timeout,
                // is only logged, and the delete below still runs.
                StudioUpdateGate.WaitForStudioExit(liveDir);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Timed out: try to remove anyway; locked files raise the prompt below.
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension waiting for Studio to exit before removing " + liveDir + " failed: " + ex.Message);
            }

            // Each folder is handled on its own: a failure on one is logged and the rest are still
            // tried, while a cancel stops all of them.
            foreach (string directory in new[] { liveDir, StudioInstallPaths.StagedDir, StudioInstallPaths.OldDir })
            {
                if (!StudioInstallPaths.DirectoryExists(directory))
                    continue;
                try
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension removing Studio directory for uninstall: " + directory);
                    // The folder being deleted is also the lock scan folder, so the prompt lists
                    // the processes running from it.
                    StudioUpdate.RunWithRetryAndLockPrompt("removing the Studio install directory",
                        () => StudioInstallPaths.DeleteDirectoryIfExists(directory),
                        "Directory=" + directory, directory);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension could not remove " + directory + " during uninstall: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uninstalls the Studio apps unless SKIPAPPS is "1", this run
        /// already did, or this is a related-bundle run; marks it done.
        /// </summary>
        private static void UninstallAppsOnce(string reason)
        {
            if (WixBA.SetupModel.SafeStringVariable("SKIPAPPS") == "1")
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension not uninstalling Studio apps (" + reason + "): SKIPAPPS=1.");
                return;
            }
            // The handled flag makes the page call and the pre-bundle call uninstall the apps at
            // most once per run.
            if (WixBA.SetupModel.SafeStringVariable(AppsUninstallHandledVariable) == "1")
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension Studio apps already uninstalled this run; skipping (" + reason + ").");
                return;
            }
            if (IsRelatedBundleRun())
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension not uninstalling Studio apps (" + reason + "): this uninstall is a related-bundle run.");
                return;
            }

            WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension uninstalling Studio apps (" + reason + ").");
            StudioAppOperations.UninstallStudioApps();
            // The flag is set only after UninstallStudioApps returns; if that throws, the flag
            // stays unset and a later call tries again.
            WixBA.SetupModel.SetStringVariable(AppsUninstallHandledVariable, "1");
        }

        /// <summary>
        /// True when another bundle runs this one (an upgrade or other
        /// relation removing this version), as opposed to a user's uninstall.
        /// </summary>
        private static bool IsRelatedBundleRun()
        {
            IBootstrapperCommand command = WixBA.SetupModel.Command;
            // A null Command counts as the user's own uninstall.
            return command != null && command.Relation != RelationType.None;
        }
    }
}
