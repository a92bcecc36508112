// ---------------------------------------------------------------
// Class : - SetupModel
// ---------------------------------------------------------------
// Summary :
//    The engine connection: the engine, the command, the bundle
//    data and the bundle variables
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using WixToolset.BootstrapperApplicationApi;

    public class SetupModel
    {
        #region Members

        private readonly WixInstallBA _application;
        private readonly ManualResetEvent _cancelled = new ManualResetEvent(false);
        private LaunchAction _plannedAction;

        #endregion

        #region Constructors

        internal SetupModel(WixInstallBA application)
        {
            this._application = application;
            // The planned action starts as the command's action and may change later through
            // PlannedAction.
            this._plannedAction = application.Command.Action;
            // the manifest is one of the files Burn extracts with the application, beside it
            this.BootstrapperApplicationData = new BaManifestData(AppDomain.CurrentDomain.BaseDirectory);
            // LayoutSettings must exist before the next line reads ImageDisplay.
            this.LayoutSettings = new LayoutSettings(this);
            // Only a Full run can take the layout image's display; any other command display is
            // kept. Outside a layout image, ImageDisplay is null and the command's display
            // applies.
            this.Display = (application.Command.Display == Display.Full ? this.LayoutSettings.ImageDisplay : null) ?? application.Command.Display;
        }
        #endregion

        #region Events

        public event BundlePropertyChanged BundlePropertyChanged;

        public event LaunchActionChanged PlannedActionChanged;

        #endregion

        #region Properties

        public IDefaultBootstrapperApplication BootstrapperApplication => this._application;

        public IEngine Engine => this._application.Engine;

        public IBootstrapperCommand Command => this._application.Command;

        /// <summary>The run's display: the command's; for Full, a layout image's own (LayoutSettings.xml).</summary>
        public Display Display { get; }

        public BaManifestData BootstrapperApplicationData { get; }

        public LayoutSettings LayoutSettings { get; }

        public bool IsInstallationCancelled
        {
            // WaitOne(0) reads the event's state without blocking.
            get { return this._cancelled.WaitOne(0); }
            // A manual-reset event stays set until it is reset, so every later wait ends
            // immediately.
            set { if (value) { this._cancelled.Set(); } else { this._cancelled.Reset(); } }
        }

        /// <summary>Set once the user cancels: the waits of the engine thread end on it.</summary>
        public WaitHandle CancelledEvent => this._cancelled;

        public bool IsWin64Bundle => this.BootstrapperApplicationData.Win64;

        public string KbRequirementUrl => this.SafeStringVariable("BeKbRequirementUrl");

        public string LogFilePath => this.SafeStringVariable("WixBundleLog");

        public string Version => this.SafeStringVariable("WixBundleVersion");

        /// <summary>Exit code of the run: 0, or the failure's code.</summary>
        public int Result { get; internal set; }

        public string LayoutDirectory
        {
            get { return this.SafeStringVariable("WixBundleLayoutDirectory"); }
            set { this.SetStringVariable("WixBundleLayoutDirectory", value); }
        }

        /// <summary>The display mode a layout being made runs with (BeLayoutDisplay).</summary>
        public Display LayoutUIMode
        {
            // A missing or unparseable value gives Full. Enum.TryParse is case-sensitive here and
            // also accepts numeric strings.
            get { return Enum.TryParse(this.SafeStringVariable("BeLayoutDisplay"), out Display display) ? display : Display.Full; }
            // The enum name is written, which the getter parses back.
            set { this.SetStringVariable("BeLayoutDisplay", value.ToString()); }
        }

        public LaunchAction PlannedAction
        {
            get
            {
                return this._plannedAction;
            }
            set
            {
                // Listeners hear only real changes.
                if (this._plannedAction != value)
                {
                    this._plannedAction = value;
                    this.PlannedActionChanged?.Invoke(this, value);
                }
            }
        }

        #endregion

        #region Methods (public)

        public string ExpandStringVariables(string value)
        {
            return this.Engine.FormatString(value);
        }

        public string GetLocalizableString(string name)
        {
            // The variable's value is itself formatted, so [name] references inside it are
            // expanded.
            return this.Engine.FormatString(this.SafeStringVariable(name));
        }

        public bool IsWixVariableExists(string name)
        {
            return this.Engine.ContainsVariable(name);
        }

        // ---------------------------------------------------------------
        //  Method : - SafeStringVariable(…)
        // ---------------------------------------------------------------
        // Summary :
        //  the variable's value, "" when it does not exist
        // ---------------------------------------------------------------
        public string SafeStringVariable(string name)
        {
            // Both a missing variable and a null value from the engine give "", so callers never
            // get null.
            return this.Engine.ContainsVariable(name) ? this.Engine.GetVariableString(name) ?? string.Empty : string.Empty;
        }

        // ---------------------------------------------------------------
        //  Method : - SetStringVariable(…)
        // ---------------------------------------------------------------
        // Summary :
        //  sets the variable; BundlePropertyChanged is raised only
        //  when the value changed
        // ---------------------------------------------------------------
        public void SetStringVariable(string name, string value)
        {
            // A variable that does not exist yet is always set, even to "". An existing one with
            // an equal value (ordinal comparison) is neither set nor reported.
            if (this.Engine.ContainsVariable(name) && this.SafeStringVariable(name) == value)
            {
                return;
            }

            // The value is stored as a literal, not as a formatted string.
            this.Engine.SetVariableString(name, value, false);
            this.BundlePropertyChanged?.Invoke(this, name, value);
        }

        // ---------------------------------------------------------------
        //  Method : - RaiseBundlePropertiesChanged()
        // ---------------------------------------------------------------
        // Summary :
        //  raises BundlePropertyChanged once for each variable of the
        //  bundle, so the view models learn the bundle's own values
        // ---------------------------------------------------------------
        internal void RaiseBundlePropertiesChanged()
        {
            foreach (string name in this.BootstrapperApplicationData.Variables)
            {
                // The value is read now, so it reflects any SetStringVariable already made.
                this.BundlePropertyChanged?.Invoke(this, name, this.SafeStringVariable(name));
            }
        }

        #endregion
    }

    // ---------------------------------------------------------------
    // Class : - BaManifestData
    // ---------------------------------------------------------------
    // Summary :
    //    The rows of BootstrapperApplicationData.xml
    // ---------------------------------------------------------------
    public class BaManifestData
    {
        internal BaManifestData(string applicationFolder)
        {
            // This throws when the manifest is missing.
            XElement root = XDocument.Load(Path.Combine(applicationFolder, "BootstrapperApplicationData.xml")).Root;
            // Rows are matched by local name, so the manifest's namespace does not matter. Only
            // the exact value "yes" sets Win64.
            this.Win64 = root.Elements().Any(e => e.Name.LocalName == "WixBundleProperties" && (string)e.Attribute("Win64") == "yes");
            this.WixPackageProperties = root.Elements().Where(e => e.Name.LocalName == "WixPackageProperties")
                .Select(e => new WixPackageProperty { Package = (string)e.Attribute("Package"), Vital = (string)e.Attribute("Vital") }).ToList();
            this.WixPackageFeatureInfo = root.Elements().Where(e => e.Name.LocalName == "WixPackageFeatureInfo").ToList();
            // A Variable row without a Name gives a null entry.
            this.Variables = root.Elements().Where(e => e.Name.LocalName == "Variable").Select(e => (string)e.Attribute("Name")).ToList();
        }

        public bool Win64 { get; }

        public IEnumerable<WixPackageProperty> WixPackageProperties { get; }

        internal IList<XElement> WixPackageFeatureInfo { get; }

        /// <summary>The names of the bundle's variables.</summary>
        internal IList<string> Variables { get; }
    }

    public class WixPackageProperty
    {
        public string Package { get; set; }

        public string Vital { get; set; }
    }

    // ---------------------------------------------------------------
    // Class : - LayoutSettings
    // ---------------------------------------------------------------
    // Summary :
    //    A layout (deployment image) that this bundle makes carries
    //    LayoutSettings.xml; a bundle run from there is a layout image
    // ---------------------------------------------------------------
    public class LayoutSettings
    {
        internal const string FileName = "LayoutSettings.xml";

        private readonly SetupModel _model;

        internal LayoutSettings(SetupModel model)
        {
            this._model = model;
        }

        /// <summary>
        /// The file is checked on every read, with no caching.
        /// </summary>
        public bool CurrentImageIsLayout => File.Exists(this.ImageFile);

        /// <summary>The display mode the layout image was made for; null outside a layout image.</summary>
        internal Display? ImageDisplay => this.CurrentImageIsLayout &&
            Enum.TryParse((string)XDocument.Load(this.ImageFile).Root.Attribute("Display"), out Display display) ? display : (Display?)null;

        /// <summary>The settings file of the bundle being run.</summary>
        private string ImageFile => this._model.ExpandStringVariables("[WixBundleOriginalSourceFolder]" + FileName);

        /// <summary>Writes the layout's display mode into the layout that was made.</summary>
        internal void Save()
        {
            // This writes the enum name that ImageDisplay parses back. It overwrites an existing
            // file, and the layout folder must already exist.
            new XElement("LayoutSettings", new XAttribute("Display", this._model.LayoutUIMode))
                .Save(Path.Combine(this._model.ExpandStringVariables("[WixBundleLayoutDirectory]"), FileName));
        }
    }
}
