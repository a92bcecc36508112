using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using WixInstallBA;
using WixInstallBAControls;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    using WixInstallBA = global::WixInstallBA.WixInstallBA;

    /// <summary>
    /// Interaction logic for UninstallStudioUserControl.xaml
    /// </summary>
    public partial class UninstallStudioUserControl : UserControlBase
    {
        private UninstallStudioViewModel _viewModel;

        /// <summary>
        /// Created after base.EndInit so the XAML has been initialized. The log call is skipped
        /// when no engine exists, as in the designer.
        /// </summary>
        public override void EndInit()
        {
            base.EndInit();
            if (WixInstallBA.SetupModel?.Engine != null)
            {
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "UninstallStudioUserControl initialized");
            }

            _viewModel = new UninstallStudioViewModel(Dispatcher, DesignerProperties.GetIsInDesignMode(this));
            DataContext = _viewModel;
        }

        private void ButtonClick_PageChangeUnInstall(object sender, RoutedEventArgs e)
        {
            if (WixInstallBA.SetupModel == null || WixInstallBA.SetupView == null)
            {
                return;
            }

            // Blocks repeated actions. It is re-enabled here only in the fallback branch; the
            // visibility handler re-enables it when the page is shown again.
            _viewModel.IsActionAllowed = false;

            // With SKIPAPPS set to "1", the checkbox and app uninstall are bypassed. The page
            // changes to progress first, then ApplyCommand runs.
            if (WixInstallBA.SetupModel.SafeStringVariable("SKIPAPPS") == "1")
            {
                ButtonClick_PageChange_ProgressPage(null, null);
                _viewModel.ApplyCommand.Execute(null);
                return;
            }

            if (UninstallMachineWideCheckbox.IsChecked.GetValueOrDefault())
            {
                _viewModel.UninstallMachineWide();
            }
            else if (_viewModel.UninstallAppsCommand != null && _viewModel.UninstallAppsCommand.CanExecute(null))
            {
                _viewModel.UninstallAppsCommand.Execute(null);
            }
            else
            {
                _viewModel.IsActionAllowed = true;
            }
        }
        private void UninstallStudioPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs on every visibility change, including when the page is being hidden.
            UpdateNavigationButtons();

            // Only Hidden stops here. A Collapsed page still goes on to reset the warning and
            // reload the app list.
            if (UninstallStudioPage.Visibility == Visibility.Hidden)
            {
                return;
            }

            _viewModel.IsActionAllowed = true;

            if (WixInstallBA.SetupModel == null)
            {
                WarningMessage.Visibility = Visibility.Collapsed;
                WarningMessage.Text = string.Empty;
                return;
            }

            // The warning shows only when BeWarningOnUninstall is non-empty, and its text is that
            // value.
            if (string.IsNullOrEmpty(WixInstallBA.SetupModel.SafeStringVariable("BeWarningOnUninstall")))
            {
                WarningMessage.Visibility = Visibility.Collapsed;
                WarningMessage.Text = string.Empty;
            }
            else
            {
                WarningMessage.Visibility = Visibility.Visible;
                WarningMessage.Text = WixInstallBA.SetupModel.SafeStringVariable("BeWarningOnUninstall");
            }

            // The app list is reloaded each time the page is shown, but not when there is no setup
            // model.
            _viewModel.LoadAppsList();
        }

        private void UpdateNavigationButtons()
        {
            if (CancelButton == null || BackButton == null || WixInstallBA.SetupView == null)
            {
                return;
            }

            bool hasBackPage = WixInstallBA.SetupView.IsUISequenceContainsBackPage;
            // Exactly one of Cancel and Back is visible; Back replaces Cancel when the sequence
            // has a back page.
            CancelButton.Visibility = hasBackPage ? Visibility.Collapsed : Visibility.Visible;
            BackButton.Visibility = hasBackPage ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
