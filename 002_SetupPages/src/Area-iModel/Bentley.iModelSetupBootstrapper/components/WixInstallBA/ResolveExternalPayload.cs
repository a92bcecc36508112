// ---------------------------------------------------------------
// Class : - ResolveExternalPayload
// ---------------------------------------------------------------
// Summary :
//    Connection check against the service the bundle variable
//    BeBuddiUrl names: a proxy that asks for credentials raises
//    ProxyAuthenticationNeeded (the proxy page shows)
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using System;
    using System.Net;
    using WixToolset.BootstrapperApplicationApi;

    public class ResolveExternalPayload
    {
        public static ResolveExternalPayload Instance { get; } = new ResolveExternalPayload();

        public event EventHandler ProxyAuthenticationNeeded;

        public bool IsInternet { get; private set; }

        // ---------------------------------------------------------------
        //  Method : - TryBuddiConnection(…)
        // ---------------------------------------------------------------
        // Summary :
        //  connects again through the proxy with the credentials;
        //  throws when that fails
        // ---------------------------------------------------------------
        public void TryBuddiConnection(NetworkCredential credential)
        {
            this.Connect(credential);
        }

        internal void CheckConnection()
        {
            try
            {
                this.Connect(null);
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                this.ProxyAuthenticationNeeded?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "No connection to the service: " + ex.Message);
            }
        }

        private void Connect(NetworkCredential credential)
        {
            this.IsInternet = false;
            string url = WixInstallBA.SetupModel.SafeStringVariable("BeBuddiUrl");
            if (url.Length == 0)
            {
                return;
            }
            WebRequest request = WebRequest.Create(url);
            request.Method = "HEAD";
            if (credential != null)
            {
                request.Proxy = WebRequest.GetSystemWebProxy();
                request.Proxy.Credentials = credential;
            }
            using (request.GetResponse())
            {
                this.IsInternet = true;
            }
        }
    }
}
