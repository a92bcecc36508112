/*
 * Holds the installer's progress while the cancel page is on screen. The constructor subscribes
 * three engine callbacks to the shared bootstrapper application: overall progress, execute
 * progress and MSI messages. Each of them calls WaitForCancelPageSelection, which blocks the
 * calling callback on a static ManualResetEvent while the page is visible.
 * CancelPage_IsVisibleChanged drives that event: showing the page resets it so the next callback
 * blocks, and hiding the page sets it so every blocked callback resumes. The same handler turns
 * the view model's cancel flag off while the page is shown and back on when it is hidden, except
 * after a failed install.
 */
namespace SetupPagesLib
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using WixInstallBA;
    using WixInstallBAControls;
    using WixToolset.BootstrapperApplicationApi;

    // ---------------------------------------------------------------
    // Class : - CancelUserControl
    // ---------------------------------------------------------------
    // Summary :
    //    CancelUserControl Class
    // ---------------------------------------------------------------
    // Inheritance Relationship
    // ---------------------------------------------------------------
    //  UserControlBase -> CancelUserControl
    // ---------------------------------------------------------------
    public partial class CancelUserControl : UserControlBase
    {
        #region Members

        // ---------------------------------------------------------
        // Member  : - s_resetCancelHoldProgressEvent
        // ---------------------------------------------------------
        // Summary :
        //      class member of ManualResetEvent class
        // ---------------------------------------------------------

        private static readonly ManualResetEvent s_resetCancelHoldProgressEvent = new ManualResetEvent(true);

        #endregion

        #region Events (private)

        // ---------------------------------------------------------------
        //  Method : - BootstrapperApplication_Progress(…)
        // ---------------------------------------------------------------
        // Summary :
        //  hold the progress while the cancel page is shown.
        // ---------------------------------------------------------------
        // Parameters :
        //   sender      : sender object definition
        //   e           : progressevent definition
        // Returns :
        //  No return value
        // ---------------------------------------------------------------
        private void BootstrapperApplication_Progress(object sender, ProgressEventArgs e)
        {
            this.WaitForCancelPageSelection();
        }

        /// <summary>
        /// Applies the same hold as the Progress handler, so the engine's MSI message callback does
        /// not return while the cancel page is shown.
        /// </summary>
        private void BootstrapperApplication_ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            this.WaitForCancelPageSelection();
        }

        private void BootstrapperApplication_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            this.WaitForCancelPageSelection();
        }

        #endregion

        #region Constructors

        // ---------------------------------------------------------------
        //  Constructor :
        // ---------------------------------------------------------------
        // Parameters  :
        //  None
        // Returns     :
        //  Object of class CancelUserControl
        // ---------------------------------------------------------------
        public CancelUserControl()
        {
            this.InitializeComponent();

            // These handlers attach to the shared bootstrapper application, so they fire for the
            // whole run and not only while this page is displayed; the visibility check in
            // WaitForCancelPageSelection is what limits the hold.
            WixInstallBA.SetupModel.BootstrapperApplication.Progress += this.BootstrapperApplication_Progress;
            WixInstallBA.SetupModel.BootstrapperApplication.ExecuteProgress += this.BootstrapperApplication_ExecuteProgress;
            WixInstallBA.SetupModel.BootstrapperApplication.ExecuteMsiMessage += this.BootstrapperApplication_ExecuteMsiMessage;
        }
        #endregion

        #region Methods (private)

        // ---------------------------------------------------------------
        //  Method : - CancelPage_IsVisibleChanged(…)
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
        private void CancelPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if ((bool)e.NewValue)
                {
                    WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Set WaitCancelStart for User to select Cancel Option");
                    // The event is static and starts signaled, so callbacks pass freely until a
                    // cancel page is first shown; resetting it makes every later WaitOne call
                    // block until the page is hidden and the event is set again.
                    CancelUserControl.s_resetCancelHoldProgressEvent.Reset();
                    WixInstallBA.SetupViewModel.IsCancelEnabled = false;
                }
                else
                {
                    WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Set WaitCancelComplete for User to select Cancel Option");
                    // Setting the event releases every callback currently waiting in
                    // WaitForCancelPageSelection and lets later ones pass straight through.
                    CancelUserControl.s_resetCancelHoldProgressEvent.Set();
                    WixInstallBA.SetupViewModel.IsCancelEnabled = true;
                }
                // This check runs after both branches, so a failed install keeps cancel disabled
                // even when the page is hidden.
                if (WixInstallBA.SetupViewModel.InstallState == InstallState.Failure)
                {
                    WixInstallBA.SetupViewModel.IsCancelEnabled = false;
                }
            }
            catch
            {
                // On any exception the event is set, so engine callbacks are not left blocked by a
                // half-finished visibility change.
                CancelUserControl.s_resetCancelHoldProgressEvent.Set();
            }
        }

        /// <summary>
        /// Called from the engine callbacks. It reads the page's visibility through
        /// Dispatcher.Invoke because the control's properties belong to its UI thread. If the page
        /// is visible, it waits on the shared event and then logs how many milliseconds it waited;
        /// otherwise it returns at once without logging.
        /// </summary>
        private void WaitForCancelPageSelection()
        {
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Reset();

            if (stopWatch.IsRunning)
            {
                stopWatch.Stop();
            }

            if (this.Dispatcher.Invoke(() => this.CancelPage.Visibility) == Visibility.Visible)
            {
                stopWatch.Start();

                WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "WaitCancelStarted");
                // This wait has no timeout; only a Set from the visibility handler or from its
                // catch block releases it.
                CancelUserControl.s_resetCancelHoldProgressEvent.WaitOne();
            }

            if (stopWatch.IsRunning)
            {
                stopWatch.Stop();
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format("WaitCancelCompleted : {0}", stopWatch.ElapsedMilliseconds));
            }
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // Hands the click to the view's modal-back page change with true; if that hides this
            // page, the visibility handler sets the event and the waiting callbacks continue.
            WixInstallBA.SetupView.ButtonClick_PageChange_ModalBack(sender, e, true);
        }

        #endregion
    }
}
