/*
 * WebClient subclass that stamps each HTTP request with a 30-second timeout, gzip/deflate
 * decompression, a cache-bypassing policy and a fixed user agent and referer. GetWebResponse tries
 * CustomWebProxy if it is set, then the system default proxy with the current user's credentials,
 * then a fresh request, with SubmitWebRequest deciding which failures move on to the next step.
 * TryCreateUrlFromPartialAddress separately turns partial addresses into http or https Uris.
 */
using System;
using System.Net;
using System.Net.Cache;

namespace EVMETOR.DownLoad
{
    internal sealed class MyWebClient : WebClient
    {
        /// <summary>
        /// Milliseconds; there is no setter, so every request gets 30 seconds.
        /// </summary>
        private int _timeout = 30000;
        public int Timeout
        {
            get { return _timeout; }
        }
        public WebProxy CustomWebProxy { get; set; }

        /// <summary>
        /// Filled on first read by UserAgent and Referer, then shared by every instance for the
        /// life of the process.
        /// </summary>
        private static string _userAgent;
        private static string _referer;

        internal static string Referer
        {
            get
            {
                if (string.IsNullOrEmpty(_referer))
                {
                    _referer = "Test" + System.Environment.OSVersion.VersionString;
                }
                return _referer;
            }
        }

        internal static string UserAgent
        {
            get
            {
                if (string.IsNullOrEmpty(_userAgent))
                {
                    _userAgent = "Test/" + typeof(MyWebClient).Assembly.GetName().Version + "(" + System.Environment.OSVersion.VersionString + ")";
                }
                return _userAgent;
            }
        }
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest w = base.GetWebRequest(address);

            HttpWebRequest http = w as HttpWebRequest;
            if (http != null)
            {
                http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                http.Timeout = Timeout;
                http.UserAgent = UserAgent;
                http.Referer = Referer;
                // Reload makes each request go to the server rather than answer from a cache, so a
                // re-download sees the current file.
                http.CachePolicy = new RequestCachePolicy(RequestCacheLevel.Reload);
            }

            return w;
        }
        protected override WebResponse GetWebResponse(WebRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            Uri address = request.RequestUri;

            if (CustomWebProxy != null)
            {
                request.Proxy = CustomWebProxy;
                // Null here means a non-HTTP failure such as a timeout, so the next proxy is
                // tried; an HTTP error status throws instead and skips every later fallback.
                WebResponse wr = SubmitWebRequest(request);

                if (wr != null)
                {
                    return wr;
                }
            }

            if (WebRequest.DefaultWebProxy != null)
            {
                // A request that the custom proxy has already sent cannot take another proxy.
                if (CustomWebProxy != null)
                {
                    request = GetWebRequest(address);
                }
                request.Proxy = WebRequest.DefaultWebProxy;

                // This sets credentials on the process-wide default proxy object itself, so other
                // requests using it carry them too.
                request.Proxy.Credentials = CredentialCache.DefaultCredentials;

                WebResponse wr = SubmitWebRequest(request);

                if (wr != null)
                {
                    return wr;
                }
            }
            // Last attempt on a new request with no proxy assigned here; any exception from it
            // reaches the caller.
            return GetWebRequest(address).GetResponse();
        }
        public static bool TryCreateUrlFromPartialAddress(string address, out Uri url)
        {
            // A null address throws here; only empty or whitespace input reaches the false branch.
            address = address.Trim();

            if (string.IsNullOrEmpty(address))
            {
                url = null;

                return false;
            }

            try
            {
                if (address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    url = new Uri(address);
                }
                else if (address.StartsWith("//", StringComparison.Ordinal))
                {
                    url = new Uri("http:" + address);
                }
                else
                {
                    url = new Uri("http://" + address);
                }

                return true;
            }
            catch (UriFormatException)
            {
                url = null;
            }

            return false;
        }
        internal static WebResponse SubmitWebRequest(WebRequest request)
        {
            try
            {
                return request.GetResponse();
            }
            catch (WebException ex)
            {
                // ProtocolError means the server answered with an error status, so it is rethrown
                // rather than retried through another proxy; other WebExceptions fall through to
                // null.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    throw;
                }
            }

            return null;
        }
    }
}
