// ---------------------------------------------------------------
// Class : - SetupConfiguration
// ---------------------------------------------------------------
// Summary :
//    SetupConfiguration.xml beside the application: the extensions
//    and the UI sequences (name -> ordered pages)
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    public sealed class SetupConfiguration
    {
        internal const string FileName = "SetupConfiguration.xml";

        public SetupConfiguration(string applicationFolder)
        {
            // This throws when the file is missing or is not well-formed XML.
            XElement root = XDocument.Load(Path.Combine(applicationFolder, FileName)).Root;
            // An Extension without a Type gives a null entry.
            this.ExtensionTypes = root.Elements("Extension").Select(e => (string)e.Attribute("Type")).ToList();
            // ToDictionary throws on two Sequences with the same Name, or on a Sequence without a
            // Name.
            this.Sequences = root.Elements("Sequence").ToDictionary(
                s => (string)s.Attribute("Name"),
                s => (IList<PageInfo>)s.Elements("Page").Select(p => new PageInfo
                {
                    Type = (string)p.Attribute("Type"),
                    Condition = (string)p.Attribute("Condition"),
                    Advanced = (string)p.Attribute("Advanced") == "yes",
                }).ToList());
        }

        public IList<string> ExtensionTypes { get; }

        public IDictionary<string, IList<PageInfo>> Sequences { get; }

        public sealed class PageInfo
        {
            public string Type;
            public string Condition;
            public bool Advanced;
        }
    }
}
