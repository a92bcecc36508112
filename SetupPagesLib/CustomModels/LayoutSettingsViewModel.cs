/*
 * Backs the layout settings page: the target directory for a layout, its validation message, and a
 * command that records the chosen layout display mode. LayoutDirectory is read through the
 * WixBundleLayoutDirectory variable on every access, while writes go to the setup model's
 * LayoutDirectory after validation. The constructor's event subscription sends changes of that
 * variable back through the same setter.
 */
using System.IO;
using WixInstallBA;
using SetupPagesLib;
using WixInstallBA.CLI;

namespace SetupPagesLib
{
    /// <summary>
    /// Standard ViewModel class for wixBA dynamic UI data binding. 
    /// This class should provide all the data and operation required for 
    /// interacting with the layout settings page.
    /// </summary>
    public class LayoutSettingsViewModel : WixInstallBA.SetupNotifyPropertyChanged
    {
        public LayoutSettingsViewModel()
        {
            WixInstallBA.WixInstallBA.SetupModel.BundlePropertyChanged += BundlePropertyChanged;
        }
        private void BundlePropertyChanged(object sender, string propertyName, string propertyValue)
        {
            // Only this variable is handled; its value is expanded before the setter validates it.
            if (propertyName == "WixBundleLayoutDirectory")
            {
                LayoutDirectory = WixInstallBA.WixInstallBA.SetupModel.ExpandStringVariables(propertyValue);
            }
        }

        #region Error messages

        private string _invalidDeploymentPathErrorText;

        public string InvalidDeploymentPathErrorText
        {
            get
            {
                return _invalidDeploymentPathErrorText;
            }
            set
            {
                _invalidDeploymentPathErrorText = value;
                OnPropertyChanged("InvalidDeploymentPathErrorText");
            }
        }

        #endregion

        #region Wixbundles Variables

        /// <summary>
        /// Path where the layout will be created.
        /// </summary>
        public string LayoutDirectory
        {
            get
            {
                // Expands the bracketed variable reference, so the getter reflects the model's
                // current value instead of a stored field.
                return WixInstallBA.WixInstallBA.SetupModel.ExpandStringVariables("[WixBundleLayoutDirectory]");
            }
            set
            {
                string err = string.Empty;
                WixInstallBA.WixInstallBA.CheckIfLocalFullPathIsValid(value, ref err);
                // The error text is published and the value is still stored afterwards, so an
                // invalid directory reaches the model together with its message.
                InvalidDeploymentPathErrorText = err;
                WixInstallBA.WixInstallBA.SetupModel.LayoutDirectory = value ?? string.Empty;
                OnPropertyChanged("LayoutDirectory");
            }
        }

        #endregion

        private RelayCommand _layoutUIMode;

        public RelayCommand LayoutUIMode
        {
            get
            {
                if (_layoutUIMode == null)
                {
                    _layoutUIMode = new RelayCommand(
                        param => WixInstallBA.WixInstallBA.SetupModel.Engine.SetVariableString("BeLayoutDisplay", param.ToString(), false)
                    );
                }
                return _layoutUIMode;
            }
        }

        /// <summary>
        /// Copied once at construction; the local setter raises no notification.
        /// </summary>
        private string _nextButtonText = WixInstallBA.WixInstallBA.SetupViewModel.NextButtonText;

        public string NextButtonText
        {
            get
            {
                return _nextButtonText;
            }
            set
            {
                _nextButtonText = value;
            }
        }
    }
}
