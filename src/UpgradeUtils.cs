/*
 * Static HTTP GET helpers for the update service. All requests resolve against the shared
 * UpdateBaseAddress, which must be set first; Init in UpdateHelper sets it. Text endpoints go
 * through InvokeUpdateService, which ensures the UpgradeService path segment. DownloadFile returns
 * the whole response body as a byte array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;

namespace EVMETOR.DownLoad
{
    public class UpgradeUtils
    {
        /// <summary>
        /// Shared across the process. Relative URLs are resolved against it, so it is expected to
        /// end with "/".
        /// </summary>
        public static Uri UpdateBaseAddress { get;  set; }

        /// <summary>
        /// 调用对应的相对路径接口进行访问
        /// </summary>
        /// <param name="relativeUrl">不带UpgradeService的相对路径，如果不带则自动补上UpgradeService/</param>
        /// <returns></returns>
        internal static string InvokeUpdateService(string relativeUrl)
        {
            //必须带UpgradeService
            if (!relativeUrl.StartsWith("UpgradeService", StringComparison.CurrentCultureIgnoreCase))
            {
                relativeUrl = string.Format("UpgradeService{0}{1}",
                          relativeUrl.StartsWith("/") ? string.Empty : "/", relativeUrl);
            }
            var url = new Uri(UpdateBaseAddress, relativeUrl);
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Method = "GET";
            request.KeepAlive = true;
            request.ContentType = "application/json";
            request.ContentLength = 0;
            string retString = "";
            // GetResponse throws WebException on error statuses, so callers see an exception
            // rather than an empty string. The body is read as text in one piece.
            using (HttpWebResponse httpWebResponse = request.GetResponse() as HttpWebResponse)
            {
                Stream resStream = httpWebResponse.GetResponseStream();
                using (StreamReader resStreamReader = new StreamReader(resStream))
                {
                    retString = resStreamReader.ReadToEnd();
                }
            }
            return retString;
        }

        /// <summary>
        /// 检查升级控制台的最新版本
        /// </summary>
        /// <returns></returns>
        public static string CheckLastVersion()
        {
            return UpgradeUtils.InvokeUpdateService("CheckLastVersion");
        }

        /// <summary>
        /// 获取KTV服务最新上线版本
        /// </summary>
        /// <returns></returns>
        public static string CheckLastServiceVersion(string product)
        {
            // The product value is inserted without escaping. UpdateHelper passes only "client" or
            // "makeout".
            return UpgradeUtils.InvokeUpdateService(string.Format("CheckLastServiceVersion?product={0}", product));
        }

        /// <summary>
        /// 获取升级文件
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static string GetVersionFile(string version, string product)
        {

            // Blank or whitespace arguments are rejected before any request is made.
            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentException("参数:version非法");
            }
            if (string.IsNullOrWhiteSpace(product))
            {
                throw new ArgumentException("参数:product非法");
            }
            string url = string.Format("GetVersionFile?version={0}&product={1}", version, product);
            return UpgradeUtils.InvokeUpdateService(url);
        }

        /// <summary>
        /// 获取下载的流
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static byte[] DownloadFile(string fileName, string version, string product)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentException("参数:version非法");
            }
            if (string.IsNullOrWhiteSpace(product))
            {
                throw new ArgumentException("参数:product非法");
            }
            // Only fileName is escaped: "a b.dll" becomes "a%20b.dll". The path already carries
            // the UpgradeService prefix, since this bypasses InvokeUpdateService.
            string url = string.Format("UpgradeService/DownloadFile?fileName={0}&product={1}&version={2}", Uri.EscapeDataString(fileName), product, version);
            var uri = new Uri(UpdateBaseAddress, url);
            HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
            request.Method = "GET";
            request.KeepAlive = true;
            request.ContentType = "application/json";
            request.ContentLength = 0;
            using (HttpWebResponse httpWebResponse = request.GetResponse() as HttpWebResponse)
            {
                // The array is used only for its length, 4096, as the CopyTo buffer size. The full
                // body is held in memory before it is returned.
                byte[] bytes = new byte[4096];
                Stream resStream = httpWebResponse.GetResponseStream();
                // copy streams
                using (MemoryStream memStream = new MemoryStream())
                {
                    resStream.CopyTo(memStream, bytes.Length);
                    return memStream.ToArray();
                }
            }
        }

        /// <summary>
        /// 获取下载的文件
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static string GetDownloadFileURL(string fileName, string version, string product)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentException("参数:version非法");
            }
            if (string.IsNullOrWhiteSpace(product))
            {
                throw new ArgumentException("参数:product非法");
            }
            // Builds the same URL as DownloadFile and returns it as text without sending any
            // request.
            string url = string.Format("UpgradeService/DownloadFile?fileName={0}&product={1}&version={2}", Uri.EscapeDataString(fileName), product, version);
            var uri = new Uri(UpdateBaseAddress, url);

            return uri.ToString();
        }
    }
}
