/*
 * Wraps the Certify web service client behind ICertServiceProxy and fixes its endpoint URL at
 * construction. Each outgoing request gets the stored proxy settings and HTTP tuning before it is
 * sent.
 */
using System;
using TORMETO.Services.Certify;
using TORMETO.BaseFramework;
using System.Net;

namespace TORMETO.Services {
    class CertifyClass : Certify.Certify, ICertServiceProxy {
        public CertifyClass(string url) {
            this.Url = url;
            // A container per instance keeps cookies the service sets and resends them on later
            // calls through the same proxy.
            base.CookieContainer = new CookieContainer();
        }

        protected override WebRequest GetWebRequest(Uri uri) {
            WebRequest cWebReq = base.GetWebRequest(uri);

            //プロキシサーバー対応
            WebProxyConfiguration cProxyConfiguration = WebProxyConfiguration.Load();
            // Load is called for every request.
            cProxyConfiguration.SetProxySettings(cWebReq);
            HttpWebRequest cHttpWebReq = cWebReq as HttpWebRequest;
            if (cHttpWebReq != null) {
                // These ServicePoint settings apply to the shared connection point for the host,
                // not just this request.
                cHttpWebReq.ServicePoint.UseNagleAlgorithm = false;
                cHttpWebReq.ServicePoint.Expect100Continue = false;
                // Null removes the User-Agent header from the request.
                cHttpWebReq.UserAgent = null;
            }
            return cWebReq;
        }

        #region ICertServiceProxy メンバ

        /// <summary>
        /// Explicit implementation so the interface's Timeout reads and writes the client's own
        /// Timeout.
        /// </summary>
        int ICertServiceProxy.Timeout {
            get {
                return this.Timeout;
            }
            set {
                this.Timeout = value;
            }
        }
        #endregion
    }
}
