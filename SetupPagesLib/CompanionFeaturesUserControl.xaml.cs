/*
 * Code-behind for a setup page whose directory picker binds to a fresh InstallDirectoryViewModel.
 * It shows Back or Cancel on visibility changes and can open the page named
 * RedefineWixPackageCachePage as a modal step.
 */
namespace SetupPagesLib
{
    using System.Windows;
    using WixInstallBA;
    using WixInstallBAControls;

    /// <summary>
    /// Interaction logic for CompanionFeaturesUserControl.xaml.
    /// </summary>
    public partial class CompanionFeaturesUserControl : UserControlBase
    {
        public CompanionFeaturesUserControl()
        {
            InitializeComponent();
            this.InstallDirectoryPathSelection.DataContext = new InstallDirectoryViewModel();
        }

        /// <summary>
        /// Name = "CompanionFeaturesPage".
        /// </summary>
        private void CompanionFeaturesPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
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

        private void ButtonClick_PageChange_RedefineWixPackageCachePage(object sender, RoutedEventArgs e)
        {
            // The page is looked up by name through SetupView; if no page of that name is found,
            // the click does nothing.
            System.Windows.Controls.Grid RedefineWixPackageCachePage = WixInstallBA.SetupView.GetPageByName("RedefineWixPackageCachePage");
            if (RedefineWixPackageCachePage == null)
            {
                return; // Page not found
            }

            // Passes this control and the found Grid to SetupView's modal page-change helper, with
            // the null and true arguments passed through unchanged.
            WixInstallBA.SetupView.ButtonClick_PageChange_Modal(this, null, RedefineWixPackageCachePage, true);
        }
    }
}
