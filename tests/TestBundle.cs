using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WixInstallBA.Tests
{
    /// <summary>A bundle folder, a registration file and a log in a new temporary folder; runs the
    /// application the way stubs/Burn does.</summary>
    public sealed class TestBundle : IDisposable
    {
        /// <summary>
        /// Each instance gets its own folder under the temporary path, so runs never share a
        /// registration file or a log.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "WixInstallBA.Tests." + Guid.NewGuid().ToString("N"));
        public string Folder => Path.Combine(Root, "bundle");
        public string RegistrationFile => Path.Combine(Root, "registration.xml");
        public string LogFile => Path.Combine(Root, "bundle.log");

        /// <summary>A copy of <paramref name="source"/>, or a bundle with one package and features A and B.</summary>
        public TestBundle(string source = null)
        {
            Directory.CreateDirectory(Folder);
            // Only the top-level files of the source are copied, and the default files are not
            // written, so the copy's own configuration stands.
            if (source != null)
            {
                foreach (string file in Directory.GetFiles(source))
                {
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
                }
                return;
            }
            // An empty configuration is written so that AddExtension always has a file to load and
            // add to.
            new XElement("SetupConfiguration").Save(Path.Combine(Folder, "SetupConfiguration.xml"));
            new XElement("BootstrapperApplicationData",
                new XElement("WixBundleProperties", new XAttribute("DisplayName", "Test Bundle"), new XAttribute("Version", "1.0.0.0")),
                new XElement("WixPackageProperties", new XAttribute("Package", "Main"), new XAttribute("Vital", "yes")),
                new XElement("WixPackageFeatureInfo", new XAttribute("Package", "Main"), new XAttribute("Feature", "A"), new XAttribute("Level", "1")),
                new XElement("WixPackageFeatureInfo", new XAttribute("Package", "Main"), new XAttribute("Feature", "B"), new XAttribute("Level", "1"))
            ).Save(Path.Combine(Folder, "BootstrapperApplicationData.xml"));
        }

        /// <summary>
        /// The folder arguments come after the test's own, so every run reads and writes inside
        /// Root.
        /// </summary>
        public int Run(params string[] args) =>
            WixInstallBA.Main(args.Concat(new[] { "-bundle", Folder, "-registration", RegistrationFile, "-log", LogFile }).ToArray());

        public XElement Registration => XDocument.Load(RegistrationFile).Root;

        /// <summary>
        /// Null when no row has the Id or the row has no State; the first matching row wins.
        /// </summary>
        public string State(string element, string id) =>
            (string)Registration.Elements(element).FirstOrDefault(e => (string)e.Attribute("Id") == id)?.Attribute("State");

        /// <summary>Adds or changes a row of the registration file.</summary>
        public void Register(string element, string id, params (string Name, string Value)[] attributes)
        {
            // With no registration file yet, a new Registration root is started.
            XElement root = File.Exists(RegistrationFile) ? XDocument.Load(RegistrationFile).Root : new XElement("Registration");
            XElement row = root.Elements(element).FirstOrDefault(e => (string)e.Attribute("Id") == id);
            if (row == null)
            {
                root.Add(row = new XElement(element, new XAttribute("Id", id)));
            }
            foreach (var (name, value) in attributes)
            {
                // A null value removes the attribute, so a test can clear a row's setting.
                row.SetAttributeValue(name, value);
            }
            root.Save(RegistrationFile);
        }

        public string Log => File.ReadAllText(LogFile);

        /// <summary>Names <see cref="TestExtension"/> in the bundle's configuration; it does <paramref name="register"/>.</summary>
        public void AddExtension(Action<IDefaultBootstrapperApplication> register)
        {
            string file = Path.Combine(Folder, "SetupConfiguration.xml");
            XDocument configuration = XDocument.Load(file);
            // The type is named by its assembly-qualified name so it can be found from the text
            // alone.
            configuration.Root.AddFirst(new XElement("Extension", new XAttribute("Type", typeof(TestExtension).AssemblyQualifiedName)));
            configuration.Save(file);
            // The handler is static and stays set for later runs until another AddExtension
            // replaces it.
            TestExtension.OnRegister = register;
        }

        public void Dispose()
        {
            try
            {
                // An IOException, such as a file still held open, leaves the folder behind instead
                // of failing the test.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>An extension of the configuration, as the Studio extension is; a test gives it its handlers.</summary>
    public class TestExtension : IBeBootstrapperApplication
    {
        /// <summary>
        /// Static and shared by every bundle; tests run one at a time, so only one handler is in
        /// use.
        /// </summary>
        public static Action<IDefaultBootstrapperApplication> OnRegister;

        /// <summary>
        /// OnRegister must be set before the application registers this extension.
        /// </summary>
        public void Register(IDefaultBootstrapperApplication baApplication) => OnRegister(baApplication);
    }
}
