// Stand-in for the upgrade service that UpgradeUtils and FrmDownLoad call: a small HttpListener
// server that answers the four UpgradeService calls from a releases folder laid out as
// <root>/<product>/<version>/<files>. Not the real service; only what the updater calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace EVMETOR.Stubs
{
    /// <summary>
    /// 升级服务替身：按发布目录回答升级程序的请求
    /// </summary>
    public class UpgradeServer
    {
        private readonly string _root;
        private readonly HttpListener _listener = new HttpListener();

        public UpgradeServer(string root, int port)
        {
            _root = Path.GetFullPath(root);
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string call = request.Url.AbsolutePath.TrimEnd('/');
            string product = request.QueryString["product"];
            string version = request.QueryString["version"];
            Console.WriteLine("{0} {1}", request.HttpMethod, request.RawUrl);
            if (Is(call, "CheckLastServiceVersion"))
            {
                Send(response, LastVersion(product));
            }
            else if (Is(call, "CheckLastVersion"))
            {
                Send(response, LastVersion("console"));
            }
            else if (Is(call, "GetVersionFile"))
            {
                string dir = VersionFolder(product, version);
                if (dir == null)
                {
                    response.StatusCode = 404;
                    return;
                }
                Send(response, VersionXml(dir, version));
            }
            else if (Is(call, "DownloadFile"))
            {
                string dir = VersionFolder(product, version);
                string name = (request.QueryString["fileName"] ?? string.Empty).Replace('\\', '/').TrimStart('/');
                string file = dir == null || name.Length == 0 ? null : Path.GetFullPath(Path.Combine(dir, name));
                if (file == null || !file.StartsWith(dir + Path.DirectorySeparatorChar) || !File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }
                byte[] bytes = File.ReadAllBytes(file);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        private static bool Is(string path, string call)
        {
            return path.Equals("/UpgradeService/" + call, StringComparison.OrdinalIgnoreCase);
        }

        private static void Send(HttpListenerResponse response, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private string LastVersion(string product)
        {
            string dir = SafeCombine(_root, product);
            if (dir == null || !Directory.Exists(dir))
            {
                return string.Empty;
            }
            Version last = null;
            foreach (string sub in Directory.GetDirectories(dir))
            {
                Version v;
                if (Version.TryParse(Path.GetFileName(sub), out v) && (last == null || v > last))
                {
                    last = v;
                }
            }
            return last == null ? string.Empty : last.ToString();
        }

        private string VersionFolder(string product, string version)
        {
            string dir = SafeCombine(SafeCombine(_root, product), version);
            return dir != null && Directory.Exists(dir) ? dir : null;
        }

        private static string SafeCombine(string dir, string name)
        {
            if (dir == null || string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name == "." || name == "..")
            {
                return null;
            }
            return Path.Combine(dir, name);
        }

        private static string VersionXml(string dir, string version)
        {
            XElement files = new XElement("Files");
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string relative = Path.GetDirectoryName(file).Substring(dir.Length).Trim(Path.DirectorySeparatorChar);
                XElement element = new XElement("File",
                    new XAttribute("Name", Path.GetFileName(file)),
                    new XAttribute("Dir", relative.Length == 0 ? "\\" : relative.Replace(Path.DirectorySeparatorChar, '\\')));
                string fileVersion = FileVersionInfo.GetVersionInfo(file).FileVersion;
                if (!string.IsNullOrEmpty(fileVersion))
                {
                    element.Add(new XAttribute("Version", fileVersion));
                }
                using (MD5 md5 = MD5.Create())
                {
                    element.Add(new XAttribute("MD5", string.Concat(md5.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")))));
                }
                files.Add(element);
            }
            return new XDocument(new XElement("Update", new XAttribute("Version", version), files)).ToString();
        }
    }
}
