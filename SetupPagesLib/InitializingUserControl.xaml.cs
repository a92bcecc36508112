/*
 * Code-behind for the initializing page; the constructor only builds the XAML-defined content and
 * adds no behavior of its own to UserControlBase.
 */
namespace SetupPagesLib
{
    using System.Windows;
    using System.Windows.Controls;
    using WixInstallBAControls;

    // ---------------------------------------------------------------
    // Class : - InitializingUserControl
    // ---------------------------------------------------------------
    // Summary :
    //    InitializingUserControl Class
    // ---------------------------------------------------------------
    // Inheritance Relationship
    // ---------------------------------------------------------------
    //  *
    // ---------------------------------------------------------------
    public partial class InitializingUserControl : UserControlBase
    {
        #region Constructors

        // ---------------------------------------------------------------
        //  Constructor :
        // ---------------------------------------------------------------
        // Parameters  :
        //  None
        // Returns     :
        //  Object of class InitializingUserControl
        // ---------------------------------------------------------------
        public InitializingUserControl()
        {
            // InitializeComponent loads the compiled XAML and connects its named elements; without
            // it the page would be empty.
            this.InitializeComponent();
        }
        #endregion
    }
}
