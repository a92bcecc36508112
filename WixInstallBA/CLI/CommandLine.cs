// ---------------------------------------------------------------
// Class : - CommandLine
// ---------------------------------------------------------------
// Summary :
//    This run's own command line
// ---------------------------------------------------------------
namespace WixInstallBA.CLI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using WixToolset.BootstrapperApplicationApi;

    public static class CommandLine
    {
        /// <summary>
        /// Compared with the switch name after its leading '-' or '/' are trimmed and it is
        /// lower-cased.
        /// </summary>
        private static readonly string[] s_actionSwitches = { "install", "uninstall", "repair", "modify", "layout" };

        public static LaunchAction GetLaunchAction()
        {
            return WixInstallBA.SetupModel.Command.Action;
        }

        // ---------------------------------------------------------------
        //  Method : - GetCommandWithoutLanguage()
        // ---------------------------------------------------------------
        // Summary :
        //  the command line without BeBundleCulture, the action and the
        //  log switch (a relaunch gives them again)
        // ---------------------------------------------------------------
        public static string GetCommandWithoutLanguage()
        {
            var kept = new List<string>();
            // A quoted run is one token with its quotes kept. Example: -log "a b.log" gives two
            // tokens, not three.
            List<string> tokens = Regex.Matches(WixInstallBA.SetupModel.Command.CommandLine ?? string.Empty, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value).ToList();
            for (int i = 0; i < tokens.Count; i++)
            {
                string name = tokens[i].TrimStart('-', '/').ToLowerInvariant();
                bool isSwitch = tokens[i].StartsWith("-", StringComparison.Ordinal) || tokens[i].StartsWith("/", StringComparison.Ordinal);
                // Each token holds at least one character, so [0] is safe; a layout switch as last
                // token has no folder to skip.
                if (isSwitch && name == "layout" && i + 1 < tokens.Count && "-/".IndexOf(tokens[i + 1][0]) < 0)
                {
                    // its folder (Burn takes the next argument that is not a switch)
                    i++;
                }
                // After the folder skip, isSwitch and name still describe the layout switch, so
                // this check drops the folder token too.
                if (tokens[i].StartsWith("BeBundleCulture=", StringComparison.OrdinalIgnoreCase) || (isSwitch && s_actionSwitches.Contains(name)))
                {
                    continue;
                }
                if (isSwitch && (name == "l" || name == "log"))
                {
                    // The log file after the switch is dropped as well; a log switch as last token
                    // just ends the loop.
                    i++;
                    continue;
                }
                kept.Add(tokens[i]);
            }
            // Example: -install -l a.log BeBundleCulture=de X=1 gives X=1.
            return string.Join(" ", kept);
        }
    }
}
