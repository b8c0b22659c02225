/*
 * Runs the updater end to end on a Site. The Window tests start EVMETOR.DownLoad.exe under mono in
 * the install folder and poll Update/DownLoadLog.txt for its status messages. The Helper tests
 * drive UpdateHelper through HelperRunner in an AppDomain based at the install folder, and the
 * last test calls UpgradeUtils against the stub service. Each test lays out releases and an
 * install with Site.Release and Site.Product, then checks the log, the files on disk and the
 * values stored in the product's Data config.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace EVMETOR.DownLoad.Tests
{
    /// <summary>
    /// One test a job, through the updater as it is started.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Returns the text of a direct child of the config's root element, or null when that child
        /// is missing.
        /// </summary>
        private static string Setting(string config, string name)
        {
            XElement element = XDocument.Load(config).Root.Element(name);
            return element == null ? null : element.Value;
        }

        [Theory]
        [InlineData("client", "EVMETOR.Client.exe", "EVMETOR.Client.xml")]
        [InlineData("makeout", "EVMETOR.MakeOut.exe", "EVMETOR.MakeOut.xml")]
        public void WindowUpdatesTheProductFromTheNewestRelease(string product, string exe, string configName)
        {
            using (Site site = new Site())
            {
                site.Release(product, "1.0.5.0", "readme.txt=old release");
                site.Release(product, "1.1.0.0", "readme.txt=new readme", "Plugins/plugin.txt=plugin", "EVMETOR.DownLoad.exe=not the updater");
                // With null elements, the config points at this Site's service and holds Version
                // 1.0.0.0.
                site.Product(exe, configName, null);
                string config = Path.Combine(site.Install, "Data", configName);
                site.RunUpdater();

                // 更新完成 is logged after the new Version is saved.
                Assert.True(Site.WaitFor(() => site.Log.Contains("更新完成"), 60), site.Log);
                Assert.Equal("1.1.0.0", Setting(config, "Version"));
                Assert.Equal("new readme", File.ReadAllText(Path.Combine(site.Install, "readme.txt")));
                Assert.Equal("plugin", File.ReadAllText(Path.Combine(site.Install, "Plugins", "plugin.txt")));
                // The downloaded files also stay in Update/Down, with their subfolders kept.
                Assert.Equal("new readme", File.ReadAllText(Path.Combine(site.Install, "Update", "Down", "readme.txt")));
                Assert.Equal("plugin", File.ReadAllText(Path.Combine(site.Install, "Update", "Down", "Plugins", "plugin.txt")));
                // The release carries a file named like the updater, yet the installed updater is
                // not replaced by it.
                Assert.NotEqual("not the updater", File.ReadAllText(Path.Combine(site.Install, "EVMETOR.DownLoad.exe")));
            }
        }

        /// <summary>
        /// Three broken installs, each expected to be refused with its own log message: no product
        /// exe at all, a client exe without its config, and a makeout config that has a Version but
        /// no ServerAddress.
        /// </summary>
        [Theory]
        [InlineData(null, null, null, "当前运行目录异常")]
        [InlineData("EVMETOR.Client.exe", null, null, "当前门店系统尚未注册")]
        [InlineData("EVMETOR.MakeOut.exe", "EVMETOR.MakeOut.xml", "<Version>1.0.0.0</Version>", "读取服务地址失败")]
        public void WindowRefusesABrokenInstall(string exe, string config, string elements, string refusal)
        {
            using (Site site = new Site())
            {
                site.Product(exe, config, elements);
                site.RunUpdater();

                Assert.True(Site.WaitFor(() => site.Log.Contains(refusal), 30), site.Log);
            }
        }

        [Fact]
        public void WindowInstallsNothingWhenAFileFailsToDownload()
        {
            using (Site site = new Site())
            using (HttpListener front = new HttpListener())
            {
                // In front of the service, which fails to send a.txt.
                int port = Site.FreePort();
                // The product's config points at this front listener. It forwards every request
                // not naming a.txt to the Site's service and answers the ones that do with 404.
                front.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
                front.Start();
                new Thread(() =>
                {
                    try
                    {
                        // The loop ends when front is disposed at the end of the test: GetContext
                        // then throws and the empty catch lets the thread finish.
                        while (true)
                        {
                            HttpListenerContext context = front.GetContext();
                            if (context.Request.RawUrl.Contains("a.txt"))
                            {
                                context.Response.StatusCode = 404;
                            }
                            else
                            {
                                byte[] bytes = new WebClient().DownloadData(new Uri(site.BaseAddress, context.Request.RawUrl));
                                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            }
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
                site.Release("client", "1.1.0.0", "a.txt=unreachable", "readme.txt=new readme");
                site.Product("EVMETOR.Client.exe", "EVMETOR.Client.xml", Site.Elements(port, null));
                Site.Write(Path.Combine(site.Install, "readme.txt"), "old readme");
                site.RunUpdater();

                Assert.True(Site.WaitFor(() => site.Log.Contains("正在下载文件:a.txt"), 30), site.Log);
                // Waiting eight seconds without seeing 更新完成 stands for the update never finishing.
                Assert.False(Site.WaitFor(() => site.Log.Contains("更新完成"), 8), site.Log);
                Assert.False(File.Exists(Path.Combine(site.Install, "a.txt")));
                // The failed file stops the whole install: readme.txt keeps its old text and the
                // stored Version stays 1.0.0.0.
                Assert.Equal("old readme", File.ReadAllText(Path.Combine(site.Install, "readme.txt")));
                Assert.Equal("1.0.0.0", Setting(Path.Combine(site.Install, "Data", "EVMETOR.Client.xml"), "Version"));
            }
        }

        [Fact]
        public void WindowRecordsNoUpdateWhenAFileCannotBeCopied()
        {
            using (Site site = new Site())
            {
                site.Release("client", "1.1.0.0", "busy.bin=new", "readme.txt=new readme");
                site.Product("EVMETOR.Client.exe", "EVMETOR.Client.xml", null);
                // A running program's file cannot be written.
                string busy = Path.Combine(site.Install, "busy.bin");
                // busy.bin is a copy of /bin/sleep, run for 60 seconds. On Linux a file being
                // executed cannot be opened for writing, so the updater's copy over it fails.
                File.Copy("/bin/sleep", busy);
                using (Process running = Process.Start(new ProcessStartInfo(busy, "60") { UseShellExecute = false }))
                {
                    try
                    {
                        site.RunUpdater();

                        Assert.True(Site.WaitFor(() => site.Log.Contains("覆盖文件失败"), 30), site.Log);
                        Assert.False(Site.WaitFor(() => site.Log.Contains("更新完成"), 8), site.Log);
                        Assert.Equal("1.0.0.0", Setting(Path.Combine(site.Install, "Data", "EVMETOR.Client.xml"), "Version"));
                    }
                    finally
                    {
                        // Killing in finally ensures the sleep process never outlives the test,
                        // even when an assert fails.
                        running.Kill();
                    }
                }
            }
        }

        [Fact]
        public void HelperInitAndStartBacksUpInstallsAndRestarts()
        {
            using (Site site = new Site())
            {
                // The entry empty.txt= gives a file with no content, which checks that an empty
                // file is installed too.
                site.Release("client", "1.1.0.0", "readme.txt=new readme", "Plugins/plugin.txt=plugin", "empty.txt=");
                // The config already holds makeoutZipVersion 2.0 besides the usual address and
                // Version.
                site.Product("EVMETOR.Client.exe", "EVMETOR.Client.xml", Site.Elements(site.Port, "<makeoutZipVersion>2.0</makeoutZipVersion>"));
                Site.Write(Path.Combine(site.Install, "old.txt"), "installed");

                Assert.Null(HelperRunner.In(site.Install).InitAndStart());

                // The backup is expected in Backup, named with today's date as yyyyMMdd plus .zip.
                string zip = Path.Combine(site.Install, "Backup", DateTime.Now.ToString("yyyyMMdd") + ".zip");
                using (ZipFile file = new ZipFile(zip))
                {
                    string[] names = file.Cast<ZipEntry>().Select(e => e.Name).ToArray();
                    Assert.Contains("old.txt", names);
                    // Entry names are relative with forward slashes and include the config as it
                    // was before the update.
                    Assert.Contains("Data/EVMETOR.Client.xml", names);
                }
                Assert.Equal("new readme", File.ReadAllText(Path.Combine(site.Install, "readme.txt")));
                Assert.Equal("plugin", File.ReadAllText(Path.Combine(site.Install, "Plugins", "plugin.txt")));
                Assert.True(File.Exists(Path.Combine(site.Install, "empty.txt")));
                // No makeout version was handed in, so the stored one stays.
                Assert.Equal("2.0", Setting(Path.Combine(site.Install, "Data", "EVMETOR.Client.xml"), "makeoutZipVersion"));
                Assert.True(File.Exists(Path.Combine(site.Install, "EVMETOR.Client.log")));
            }
        }

        [Fact]
        public void HelperUpdateReusesAFinishedDownloadAndCopiesOnlyChangedFiles()
        {
            using (Site site = new Site())
            {
                site.Product("EVMETOR.Client.exe", "EVMETOR.Client.xml", null);
                // A finished download sits in the cache folder. Its version.xml lists each file
                // with its MD5 and IsDownLoadFinished Y, and nothing is published on the service.
                string cache = Path.Combine(site.Install, "EVMETOR.DownLoad", "EVMETOR.Client");
                Site.Write(Path.Combine(cache, "same.txt"), "same");
                Site.Write(Path.Combine(cache, "changed.txt"), "new");
                Site.Write(Path.Combine(cache, "added.txt"), "added");
                Site.Write(Path.Combine(site.Install, "same.txt"), "same");
                Site.Write(Path.Combine(site.Install, "changed.txt"), "old");
                new XDocument(new XElement("Update", new XAttribute("Version", "1.1.0.0"),
                    new XElement("Files", new[] { "same.txt", "changed.txt", "added.txt" }.Select(n => new XElement("File",
                        new XAttribute("Name", n), new XAttribute("Dir", "\\"), new XAttribute("MD5", Site.Md5(Path.Combine(cache, n)))))),
                    new XElement("IsDownLoadFinished", "Y"))).Save(Path.Combine(cache, "version.xml"));

                // Update gets the product exe, the makeout zip version to store, and the version
                // to install.
                HelperRunner.In(site.Install).Update(Path.Combine(site.Install, "EVMETOR.Client.exe"), "2.0", "1.1.0.0");

                Assert.Equal("new", File.ReadAllText(Path.Combine(site.Install, "changed.txt")));
                Assert.Equal("added", File.ReadAllText(Path.Combine(site.Install, "added.txt")));
                // Only changed.txt and added.txt pass through Down; same.txt, which is equal in
                // cache and install, is skipped.
                string[] copied = Directory.GetFiles(Path.Combine(site.Install, "Down")).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Assert.Equal(new[] { "added.txt", "changed.txt" }, copied);
                // Unlike the Init and Start job, here the makeout version that was handed in is
                // written.
                Assert.Equal("2.0", Setting(Path.Combine(site.Install, "Data", "EVMETOR.Client.xml"), "makeoutZipVersion"));
                Assert.True(File.Exists(Path.Combine(site.Install, "EVMETOR.Client.log")));
            }
        }

        [Fact]
        public void UpgradeUtilsAsksTheServiceAndRefusesEmptyArguments()
        {
            using (Site site = new Site())
            {
                site.Release("client", "1.2.0.0", "readme.txt=1.2");
                site.Release("client", "1.10.0.0", "readme.txt=1.10");
                site.Release("console", "2.0.0.0", "console.txt=console");
                // UpdateBaseAddress is static, so it keeps this Site's address after the test
                // ends.
                UpgradeUtils.UpdateBaseAddress = site.BaseAddress;

                Assert.Equal("1.10.0.0", UpgradeUtils.CheckLastServiceVersion("client"));
                // CheckLastVersion takes no product; the stub answers it from the console folder.
                Assert.Equal("2.0.0.0", UpgradeUtils.CheckLastVersion());
                Assert.Contains("Name=\"readme.txt\"", UpgradeUtils.GetVersionFile("1.2.0.0", "client"));
                Assert.Equal("1.2", System.Text.Encoding.UTF8.GetString(UpgradeUtils.DownloadFile("readme.txt", "1.2.0.0", "client")));
                // Blank arguments, whether empty, null or only spaces, are refused with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => UpgradeUtils.GetVersionFile(" ", "client"));
                Assert.Throws<ArgumentException>(() => UpgradeUtils.GetVersionFile("1.2.0.0", ""));
                Assert.Throws<ArgumentException>(() => UpgradeUtils.DownloadFile("readme.txt", "", "client"));
                Assert.Throws<ArgumentException>(() => UpgradeUtils.DownloadFile("readme.txt", "1.2.0.0", null));
                Assert.Throws<ArgumentException>(() => UpgradeUtils.GetDownloadFileURL("readme.txt", null, "client"));
                Assert.Throws<ArgumentException>(() => UpgradeUtils.GetDownloadFileURL("readme.txt", "1.2.0.0", " "));
            }
        }
    }
}
