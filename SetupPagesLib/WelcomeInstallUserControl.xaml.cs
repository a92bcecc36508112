/*
 * Code-behind for the install welcome page. The desktop shortcut check box is bound to a new
 * InstallDirectoryViewModel, and the Cancel/Back pair is swapped on each visibility change.
 */
using System.Windows;
using System.Windows.Controls;
using WixInstallBAControls;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for WelcomeInstallUserControl.xaml
    /// </summary>
    public partial class WelcomeInstallUserControl : UserControlBase
    {
        public WelcomeInstallUserControl()
        {
            InitializeComponent();

            // Each page instance creates its own view model, and only the check box and its
            // children inherit this DataContext.
            DesktopShortcutCheckBox.DataContext = new InstallDirectoryViewModel();
        }

        #region Fluent Methods

        /// <summary>
        /// Back replaces Cancel when the sequence has a back page; otherwise Cancel shows and Back
        /// is collapsed.
        /// </summary>
        void WelcomeInstallPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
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
        }

        #endregion
    }
}
