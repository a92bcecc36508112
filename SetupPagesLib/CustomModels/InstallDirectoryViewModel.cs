/*
 * Backs the install-directory page: program files and configuration paths, desktop-shortcut and
 * launch-after-install options, help and warning visibility, and two summary lines about a custom
 * organization or workspace location. Several properties read and write bundle variables on the
 * shared setup model directly instead of keeping fields, so their getters always reflect the
 * model. The rest are fields refreshed from the model's BundlePropertyChanged event, which the
 * constructor subscribes to. Path setters validate first, publish the error text and then store
 * the value, so an invalid path is still written to the model alongside its message.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using SetupPagesLib.Properties;
using WixInstallBA;
using WixInstallBA.LayoutUtil;
using WixToolset.BootstrapperApplicationApi;
using System.Linq;

namespace SetupPagesLib
{
    public class InstallDirectoryViewModel : WixInstallBA.SetupNotifyPropertyChanged
    {
        private WixInstallBA.RelayCommand _launchHelpCommand;
        private string _invalidInstallProgramFilesDirectoryText;
        private string _invalidInstallConfigurationDirectoryText;
        /// <summary>
        /// Copied once from the setup view model when this instance is built; later changes there
        /// are not picked up, and the local setter raises no notification.
        /// </summary>
        private string _nextButtonText = WixInstallBA.WixInstallBA.SetupViewModel.NextButtonText;
        private string _customOrganizationFirstLine = string.Empty;
        private string _customOrganizationFirstLineToolTip = string.Empty;
        private string _customOrganizationSecondLineToolTip = string.Empty;
        private string _customOrganizationSecondLine = string.Empty;
        private string _beWarningMessage = string.Empty;
        /// <summary>
        /// Defaults to editable until the IsInstallDirectoryConfigurable variable arrives.
        /// </summary>
        private bool _isInstallDirectoryConfigurable = true;

        public InstallDirectoryViewModel()
        {
            WixInstallBA.WixInstallBA.SetupModel.BundlePropertyChanged += new WixInstallBA.BundlePropertyChanged(BundlePropertyChanged);
        }

        public Visibility IsDesktopShortcutAvailable
        {
            get
            {
                // Hidden rather than Collapsed, so the shortcut area keeps its layout space when
                // the variable is absent.
                if (!WixInstallBA.WixInstallBA.SetupModel.IsWixVariableExists("IsDesktopShortcutAvailable"))
                {
                    return Visibility.Hidden;
                }
                return Visibility.Visible;
            }
        }

        private void BundlePropertyChanged(object sender, string propertyName, string propertyValue)
        {
            switch (propertyName)
            {
                case "InstallDirectory":
                    // Assigning the property routes through its setter, which validates the
                    // expanded path and writes it back into the model.
                    InstallProgramFilesDirectory = WixInstallBA.WixInstallBA.SetupModel.ExpandStringVariables(propertyValue);
                    break;
                case "ConfigurationDirectory":
                    InstallConfigurationDirectory = WixInstallBA.WixInstallBA.SetupModel.ExpandStringVariables(propertyValue);
                    break;
                case "InstallDesktopShortcut":
                    // Any non-empty value, including "0", turns the option on; the setter then
                    // rewrites the variable as "1".
                    InstallDesktopShortcut = propertyValue.Length > 0;
                    break;
                case "IsInstallDirectoryConfigurable":
                    // An empty value counts as configurable; any other text is interpreted by
                    // StrValueInterpreter.YesNoToBool.
                    IsInstallDirectoryConfigurable = string.IsNullOrEmpty(propertyValue) || StrValueInterpreter.YesNoToBool(propertyValue);
                    break;
                case "LaunchInstalledApplication":
                    LaunchInstalledApplication = propertyValue.Length > 0;
                    break;
                case "BeWarningMessage":
                    // The setter also notifies IsBeWarningMessageBoxAvailable, so the box
                    // visibility is re-evaluated together with the text.
                    BeWarningMessage = propertyValue;
                    break;
                // A change to either directory rebuilds both summary lines, because
                // SetCustomOrganizationLines reads both variables afresh.
                case "OrganizationDirectory":
                case "WorkSpacesDirectory":
                    SetCustomOrganizationLines();
                    break;
            }
        }

        public RelayCommand LaunchHelpCommand
        {
            get
            {
                // Created on first access and reused afterwards, so bindings share one command
                // instance.
                if (_launchHelpCommand == null)
                {
                    _launchHelpCommand = new RelayCommand(
                       param => BaHelpDocument.Launch()
                    );
                }
                return _launchHelpCommand;
            }
        }
        
        public bool IsHelpDocumentAvailable
        {
            get
            {
                return BaHelpDocument.IsHelpDocument();
            }
        }

        public bool IsCustomWorkSpaceAvailable
        {
            get
            {
                // True only when the setup view has a page registered under that name.
                return WixInstallBA.WixInstallBA.SetupView.GetPageByName("PPCustomWorkSpacesPage") != null;
            }
        }
        
        public string InstallProgramFilesDirectory
        {
            get
            {
                // Read from the model and expanded on every access, so changes made elsewhere show
                // up without a stored copy.
                return WixInstallBA.WixInstallBA.SetupModel.ExpandStringVariables(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("InstallDirectory"));
            }
            set
            {
                string err = string.Empty;
                // Whatever text the check leaves in err becomes the error label, replacing any
                // earlier message.
                WixInstallBA.WixInstallBA.CheckIfLocalFullPathIsValid(value, ref err);
                InvalidInstallProgramFilesDirectoryText = err;

                // Null is stored as an empty string, so the variable is always set.
                WixInstallBA.WixInstallBA.SetupModel.SetStringVariable("InstallDirectory", value ?? string.Empty);

                OnPropertyChanged("InstallProgramFilesDirectory");
            }
        }

        public string NextButtonText
        {
            get
            {
                return _nextButtonText;
            }
            set
            {
                // No notification is raised, so bound controls do not see a change made here.
                _nextButtonText = value;
            }
        }

        public string InvalidInstallProgramFilesDirectoryText
        {
            get
            {
                return _invalidInstallProgramFilesDirectoryText;
            }
            set
            {
                _invalidInstallProgramFilesDirectoryText = value;
                OnPropertyChanged("InvalidInstallProgramFilesDirectoryText");
            }
        }

        public string CustomOrganizationFirstLine
        {
            get
            {
                return _customOrganizationFirstLine;
            }
            set
            {
                _customOrganizationFirstLine = value;
                OnPropertyChanged("CustomOrganizationFirstLine");
            }
        }
        
        public string CustomOrganizationFirstLineToolTip
        {
            get
            {
                return _customOrganizationFirstLineToolTip;
            }
            set
            {
                _customOrganizationFirstLineToolTip = value;
                OnPropertyChanged("CustomOrganizationFirstLineToolTip");
            }
        }

        public string CustomOrganizationSecondLineToolTip
        {
            get
            {
                return _customOrganizationSecondLineToolTip;
            }
            set
            {
                _customOrganizationSecondLineToolTip = value;
                OnPropertyChanged("CustomOrganizationSecondLineToolTip");
            }
        }
        
        public string CustomOrganizationSecondLine
        {
            get
            {
                return _customOrganizationSecondLine;
            }
            set
            {
                _customOrganizationSecondLine = value;
                OnPropertyChanged("CustomOrganizationSecondLine");
            }
        }

        private void SetCustomOrganizationLines()
        {
            // Both values are read straight from the model under the names shared with
            // CustomWorkSpacesViewModel.
            var customOrganizationValue = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(CustomWorkSpacesViewModel.OrganizationPropertyName);
            var customWorkSpaceValue = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(CustomWorkSpacesViewModel.WorkspacesPropertyName);

            #region custom workspace text

            // Keys are the message lines and values are their tooltips. With one entry, that entry
            // fills the first line whichever variable it came from.
            var dictionary = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(customOrganizationValue))
            {
                dictionary.Add(
                    string.Format(Resources.InstallDirectoryViewModel_CustomOrganization_Message, customOrganizationValue), 
                    string.Format(Resources.InstallDirectoryViewModel_CustomOrganization_ToolTip, customOrganizationValue));
            }

            if (!string.IsNullOrEmpty(customWorkSpaceValue))
            {
                dictionary.Add(
                    string.Format(Resources.InstallDirectoryViewModel_CustomWorkSpaces_Message, customWorkSpaceValue),
                    string.Format(Resources.InstallDirectoryViewModel_CustomWorkSpaces_ToolTip, customWorkSpaceValue));
            }
            
            // For example, an organization value with an empty workspaces value gives Count 1: the
            // organization text fills the first line and the second line is cleared. Count is at
            // most 2.
            switch (dictionary.Count)
            {
                case 0:
                    CustomOrganizationFirstLine = string.Empty;
                    CustomOrganizationFirstLineToolTip = string.Empty;
                    CustomOrganizationSecondLine = string.Empty;
                    CustomOrganizationSecondLineToolTip = string.Empty;
                    break;
                case 1:
                    CustomOrganizationFirstLine = dictionary.Keys.First();
                    CustomOrganizationFirstLineToolTip = dictionary.Values.First();
                    CustomOrganizationSecondLine = string.Empty;
                    CustomOrganizationSecondLineToolTip = string.Empty;
                    break;
                case 2:
                    CustomOrganizationFirstLine = dictionary.Keys.First();
                    CustomOrganizationFirstLineToolTip = dictionary.Values.First();
                    CustomOrganizationSecondLine = dictionary.Keys.Last();
                    CustomOrganizationSecondLineToolTip = dictionary.Values.Last();
                    break;
            }

            #endregion
        }

        public string InstallConfigurationDirectory
        {
            get
            {
                return WixInstallBA.WixInstallBA.SetupModel.ExpandStringVariables(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("ConfigurationDirectory"));
            }
            set
            {
                string err = string.Empty;
                WixInstallBA.WixInstallBA.CheckIfLocalFullPathIsValid(value, ref err);
                InvalidInstallConfigurationDirectoryText = err;

                WixInstallBA.WixInstallBA.SetupModel.SetStringVariable("ConfigurationDirectory", value ?? string.Empty);

                OnPropertyChanged("InstallConfigurationDirectory");
            }
        }

        public string InvalidInstallConfigurationDirectoryText
        {
            get
            {
                return _invalidInstallConfigurationDirectoryText;
            }
            set
            {
                _invalidInstallConfigurationDirectoryText = value;
                OnPropertyChanged("InvalidInstallConfigurationDirectoryText");
            }
        }

        public string BeWarningMessage
        {
            get
            {
                return _beWarningMessage;
            }
            set
            {
                _beWarningMessage = value;
                OnPropertyChanged("BeWarningMessage");
                OnPropertyChanged("IsBeWarningMessageBoxAvailable");
            }
        }

        public Visibility IsBeWarningMessageBoxAvailable
        {
            get
            {
                // Visibility is decided from the model variable, not from the _beWarningMessage
                // field, so the two agree only when the field was set from that variable's change
                // event.
                if (string.IsNullOrEmpty(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("BeWarningMessage")))
                {
                    return Visibility.Hidden;
                }
                return Visibility.Visible;
            }
        }

        public bool InstallDesktopShortcut
        {
            get
            {
                // Any non-empty variable value counts as checked.
                return !string.IsNullOrEmpty(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("InstallDesktopShortcut"));
            }
            set
            {
                // Unchecking stores an empty string rather than "0", which matches the getter's
                // emptiness test.
                WixInstallBA.WixInstallBA.SetupModel.SetStringVariable("InstallDesktopShortcut", value ? "1" : string.Empty);
                OnPropertyChanged("InstallDesktopShortcut");
            }
        }

        public bool IsInstallDirectoryConfigurable
        {
            get { return _isInstallDirectoryConfigurable; }
            set
            {
                _isInstallDirectoryConfigurable = value;
                OnPropertyChanged("IsInstallDirectoryConfigurable");
            }
        }

        public bool LaunchInstalledApplication
        {
            get
            {
                return !string.IsNullOrEmpty(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("LaunchInstalledApplication"));
            }
            set
            {
                WixInstallBA.WixInstallBA.SetupModel.SetStringVariable("LaunchInstalledApplication", value ? "1" : string.Empty);
                OnPropertyChanged("LaunchInstalledApplication");
            }
        }

        public bool IsLayoutControlsVisible
        {
            get
            {
                // Layout controls show only when the bundle runs with the Layout action.
                return WixInstallBA.WixInstallBA.SetupModel.Command.Action == LaunchAction.Layout;
            }
        }

        public bool IsConfigureButtonVisible
        {
            get
            {
                // Any non-empty DisableFeatureConfigButton value hides the button.
                if (!string.IsNullOrEmpty(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("DisableFeatureConfigButton"))) return false;
                return true;
            }
        }

        public RelayCommand ApplyCommand
        {
            get
            {
                // Returns the setup view model's own command instance, so this page triggers the
                // same apply logic.
                return WixInstallBA.WixInstallBA.SetupViewModel.ApplyCommand;
            }
        }
    }
}
