/*
 * Code-behind for a repair selection page that swaps its Cancel and Back buttons each time the
 * page's visibility changes, depending on whether the UI sequence contains a back page.
 */
using System.Windows;
using WixInstallBAControls;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for RepairSelectionUserControl.xaml
    /// </summary>
    public partial class RepairSelectionUserControl : UserControlBase
    {
        public RepairSelectionUserControl()
        {
            InitializeComponent();
        }

        #region Fluent Methods

        /// <summary>
        /// Runs on both show and hide, and after each call exactly one of the two buttons is
        /// visible: Back when a back page exists, otherwise Cancel.
        /// </summary>
        void RepairSelectionPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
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
