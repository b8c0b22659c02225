/*
 * Tests the single parts the jobs rely on: UpdateFile's path building, DownloadManager's progress,
 * failure and cancel, ZipHelper, Util.DeleteFileIfExists, and MyWebClient's proxy and address
 * handling. xUnit builds a new instance for each test, so every test gets its own temp _dir, which
 * Dispose deletes. The network tests use their own Site.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace EVMETOR.DownLoad.Tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on, grouped by part.
    /// </summary>
    public class PartTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "evmetor-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
        }

        /// <summary>
        /// Empty, backslash and slash all mean the product's top folder, so a.txt lands directly in
        /// cache and app.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("\\")]
        [InlineData("/")]
        public void UpdateFileTakesEveryRootFormAsTheFoldersThemselves(string root)
        {
            UpdateFile file = new UpdateFile { Name = "a.txt", RelativePath = root };
            file.CombinationFilePath(Path.Combine(_dir, "cache"), Path.Combine(_dir, "app"));

            Assert.Equal(Path.Combine(_dir, "cache", "a.txt"), file.TempFile);
            Assert.Equal(Path.Combine(_dir, "app", "a.txt"), file.TargetFile);
            // DownloadFileName may keep a leading backslash for a root file, hence the trim.
            Assert.Equal("a.txt", file.DownloadFileName.TrimStart('\\'));
        }

        [Fact]
        public void UpdateFileBuildsSubfoldersAndRefusesParentFolders()
        {
            string sep = Path.DirectorySeparatorChar.ToString();
            // The relative path is a leading separator plus A and B, in the platform's form.
            UpdateFile file = new UpdateFile { Name = "b.txt", RelativePath = sep + Path.Combine("A", "B") };
            file.CombinationFilePath(Path.Combine(_dir, "cache"), Path.Combine(_dir, "app"));

            // CombinationFilePath creates the subfolders under both the cache and the app folder.
            Assert.True(Directory.Exists(Path.Combine(_dir, "cache", "A", "B")));
            Assert.True(Directory.Exists(Path.Combine(_dir, "app", "A", "B")));
            Assert.Equal(Path.Combine(_dir, "app", "A", "B", "b.txt"), file.TargetFile);
            // DownloadFileName is the relative path with no leading separator.
            Assert.Equal(Path.Combine("A", "B", "b.txt"), file.DownloadFileName);

            // The other separator leads an entry too.
            UpdateFile other = new UpdateFile { Name = "o.txt", RelativePath = (sep == "/" ? "\\" : "/") + "C" };
            other.CombinationFilePath(Path.Combine(_dir, "cache"), Path.Combine(_dir, "app"));
            Assert.Equal(Path.Combine(_dir, "app", "C", "o.txt"), other.TargetFile);

            // A RelativePath containing .. is refused with InvalidOperationException, and no
            // folder is made outside cache2 or app2.
            UpdateFile evil = new UpdateFile { Name = "c.txt", RelativePath = Path.Combine("..", "evil") };
            Assert.Throws<InvalidOperationException>(() => evil.CombinationFilePath(Path.Combine(_dir, "cache2"), Path.Combine(_dir, "app2")));
            Assert.False(Directory.Exists(Path.Combine(_dir, "evil")));
        }

        [Fact]
        public void DownloadManagerReportsProgressFailsOn404AndCancels()
        {
            using (Site site = new Site())
            {
                // The file is 5000 bytes so the download yields more than one progress report, the
                // last one at 100 percent.
                site.Release("client", "1.0.0.0", "big.bin=" + new string('x', 5000));
                List<DownloadInfo> reports = new List<DownloadInfo>();
                BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
                worker.ProgressChanged += (s, e) => reports.Add((DownloadInfo)e.UserState);
                DownloadManager manager = new DownloadManager(worker);
                string target = Path.Combine(site.Install, "big.bin");
                // The request goes straight to the stub service's DownloadFile, without
                // UpgradeUtils.
                string url = site.BaseAddress + "UpgradeService/DownloadFile?fileName=big.bin&product=client&version=1.0.0.0";

                Assert.True(manager.DownloadFile(url, target, "big.bin"));
                Assert.Equal(5000, new FileInfo(target).Length);
                Assert.True(reports.Count > 1);
                Assert.Equal(100, reports.Last().Percent);
                Assert.Equal("big.bin", reports.Last().FileName);

                // A 404 gives false rather than an exception.
                Assert.False(manager.DownloadFile(url.Replace("big.bin&", "none.bin&"), target, "none.bin"));

                reports.Clear();
                // Calling Cancel before a download makes that next download return false and
                // report 已取消下载.
                manager.Cancel();
                Assert.False(manager.DownloadFile(url, target, "big.bin"));
                Assert.Equal("已取消下载", reports.Last().Message);

                // The cancel ends that download only.
                Assert.True(manager.DownloadFile(url, target, "big.bin"));
                Assert.Equal(5000, new FileInfo(target).Length);
            }
        }

        [Fact]
        public void ZipHelperStoresRelativeEntriesWithoutTheZipItself()
        {
            Site.Write(Path.Combine(_dir, "a.txt"), "a");
            Site.Write(Path.Combine(_dir, "sub", "b.txt"), "b");
            Directory.CreateDirectory(Path.Combine(_dir, "Backup"));
            string zip = Path.Combine(_dir, "Backup", "backup.zip");

            // An empty password leaves the zip unencrypted, and the zip lies inside the folder
            // being packed.
            Assert.True(new ZipHelper().ZipDirectory(_dir, zip, string.Empty));

            using (ZipFile file = new ZipFile(zip))
            {
                // Backup/backup.zip is missing from the entries, and the Backup folder, holding
                // only the zip, adds no entry.
                Assert.Equal(new[] { "a.txt", "sub/b.txt" }, file.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n).ToArray());
            }
        }

        [Fact]
        public void DeleteFileIfExistsDeletesReadOnlyFilesAndRefusesEmptyPaths()
        {
            string file = Path.Combine(_dir, "locked.txt");
            Site.Write(file, "x");
            File.SetAttributes(file, FileAttributes.ReadOnly);

            // The read-only attribute does not stop the delete; an empty path throws
            // ArgumentNullException.
            Util.DeleteFileIfExists(file);

            Assert.False(File.Exists(file));
            Assert.Throws<ArgumentNullException>(() => Util.DeleteFileIfExists(string.Empty));
        }

        [Fact]
        public void MyWebClientGoesOnWithoutACustomProxyThatFails()
        {
            using (Site site = new Site())
            using (MyWebClient client = new MyWebClient())
            {
                site.Release("client", "1.0.0.0", "readme.txt=readme");
                // Nothing listens at the proxy.
                client.CustomWebProxy = new EveryAddressProxy(string.Format("http://127.0.0.1:{0}/", Site.FreePort()));

                // The download still succeeds, so the client goes on without the proxy it could
                // not reach.
                Assert.Equal("readme", client.DownloadString(site.BaseAddress + "UpgradeService/DownloadFile?fileName=readme.txt&product=client&version=1.0.0.0"));
            }
        }

        /// <summary>A proxy that this machine's own addresses go through too.</summary>
        private sealed class EveryAddressProxy : WebProxy, IWebProxy
        {
            public EveryAddressProxy(string address) : base(address)
            {
            }

            /// <summary>
            /// Re-implementing IWebProxy explicitly makes calls through the interface use this
            /// method and GetProxy rather than WebProxy's, so every host goes to the proxy.
            /// </summary>
            bool IWebProxy.IsBypassed(Uri host)
            {
                return false;
            }

            Uri IWebProxy.GetProxy(Uri destination)
            {
                return Address;
            }
        }

        [Theory]
        [InlineData("host/x", "http://host/x")]
        [InlineData("//host/x", "http://host/x")]
        [InlineData("  ", null)]
        public void TryCreateUrlFromPartialAddressDefaultsToHttp(string address, string expected)
        {
            Uri url;
            Assert.Equal(expected != null, MyWebClient.TryCreateUrlFromPartialAddress(address, out url));
            Assert.Equal(expected, url == null ? null : url.ToString());
        }
    }
}
