/*
 * Builds a page for choosing where a deployment image goes and how much UI the layout run shows.
 * One LayoutSettingsViewModel backs the radio panel, the path selector and Next. The radio buttons
 * write straight to the static SetupModel.LayoutUIMode, and Back or Cancel is shown by whether the
 * UI sequence has a back page.
 */
namespace SetupPagesLib
{
    using System.Windows;
    using WixInstallBA;
    using WixInstallBAControls;

    /// <summary>
    /// Interaction logic for DeploymentImageSettingsUserControl.xaml.
    /// </summary>
    public partial class DeploymentImageSettingsUserControl : UserControlBase
    {
        private readonly LayoutSettingsViewModel _layoutSettingsViewModel;

        public DeploymentImageSettingsUserControl()
        {
            this.InitializeComponent();
            this._layoutSettingsViewModel = new LayoutSettingsViewModel();
            this.RadioStackPanel.DataContext = _layoutSettingsViewModel;
            this.DeploymentImagePathSelection.DataContext = _layoutSettingsViewModel;
            this.NextButton.DataContext = _layoutSettingsViewModel;
            // Setting IsChecked makes Passive the choice shown when the page first opens.
            this.PassiveUIRadioButton.IsChecked = true;
        }

        /// <summary>
        /// Name = "DeploymentImageSettingsPage".
        /// </summary>
        private void DeploymentImageSettingsPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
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

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RoundedRadioButton rb = sender as RoundedRadioButton;

            // Only a button whose IsChecked is true changes the mode.
            if (rb.IsChecked.Value)
            {
                // The mode is chosen by the button's Name: FullUIRadioButton gives Display.Full,
                // PassiveUIRadioButton gives Display.Passive and NoUIRadioButton gives
                // Display.None, while any other name leaves LayoutUIMode unchanged.
                if (rb.Name.Equals("FullUIRadioButton"))
                {
                    WixInstallBA.SetupModel.LayoutUIMode = WixToolset.BootstrapperApplicationApi.Display.Full;
                }
                else if (rb.Name.Equals("PassiveUIRadioButton"))
                {
                    WixInstallBA.SetupModel.LayoutUIMode = WixToolset.BootstrapperApplicationApi.Display.Passive;
                }
                else if (rb.Name.Equals("NoUIRadioButton"))
                {
                    WixInstallBA.SetupModel.LayoutUIMode = WixToolset.BootstrapperApplicationApi.Display.None;
                }
            }
        }
    }
}
