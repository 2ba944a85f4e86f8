using System;
using TORMETO.Services.Certify;
using TORMETO.BaseFramework;
using System.Net;

namespace TORMETO.Services {
    class CertifyClass : Certify.Certify, ICertServiceProxy {
        public CertifyClass(string url) {
            this.Url = url;
            base.CookieContainer = new CookieContainer();
        }

        protected override WebRequest GetWebRequest(Uri uri) {
            WebRequest cWebReq = base.GetWebRequest(uri);

            //プロキシサーバー対応
            TORMETO.BaseFramework.WebProxyConfiguration cProxyConfiguration = TORMETO.BaseFramework.WebProxyConfiguration.Load();
            cProxyConfiguration.SetProxySettings(cWebReq);
            HttpWebRequest cWebReq2 = cWebReq as HttpWebRequest;
            if (cWebReq2 != null) {
                cWebReq2.ServicePoint.UseNagleAlgorithm = false;
                cWebReq2.ServicePoint.Expect100Continue = false;
                cWebReq2.UserAgent = null;
            }
            return cWebReq;
        }

        #region ICertServiceProxy メンバ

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
