/*
 * Sets a flag for the UI when the external-payload resolver reports that the proxy needs
 * credentials. It then blocks the reporting thread until credentials are accepted or setup is
 * cancelled.
 */
namespace SetupPagesLib
{
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using WixInstallBA;
    using WixInstallBAControls;

    public class ProxyAuthenticationViewModel : SetupNotifyPropertyChanged
    {
        private bool _isProxyAuthenticationNeeded;

        public bool IsProxyAuthenticationNeeded
        {
            get
            {
                return _isProxyAuthenticationNeeded;
            }

            set
            {
                _isProxyAuthenticationNeeded = value;
            }
        }

        public ProxyAuthenticationViewModel()
        {
            WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard, "Register callback=ProxyPage");
            // Subscribing in the constructor means each instance adds its own handler to the
            // shared ResolveExternalPayload.Instance event.
            ResolveExternalPayload.Instance.ProxyAuthenticationNeeded += ProxyAuthenticationNeededCallBack;
        }

        private void ProxyAuthenticationNeededCallBack(object sender, System.EventArgs e)
        {
            // Once the flag is set, a later request returns at once without raising a change or
            // waiting.
            if (IsProxyAuthenticationNeeded)
            {
                return;
            }

            _isProxyAuthenticationNeeded = true;
            OnPropertyChanged(nameof(IsProxyAuthenticationNeeded));

            // the apply goes on once the proxy page's credentials work, or the user cancels
            WaitHandle.WaitAny(new WaitHandle[] { CredentialsAccepted, WixInstallBA.SetupModel.CancelledEvent });
        }

        /// <summary>
        /// Because this is an AutoResetEvent, one Set releases a single waiting thread and then
        /// resets itself.
        /// </summary>
        public static AutoResetEvent CredentialsAccepted = new AutoResetEvent(false);
    }
}
