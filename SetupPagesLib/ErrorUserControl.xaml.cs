/*
 * Shows the error page when the setup view model reports a failed install. DataContextChanged
 * binds a registered dependency property, named InstallState with a NotPresent default, to the
 * data context's InstallState. Each change of that value then runs IsErrorOccuredCallBack, which
 * on failure points the error-report link at the log file, switches the view to the error page and
 * enables closing. The same callback shows or hides a requirement notice depending on the model's
 * Result. The click handlers open the links' targets or reveal the zipped log archive in Explorer.
 */
namespace SetupPagesLib
{
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Data;
    using WixInstallBA;
    using WixInstallBAControls;
    using WixToolset.BootstrapperApplicationApi;

    // ---------------------------------------------------------------
    // Class : - ErrorUserControl
    // ---------------------------------------------------------------
    // Summary :
    //    ErrorUserControl Class
    // ---------------------------------------------------------------
    // Inheritance Relationship
    // ---------------------------------------------------------------
    //  ErrorUserControl -> *
    // ---------------------------------------------------------------
    public partial class ErrorUserControl : EndUserControlBase
    {
        #region Constructors

        // ---------------------------------------------------------------
        //  Constructor :
        // ---------------------------------------------------------------
        // Parameters  :
        //  None
        // Returns     :
        //  Object of class ErrorUserControl
        // ---------------------------------------------------------------
        public ErrorUserControl()
        {
            this.InitializeComponent();
        }
        #endregion

        #region DependencyProperty ErrorUserControlProperty

        // ---------------------------------------------------------------
        // DependencyProperty: ErrorUserControlProperty
        // ---------------------------------------------------------------
        // Summary:
        //  - converts InstallState to WixInstallBA.InstallState
        //  - first if DependencyProperty will changed then
        //               IsErrorOccuredCallBack will called
        // ---------------------------------------------------------------
        public static readonly DependencyProperty ErrorUserControlProperty = DependencyProperty.Register("InstallState", typeof(InstallState), typeof(ErrorUserControl), new PropertyMetadata(InstallState.NotPresent, new PropertyChangedCallback(ErrorUserControl.IsErrorOccuredCallBack)));
        #endregion

        #region Methods (private)

        private void ErrorPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The binding is rebuilt on each data context change so it follows the new context's
            // InstallState. Because the property defaults to NotPresent, the callback runs only
            // when the bound value differs from it.
            Binding binding = new Binding
            {
                Path = new PropertyPath("InstallState"),
                Source = this.DataContext
            };
            this.SetBinding(ErrorUserControlProperty, binding);
        }

        // ---------------------------------------------------------------
        //  Method : - IsErrorOccuredCallBack(…)
        // ---------------------------------------------------------------
        // Summary :
        //  show the error page on failure and the requirement link
        //  if a requirement is missing
        // ---------------------------------------------------------------
        // Parameters :
        //   d           : changed object definition
        //   e           : changedevent definition
        // Returns :
        //  No return value
        // ---------------------------------------------------------------
        private static void IsErrorOccuredCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ErrorUserControl ErrorUserControlObject = d as ErrorUserControl;
            if (ErrorUserControlObject is null || WixInstallBA.SetupView is null)
            {
                return;
            }

            // Reads InstallState from the view model itself rather than from e.NewValue.
            SetupViewModel SetupVM = ErrorUserControlObject.DataContext as SetupViewModel;
            if (SetupVM is null)
            {
                return;
            }

            if (SetupVM.InstallState == InstallState.Failure)
            {
                SetupVM.IsCancelEnabled = false;
                // The error-report link targets the log file path, which
                // HyperLinkErrorReport_Click later passes to Process.Start.
                ErrorUserControlObject.HyperLinkErrorReportLink.NavigateUri = new System.Uri(WixInstallBA.SetupModel.LogFilePath);
                WixInstallBA.SetupView.ButtonClick_PageChange_Modal(sender: null, e: null, m_UserControlElement: ErrorUserControlObject.ErrorPage, setDefaults: true);
                SetupVM.IsCloseButtonEnabled = true;
            }
            // This part runs on every InstallState change, not only on failure, so the requirement
            // notice is refreshed each time.
            WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format("ErrorPage Code: {0}", WixInstallBA.SetupModel.Result));
            // Only a Result of -2 shows the requirement notice with its link; any other value
            // collapses it.
            if (WixInstallBA.SetupModel.Result == -2)
            {
                ErrorUserControlObject.KbReqUrl.NavigateUri = new System.Uri(WixInstallBA.SetupModel.KbRequirementUrl);
                ErrorUserControlObject.KbTblock.Visibility = Visibility.Visible;
                // UpdateLayout forces an immediate layout pass so the visibility change takes
                // effect at once.
                ErrorUserControlObject.UpdateLayout();
            }
            else
            {
                ErrorUserControlObject.KbTblock.Visibility = Visibility.Collapsed;
                ErrorUserControlObject.UpdateLayout();
            }
        }

        private void HyperLinkErrorReport_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the link's URI string is empty; otherwise that string goes
            // straight to Process.Start.
            if (string.IsNullOrEmpty(this.HyperLinkErrorReportLink.NavigateUri.ToString()))
            {
                return;
            }

            Process.Start(this.HyperLinkErrorReportLink.NavigateUri.ToString());
        }

        private void KbReqUrl_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same guard and launch as the error-report link, here for the requirement
            // URL set in IsErrorOccuredCallBack.
            if (string.IsNullOrEmpty(this.KbReqUrl.NavigateUri.ToString()))
            {
                return;
            }

            Process.Start(this.KbReqUrl.NavigateUri.ToString());
        }

        private void HyperLinkZipAllLogFiles_Click(object sender, RoutedEventArgs e)
        {
            SetupViewModel SetupVM = this.DataContext as SetupViewModel;
            if (SetupVM is null)
            {
                return;
            }

            // The /Select switch makes Explorer open the archive's folder with the archive
            // highlighted. Nothing happens when the archive is missing or the data context is not
            // a SetupViewModel.
            if (File.Exists(SetupVM.ZipPathAllLogFiles))
            {
                // Start Explorer
                string param = "/Select, " + SetupVM.ZipPathAllLogFiles;
                ProcessStartInfo startInfo = new ProcessStartInfo("Explorer.exe", param);

                Process.Start(startInfo);
            }
        }

        #endregion
    }
}
