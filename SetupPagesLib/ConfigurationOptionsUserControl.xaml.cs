/*
 * Code-behind for a configuration page that binds its stack panel to a new
 * InstallDirectoryViewModel. Whenever the page's visibility changes, it shows Back when the UI
 * sequence has a back page and Cancel otherwise.
 */
namespace SetupPagesLib
{
    using System.Windows;
    using System.Windows.Controls;
    using WixInstallBA;
    using WixInstallBAControls;

    /// <summary>
    /// Interaction logic for ConfigurationOptionsUserControl.xaml.
    /// </summary>
    public partial class ConfigurationOptionsUserControl : UserControlBase
    {
        public ConfigurationOptionsUserControl()
        {
            InitializeComponent();
            // This page constructs its own InstallDirectoryViewModel here, so this panel does not
            // share an instance with the controls of other pages.
            this.ConfigurationStackPanel.DataContext = new InstallDirectoryViewModel();
        }

        /// <summary>
        /// Name = "ConfigurationOptionsPage".
        /// </summary>
        private void ConfigurationOptionsPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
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
