/*
 * Shows the finish page once the setup view model reports InstallState.Installed. As on the error
 * page, DataContextChanged binds a registered dependency property to the context's InstallState.
 * Its callback marks failed features, chooses which finish buttons to show from the restart
 * requirement and the post-install application, then switches the view to the finish page. Every
 * button handler ends in the base close handler. One first allows a restart by setting an engine
 * variable; another first starts the configured application if its file exists.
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
    // Class : - FinishUserControl
    // ---------------------------------------------------------------
    // Summary :
    //    FinishUserControl Class
    // ---------------------------------------------------------------
    // Inheritance Relationship
    // ---------------------------------------------------------------
    //  FinishUserControl -> *
    // ---------------------------------------------------------------
    public partial class FinishUserControl : EndUserControlBase
    {
        #region Constructors

        // ---------------------------------------------------------------
        //  Constructor :
        // ---------------------------------------------------------------
        // Parameters  :
        //  None
        // Returns     :
        //  Object of class FinishUserControl
        // ---------------------------------------------------------------
        public FinishUserControl()
        {
            this.InitializeComponent();
        }
        #endregion

        #region DependencyProperty FinishUserControlProperty

        // ---------------------------------------------------------------
        // DependencyProperty: FinishUserControlProperty
        // ---------------------------------------------------------------
        // Summary:
        //  - converts InstallState to WixInstallBA.InstallState
        //  - first if DependencyProperty will changed then
        //               IsFinishOccuredCallBack will called
        // ---------------------------------------------------------------
        public static readonly DependencyProperty FinishUserControlProperty = DependencyProperty.Register("InstallState", typeof(InstallState), typeof(FinishUserControl), new PropertyMetadata(InstallState.NotPresent, new PropertyChangedCallback(FinishUserControl.IsFinishOccuredCallBack)));
        #endregion

        #region Methods (private)

        private void FinishPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The binding is recreated on each data context change so the callback follows the
            // current view model. The property defaults to NotPresent, and only a change of the
            // bound value raises IsFinishOccuredCallBack.
            Binding binding = new Binding
            {
                Path = new PropertyPath("InstallState"),
                Source = this.DataContext
            };
            this.SetBinding(FinishUserControlProperty, binding);
        }

        public void ButtonClick_CloseApplicationRestart(object sender, RoutedEventArgs e)
        {
            // The variable is set before the close call, so it is already in the engine when the
            // close runs.
            WixInstallBA.SetupModel.Engine.SetVariableString("BeRestartAllowedAtCompletion", "1", false);
            base.ButtonClick_CloseApplication(sender, e);
        }

        protected override void ButtonClick_CloseApplication(object sender, RoutedEventArgs e)
        {
            // This override only forwards to the base close handler.
            base.ButtonClick_CloseApplication(sender, e);
        }

        protected void ButtonClick_CloseApplicationLaunchPostInstallApplication(object sender, RoutedEventArgs e)
        {
            string appToLaunchAfterInstallation = WixInstallBA.SetupViewModel.ApplicationToLaunchAfterInstallation;
            // The arguments come from an engine variable read with SafeStringVariable, while the
            // executable path comes from the view model.
            string appToLaunchAfterInstallationArgs = WixInstallBA.SetupModel.SafeStringVariable("BeApplicationToLaunchAfterInstallationArgs");

            // An empty path skips the launch without logging, and a missing file is only logged;
            // either way the close below still runs.
            if (!string.IsNullOrEmpty(appToLaunchAfterInstallation))
            {
                if (File.Exists(appToLaunchAfterInstallation))
                {
                    WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Launching application " + appToLaunchAfterInstallation + " " + appToLaunchAfterInstallationArgs);
                    Process.Start(appToLaunchAfterInstallation, appToLaunchAfterInstallationArgs);
                }
                else
                {
                    WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Cannot find application " + appToLaunchAfterInstallation);
                }
            }
            base.ButtonClick_CloseApplication(sender, e);
        }

        private void HyperLinkZipAllLogFiles_Click(object sender, RoutedEventArgs e)
        {
            SetupViewModel SetupVM = this.DataContext as SetupViewModel;
            if (SetupVM is null)
            {
                return;
            }

            // Opens Explorer with the zip archive selected. Nothing happens when the file is
            // missing or the data context is not a SetupViewModel.
            if (File.Exists(SetupVM.ZipPathAllLogFiles))
            {
                // Start Explorer
                string param = "/Select, " + SetupVM.ZipPathAllLogFiles;
                ProcessStartInfo startInfo = new ProcessStartInfo("Explorer.exe", param);

                Process.Start(startInfo);
            }
        }

        private static void IsFinishOccuredCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FinishUserControl FinishUserControlObject = d as FinishUserControl;
            if (FinishUserControlObject is null || WixInstallBA.SetupView is null)
            {
                return;
            }

            SetupViewModel SetupVM = FinishUserControlObject.DataContext as SetupViewModel;
            if (SetupVM is null)
            {
                return;
            }

            // Every other state leaves the page and its buttons untouched.
            if (SetupVM.InstallState == InstallState.Installed)
            {
                SetupVM.IsCancelEnabled = false;
                foreach (FeatureViewModel fvm in SetupVM.FlatenedFeatureList)
                {
                    // A feature in Failure, Incomplete or Unknown stays listed and sets
                    // InstallFailedForAFeature; every other feature's status entry is collapsed.
                    // The flag is only ever set to true here, never cleared.
                    if (fvm.InstallState.Equals(InstallState.Failure) ||
                        fvm.InstallState.Equals(InstallState.Incomplete) ||
                        fvm.InstallState.Equals(InstallState.Unknown))
                    {
                        SetupVM.InstallFailedForAFeature = true;
                    }
                    else
                    {
                        // The view model property holds the visibility as a string, so the enum
                        // value is converted with ToString.
                        fvm.VisibilityOnInstallStatus = Visibility.Collapsed.ToString();
                    }
                }

                // the buttons by outcome: restart now/later when a restart is required, Open with an application to launch
                FinishUserControlObject.WarningNonVitalFailedlistHeader.Visibility = SetupVM.InstallFailedForAFeature ? Visibility.Visible : Visibility.Collapsed;
                // Example: with RestartRequired true, Restart now and Restart later are shown and
                // Finish and Open are hidden. With RestartRequired false, Finish is shown, plus
                // Open only when the application file exists.
                FinishUserControlObject.FinishRestartNowButton.Visibility = SetupVM.RestartRequired ? Visibility.Visible : Visibility.Collapsed;
                FinishUserControlObject.FinishRestartLaterButton.Visibility = FinishUserControlObject.FinishRestartNowButton.Visibility;
                FinishUserControlObject.FinishButton.Visibility = SetupVM.RestartRequired ? Visibility.Collapsed : Visibility.Visible;
                FinishUserControlObject.FinishButtonApplicationOpen.Visibility = !SetupVM.RestartRequired && File.Exists(SetupVM.ApplicationToLaunchAfterInstallation) ? Visibility.Visible : Visibility.Collapsed;

                // Navigation happens after the buttons are set, so the page appears with its final
                // button layout.
                WixInstallBA.SetupView.ButtonClick_PageChange_Modal(sender: null, e: null, m_UserControlElement: FinishUserControlObject.FinishPage, setDefaults: true);
                SetupVM.IsCloseButtonEnabled = true;
            }
        }

        #endregion
    }
}
