/*
 * Shows a modal page that collects proxy credentials when a view model reports that proxy
 * authentication is needed, and retries the connection with them. The constructor binds a
 * dependency property to the view model's IsProxyAuthenticationNeeded, so a change to true runs
 * the static callback. The callback waits until the progress page is current and then opens this
 * page as a modal. The retry button passes the typed user name and password to
 * ResolveExternalPayload, and once that reports internet access it signals CredentialsAccepted and
 * closes the modal.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WixInstallBA;
using WixInstallBAControls;
using WixToolset.BootstrapperApplicationApi;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for ProxyUserControl.xaml
    /// </summary>
    public partial class ProxyUserControl : UserControlBase
    {
        /// <summary>
        /// Typed as object so any bound value reaches the callback, which acts only on a boxed
        /// true.
        /// </summary>
        public static readonly DependencyProperty ProxySettingsNeededProperty =
            DependencyProperty.Register("IsProxyAuthenticationViewModelProperty", typeof(object), typeof(ProxyUserControl), new PropertyMetadata(null, new PropertyChangedCallback(IsProxyAuthenticationViewModelChangedCallBack)));

        private ProxyAuthenticationViewModel _proxyAuthenticationViewModel;

        public ProxyUserControl()
        {
            InitializeComponent();
            // One view model instance feeds both input panels and the binding below, so they share
            // the same state.
            _proxyAuthenticationViewModel = new ProxyAuthenticationViewModel();
            UserNameStackPanel.DataContext = _proxyAuthenticationViewModel;
            PasswordStackPanel.DataContext = _proxyAuthenticationViewModel;
            // Ties the callback to IsProxyAuthenticationNeeded on this particular view model
            // instance.
            SetBinding(ProxySettingsNeededProperty, new Binding { Path = new PropertyPath("IsProxyAuthenticationNeeded"), Source = _proxyAuthenticationViewModel });
        }

        /// <summary>
        /// ButtonClick Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonClick_RetryConnection(object sender, RoutedEventArgs e)
        {
            try
            {
                // Credentials are read at click time; if the call returns without internet access,
                // nothing changes and the user can click again.
                ResolveExternalPayload.Instance.TryBuddiConnection(new NetworkCredential(UserNameTextBox.Text, PasswordBox.Password));
                if (ResolveExternalPayload.Instance.IsInternet)
                {
                    ProxyAuthenticationViewModel.CredentialsAccepted.Set();
                    WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_ModalBack(sender, e, false);
                }
            }
            catch
            {
                // show credentials try again
                PasswordBox.Password = string.Empty;
                // Only an exception reveals the retry hint, so a failed attempt that throws
                // nothing leaves it hidden.
                CredentialsTryAgain.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// To read and write the depedency property
        /// </summary>
        public object IsProxyAuthenticationViewModelProperty
        {
            get { return GetValue(ProxySettingsNeededProperty); }
            set { SetValue(ProxySettingsNeededProperty, value); }
        }

        /// <summary>
        /// Call Back Method To Display ProxySettingsPage
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void IsProxyAuthenticationViewModelChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // only a proxy that needs credentials shows the page (not the first binding's false)
            if (!(e.NewValue is bool isProxyAuthenticationNeeded) || !isProxyAuthenticationNeeded)
            {
                return;
            }

            // Logged before the view is checked, so it appears even when the page cannot be shown.
            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Display Page=ProxyPage");
            if (WixInstallBA.WixInstallBA.SetupView != null && d is ProxyUserControl proxySettingsPage)
            {
                // Wait for Complete Thread to Invoke the Modal Page
                CheckAndWaitForProgressPageAsLastPage();
                // Runs after the wait returned, because the progress page is current, the wait ran
                // out, or a page was null.
                WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_Modal(null, null, proxySettingsPage.ProxyPage, true);
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Display called Page=ProxyPage");
            }
            else
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Cannot Display Page=ProxySettingsPage");
            }
        }

        /// <summary>
        /// Wait Only for Progress Page to Show the Modal Page
        /// </summary>
        private static void CheckAndWaitForProgressPageAsLastPage()
        {
            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Wait for CheckAndWaitForProgressPageAsLastPage");
            // Bounds the loop at 5000 passes, each sleeping at least 1 ms, so giving up takes at
            // least about five seconds.
            var maxWait = 5000u;
            var counter = 0u;
            while (true)
            {
                counter = counter + 1;
                // Returns without the completion log when either page is missing, so the modal
                // opens without waiting.
                if (WixInstallBA.WixInstallBA.SetupView.ProgressPage == null || WixInstallBA.WixInstallBA.SetupView.CurrentPage == null)
                {
                    return;
                }

                // Pages are compared by Name, and the loop ends when they match or on the 5001st
                // pass, when counter exceeds 5000.
                if (WixInstallBA.WixInstallBA.SetupView.CurrentPage.Name == WixInstallBA.WixInstallBA.SetupView.ProgressPage.Name || counter > maxWait)
                {
                    break;

                }
                System.Threading.Thread.Sleep(1);
            }
            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Wait Completed for CheckAndWaitForProgressPageAsLastPage");

        }
    }
}
