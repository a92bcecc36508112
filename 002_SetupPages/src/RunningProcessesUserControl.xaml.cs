using System;
using System.Windows;
using WixInstallBAControls;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for RunningProcessesUserControl.xaml
    /// </summary>
    public partial class RunningProcessesUserControl : UserControlBase
    {
        public RunningProcessesUserControl()
        {
            InitializeComponent();
        }

        #region Properties

        dynamic ViewModel
        {
            get
            {
                if (this.Tag?.GetType().FullName != typeof(RunningAppsViewModel).FullName)
                {
                    return null;
                }

                return this.Tag;
            }
        }

        #endregion

        #region Button Click Events

        void ButtonClick_Retry(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.ReScan();

                if (ViewModel.Applications.Count == 0)
                {
                    ViewModel.Complete();
                    ButtonClick_PageChange_ModalBack(this, null, false);
                }
            }
        }

        void ButtonClick_Cancel(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.Cancel();
            }

            ButtonClick_CancelApplication(sender, e);
        }

        #endregion

        #region Fluent Method

        public static void ShowRunningApps(RunningAppsViewModel runningApps)
        {
            var dispatcher = WixInstallBA.WixInstallBA.WixInstallBADispatcher;

            if (dispatcher == null)
            {
                return;
            }

            dispatcher.BeginInvoke(new Action(() =>
            {
                var runningAppsPage = WixInstallBA.WixInstallBA.SetupView?.GetPageByName("RunningProcessesPage");
                if (runningAppsPage == null)
                {
                    return;
                }
                if (!(runningAppsPage.Parent is System.Windows.Controls.UserControl control))
                {
                    return;
                }

                control.Tag = runningApps;
                if (control.FindName("ApplicationsListBox") is System.Windows.Controls.ItemsControl applicationsListBox)
                {
                    applicationsListBox.DataContext = runningApps;
                }

                WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_Modal(control, null, runningAppsPage, true);
            }));
        }

        #endregion
    }
}
