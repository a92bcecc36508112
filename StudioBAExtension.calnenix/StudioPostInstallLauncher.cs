using System;
using System.Diagnostics;
using System.IO;
using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Starts Studio again after a committed update when the run asked for
    /// it (RelaunchStudio = 1): [EXENAME].exe from the live install folder.
    /// </summary>
    internal static class StudioPostInstallLauncher
    {
        private const string RelaunchVariable = "RelaunchStudio";

        /// <summary>
        /// Starts [EXENAME].exe from the live folder when RelaunchStudio is
        /// "1"; failures are logged, never thrown.
        /// </summary>
        internal static void RelaunchStudioIfRequested()
        {
            try
            {
                // Only the exact string "1" relaunches; an empty or unset variable or any other
                // value does not.
                if (WixBA.SetupModel.SafeStringVariable(RelaunchVariable) != "1")
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension Studio relaunch not requested.");
                    return;
                }

                string exeName = WixBA.SetupModel.SafeStringVariable("EXENAME");
                if (string.IsNullOrWhiteSpace(exeName))
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension Studio relaunch requested but EXENAME is not set.");
                    return;
                }

                string liveDir = StudioInstallPaths.LiveDir;
                // EXENAME is given without an extension; ".exe" is appended here.
                string exePath = Path.Combine(liveDir, exeName + ".exe");
                if (!StudioInstallPaths.FileExists(exePath))
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension Studio relaunch requested but " + exePath + " is missing.");
                    return;
                }

                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension relaunching Studio: " + exePath);
                // Starts the exe directly with the live folder as its working directory. The
                // Process handle is released at once and the installer does not wait for Studio.
                using (Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false, WorkingDirectory = liveDir }))
                {
                }
            }
            catch (Exception ex)
            {
                // Everything above is caught so that a failed relaunch never fails the committed
                // update.
                WixBA.SetupModel?.Engine?.Log(LogLevel.Error, "StudioBAExtension could not relaunch Studio: " + ex.Message);
            }
        }
    }
}
