/*
 * Lets the user choose a package cache folder for the bundle and registers it through an elevated
 * helper executable. Whenever the page becomes visible, it resets the view-model state and reads
 * the machine policy value PackageCache under Software\Policies\WiX\Burn. A non-empty value is
 * shown and copied into the WixPackageCacheDirectory variable. Save validates the typed path, asks
 * for confirmation, runs RedefineWixPackageCacheExe.exe from the extracted temp folder with the
 * path as its argument, and maps the exit code through Error. Accepted codes store the path and
 * close the modal, while failures keep the page open with an error.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WixInstallBA;
using WixInstallBAControls;
using WixToolset.BootstrapperApplicationApi;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for RedefineWixPackageCacheUserControl.xaml
    /// </summary>
    public partial class RedefineWixPackageCacheUserControl : UserControlBase
    {

        /// <summary>
        /// Exit codes of the helper, cast from Process.ExitCode in Save. Only Success,
        /// HklmAlreadyAvailable and HkcuAlreadyAvailable close the page, and any other value,
        /// including CantCreateHkcu, is reported as a registration failure.
        /// </summary>
        public enum Error : int
        {
            Success = 0,
            HklmFailed = 1,
            HkcuFailed = 2,
            HklmAlreadyAvailable = 3,
            HkcuAlreadyAvailable = 4,
            DeletedBothReg = 5,
            CantCreateHkcu = 6
        }

        // Backing property
        private readonly ObservableCollection<PackageCacheSettingsViewModel> _packageCacheWarningLists = new ObservableCollection<PackageCacheSettingsViewModel>();
        private PackageCacheSettingsViewModel _packageCacheSettingsViewModel;

        public RedefineWixPackageCacheUserControl()
        {
            InitializeComponent();
            string wixPackageCacheLocation = string.Empty;
            // Checked at construction, so the Burn variable is set even if the page is never
            // shown.
            if (CheckIfPackageCacheLocationIsAlreadyDefined(ref wixPackageCacheLocation))
            {
                WixInstallBA.WixInstallBA.SetupModel.SetStringVariable("WixPackageCacheDirectory", wixPackageCacheLocation);
            }

            _packageCacheSettingsViewModel = new PackageCacheSettingsViewModel();
            PackageCacheDirectoryStackPanel.DataContext = _packageCacheSettingsViewModel;
            HelpButton.DataContext = _packageCacheSettingsViewModel;
        }

        /// <summary>
        /// To read and write the warning message
        /// </summary>
        public ObservableCollection<PackageCacheSettingsViewModel> PackageCacheWarningLists => _packageCacheWarningLists;

        // Event fires when the page visibility changes, before the page is displayed
        private void RedefineWixPackageCachePage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Filled only by the registry check through its ref parameter.
            string wixPackageCacheLocation = string.Empty;
            // reset all data before showing the page
            PackageCacheSettingsViewModel.PackageCacheLocation = string.Empty;
            // The reset assumes a defined location, and the else branch below lowers the flag when
            // the policy has no value.
            PackageCacheSettingsViewModel.PackageCacheLocationAlreadyDefined = true;
            PackageCacheSettingsViewModel.Error = string.Empty;
            PackageCacheDirectoryPathSelection.Text = string.Empty;

            // Check Already Defined
            if(CheckIfPackageCacheLocationIsAlreadyDefined(ref wixPackageCacheLocation))
            {
                PackageCacheDirectoryPathSelection.Text = wixPackageCacheLocation;
                WixInstallBA.WixInstallBA.SetupModel.SetStringVariable("WixPackageCacheDirectory", wixPackageCacheLocation);
                return;
            }
            else
            {
                PackageCacheSettingsViewModel.PackageCacheLocation = string.Empty;
                PackageCacheSettingsViewModel.PackageCacheLocationAlreadyDefined = true;
                PackageCacheSettingsViewModel.Error = string.Empty;
                PackageCacheDirectoryPathSelection.Text = string.Empty;

                // nothing defined: the next path typed is checked, not replaced
                PackageCacheSettingsViewModel.PackageCacheLocationAlreadyDefined = false;
            }
        }

        /// <summary>
        /// ButtonClick - Cancel
        /// </summary>
        private void ButtonClick_PageChange_Cancel(object sender, RoutedEventArgs e)
        {
            // reset all data before leaving the page
            PackageCacheDirectoryPathSelection.Text = string.Empty;
            // Clears ErrorText so an error from this visit is not shown when the page opens again.
            PackageCacheDirectoryPathSelection.ErrorText = string.Empty;
            PackageCacheSettingsViewModel.Error = string.Empty;
            WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_ModalBack(this, null, false);
        }

        /// <summary>
        /// Check if PackageCache Location is already defined
        /// </summary>
        /// <param name="wixPackageLocation"></param>
        /// <returns></returns>
        private bool CheckIfPackageCacheLocationIsAlreadyDefined(ref string wixPackageLocation)
        {
            // Picks LocalMachine64 for a 64-bit bundle and LocalMachine32 otherwise.
            var localMachine = WixInstallBA.WixInstallBA.SetupModel.IsWin64Bundle ? RegistryKeyX.LocalMachine64 : RegistryKeyX.LocalMachine32;
            if (localMachine == null)
            {
                return false;
            }
            // Opened read-only, and a missing key, a missing value or an empty string each yields
            // false.
            var localMachineKey = localMachine.OpenSubKey(@"Software\Policies\WiX\Burn", Regoptions.KEY_READ);
            if (localMachineKey == null)
            {
                return false;
            }

            if (localMachineKey.GetValue("PackageCache") == null)
            {
                return false;
            }

            // The ref argument is overwritten even when the value is empty, so the caller then
            // gets an empty string with false.
            wixPackageLocation = localMachineKey.GetValue("PackageCache").ToString();
            if (!string.IsNullOrEmpty(wixPackageLocation))
            {
                // For example, a value of D:\Cache returns true with PackageCacheLocation set to
                // D:\Cache.
                PackageCacheSettingsViewModel.PackageCacheLocationAlreadyDefined = true;
                PackageCacheSettingsViewModel.PackageCacheLocation = wixPackageLocation;
                return true;
            }
            return false;
        }

        /// <summary>
        /// ButtonClick - Save
        /// </summary>
        private void ButtonClick_PageChange_Save(object sender, RoutedEventArgs e)
        {

            // Checks run in order: empty text, missing helper, trailing backslash, embedded quote,
            // then confirmation. Each failing check returns before anything is launched.
            var packageCacheDirectory = PackageCacheDirectoryPathSelection.Text;

            if (string.IsNullOrEmpty(packageCacheDirectory))
            {
                PackageCacheDirectoryPathSelection.ErrorText = SetupPagesLib.Properties.Resources.RedefineWixPackageCache_Error_EmptyPackageCacheLocation;
                return;
            }

            // If the helper is missing, Save returns without setting any error text.
            var redefinerExe = Path.Combine(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("WixExtractedTempFolder"), "RedefineWixPackageCacheExe.exe");
            if (!File.Exists(redefinerExe))
            {
                return;
            }

            // Removes one trailing backslash so it cannot sit before the closing quote added in
            // Arguments, where it would escape that quote. For example, D:\Cache\ becomes
            // D:\Cache.
            if (packageCacheDirectory.EndsWith("\\"))
            {
                packageCacheDirectory = packageCacheDirectory.Substring(0, packageCacheDirectory.Length - 1);
            }

            // A quote would end the quoted argument early, so such paths are refused.
            if (packageCacheDirectory.Contains("\""))
            {
                PackageCacheDirectoryPathSelection.ErrorText = SetupPagesLib.Properties.Resources.RedefineWixPackageCache_Error_InvalidPackageCache;
                return;
            }

            // Any answer other than Yes leaves the page as it is.
            if (MessageBox.Show(SetupPagesLib.Properties.Resources.RedefineWixPackageCache_MessageBox_Text, SetupPagesLib.Properties.Resources.RedefineWixPackageCache_MessageBox_Caption, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // The runas verb with shell execute requests elevation, and a declined prompt ends up
            // in the catch below.
            var processStartInfo = new ProcessStartInfo(redefinerExe)
            {
                UseShellExecute = true,
                Verb = "runas",
                CreateNoWindow = true,
                Arguments = "\"" + packageCacheDirectory + "\""
            };

            try
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "PackageCacheDirectory:: Running the application");
                using (var process = Process.Start(processStartInfo))
                {
                    // Blocks this click handler until the helper exits, so ExitCode is final when
                    // it is read.
                    process.WaitForExit();
                    // process exit codes
                    switch ((Error)process.ExitCode)
                    {
                        // Success clears the error, records the path for Burn and falls through to
                        // closing the page.
                        case Error.Success:
                            PackageCacheSettingsViewModel.Error = string.Empty;

                            // Restore wix package cache to repair
                            WixInstallBA.WixInstallBA.SetupModel.SetStringVariable("WixPackageCacheDirectory", packageCacheDirectory);
                            break;
                        // Registration failures keep the page open with the failure text and a
                        // logged error.
                        case Error.HklmFailed:
                        case Error.HkcuFailed:
                            PackageCacheDirectoryPathSelection.ErrorText = SetupPagesLib.Properties.Resources.RedefineWixPackageCache_Error_FailedToRegister;
                            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, SetupPagesLib.Properties.Resources.RedefineWixPackageCache_Error_FailedToRegister);
                            return;
                        // Shows the same failure text with its own log message, and the page stays
                        // open.
                        case Error.DeletedBothReg:
                            PackageCacheDirectoryPathSelection.ErrorText = SetupPagesLib.Properties.Resources.RedefineWixPackageCache_Error_FailedToRegister;
                            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "Failed to create registry so deleting the both registeries");
                            return;
                        // Shows the already-available text but, unlike the failures, records the
                        // path and closes the page.
                        case Error.HklmAlreadyAvailable:
                            PackageCacheDirectoryPathSelection.ErrorText = SetupPagesLib.Properties.Resources.RedefineWixPackageCache_Error_AlreadyAvailable;

                            // Restore wix package cache to repair
                            WixInstallBA.WixInstallBA.SetupModel.SetStringVariable("WixPackageCacheDirectory", packageCacheDirectory);
                            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "both registeries are already there so not creating new.");
                            break;
                        // Handled like success: the error text is cleared, the path is recorded
                        // and the page closes.
                        case Error.HkcuAlreadyAvailable:
                            PackageCacheDirectoryPathSelection.ErrorText = string.Empty;

                            // Restore wix package cache to repair
                            WixInstallBA.WixInstallBA.SetupModel.SetStringVariable("WixPackageCacheDirectory", packageCacheDirectory);
                            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "HKCU is already there so not creating it");
                            break;
                        // Any other code, for example 6 (CantCreateHkcu), shows the failure text
                        // and keeps the page open.
                        default:
                            PackageCacheDirectoryPathSelection.ErrorText = SetupPagesLib.Properties.Resources.RedefineWixPackageCache_Error_FailedToRegister;
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                // ERROR_CANCELLED: the elevation prompt was declined
                if (ex.Message.ToLower().Contains("elevation") || (ex as System.ComponentModel.Win32Exception)?.NativeErrorCode == 1223)
                {
                    // Either the message text or code 1223 selects the elevation-required text.
                    PackageCacheDirectoryPathSelection.ErrorText = SetupPagesLib.Properties.Resources.RedefineWixPackageCache_Error_ElevationRequired;
                }
                else
                {
                    // Any other exception, including a failed start, is shown as an invalid-path
                    // error.
                    PackageCacheDirectoryPathSelection.ErrorText = SetupPagesLib.Properties.Resources.RedefineWixPackageCache_Error_InvalidPackageCache;
                }

                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "Exception: PackageCacheDirectory " + ex.Message);
                return;
            }

            // Reached only after Success, HklmAlreadyAvailable or HkcuAlreadyAvailable.
            WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_ModalBack(this, null, false);
        }
    }
}
