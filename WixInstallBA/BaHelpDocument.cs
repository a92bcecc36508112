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
    using System.IO;

    public static class BaHelpDocument
    {
        public static bool IsHelpDocument()
        {
            // An unset or empty BeHelpDocument means there is no help document; its variables are
            // not expanded for this test.
            return !string.IsNullOrEmpty(WixInstallBA.SetupModel.SafeStringVariable("BeHelpDocument"));
        }

        public static void Launch()
        {
            // Launch does not check IsHelpDocument itself; callers test it first.
            Process.Start(WixInstallBA.SetupModel.ExpandStringVariables(WixInstallBA.SetupModel.SafeStringVariable("BeHelpDocument")));
        }

        /// <summary>Opens the help document at its package cache topic (PackageCacheHtmlHelpPageGuid);
        /// a file of the bundle folder opens as it is (a topic is no part of a file name).</summary>
        public static void LaunchPackageCacheHelpPageChild()
        {
            string document = WixInstallBA.SetupModel.ExpandStringVariables(WixInstallBA.SetupModel.SafeStringVariable("BeHelpDocument"));
            // Example: BeHelpDocument expanding to a web address A with
            // PackageCacheHtmlHelpPageGuid G opens A#G; an existing local file opens without the
            // fragment.
            Process.Start(File.Exists(document) ? document : document + "#" + WixInstallBA.SetupModel.SafeStringVariable("PackageCacheHtmlHelpPageGuid"));
        }
    }
}
