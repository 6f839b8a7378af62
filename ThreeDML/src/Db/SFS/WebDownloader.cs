/*
 * Fetches a URL with an HTTP GET under the process's Windows credentials, forwards the cookies
 * WinINet holds for that URL, and returns the whole body as bytes. A UTF-8 XML response that
 * begins with an OWS ExceptionReport is raised as an exception carrying the report's text instead
 * of being returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Runtime.InteropServices;

namespace ThreeDML.Db.SFS
{
    internal class WebDownloader : IWebDownloader
    {

        /// <summary>
        /// When called with a null buffer, this sets lpdwSize to the size the cookie data needs.
        /// </summary>
        [DllImport("wininet", SetLastError = true)]
        public static extern bool InternetGetCookie(string lpszUrl, string lpszCookieName, StringBuilder lpszCookieData, ref int lpdwSize);


        public byte[] DownloadWithTimeout(string url, int timeoutInSeconds)
        {
            int size = 0;
            // Measures first, so the StringBuilder is made large enough before the second call
            // copies the cookie string into it.
            InternetGetCookie(url, null, null, ref size);
            var cookieData = new StringBuilder(size);
            InternetGetCookie(url, null, cookieData, ref size);
            var cook = cookieData.ToString();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.UseDefaultCredentials = true;
            // HttpWebRequest.Timeout is in milliseconds, so 30 seconds becomes 30000.
            request.Timeout = timeoutInSeconds * 1000;
            request.Credentials = CredentialCache.DefaultCredentials;
            request.CookieContainer = new CookieContainer();
            try
            {
                // The store gives "name=value; name2=value2", and a value may hold '='. With no
                // cookie, or a pair without '=', indexing throws and no further cookie is added.
                foreach (var nameValue in cook.Split(';').Select(c => c.Trim().Split(new[] { '=' }, 2)))
                {
                    // Binds each cookie to the request's host, so the container sends it with this
                    // request.
                    Cookie cookie = new Cookie(nameValue[0], nameValue[1]);
                    cookie.Domain = request.RequestUri.Host;
                    request.CookieContainer.Add(cookie);
                }
            }
            catch (Exception)
            {
            }
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy();

            using (var response = request.GetResponse())
            {
                using (var responseStream = response.GetResponseStream())
                {
                    var responseMemStream = new MemoryStream();
                    responseStream.CopyTo(responseMemStream);
                    var result = responseMemStream.ToArray();
                    string type = response.Headers[HttpResponseHeader.ContentType];
                    // The content type must match exactly; a header that differs in case or
                    // spacing returns the body unchanged.
                    string typePrefix = "<ExceptionReport";
                    if (type == "text/xml; charset=utf-8")
                    {
                        // Compares only the first 16 bytes, the prefix's length, so a report with
                        // leading whitespace or a byte-order mark is returned as data.
                        if (System.Text.Encoding.UTF8.GetString(result.Take(typePrefix.Length).ToArray()) == typePrefix)
                        {
                            string xml = System.Text.Encoding.UTF8.GetString(result);
                            System.Xml.Linq.XNamespace ows = "http://www.opengis.net/ows";
                            // Takes the first ExceptionText in the OWS namespace; First throws
                            // InvalidOperationException if the report has none.
                            throw new Exception(System.Xml.Linq.XDocument.Parse(xml).Descendants(ows + "ExceptionText").First().Value);
                        }
                    }
                    return result;
                }
            }
        }
    }
}
