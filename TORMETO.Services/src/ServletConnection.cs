/*
 * Sends servlet commands as HTTP POST requests to a base URL derived from the certification
 * service URL, and turns each response into a ServletResult of name/value pairs. ExecuteWebRequest
 * builds the request from the command's cookies and body, reads the reply through ParseResponse,
 * and wraps WebException as TormetoServiceException with PasswordWebException.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Web;
using TORMETO.BaseFramework;
using TORMETO.BaseFramework.SaasClient;
using TORMETO.Web.Contract;

namespace TORMETO.Services
{
    internal class ServletConnection : IServletConnection
    {
        readonly string m_Url;
        public ServletConnection(string certUrl, string servletPath)
        {
            if (string.IsNullOrEmpty(certUrl))
                throw new TormetoArgumentException(nameof(certUrl));
            if (string.IsNullOrEmpty(servletPath))
                throw new TormetoArgumentException(nameof(servletPath));

            m_Url = GetHostUrl(certUrl) + servletPath;
        }

        /// <summary>
        /// Cuts the URL at the last occurrence of TormetoCertService and keeps what precedes it, so
        /// /x/TormetoCertService/Cert with servlet path sv/ yields /x/sv/. A URL without that text
        /// throws ArgumentException.
        /// </summary>
        string GetHostUrl(string certUrl)
        {
            int length = certUrl.LastIndexOf("TormetoCertService");
            if (length < 0)
                throw new ArgumentException("サービス認証URLの形式が不正です。");
            return certUrl.Remove(length, certUrl.Length - length);
        }

        public ServletResult ExecuteWebRequest(ServletCommand servletCommand)
        {
            try
            {
                HttpWebRequest request = CreateRequest(servletCommand);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    var result = ParseResponse(response);
                    result.CommandName = servletCommand.Name;
                    return result;
                }
            }
            catch (WebException e)
            {
                // Any error response is closed before wrapping so its connection is released.
                e.Response?.Close();
                throw new TormetoServiceException(ServiceErrorType.PasswordWebException, e.Message);
            }
        }

        /// <summary>
        /// Cookies are collected first, then body lines of the form name=value, URL-decoded with
        /// the response charset. Because the first value for a name wins, a cookie beats a body
        /// line with the same name. Lines without = are skipped, and only the first = splits, so
        /// a=b=c yields name a and value b=c.
        /// </summary>
        protected virtual ServletResult ParseResponse(HttpWebResponse httpWebResponse)
        {
            ServletResult retVal = new ServletResult();

            foreach (Cookie cookie in httpWebResponse.Cookies)
            {
                // 同じ名前のヘッダ情報が複数含まれるケースの対応として、先勝ちとする
                if (!retVal.ResponseValues.ContainsKey(cookie.Name))
                {
                    retVal.ResponseValues.Add(cookie.Name, cookie.Value);
                }
            }
            // レスポンスストリームをプレーンテキスト形式とみなして分解
            // Set - Cookie には日本語が入らないのでレスポンスストリームから取る
            // レスポンスストリームはエンコードされている場合があるのでデコードする。
            Encoding enc = GetEncoding(httpWebResponse);
            using (StreamReader reader = new StreamReader(httpWebResponse.GetResponseStream()))
            {
                while (!reader.EndOfStream)
                {
                    string[] tokens = reader.ReadLine().Split(new[] { '=' }, 2);
                    if (tokens.Length == 2)
                    {
                        string name = HttpUtility.UrlDecode(tokens[0], enc);
                        string value = HttpUtility.UrlDecode(tokens[1], enc);
                        // 同じ名前のヘッダ情報が複数含まれるケースの対応として、先勝ちとする
                        if (!retVal.ResponseValues.ContainsKey(name))
                        {
                            retVal.ResponseValues.Add(name, value);
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Falls back to UTF-8 whenever the reported charset is missing or unknown.
        /// </summary>
        protected virtual Encoding GetEncoding(HttpWebResponse httpWebResponse)
        {
            var characterSet = httpWebResponse.CharacterSet;
            try
            {
                return Encoding.GetEncoding(characterSet);
            }
            catch
            {
                return Encoding.UTF8;
            }
        }

        /// <summary>
        /// The configured timeout is in seconds and is converted to milliseconds. Nagle and Expect:
        /// 100-continue are turned off, and proxy settings are applied before the body is written,
        /// because writing opens the request stream.
        /// </summary>
        HttpWebRequest CreateRequest(ServletCommand servletCommand)
        {
            var request = (HttpWebRequest)WebRequest.Create(m_Url + servletCommand.Name);
            // メソッドは POST とする
            request.Method = "POST";
            request.Timeout = (ClientConfigData.s_WebRequestTimeout * 1000);
            request.ServicePoint.UseNagleAlgorithm = false;
            request.ServicePoint.Expect100Continue = false;
            WebProxyConfiguration.Load().SetProxySettings(request);
            WriteRequestData(request, servletCommand);
            return request;
        }

        /// <summary>
        /// Cookies are scoped to the base URL's path and host. ContentLength is always set, to 0
        /// when the command has no body, before the request stream is opened.
        /// </summary>
        void WriteRequestData(HttpWebRequest request, ServletCommand servletCommand)
        {
            var uri = new Uri(m_Url);
            var path = uri.LocalPath;
            var domain = uri.Host;  // localhost だと cookie がセットされない

            var container = new CookieContainer();
            foreach (var servletCookie in servletCommand.ServletCookies)
            {
                var cookie = new Cookie(servletCookie.Name, servletCookie.Value, path, domain);
                // ExpiredーヘッダはName=ValueとExpired以外のパスが指定されていない場合、
                // .NET Framework のバージョンによっては URL 全体で Cookie が共有されて
                // しまう問題(古いバージョンだと Cookie が破棄される)への対応。
                // パスを対象範囲を指定して回避する
                container.Add(cookie);
            }

            request.CookieContainer = container;

            request.ContentType = servletCommand.ContentType;
            var bodyData = servletCommand.BodyData ?? new byte[0];
            request.ContentLength = bodyData.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bodyData, 0, bodyData.Length);
            }
        }
    }
}
