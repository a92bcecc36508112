/*
 * Mirrors three bundle variables (organization directory, workspaces directory and workspace
 * label) into bindable properties, and switches whether the workspace fields may be edited. The
 * constructor subscribes to the shared setup model's bundle-property and planned-action events, so
 * values arrive only when the model raises them after this instance exists. Each matching variable
 * is expanded through ExpandStringVariables before it is stored. Each setter raises
 * PropertyChanged under the same text as the bundle variable's name, so the constants serve both
 * as variable names and as notification names.
 */
using WixToolset.BootstrapperApplicationApi;

namespace SetupPagesLib
{
    public class CustomWorkSpacesViewModel : WixInstallBA.SetupNotifyPropertyChanged
    {
        /// <summary>
        /// InstallDirectoryViewModel reads the model under this name and the workspaces name to
        /// build its summary lines, so renaming either affects both classes.
        /// </summary>
        internal const string OrganizationPropertyName = "OrganizationDirectory";

        internal const string WorkspacesPropertyName = "WorkSpacesDirectory";
        internal const string WorkspacelabelPropertyName = "WorkSpacesLabel";

        private string _organizationDirectory;
        private string _workSpacesDirectory;
        private string _workspaceLabel;

        /// <summary>
        /// Starts true, so editing is allowed until a planned action turns it off.
        /// </summary>
        private bool _isCustomWorkSpaceEditEnabled = true;

        public CustomWorkSpacesViewModel()
        {
            // Values set in the model before this subscription are not replayed here; only later
            // changes reach the handlers.
            WixInstallBA.WixInstallBA.SetupModel.BundlePropertyChanged += new WixInstallBA.BundlePropertyChanged(BundlePropertyChanged);
            WixInstallBA.WixInstallBA.SetupModel.PlannedActionChanged += new WixInstallBA.LaunchActionChanged(PlannedActionChanged);
        }

        private void PlannedActionChanged(object sender, LaunchAction e)
        {
            // Editing is locked only when modifying from an image that is itself a layout. For
            // example, Modify from a layout image gives false, and Install from that same image
            // gives true.
            if (e == LaunchAction.Modify && WixInstallBA.WixInstallBA.SetupModel.LayoutSettings.CurrentImageIsLayout)
            {
                IsCustomWorkSpaceEditEnabled = false;
            }
            else
            {
                IsCustomWorkSpaceEditEnabled = true;
            }
        }

        private void BundlePropertyChanged(object sender, string propertyName, string propertyValue)
        {
            // Names are compared exactly and case-sensitively; any other variable is ignored.
            if (propertyName == OrganizationPropertyName)
            {
                OrganizationDirectory = WixInstallBA.WixInstallBA.SetupModel.ExpandStringVariables(propertyValue);
            }
            else if (propertyName == WorkspacesPropertyName)
            {
                WorkSpacesDirectory = WixInstallBA.WixInstallBA.SetupModel.ExpandStringVariables(propertyValue);
            }
            else if (propertyName == WorkspacelabelPropertyName)
            {
                WorkSpacesLabel = WixInstallBA.WixInstallBA.SetupModel.ExpandStringVariables(propertyValue);
            }
        }

        public string OrganizationDirectory
        {
            get { return _organizationDirectory; }
            set
            {
                // There is no equality check, so assigning the same value still raises a
                // notification.
                _organizationDirectory = value;
                OnPropertyChanged(OrganizationPropertyName);
            }
        }

        public string WorkSpacesDirectory
        {
            get { return _workSpacesDirectory; }
            set
            {
                _workSpacesDirectory = value;
                OnPropertyChanged(WorkspacesPropertyName);
            }
        }

        public string WorkSpacesLabel
        {
            get { return _workspaceLabel; }
            set
            {
                _workspaceLabel = value;
                OnPropertyChanged(WorkspacelabelPropertyName);
            }
        }

        public bool IsCustomWorkSpaceEditEnabled
        {
            get { return _isCustomWorkSpaceEditEnabled; }
            set
            {
                _isCustomWorkSpaceEditEnabled = value;
                OnPropertyChanged("IsCustomWorkSpaceEditEnabled");
            }
        }
    }
}
