using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WixInstallBA;
using WixInstallBAControls;
using WixToolset.BootstrapperApplicationApi;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for WarningUserControl.xaml
    /// </summary>
    public partial class WarningUserControl : UserControlBase
    {
        // Backing property
        private static readonly ManualResetEvent s_resetWarningHoldProgressEvent = new ManualResetEvent(true);
        private Grid _parentPage;

        /// <summary>
        /// Registered under the name "WarningViewModel" to match its binding path. Its callback
        /// opens the warning page when a model arrives whose result is still pending.
        /// </summary>
        public static readonly DependencyProperty WarningUserControlProperty =
            DependencyProperty.Register("WarningViewModel", typeof(WarningViewModel), typeof(WarningUserControl), new PropertyMetadata(null, new PropertyChangedCallback(IsWarningViewModelSetCallBack)));

        /// <summary>
        /// The default of true means "pending", so the close callback does nothing until the bound
        /// value turns false.
        /// </summary>
        public static readonly DependencyProperty WarningUserControlResultProperty = DependencyProperty.Register(
            "ResultIsPending", typeof(bool), typeof(WarningUserControl), new PropertyMetadata(true, new PropertyChangedCallback(IsResultValueChanged)));

        /// <summary>
        /// Plan - Progress Event Trigger
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BootstrapperApplication_Progress(object sender, WixToolset.BootstrapperApplicationApi.ProgressEventArgs e)
        {
            // Progress, ExecuteProgress and ExecuteMsiMessage arrive on engine threads. Each one
            // blocks here while the warning page is visible, which holds the engine until the user
            // answers.
            WaitForWarningPageSelection();
        }

        /// <summary>
        /// Apply Warning - ExecuteMsiMessage
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BootstrapperApplication_ExecuteMsiMessage(object sender, WixToolset.BootstrapperApplicationApi.ExecuteMsiMessageEventArgs e)
        {
            WaitForWarningPageSelection();
        }

        /// <summary>
        /// Apply Warning - ExecuteProgress
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BootstrapperApplication_ExecuteProgress(object sender, WixToolset.BootstrapperApplicationApi.ExecuteProgressEventArgs e)
        {
            WaitForWarningPageSelection();
        }

        /// <summary>
        ///  Warning UserControl
        /// </summary>
        public WarningUserControl()
        {
            InitializeComponent();

            // These subscriptions are made per instance and are never removed. Every instance
            // waits on the same static event.
            WixInstallBA.WixInstallBA.SetupModel.BootstrapperApplication.Progress += (sender, e) => BootstrapperApplication_Progress(sender, e);
            WixInstallBA.WixInstallBA.SetupModel.BootstrapperApplication.ExecuteProgress += (sender, e) => BootstrapperApplication_ExecuteProgress(sender, e);
            WixInstallBA.WixInstallBA.SetupModel.BootstrapperApplication.ExecuteMsiMessage += (sender, e) => BootstrapperApplication_ExecuteMsiMessage(sender, e);
        }

        /// <summary>
        /// Set the WarningViewModel when data context changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WarningPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The whole data context is the source here. When that context is not a
            // SetupViewModel, ResultIsPending stays unbound and keeps its default of pending.
            SetBinding(WarningUserControlProperty, new Binding { Path = new PropertyPath("WarningViewModel"), Source = DataContext });
            var setupViewModel = DataContext as SetupViewModel;
            if (setupViewModel == null)
            {
                return;
            }
            SetBinding(WarningUserControlResultProperty, new Binding { Path = new PropertyPath("ResultIsPending"), Source = setupViewModel.WarningViewModel });
        }

        /// <summary>
        /// If used cross the warning than condition satisfied. Just Continue the thread....
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WarningPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Showing the page resets the event so engine callbacks block. Hiding the page sets it
            // again. Any exception sets it as well, so a failed log call does not leave engine
            // threads waiting.
            try
            {
                if ((bool)e.NewValue)
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Set WaitWarningStart for User to select Warning Option");
                    s_resetWarningHoldProgressEvent.Reset();
                }
                else
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Set WaitWarningComplete for User to select Warning Option");
                    s_resetWarningHoldProgressEvent.Set();
                }
            }
            catch
            {
                // any error reset
                s_resetWarningHoldProgressEvent.Set();
            }

        }

        /// <summary>
        /// ButtonClick Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonClick_WarningPage_Done(object sender, RoutedEventArgs e)
        {
            // Only a visible page navigates back. A click that arrives after the page has closed
            // is ignored.
            if (WarningPage.IsVisible)
            {
                WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_ModalBack(sender, e, false);
            }
        }

        /// <summary>
        /// Call Back Method To Display WarningPage
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void IsWarningViewModelSetCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Don't Show if model result value is pending
            if (!(e.NewValue is WarningViewModel newValue) || !newValue.ResultIsPending)
            {
                // The page opens only for a non-null model whose result is still pending.
                return;
            }

            // validate display before calling  WarningViewModel
            if (WixInstallBA.WixInstallBA.SetupModel.Display != WixToolset.BootstrapperApplicationApi.Display.Full)
            {
                // Only a Full display opens the page. At any other display level the page is not
                // shown, so WaitForWarningPageSelection never blocks.
                return;
            }

            if (d is WarningUserControl warningUserControl)
            {
                // Keeps the page that was current before the modal is shown.
                warningUserControl._parentPage = WixInstallBA.WixInstallBA.SetupView.CurrentPage;
                WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_Modal(warningUserControl, new RoutedEventArgs(), warningUserControl.WarningPage, true);
            }
        }

        /// <summary>
        /// Call Back Method To Close WarningPage once the result is available
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void IsResultValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Don't Show if model result value is pending
            if ((bool)(e.NewValue ?? true))
            {
                // A null value counts as pending. Only false closes the page.
                return;
            }

            // validate display before calling  WarningViewModel
            if (WixInstallBA.WixInstallBA.SetupModel.Display != WixToolset.BootstrapperApplicationApi.Display.Full)
            {
                return;
            }

            // Close Warning User control Once Result found
            if (d is WarningUserControl warningUserControl && warningUserControl.IsVisible)
            {

                // When the result arrives, the page closes through the same call the Done button
                // uses.
                WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_ModalBack(warningUserControl, new RoutedEventArgs(), false);
            }
        }

        /// <summary>
        /// Method to wait until the selection is completed for warning control
        /// </summary>
        private void WaitForWarningPageSelection()
        {
            // Wait Until Warning Page Is Settled
            var watch = new Stopwatch();
            watch.Reset();
            if (watch.IsRunning)
            {
                watch.Stop();
            }

            // This runs on an engine thread, so visibility is read through the dispatcher. Invoke
            // blocks until the UI thread answers.
            if (Dispatcher.Invoke(() => WarningPage.Visibility) == Visibility.Visible)
            {
                watch.Start();
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "WaitWarningStarted");
                // The static event starts signalled, so this returns at once unless the page has
                // reset it. Once reset, the wait has no timeout and lasts until the page is
                // hidden.
                s_resetWarningHoldProgressEvent.WaitOne();
            }

            // The stopwatch runs only when a wait happened, so only real waits are logged with
            // their duration.
            if (watch.IsRunning)
            {
                watch.Stop();
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, $"WaitWarningCompleted : {watch.ElapsedMilliseconds}ms");
            }
        }
    }
}
