/*
 * Gives each test a throwaway Root under the temp folder, with an install folder and a releases
 * folder, plus a stub UpgradeServer on a free loopback port answering from releases. Release and
 * Product fill the two folders, RunUpdater starts the updater under mono in install, and Log and
 * WaitFor watch its log. Dispose kills a still-running updater, stops the server and deletes Root.
 * HelperRunner runs UpdateHelper in a separate AppDomain based at an install folder, and the
 * assembly's tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using EVMETOR.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVMETOR.DownLoad.Tests
{
    /// <summary>
    /// A temporary install folder and releases folder, served by the stub UpgradeServer.
    /// </summary>
    sealed class Site : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "evmetor-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly UpgradeServer _server;
        private Process _updater;

        public Site()
        {
            Directory.CreateDirectory(Install);
            Directory.CreateDirectory(Releases);
            Port = FreePort();
            _server = new UpgradeServer(Releases, Port);
            _server.Start();
        }

        public string Install { get { return Path.Combine(Root, "install"); } }
        public string Releases { get { return Path.Combine(Root, "releases"); } }
        public Uri BaseAddress { get { return new Uri(string.Format("http://127.0.0.1:{0}/", Port)); } }

        /// <summary>
        /// Port 0 lets the system pick a free port, and the listener is stopped at once so the
        /// caller can bind that port.
        /// </summary>
        public static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>The elements of a config whose service is at port.</summary>
        public static string Elements(int port, string more)
        {
            // ServerAddress is written 100 below the service port: for a service on port 8100 it
            // holds port 8000.
            return string.Format("<ServerAddress>http://127.0.0.1:{0}/</ServerAddress><Version>1.0.0.0</Version>{1}", port - 100, more);
        }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static string Md5(string path)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>Files as "relative/path=content" under releases/product/version.</summary>
        public void Release(string product, string version, params string[] files)
        {
            foreach (string file in files)
            {
                // Splitting on the first = only lets content hold = signs, and name= gives an
                // empty file. A string with no = throws on parts[1].
                string[] parts = file.Split(new[] { '=' }, 2);
                Write(Path.Combine(Releases, product, version, parts[0]), parts[1]);
            }
        }

        /// <summary>The updater, the stand-in program under exe, and (unless null) its config.</summary>
        public void Product(string exe, string config, string elements)
        {
            // Because && binds before ||, the updater exe is matched by its own test, alongside
            // every dll that is not a test assembly. Both kinds are overwritten.
            foreach (string file in Directory.GetFiles(Bin).Where(f => f.EndsWith(".dll") && !Path.GetFileName(f).StartsWith("EVMETOR.DownLoad.Tests")
                || Path.GetFileName(f) == "EVMETOR.DownLoad.exe"))
            {
                File.Copy(file, Path.Combine(Install, Path.GetFileName(file)), true);
            }
            if (exe != null)
            {
                // This copy does not overwrite, so a second Product call with an exe on the same
                // Site throws.
                File.Copy(Path.Combine(Bin, "EVMETOR.Client.exe"), Path.Combine(Install, exe));
            }
            if (config != null)
            {
                // With elements null, the config points at this Site's own service.
                Write(Path.Combine(Install, "Data", config), string.Format("<Config>{0}</Config>", elements ?? Elements(Port, null)));
            }
        }

        public string Log
        {
            get
            {
                string log = Path.Combine(Install, "Update", "DownLoadLog.txt");
                if (!File.Exists(log))
                {
                    return string.Empty;
                }
                // The running updater still appends to it.
                using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public void RunUpdater()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "EVMETOR.DownLoad.exe") { WorkingDirectory = Install, UseShellExecute = false };
            // MONO_IOMAP=all makes mono accept Windows-style paths and ignore case in file names.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            _updater = Process.Start(info);
        }

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            // Checks every 200 ms until the deadline, then once more, so a condition met right at
            // the end still counts.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                if (done())
                {
                    return true;
                }
            }
            return done();
        }

        public void Dispose()
        {
            // The updater is killed and waited for before the server stops and Root is deleted. An
            // IOException from the delete is ignored and leaves files behind.
            if (_updater != null && !_updater.HasExited)
            {
                _updater.Kill();
                _updater.WaitForExit();
            }
            _server.Stop();
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Runs UpdateHelper in an AppDomain whose base is the install folder, as the updater does.
    /// </summary>
    public class HelperRunner : MarshalByRefObject
    {
        public static HelperRunner In(string install)
        {
            // ApplicationBase makes AppDomain.CurrentDomain.BaseDirectory inside the new domain
            // the install folder.
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = install, ApplicationName = "EVMETOR.DownLoad.exe" };
            AppDomain domain = AppDomain.CreateDomain("updater", null, setup);
            // HelperRunner derives from MarshalByRefObject, so this returns a proxy and calls on
            // it run inside the new domain.
            return (HelperRunner)domain.CreateInstanceFromAndUnwrap(typeof(HelperRunner).Assembly.Location, typeof(HelperRunner).FullName);
        }

        /// <summary>UpdateHelper(refreshUI).Init + Start; returns Init's error, or null.</summary>
        public string InitAndStart()
        {
            string errMsg = null;
            Within(() =>
            {
                UpdateHelper helper = new UpdateHelper((msg, per) => { });
                if (helper.Init(ref errMsg))
                {
                    // A successful Init clears whatever message it left, so a null result means
                    // Init passed and Start ran.
                    errMsg = null;
                    helper.Start();
                }
            });
            return errMsg;
        }

        public void Update(string targetFile, string makeoutZipVersion, string version)
        {
            Within(() => new UpdateHelper(targetFile, makeoutZipVersion, (msg, per) => { }).Update(version));
        }

        /// <summary>A failure prompt would block forever: give up after a minute.</summary>
        private static void Within(Action action)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }) { IsBackground = true };
            thread.Start();
            // A background thread with a 60 second join keeps a blocked helper from hanging the
            // test; the thread itself is left running.
            if (!thread.Join(TimeSpan.FromSeconds(60)))
            {
                throw new TimeoutException("UpdateHelper did not finish");
            }
            if (error != null)
            {
                // The failure comes back as an InvalidOperationException whose message holds the
                // full text of the original exception.
                throw new InvalidOperationException(error.ToString());
            }
        }
    }
}
