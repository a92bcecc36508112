using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Studio-update status on the progress page's status line
    /// (SetupViewModel.StatusText): the package being updated, the finished
    /// update, or the failure's reason. Each status is logged as well.
    /// </summary>
    internal static class InstallerUiSurface
    {
        /// <summary>Shows that the Studio update finished.</summary>
        internal static void SetStudioUpdateCompletionText()
        {
            // Uses the same text as a single finished package. Only the log context tells the two
            // apart.
            SetStatus(Properties.Resources.Status_UpdatedPackage, "run completed");
        }

        /// <summary>
        /// Shows that <paramref name="packageId"/> is being updated, or that
        /// its update finished when <paramref name="studioUpdateSucceeded"/>.
        /// </summary>
        internal static void SetStudioUpdatePackageText(string packageId, bool studioUpdateSucceeded = false)
        {
            SetStatus(
                studioUpdateSucceeded ? Properties.Resources.Status_UpdatedPackage : Properties.Resources.Status_UpdatingPackage,
                "package " + packageId);
        }

        /// <summary>
        /// Logs <paramref name="reason"/> as an error and, with a UI, shows
        /// it on the status line.
        /// </summary>
        internal static void SurfaceStudioUpdateFailure(string reason)
        {
            WixBA.SetupModel?.Engine?.Log(LogLevel.Error, "StudioBAExtension Studio update failed: " + reason);
            // Requires both a view and a view model, while SetStatus checks only the view model.
            // Without a view, the reason goes to the log only.
            if (WixBA.SetupView != null && WixBA.SetupViewModel != null)
                WixBA.SetupViewModel.StatusText = reason;
        }

        private static void SetStatus(string text, string context)
        {
            // The line is logged even when there is no view model to show the text on.
            WixBA.SetupModel?.Engine?.Log(LogLevel.Standard, "StudioBAExtension status (" + context + "): " + text);
            if (WixBA.SetupViewModel != null)
                WixBA.SetupViewModel.StatusText = text;
        }
    }
}
