// ---------------------------------------------------------------
// Class : - StrValueInterpreter
// ---------------------------------------------------------------
// Summary :
//    String <-> value helpers
// ---------------------------------------------------------------
namespace WixInstallBA.LayoutUtil
{
    using System;
    using WixToolset.BootstrapperApplicationApi;

    public static class StrValueInterpreter
    {
        /// <summary>The command-line switch of the action (without "-").</summary>
        public static string ActionToStr(LaunchAction action)
        {
            // Example: LaunchAction.Install gives "install".
            return action.ToString().ToLowerInvariant();
        }

        public static bool YesNoToBool(string value)
        {
            // "Yes", "TRUE" and "1" give true. Null, "", "no", "0" and " 1" give false. "1" must
            // match exactly.
            return string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) || value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
