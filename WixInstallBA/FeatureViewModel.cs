// ---------------------------------------------------------------
// Class : - FeatureViewModel
// ---------------------------------------------------------------
// Summary :
//    A feature of the bundle (a WixPackageFeatureInfo row) as a
//    node of the feature tree
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    public class FeatureViewModel : SetupNotifyPropertyChanged
    {
        #region Members

        private readonly string _condition;
        private readonly string _enableCondition;
        private FeatureTreeNodeState _state;
        private bool _isSelected;
        private bool _isVisible = true;
        private bool _isSelectionEnabled = true;
        private string _visibilityOnInstallStatus = "Visible";
        private InstallState _installState = InstallState.Unknown;

        #endregion

        #region Constructors

        internal FeatureViewModel(XElement row)
        {
            this.Id = (string)row.Attribute("Feature") ?? string.Empty;
            this.PackageId = (string)row.Attribute("Package") ?? string.Empty;
            this.ParentId = (string)row.Attribute("Parent") ?? string.Empty;
            // A row without a Title shows its Id instead.
            this.Title = (string)row.Attribute("Title") ?? this.Id;
            this.Description = (string)row.Attribute("Description") ?? string.Empty;
            this.Size = (long?)row.Attribute("Size") ?? 0;
            this.WarningMessage = (string)row.Attribute("WarningMessage") ?? string.Empty;
            // The conditions stay null when absent; ReevaluateConditionsRecursive treats null or
            // blank as visible and enabled.
            this._condition = (string)row.Attribute("Condition");
            this._enableCondition = (string)row.Attribute("EnableCondition");
            // A missing Level reads as null, which is not 0, so only an explicit Level of 0 starts
            // unchecked; any other level starts Selected.
            this._state = (int?)row.Attribute("Level") == 0 ? FeatureTreeNodeState.None : FeatureTreeNodeState.Selected;
        }
        #endregion

        #region Properties

        public string Id { get; }

        public string PackageId { get; }

        public string Title { get; }

        public string Description { get; }

        public long Size { get; }

        public string WarningMessage { get; }

        public FeatureViewModel Parent { get; internal set; }

        public List<FeatureViewModel> Children { get; } = new List<FeatureViewModel>();

        internal string ParentId { get; }

        public bool IsChecked
        {
            // A Partial node counts as checked, so a parent with some children checked reads true.
            get { return this._state != FeatureTreeNodeState.None; }
            // This goes through IsCheckedInFeatureTree so that the children follow and the parents
            // are recomputed.
            set { this.IsCheckedInFeatureTree = value ? FeatureTreeNodeState.Selected : FeatureTreeNodeState.None; }
        }

        /// <summary>Checking or clearing a node does the same to its children; its parents
        /// become Partial, or Selected when all their children are.</summary>
        public FeatureTreeNodeState IsCheckedInFeatureTree
        {
            get
            {
                return this._state;
            }
            set
            {
                // The children are set before the parent recomputes, because UpdateFromChildren
                // reads the children's states.
                this.SetState(value);
                this.Parent?.UpdateFromChildren();
            }
        }

        public bool IsSelected
        {
            get { return this._isSelected; }
            // This raises the event on every set, even when the value is unchanged.
            set { this._isSelected = value; this.OnPropertyChanged(nameof(this.IsSelected)); }
        }

        public bool IsVisible
        {
            get { return this._isVisible; }
            private set { this._isVisible = value; this.OnPropertyChanged(nameof(this.IsVisible)); }
        }

        public bool IsSelectionEnabled
        {
            get { return this._isSelectionEnabled; }
            private set { this._isSelectionEnabled = value; this.OnPropertyChanged(nameof(this.IsSelectionEnabled)); }
        }

        public InstallState InstallState
        {
            get { return this._installState; }
            internal set { this._installState = value; this.OnPropertyChanged(nameof(this.InstallState)); }
        }

        public string VisibilityOnInstallStatus
        {
            get { return this._visibilityOnInstallStatus; }
            set { this._visibilityOnInstallStatus = value; this.OnPropertyChanged(nameof(this.VisibilityOnInstallStatus)); }
        }

        #endregion

        #region Methods (public)

        // ---------------------------------------------------------------
        //  Method : - ReevaluateConditionsRecursive()
        // ---------------------------------------------------------------
        // Summary :
        //  IsVisible from the feature's Condition and IsSelectionEnabled
        //  from its EnableCondition, for the node and its children
        // ---------------------------------------------------------------
        public void ReevaluateConditionsRecursive()
        {
            // a feature without a condition is visible and enabled (the engine refuses an empty condition)
            this.IsVisible = string.IsNullOrWhiteSpace(this._condition) || WixInstallBA.SetupModel.Engine.EvaluateCondition(this._condition);
            this.IsSelectionEnabled = string.IsNullOrWhiteSpace(this._enableCondition) || WixInstallBA.SetupModel.Engine.EvaluateCondition(this._enableCondition);
            // The children are evaluated even when this node is hidden; a child's conditions do
            // not depend on its parent's.
            foreach (FeatureViewModel child in this.Children)
            {
                child.ReevaluateConditionsRecursive();
            }
        }

        #endregion

        #region Methods (private)

        private void SetState(FeatureTreeNodeState state)
        {
            this._state = state;
            // Partial is never pushed down, so the children keep their own mix; Selected or None
            // overwrites the whole subtree.
            if (state != FeatureTreeNodeState.Partial)
            {
                foreach (FeatureViewModel child in this.Children)
                {
                    child.SetState(state);
                }
            }
            // This is raised after the subtree is set, so a listener sees the children already
            // updated.
            this.OnPropertyChanged(nameof(this.IsCheckedInFeatureTree));
            this.OnPropertyChanged(nameof(this.IsChecked));
        }

        private void UpdateFromChildren()
        {
            // All is true for an empty list, so a node without children becomes Selected here.
            if (this.Children.All(c => c._state == FeatureTreeNodeState.Selected))
            {
                this._state = FeatureTreeNodeState.Selected;
            }
            else if (this._state != FeatureTreeNodeState.None || this.Children.Any(c => c._state != FeatureTreeNodeState.None))
            {
                this._state = FeatureTreeNodeState.Partial;
            }
            this.OnPropertyChanged(nameof(this.IsCheckedInFeatureTree));
            this.OnPropertyChanged(nameof(this.IsChecked));
            // This walks up to the root, recomputing each ancestor from its own children.
            this.Parent?.UpdateFromChildren();
        }

        #endregion
    }

    // ---------------------------------------------------------------
    // Class : - DatasetViewModel
    // ---------------------------------------------------------------
    // Summary :
    //    A dataset of the datasets page: a check box over a feature
    // ---------------------------------------------------------------
    public class DatasetViewModel : SetupNotifyPropertyChanged
    {
        public DatasetViewModel(FeatureViewModel featureViewModel)
        {
            this.FeatureViewModel = featureViewModel;
            // the feature may change elsewhere (the feature tree, an import): the check box follows
            featureViewModel.PropertyChanged += (sender, e) =>
            {
                // Only IsChecked is forwarded. SetState and UpdateFromChildren raise it together
                // with IsCheckedInFeatureTree, so tree changes reach the check box.
                if (e.PropertyName == nameof(FeatureViewModel.IsChecked))
                {
                    this.OnPropertyChanged(nameof(this.IsChecked));
                }
            };
        }

        public FeatureViewModel FeatureViewModel { get; }

        public string Title => this.FeatureViewModel.Title;

        public bool IsChecked
        {
            get { return this.FeatureViewModel.IsChecked; }
            // This goes through the feature's setter, so checking a dataset also checks or clears
            // its subfeatures and updates the parents.
            set { this.FeatureViewModel.IsChecked = value; }
        }
    }

    // ---------------------------------------------------------------
    // Class : - WarningViewModel
    // ---------------------------------------------------------------
    // Summary :
    //    An error during apply that the user may retry or ignore; the
    //    engine waits while the result is pending
    // ---------------------------------------------------------------
    public class WarningViewModel : SetupNotifyPropertyChanged
    {
        /// <summary>
        /// The result is pending from construction until Retry or Ignore answers.
        /// </summary>
        private bool _resultIsPending = true;

        public WarningViewModel(string message)
        {
            this.Warnings = new List<string> { message };
            this.RetryCommand = new RelayCommand(param => this.SetResult(WixToolset.BootstrapperApplicationApi.Result.Retry));
            this.IgnoreCommand = new RelayCommand(param => this.SetResult(WixToolset.BootstrapperApplicationApi.Result.Ignore));
        }

        public IList<string> Warnings { get; }

        public RelayCommand RetryCommand { get; }

        public RelayCommand IgnoreCommand { get; }

        /// <summary>
        /// Read this only after Answered is set; before that it holds the enum's default.
        /// </summary>
        public WixToolset.BootstrapperApplicationApi.Result Result { get; private set; }

        public bool ResultIsPending
        {
            get { return this._resultIsPending; }
            private set { this._resultIsPending = value; this.OnPropertyChanged(nameof(this.ResultIsPending)); }
        }

        internal System.Threading.ManualResetEventSlim Answered { get; } = new System.Threading.ManualResetEventSlim();

        /// <summary>
        /// Result is written before Answered.Set, so the thread waiting on Answered reads the
        /// answer. A second call overwrites Result, and setting the event again changes nothing.
        /// </summary>
        internal void SetResult(WixToolset.BootstrapperApplicationApi.Result result)
        {
            this.Result = result;
            this.ResultIsPending = false;
            this.Answered.Set();
        }
    }
}
