/*
 * Extends WebClient so every request it makes shares one CookieContainer. Cookies set by earlier
 * responses, such as a login, travel with later requests.
 */
using System;
using System.Net;

namespace SelvaLia.StreamableDownloader
{
    public class CookieAwareWebClient : WebClient
    {
        public CookieAwareWebClient()
        {
            CookieContainer = new CookieContainer();
            ResponseCookies = new CookieCollection();
        }

        public CookieContainer CookieContainer { get; private set; }

        public CookieCollection ResponseCookies { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            // The cast to HttpWebRequest assumes http or https addresses.
            var request = (HttpWebRequest)base.GetWebRequest(address);
            request.CookieContainer = CookieContainer;
            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            var response = (HttpWebResponse)base.GetWebResponse(request);
            // Replaced on every response, so it holds only the latest response's cookies.
            ResponseCookies = response.Cookies;
            return response;
        }
    }
}
