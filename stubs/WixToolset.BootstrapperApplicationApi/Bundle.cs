// Stand-in for the Burn engine: the bundle's description (BootstrapperApplicationData.xml in the
// bundle folder) and the registration file that records what this machine has installed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WixToolset.BootstrapperApplicationApi
{
    /// <summary>The rows of BootstrapperApplicationData.xml the engine works from.</summary>
    internal sealed class BundleData
    {
        internal const string FileName = "BootstrapperApplicationData.xml";

        internal XElement Properties;
        internal List<XElement> Packages;
        internal List<XElement> Features;
        internal List<XElement> Variables;

        internal static BundleData Load(string bundleFolder)
        {
            XDocument document = XDocument.Load(Path.Combine(bundleFolder, FileName));
            Func<string, List<XElement>> rows = name => document.Root.Elements().Where(e => e.Name.LocalName == name).ToList();
            return new BundleData
            {
                Properties = rows("WixBundleProperties").FirstOrDefault() ?? new XElement("WixBundleProperties"),
                Packages = rows("WixPackageProperties"),
                Features = rows("WixPackageFeatureInfo"),
                Variables = rows("Variable"),
            };
        }

        internal string Property(string name) => (string)Properties.Attribute(name) ?? string.Empty;

        internal IEnumerable<XElement> FeaturesOf(string packageId) =>
            Features.Where(f => (string)f.Attribute("Package") == packageId);
    }

    /// <summary>What is installed: the bundle, each package's and feature's state, the related
    /// bundles, and the persisted variables. A package row may carry Fail="code" (its execution
    /// fails with that error), FilesInUse="a;b" and Restart="yes".</summary>
    internal sealed class Registration
    {
        private readonly string _path;
        internal XElement Root;

        internal Registration(string path)
        {
            _path = path;
            Root = File.Exists(path) ? XDocument.Load(path).Root : new XElement("Registration");
        }

        internal bool Installed => (string)Root.Attribute("Installed") == "yes";

        internal IEnumerable<XElement> RelatedBundles => Root.Elements("RelatedBundle");

        internal XElement Row(string element, string id, string package = null) =>
            Root.Elements(element).FirstOrDefault(e => (string)e.Attribute("Id") == id && (package == null || (string)e.Attribute("Package") == package));

        internal string Value(string element, string id, string attribute, string package = null) =>
            (string)Row(element, id, package)?.Attribute(attribute);

        internal void Set(string element, string id, string attribute, string value, string package = null)
        {
            XElement row = Row(element, id, package);
            if (row == null)
            {
                row = new XElement(element, new XAttribute("Id", id));
                if (package != null)
                {
                    row.SetAttributeValue("Package", package);
                }
                Root.Add(row);
            }
            row.SetAttributeValue(attribute, value);
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            new XDocument(Root).Save(_path);
        }
    }
}
