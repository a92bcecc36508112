/*
 * Code-behind for an update error page that shows its Back button only when the UI sequence
 * contains a back page, rechecked on every visibility change.
 */
using System.Windows;
using WixInstallBAControls;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for UpdateErrorUserControl.xaml
    /// </summary>
    public partial class UpdateErrorUserControl : UserControlBase
    {
        public UpdateErrorUserControl()
        {
            InitializeComponent();
        }

        #region Fluent Methods

        void UpdateErrorPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only Back is toggled here; other buttons keep their XAML visibility.
            if (WixInstallBA.WixInstallBA.SetupView.IsUISequenceContainsBackPage)
            {
                BackButton.Visibility = Visibility.Visible;
            }
            else
            {
                BackButton.Visibility = Visibility.Collapsed;
            }
        }

        #endregion
    }
}
