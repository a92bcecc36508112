/*
 * Sets up a setup page that pairs an install-directory view model with a language-selection view
 * model and swaps the Back and Cancel buttons by whether the UI sequence has a back page. The
 * constructor creates one instance of each view model and hands it to several controls, so those
 * controls share state. The visibility handler reads a static flag on SetupView each time the
 * page's visibility changes.
 */
namespace SetupPagesLib
{
    using System.Windows;
    using WixInstallBA;
    using WixInstallBAControls;
    using WixToolset.BootstrapperApplicationApi;

    public partial class BasicInstallDirectorySelectionUserControl : UserControlBase
    {
        private readonly InstallDirectoryViewModel _installDirectoryViewModel;
        private readonly LanguageSelectionViewModel _languageSelectionViewModel;

        public BasicInstallDirectorySelectionUserControl()
        {
            this.InitializeComponent();
            this._installDirectoryViewModel = new InstallDirectoryViewModel();
            // The path selector, the shortcut checkbox and the Next button get the same instance,
            // so a change made through one is seen by the bindings of the others.
            this.InstallationPathSelection.DataContext = _installDirectoryViewModel;
            this.DesktopShortcutCheckBox.DataContext = _installDirectoryViewModel;
            this.NextButton.DataContext = _installDirectoryViewModel;
            this._languageSelectionViewModel = new LanguageSelectionViewModel();
            this.LanguageStackPanel.DataContext = _languageSelectionViewModel;
            this.RelaunchButton.DataContext = _languageSelectionViewModel;
        }

        /// <summary>
        /// Name = "BasicInstallDirectorySelectionPage".
        /// </summary>
        private void BasicInstallDirectorySelectionPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!WixInstallBA.SetupView.IsUISequenceContainsBackPage)
            {
                this.BackButton.Visibility = Visibility.Collapsed;
                this.CancelButton.Visibility = Visibility.Visible;
            }
            else
            {
                this.BackButton.Visibility = Visibility.Visible;
                this.CancelButton.Visibility = Visibility.Collapsed;
            }
        }
    }
}
