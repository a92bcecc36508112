using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Downgrades: a related bundle newer than this one makes the run a
    /// downgrade, which Burn plans as a no-op. FORCEDOWNGRADE=1 asks for the
    /// downgrade anyway: the newer bundle is then planned for removal. A
    /// layout made with the request carries it (StudioLayout.xml), and a
    /// run from that layout reads it back.
    /// </summary>
    internal static class StudioDowngradeSupport
    {
        private const string ForceDowngradeVariable = "FORCEDOWNGRADE";
        private const string LayoutFileName = "StudioLayout.xml";
        /// <summary>
        /// Holds the codes of related bundles found newer at detect time; null codes are stored as
        /// the empty string. Every access holds its lock.
        /// </summary>
        private static readonly HashSet<string> NewerBundles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// When a forced downgrade is requested, plans the removal of a newer
        /// related bundle instead of the recommended (downgrade) type.
        /// </summary>
        internal static void ApplyForcedDowngradeOverride(PlanRelatedBundleTypeEventArgs e)
        {
            if (!IsForcedDowngradeRequested())
                return;

            bool newer;
            lock (NewerBundles)
                newer = !string.IsNullOrEmpty(e.BundleCode) && NewerBundles.Contains(e.BundleCode);
            // The override applies to a code recorded as newer or to a bundle Burn itself
            // recommends as a downgrade. Any other related bundle keeps Burn's recommended type.
            if (!newer && e.RecommendedType != RelatedBundlePlanType.Downgrade)
                return;

            // Planning the newer bundle as an upgrade target is what gets it removed.
            e.Type = RelatedBundlePlanType.Upgrade;
            WixBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format(
                "StudioBAExtension forced downgrade: planning removal of the newer related bundle {0} (RecommendedType={1}).",
                e.BundleCode, e.RecommendedType));
        }

        /// <summary>
        /// Records a related bundle newer than this one (same product,
        /// Upgrade relation): this run is then a downgrade.
        /// </summary>
        internal static void EvaluateRelatedBundle(DetectRelatedBundleEventArgs e)
        {
            // Addon, patch and dependent relations never make this run a downgrade.
            if (e.RelationType != RelationType.Upgrade)
                return;

            Version related;
            Version own;
            if (!TryParseVersion(e.Version, out related) ||
                !TryParseVersion(WixBA.SetupModel.SafeStringVariable("WixBundleVersion"), out own) ||
                related <= own)
            {
                return;
            }

            lock (NewerBundles)
                NewerBundles.Add(e.ProductCode ?? string.Empty);
            WixBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format(
                "StudioBAExtension newer related bundle detected (ProductCode={0}, Version={1}, this bundle {2}): this run is a downgrade{3}.",
                e.ProductCode, e.Version, own, IsForcedDowngradeRequested() ? " and a forced downgrade is requested" : ""));
        }

        /// <summary>
        /// In a run from a layout this bundle made, sets the variables the
        /// layout carries (StudioLayout.xml beside the bundle) unless the
        /// command line set them.
        /// </summary>
        internal static void LoadPropertiesFromLayout()
        {
            try
            {
                string folder = WixBA.SetupModel.SafeStringVariable("WixBundleOriginalSourceFolder");
                if (string.IsNullOrEmpty(folder))
                    return;
                string path = Path.Combine(folder, LayoutFileName);
                if (!File.Exists(path))
                    return;

                // A malformed file throws here; the catch below logs it and the run goes on
                // without layout values.
                foreach (XElement variable in XDocument.Load(path).Root.Elements("Variable"))
                {
                    string name = (string)variable.Attribute("Name");
                    string value = (string)variable.Attribute("Value") ?? string.Empty;
                    // Values set on the command line win. A variable set to the empty string
                    // counts as unset and is filled from the layout, and a Variable without a
                    // Value sets it to empty.
                    if (string.IsNullOrEmpty(name) || !string.IsNullOrEmpty(WixBA.SetupModel.SafeStringVariable(name)))
                        continue;
                    WixBA.SetupModel.SetStringVariable(name, value);
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension read " + name + "=" + value + " from the layout's " + LayoutFileName);
                }
            }
            catch (Exception ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension could not read the layout's properties: " + ex.Message);
            }
        }

        /// <summary>
        /// While a layout is made, writes the forced-downgrade request into
        /// it (StudioLayout.xml) so a run from the layout keeps it.
        /// </summary>
        internal static void PersistLayoutIfNeeded()
        {
            IBootstrapperCommand command = WixBA.SetupModel.Command;
            // A file is written only for a Layout run with FORCEDOWNGRADE=1. Otherwise any
            // StudioLayout.xml already in the directory is left as it is.
            if (command == null || command.Action != LaunchAction.Layout || !IsForcedDowngradeRequested())
                return;

            try
            {
                string layoutDirectory = command.LayoutDirectory;
                // The command line's layout directory comes first, then the engine variable.
                if (string.IsNullOrEmpty(layoutDirectory))
                    layoutDirectory = WixBA.SetupModel.SafeStringVariable("WixBundleLayoutDirectory");
                if (string.IsNullOrEmpty(layoutDirectory))
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension no layout directory; the forced-downgrade request is not written.");
                    return;
                }

                Directory.CreateDirectory(layoutDirectory);
                string path = Path.Combine(layoutDirectory, LayoutFileName);
                // The file holds only FORCEDOWNGRADE=1 and overwrites any earlier file of that
                // name.
                new XDocument(new XElement("StudioLayout",
                    new XElement("Variable", new XAttribute("Name", ForceDowngradeVariable), new XAttribute("Value", "1"))))
                    .Save(path);
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension wrote the forced-downgrade request into the layout: " + path);
            }
            catch (Exception ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension could not write the layout's properties: " + ex.Message);
            }
        }

        private static bool IsForcedDowngradeRequested()
        {
            // Only the exact string "1" counts; "true" or " 1" do not.
            return WixBA.SetupModel.SafeStringVariable(ForceDowngradeVariable) == "1";
        }

        private static bool TryParseVersion(string text, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // " v2.0.1 " parses as 2.0.1. A bare "2" fails, because Version needs two to four
            // components.
            return Version.TryParse(text.Trim().TrimStart('v', 'V'), out version);
        }
    }
}
