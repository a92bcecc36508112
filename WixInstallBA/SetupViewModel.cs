// ---------------------------------------------------------------
// Class : - SetupViewModel
// ---------------------------------------------------------------
// Summary :
//    The DataContext of every page: install state, planned action,
//    features, progress and the commands of the pages
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using WixToolset.BootstrapperApplicationApi;

    public class SetupViewModel : SetupNotifyPropertyChanged
    {
        #region Members

        private readonly SetupModel _model;
        private InstallState _installState = InstallState.Unknown;
        private string _maintenanceModeAction = string.Empty;
        private WarningViewModel _warningViewModel;
        private bool _isCancelEnabled = true;
        private bool _isCloseButtonEnabled;
        private bool _installFailedForAFeature;
        private bool _restartRequired;
        private int _progress;
        private string _statusText = string.Empty;
        private string _errorMessage = string.Empty;
        private string _zipPathAllLogFiles = string.Empty;
        private bool _applyStarted;

        #endregion

        #region Constructors

        internal SetupViewModel(SetupModel model)
        {
            this._model = model;
            this._model.PlannedActionChanged += (sender, action) => this.OnPropertyChanged(nameof(this.PlannedAction));
            this.IsDefaultInstallationSequence = true;

            var features = new Dictionary<string, FeatureViewModel>();
            foreach (XElement row in model.BootstrapperApplicationData.WixPackageFeatureInfo)
            {
                var feature = new FeatureViewModel(row);
                features[feature.Id] = feature;
            }
            foreach (FeatureViewModel feature in features.Values)
            {
                if (feature.ParentId.Length > 0 && features.TryGetValue(feature.ParentId, out FeatureViewModel parent))
                {
                    feature.Parent = parent;
                    parent.Children.Add(feature);
                }
            }
            this.FeatureIdToFeatureViewModelMap = features;
            this.FeatureNodes = features.Values.Where(f => f.Parent == null).ToList();

            this.ApplyCommand = new RelayCommand(param =>
            {
                // plan then apply, once
                if (this._applyStarted)
                {
                    return;
                }
                this._applyStarted = true;
                this.IsApplying = true;
                this._model.Engine.Plan(this._model.PlannedAction);
            });
            this.MaintenanceCommand = new RelayCommand(param => this.SelectMaintenanceAction((LaunchAction)Enum.Parse(typeof(LaunchAction), param.ToString())));
        }
        #endregion

        #region Properties

        public InstallState InstallState
        {
            get { return this._installState; }
            internal set { this._installState = value; this.OnPropertyChanged(nameof(this.InstallState)); }
        }

        public LaunchAction PlannedAction => this._model.PlannedAction;

        /// <summary>Changes each time a maintenance action is chosen again (the maintenance page follows it).</summary>
        public string MaintenanceModeAction
        {
            get { return this._maintenanceModeAction; }
            private set { this._maintenanceModeAction = value; this.OnPropertyChanged(nameof(this.MaintenanceModeAction)); }
        }

        /// <summary>Repair, Modify or Uninstall chosen on the maintenance page (command parameter: the action's name).</summary>
        public RelayCommand MaintenanceCommand { get; }

        public RelayCommand ApplyCommand { get; }

        public IDictionary<string, FeatureViewModel> FeatureIdToFeatureViewModelMap { get; }

        public IEnumerable<FeatureViewModel> FeatureNodes { get; }

        public IEnumerable<FeatureViewModel> FlatenedFeatureList => this.FeatureIdToFeatureViewModelMap.Values;

        public string ApplicationToLaunchAfterInstallation => this._model.ExpandStringVariables(this._model.SafeStringVariable("BeApplicationToLaunchAfterInstallation"));

        public string BundleTitle => this._model.SafeStringVariable("WixBundleName");

        /// <summary>Path of the bundle's icon (BeBundleIcon, a file of the bundle folder), null without one.</summary>
        public string BundleIcon
        {
            get
            {
                string icon = this._model.SafeStringVariable("BeBundleIcon");
                return icon.Length == 0 ? null : this._model.ExpandStringVariables("[WixBundleOriginalSourceFolder]" + icon);
            }
        }

        public string NextButtonText => "Next";

        public bool ForceFailureAtDetect { get; set; }

        /// <summary>Plan and apply run: a cancel lets the engine stop, and the run ends after ApplyComplete.</summary>
        internal bool IsApplying { get; set; }

        public bool IsDefaultInstallationSequence { get; set; }

        public bool InstallFailedForAFeature
        {
            get { return this._installFailedForAFeature; }
            set { this._installFailedForAFeature = value; this.OnPropertyChanged(nameof(this.InstallFailedForAFeature)); }
        }

        public bool IsCancelEnabled
        {
            get { return this._isCancelEnabled; }
            set { this._isCancelEnabled = value; this.OnPropertyChanged(nameof(this.IsCancelEnabled)); }
        }

        public bool IsCloseButtonEnabled
        {
            get { return this._isCloseButtonEnabled; }
            set { this._isCloseButtonEnabled = value; this.OnPropertyChanged(nameof(this.IsCloseButtonEnabled)); }
        }

        public bool RestartRequired
        {
            get { return this._restartRequired; }
            internal set { this._restartRequired = value; this.OnPropertyChanged(nameof(this.RestartRequired)); }
        }

        /// <summary>Overall progress of the apply, in percent.</summary>
        public int Progress
        {
            get { return this._progress; }
            internal set { this._progress = value; this.OnPropertyChanged(nameof(this.Progress)); }
        }

        /// <summary>Status line of the progress page.</summary>
        public string StatusText
        {
            get { return this._statusText; }
            set { this._statusText = value; this.OnPropertyChanged(nameof(this.StatusText)); }
        }

        /// <summary>The failure's message, shown by the error page.</summary>
        public string ErrorMessage
        {
            get { return this._errorMessage; }
            private set { this._errorMessage = value; this.OnPropertyChanged(nameof(this.ErrorMessage)); }
        }

        public WarningViewModel WarningViewModel
        {
            get { return this._warningViewModel; }
            internal set { this._warningViewModel = value; this.OnPropertyChanged(nameof(this.WarningViewModel)); }
        }

        public string ZipPathAllLogFiles
        {
            get { return this._zipPathAllLogFiles; }
            internal set { this._zipPathAllLogFiles = value; this.OnPropertyChanged(nameof(this.ZipPathAllLogFiles)); }
        }

        #endregion

        #region Methods (public)

        // ---------------------------------------------------------------
        //  Method : - SetInstallFailedWithMessage(…)
        // ---------------------------------------------------------------
        // Summary :
        //  records the failure's code (the run's result) and message
        //  and sets the Failure state, which shows the error page
        // ---------------------------------------------------------------
        public void SetInstallFailedWithMessage(int errorCode, string message)
        {
            this._model.Result = errorCode;
            this.ErrorMessage = message;
            this._model.Engine.Log(LogLevel.Error, string.Format("Installation failed ({0}): {1}", errorCode, message));
            this.InstallState = InstallState.Failure;
        }

        public void SetInstallFailed(int errorCode, string message)
        {
            this.SetInstallFailedWithMessage(errorCode, message);
        }

        #endregion

        #region Methods (private)

        private void SelectMaintenanceAction(LaunchAction action)
        {
            if (this._model.PlannedAction == action)
            {
                this.MaintenanceModeAction = this.MaintenanceModeAction == action.ToString() ? action + " " : action.ToString();
            }
            this._model.PlannedAction = action;
        }

        #endregion
    }
}
