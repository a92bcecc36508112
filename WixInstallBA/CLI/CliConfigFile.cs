// ---------------------------------------------------------------
// Class : - CliConfigFile
// ---------------------------------------------------------------
// Summary :
//    Export of the feature selections to a file, and their import
//    when the command line names one (BeConfigFile=<file>)
// ---------------------------------------------------------------
namespace WixInstallBA.CLI
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public static class CliConfigFile
    {
        /// <summary>
        /// Sorted by feature id, so the exported lines never follow the tree order; Import reorders
        /// them by depth.
        /// </summary>
        private static readonly SortedDictionary<string, string> s_exportDictionary = new SortedDictionary<string, string>();

        public static string ExportFileDirectory { get; set; } = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);

        public static bool IsImport => !string.IsNullOrEmpty(WixInstallBA.SetupModel.SafeStringVariable("BeConfigFile"));

        public static void PopulateExportDictionary(SetupViewModel setupViewModel)
        {
            // Cleared first, so features from an earlier call do not stay in the export.
            s_exportDictionary.Clear();
            foreach (FeatureViewModel feature in setupViewModel.FlatenedFeatureList)
            {
                // Every feature of the flattened list is written; a repeated Id keeps the value of
                // its last entry.
                s_exportDictionary[feature.Id] = feature.IsChecked ? "1" : "0";
            }
        }

        // ---------------------------------------------------------------
        //  Method : - ExportFeaturesProperties()
        // ---------------------------------------------------------------
        // Summary :
        //  writes Feature=1|0 lines to <bundle name>.cfg in
        //  ExportFileDirectory; returns the message for the user
        // ---------------------------------------------------------------
        public static string ExportFeaturesProperties()
        {
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(ExportFileDirectory);
            // Example: bundle name Studio gives Studio.cfg in ExportFileDirectory, which defaults
            // to My Documents.
            string file = Path.Combine(ExportFileDirectory, WixInstallBA.SetupModel.SafeStringVariable("WixBundleName") + ".cfg");
            File.WriteAllLines(file, s_exportDictionary.Select(p => p.Key + "=" + p.Value));
            // The path is quoted in the message, so it still works as one argument when it
            // contains spaces.
            return "The feature selections were exported to " + file + ". Install with: BeConfigFile=\"" + file + "\"";
        }

        /// <summary>
        /// Does nothing unless BeConfigFile is set.
        /// </summary>
        internal static void Import(SetupViewModel setupViewModel)
        {
            if (!IsImport)
            {
                return;
            }
            // parents first: checking a parent checks its children, whose own lines come after
            foreach (string line in File.ReadAllLines(WixInstallBA.SetupModel.SafeStringVariable("BeConfigFile")).OrderBy(line => Depth(setupViewModel, line)))
            {
                // A value holding '=' gives more than two parts, so that line is skipped, as is a
                // line naming no known feature.
                string[] pair = line.Split('=');
                if (pair.Length == 2 && setupViewModel.FeatureIdToFeatureViewModelMap.TryGetValue(pair[0].Trim(), out FeatureViewModel feature))
                {
                    // Any value other than "1" unchecks the feature.
                    feature.IsChecked = pair[1].Trim() == "1";
                }
            }
        }

        /// <summary>The number of parents of the feature a Feature=1|0 line names.</summary>
        private static int Depth(SetupViewModel setupViewModel, string line)
        {
            // An id that names no feature leaves feature null and gives depth 0. Example: a
            // feature under a parent and a grandparent gives 2.
            setupViewModel.FeatureIdToFeatureViewModelMap.TryGetValue(line.Split('=')[0].Trim(), out FeatureViewModel feature);
            int depth = 0;
            for (; feature?.Parent != null; feature = feature.Parent)
            {
                depth++;
            }
            return depth;
        }
    }
}
