using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Diagnostic lines of the Studio extension in the engine log: each
    /// message is written as a Standard line prefixed "StudioBAExtension".
    /// </summary>
    internal static class InstallerDiagnostics
    {
        /// <summary>
        /// Writes <paramref name="message"/> as a Standard engine log line;
        /// does nothing before the model exists.
        /// </summary>
        internal static void Log(string message)
        {
            WixBA.SetupModel?.Engine?.Log(LogLevel.Standard, "StudioBAExtension " + message);
        }

        /// <summary>
        /// Logs the values the upgrade decisions read: the staged package,
        /// the update signal dir, the install directory, the install
        /// location Studio registered and the machine-wide markers.
        /// </summary>
        internal static void LogUpgradeValidationContext()
        {
            // Returns before any registry or variable read when there is no engine to log to.
            if (WixBA.SetupModel?.Engine == null)
                return;

            string registeredLocation;
            try
            {
                // A registry failure is logged as "<error: message>" so the context line is still
                // written.
                registeredLocation = StudioInstallRegistry.TryGetStudioInstallLocation();
            }
            catch (System.Exception ex)
            {
                registeredLocation = "<error: " + ex.Message + ">";
            }

            Log(string.Format(
                "upgrade validation context: StagedPackageId={0}, StudioUpdateSignalDir={1}, InstallDirectory={2}, RegisteredInstallLocation={3}, RANBYMACHINEWIDEINSTALLER={4}, MACHINEWIDEINSTALLATION={5}",
                Describe(WixBA.SetupModel.SafeStringVariable("StagedPackageId")),
                Describe(WixBA.SetupModel.SafeStringVariable("StudioUpdateSignalDir")),
                Describe(WixBA.SetupModel.SafeStringVariable("InstallDirectory")),
                Describe(registeredLocation),
                Describe(WixBA.SetupModel.SafeStringVariable("RANBYMACHINEWIDEINSTALLER")),
                Describe(WixBA.SetupModel.SafeStringVariable("MACHINEWIDEINSTALLATION"))));
        }

        private static string Describe(string value)
        {
            return string.IsNullOrEmpty(value) ? "<none>" : value;
        }
    }
}
