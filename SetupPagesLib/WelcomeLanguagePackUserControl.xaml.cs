/*
 * Code-behind for the language pack welcome page: the constructor loads the markup, and the
 * visibility handler picks which of the Cancel and Back buttons to show.
 */
namespace SetupPagesLib
{
    using System.Windows;
    using System.Windows.Controls;
    using WixInstallBA;

    public partial class WelcomeLanguagePackUserControl : WixInstallBAControls.UserControlBase
    {
        #region Constructors

        // ---------------------------------------------------------------
        //  Constructor :
        // ---------------------------------------------------------------
        // Parameters  :
        //  None
        // Returns     :
        //  Object of class WelcomeLanguagePackUserControl
        // ---------------------------------------------------------------
        public WelcomeLanguagePackUserControl()
        {
            // Loads the XAML layout and its named elements, including CancelButton and BackButton.
            this.InitializeComponent();
        }
        #endregion

        #region Methods (private)
        // ---------------------------------------------------------------
        //  Method : - WelcomeLanguagePackPage_IsVisibleChanged(…)
        // ---------------------------------------------------------------
        // Summary :
        //  hide/show buttons if current page is visible or not
        // ---------------------------------------------------------------
        // Parameters :
        //   sender      : sender object definition
        //   e           : changedevent definition
        // Returns :
        //  No return value
        // ---------------------------------------------------------------
        private void WelcomeLanguagePackPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs each time the page is shown or hidden. When the UI sequence has no back page,
            // Cancel is shown and Back is collapsed; otherwise the reverse, so exactly one of the
            // two is visible.
            if (!WixInstallBA.SetupView.IsUISequenceContainsBackPage)
            {
                this.CancelButton.Visibility = Visibility.Visible;
                this.BackButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.CancelButton.Visibility = Visibility.Collapsed;
                this.BackButton.Visibility = Visibility.Visible;
            }
        }
        #endregion
    }
}
