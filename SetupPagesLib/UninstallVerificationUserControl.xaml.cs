/*
 * Code-behind for an uninstall confirmation page. On each visibility change it chooses between
 * Cancel and Back like the other pages, then, while the page is not hidden, shows the
 * BeWarningOnUninstall bundle variable as a warning.
 */
using System.Windows;
using WixInstallBAControls;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for UninstallVerificationUserControl.xaml
    /// </summary>
    public partial class UninstallVerificationUserControl : UserControlBase
    {
        public UninstallVerificationUserControl()
        {
            InitializeComponent();
        }

        #region Fluent Methods

        void UninstallVerificationPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (WixInstallBA.WixInstallBA.SetupView.IsUISequenceContainsBackPage)
            {
                CancelButton.Visibility = Visibility.Collapsed;
                BackButton.Visibility = Visibility.Visible;
            }
            else
            {
                CancelButton.Visibility = Visibility.Visible;
                BackButton.Visibility = Visibility.Collapsed;
            }

            // The button swap runs even when hidden; the warning is refreshed only when the page
            // is not Hidden.
            if (UninstallVerificationPage.Visibility == Visibility.Hidden)
            {
                return;
            }
            // A null or empty value hides the warning; otherwise the variable is read again on
            // every showing, so its current value is displayed.
            if (string.IsNullOrEmpty(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("BeWarningOnUninstall")))
            {
                WarningMessage.Visibility = Visibility.Hidden;
            }
            else
            {
                WarningMessage.Visibility = Visibility.Visible;
                WarningMessage.Text = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("BeWarningOnUninstall");
            }
        }

        #endregion
    }
}
