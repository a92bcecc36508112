// ---------------------------------------------------------------
// Class : - BaHelpDocument
// ---------------------------------------------------------------
// Summary :
//    The bundle's help document (bundle variable BeHelpDocument:
//    a URL or a file of the bundle folder)
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using System.Diagnostics;

    public static class BaHelpDocument
    {
        public static bool IsHelpDocument()
        {
            return !string.IsNullOrEmpty(WixInstallBA.SetupModel.SafeStringVariable("BeHelpDocument"));
        }

        public static void Launch()
        {
            Process.Start(WixInstallBA.SetupModel.ExpandStringVariables(WixInstallBA.SetupModel.SafeStringVariable("BeHelpDocument")));
        }

        /// <summary>Opens the help document at its package cache topic (PackageCacheHtmlHelpPageGuid).</summary>
        public static void LaunchPackageCacheHelpPageChild()
        {
            Process.Start(WixInstallBA.SetupModel.ExpandStringVariables(WixInstallBA.SetupModel.SafeStringVariable("BeHelpDocument")) + "#" + WixInstallBA.SetupModel.SafeStringVariable("PackageCacheHtmlHelpPageGuid"));
        }
    }
}
