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
        //  connects through the proxy with the credentials (none: the
        //  default ones); throws when that fails, and raises
        //  ProxyAuthenticationNeeded when the proxy asks for credentials
        // ---------------------------------------------------------------
        public void TryBuddiConnection(NetworkCredential credential)
        {
            try
            {
                this.Connect(credential);
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                this.ProxyAuthenticationNeeded?.Invoke(this, EventArgs.Empty);
                throw;
            }
        }

        /// <summary>
        /// A failed check is only logged, and IsInternet then stays false.
        /// </summary>
        internal void CheckConnection()
        {
            try
            {
                this.TryBuddiConnection(null);
            }
            catch (Exception ex)
            {
                WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "No connection to the service: " + ex.Message);
            }
        }

        private void Connect(NetworkCredential credential)
        {
            // IsInternet is reset first, so a skipped or failed attempt leaves it false.
            this.IsInternet = false;
            string url = WixInstallBA.SetupModel.SafeStringVariable("BeBuddiUrl");
            // With no BeBuddiUrl set there is no request and no exception, and IsInternet stays
            // false.
            if (url.Length == 0)
            {
                return;
            }
            WebRequest request = WebRequest.Create(url);
            // HEAD is used because only reachability matters; no body is downloaded.
            request.Method = "HEAD";
            // Without credentials the request keeps the process's default proxy.
            if (credential != null)
            {
                request.Proxy = WebRequest.GetSystemWebProxy();
                request.Proxy.Credentials = credential;
            }
            // GetResponse throws WebException on error statuses, so IsInternet becomes true only
            // on a successful answer. Disposing the response frees the connection.
            using (request.GetResponse())
            {
                this.IsInternet = true;
            }
            if (credential != null)
            {
                // what the process downloads next goes through the proxy with the credentials that worked
                WebRequest.DefaultWebProxy = request.Proxy;
            }
        }
    }
}
