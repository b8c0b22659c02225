/*
 * Upgrades a desktop program in place. It zips the program's directory as a backup, then fetches a
 * version.xml manifest and the files it lists from an update service through UpgradeUtils, stores
 * them in a cache folder, copies them over the installed files and into a "Down" folder, and
 * restarts the program. There are two entry paths: the three-argument constructor followed by
 * Update(version), or the one-argument constructor followed by Init and then Start, which depends
 * on the paths and _newVersion that Init sets. Every stage reports a message and a progress value
 * through the refreshUI callback and adds to the shared _per counter. The cached manifest also
 * records download state: Download appends an IsDownLoadFinished "Y" element only after its file
 * loop ends, and IsNeedDownLoadFiles reads it to reuse an earlier download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using System.Security.Cryptography;

namespace EVMETOR.DownLoad
{
    public class UpdateHelper
    {
        /// <summary>
        /// Status callback taking a message and a progress value, called directly at each stage. It
        /// works with _per, the running progress total that each stage adds to and passes in.
        /// </summary>
        private Action<string, int> _refreshUI;
        /// <summary>
        /// 当前进度条进度值
        /// </summary>
        private int _per = 0;

        /// <summary>
        /// Root folder for download state. A subfolder named after the target's ProductName holds
        /// version.xml and the downloaded temp files.
        /// </summary>
        public string UpdateCachePath { get; private set; }
        public string TargetFile { get; private set; }
        /// <summary>
        /// A directory, not a file: version.xml and every copied file are also written here.
        /// </summary>
        public string DownBakFile { get; set; }
        public string UpdateTargetPath { get; private set; }
        /// <summary>
        /// Either "makeout" or "client". It is sent to the service with every request and decides
        /// whether SaveSetting runs.
        /// </summary>
        private string _product = string.Empty;
        /// <summary>
        /// Set only by the three-argument constructor. After the one-argument constructor it stays
        /// "".
        /// </summary>
        private string _newMakeoutZipVersion = "";
        /// <summary>
        /// Set by Init to the server's latest version and read by Start.
        /// </summary>
        private string _newVersion = "";
        public UpdateHelper(string targetFile, string newMakeoutZipVersion, Action<string, int> refreshUI)
        {
            _newMakeoutZipVersion = newMakeoutZipVersion;
            _refreshUI = refreshUI;
            TargetFile = targetFile;
            // Case-insensitive substring test on the whole path. "D:\App\MakeOut.exe" lowercases
            // to contain "makeout.exe" and becomes "makeout"; any other path becomes "client".
            _product = targetFile.ToLower().Contains("makeout.exe") ? "makeout" : "client";
            UpdateTargetPath = Path.GetDirectoryName(targetFile);
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The cache folder takes the running application's name without its extension, inside
            // its base directory. With base "C:\Up\" and application "Updater.exe", that gives
            // "C:\Up\Updater".
            var appPath = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.SetupInformation.ApplicationName);
            UpdateCachePath = Path.Combine(baseDir, appPath);
            if (!Directory.Exists(UpdateCachePath))
            {
                Directory.CreateDirectory(UpdateCachePath);
            }
            //备份数据目录
            DownBakFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Down");
            if (!Directory.Exists(DownBakFile))
            {
                Directory.CreateDirectory(DownBakFile);
            }
            Log(string.Format(@"1.UpdateCachePath:{0}, DownBakFile:{1}, TargetFile:{2}", UpdateCachePath, DownBakFile, TargetFile));
        }


        /// <summary>
        /// 执行升级流程
        /// </summary>
        public void Update(string version)
        {

            // The running target is killed before the backup and copy steps so its executable
            // files can be overwritten. Each _per step and pause advances the bar shown through
            // the callback.
            Log(string.Format(@"2.升级版本:{0}", version));
            CloseMainProgram();
            _per += 5;
            Thread.Sleep(500);

            //进行备份
            Backup();
            _per += 10;
            Thread.Sleep(500);

            // Starts empty. When a finished cached download of the same version exists,
            // IsNeedDownLoadFiles fills this with only the entries that still differ from the
            // installed files. Otherwise DownLoadFiles refills it with every manifest entry.
            List<UpdateFile> files = new List<UpdateFile>();
            // 检查是否需要重新下载文件
            if (IsNeedDownLoadFiles(version, ref files))
            {
                DownLoadFiles(version, ref files);
            }

            // 覆盖文件
            string msg = string.Empty;
            // CopyFiles can re-download once by itself. When it still fails, the message box is
            // shown and the process exits, so StartApp is never reached.
            bool isSuccess = CopyFiles(version, files, ref msg);
            if (!isSuccess)
            {
                MessageBox.Show(msg, "提示",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Asterisk);
                Environment.Exit(0);
                return;
            }
            //客户端 需要保存一下出品版本号
            if (!string.IsNullOrWhiteSpace(_product) && _product.Equals("client"))
            {
                // Unlike in Start, the value is written here even when it is empty.
                SaveSetting("makeoutZipVersion", _newMakeoutZipVersion);
            }

            _per += 10;
            // The value passed is a fixed 100, whatever _per has reached.
            _refreshUI("更新成功，正在重启！", 100);

            Thread.Sleep(2000);

            StartApp();
        }

        /// <summary>
        /// 获取文件版本信息
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private FileVersionInfo GetFileVersion(string file)
        {
            // Returns null both for a missing file and for any error while reading version info.
            // Callers that read .ProductName directly therefore need TargetFile to exist.
            try
            {
                if (!File.Exists(file))
                {
                    throw new InvalidOperationException(string.Format("文件:{0}不存在！", file));
                }
                return FileVersionInfo.GetVersionInfo(file);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 创建升级目录
        /// </summary>
        private void CreateUpdateDirectory()
        {
            // Deletes and recreates the per-product cache folder. Any earlier version.xml and temp
            // files are discarded, so each download attempt starts from an empty folder.
            _refreshUI("正在创建升级目录...", _per);
            string productName = GetFileVersion(TargetFile).ProductName;
            string cacheUpdatePath = Path.Combine(UpdateCachePath, productName);
            if (Directory.Exists(cacheUpdatePath))
            {
                Directory.Delete(cacheUpdatePath, true);
            }
            Directory.CreateDirectory(cacheUpdatePath);

        }

        /// <summary>
        /// 关闭主程序
        /// </summary>
        private void CloseMainProgram()
        {
            try
            {
                _refreshUI("正在关闭程序...", _per);
                // Matches processes by the file name without its extension: "...\Client.exe" kills
                // every process named "Client". The loop waits one second after each kill, and any
                // error ends it silently.
                string processName = Path.GetFileNameWithoutExtension(TargetFile);
                Process[] pros = Process.GetProcessesByName(processName);
                foreach (Process p in pros)
                {
                    _refreshUI("关闭：" + p.ProcessName, _per);
                    p.Kill();
                    Thread.Sleep(1000);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 备份当前程序
        /// </summary>
        private void Backup()
        {
            try
            {
                _refreshUI(string.Format(@"正在备份当前程序，请稍后..."), 0);
                // The Backup folder is deleted first, so only the latest archive survives. The
                // whole target directory is then zipped into Backup\yyyyMMdd.zip. Errors are
                // swallowed, so the upgrade carries on without a backup.
                string strBakPath = Path.Combine(UpdateTargetPath, "Backup");
                if (Directory.Exists(strBakPath))
                {
                    Directory.Delete(strBakPath, true);
                }
                if (!Directory.Exists(strBakPath))
                {
                    Directory.CreateDirectory(strBakPath);
                }
                var file = strBakPath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd") + ".zip";
                ZipHelper helper = new ZipHelper();
                helper.ZipDirectory(UpdateTargetPath, file, string.Empty);
            }
            catch (Exception)
            {
            }

        }
        /// <summary>
        /// 检查是否需要重新下载文件
        /// </summary>
        /// <returns></returns>
        private bool IsNeedDownLoadFiles(string version, ref List<UpdateFile> downLoadFiles)
        {
            // Returns false (reuse the cache) only in one case. The cached manifest's Version must
            // equal the requested version ignoring case, IsDownLoadFinished must be "Y", and at
            // least one entry must still need updating. Example: cached "2.1.0" marked Y,
            // requested "2.1.0", two changed files gives false plus those two files. A missing
            // manifest, a missing marker or any exception gives true.
            try
            {
                downLoadFiles = new List<UpdateFile>();
                string productName = GetFileVersion(TargetFile).ProductName;
                string verFile = Path.Combine(UpdateCachePath, productName, "version.xml");
                if (!File.Exists(verFile))
                {
                    return true;
                }
                XDocument xDoc = XDocument.Load(verFile);
                string ver = xDoc.Element("Update").Attribute("Version").Value;
                //若上一次没有下载完成，里面不会存在IsDownLoadFinished节点，则需要重新下载
                string isDownLoadFinished = "N";
                if (xDoc.Element("Update").Element("IsDownLoadFinished") != null)
                {
                    isDownLoadFinished = xDoc.Element("Update").Element("IsDownLoadFinished").Value;
                }
                if (!string.IsNullOrEmpty(isDownLoadFinished) && "Y".Equals(isDownLoadFinished, StringComparison.CurrentCultureIgnoreCase)
                    && !string.IsNullOrEmpty(ver) && version.Equals(ver, StringComparison.CurrentCultureIgnoreCase))
                {
                    //判断下载版本目录中的文件是否和version.xml中对应
                    downLoadFiles = GetDownLoadedFiles(verFile);
                    // An empty list means no installed file differs. That still returns true and
                    // leads to a full download.
                    if (downLoadFiles == null || downLoadFiles.Count() <= 0)
                    {
                        return true;
                    }
                    return false;
                }
                return true;
            }
            catch (Exception exp)
            {
                Program.Log("检查是否需要重新下载失败:" + exp.ToString());
                return true;
            }
        }

        /// <summary>
        /// 获取已经下载过的文件
        /// </summary>
        /// <param name="verFile"></param>
        /// <returns></returns>
        private List<UpdateFile> GetDownLoadedFiles(string verFile)
        {
            try
            {
                if (!File.Exists(verFile))
                {
                    return new List<UpdateFile>();
                }
                var xDoc = XDocument.Load(verFile);
                // Parses the File elements the same way Download does. Name, Dir and MD5
                // attributes are required and Version is optional. Only entries that
                // CheckForUpdate reports as differing are kept. A missing manifest or any parse
                // error gives an empty list.
                var files = xDoc.Element("Update").Element("Files").Elements("File").Select(item =>
                 {
                     var strName = item.Attribute("Name").Value;
                     var strDir = item.Attribute("Dir").Value;
                     var strFileVersion = item.Attribute("Version") == null ? string.Empty : item.Attribute("Version").Value;
                     var strMD5 = item.Attribute("MD5").Value;
                     var file = new UpdateFile
                     {
                         Name = strName,
                         RelativePath = strDir,
                         Version = strFileVersion,
                         MD5 = strMD5
                     };
                     // Each entry resolves its cache and target paths from the product folder and
                     // UpdateTargetPath.
                     var productName = GetFileVersion(TargetFile).ProductName;
                     string cacheUpdatePath = Path.Combine(UpdateCachePath, productName);
                     file.CombinationFilePath(cacheUpdatePath, UpdateTargetPath);
                     return file;
                 }).Where(f => CheckForUpdate(f)).ToList();
                return files;
            }
            catch (Exception)
            {
                return new List<UpdateFile>();
            }
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <returns></returns>
        private void DownLoadFiles(string version, ref List<UpdateFile> files)
        {
            //创建升级目录
            while (true)
            {
                // Each pass wipes the cache folder, fetches a fresh manifest and downloads every
                // listed file. The loop exits only when Download reports completion. Otherwise the
                // user chooses Retry or Cancel, and Cancel ends the process. _per grows by 5 on
                // every attempt.
                CreateUpdateDirectory();
                _per += 5;
                //下载版本信息文件
                string verFile = GetVersionFile(version);
                bool isDownLoadFinished = false;
                // Replaces the caller's list through ref with the full, unfiltered manifest
                // entries.
                files = Download(version, verFile, out isDownLoadFinished);
                if (isDownLoadFinished && files != null)
                {
                    break;
                }
                DialogResult result = MessageBox.Show("升级文件下载失败，重新下载请点击【重试】，退出后重新升级请点击【取消】！", "提示",
                                           MessageBoxButtons.RetryCancel,
                                           MessageBoxIcon.Question);
                if (result != DialogResult.Retry)
                {
                    Environment.Exit(0);
                }
            }
            Thread.Sleep(500);

            _refreshUI("文件下载完成", _per);
        }

        /// <summary>
        /// 获取版本文件信息
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        private string GetVersionFile(string version)
        {
            _refreshUI("下载版本信息文件...", _per);
            // The service's manifest text is written as UTF-8 to two places. One is the cache
            // folder, whose path is returned and parsed by Download. The other is DownBakFile,
            // where any older copy is deleted first.
            string xmlContent = UpgradeUtils.GetVersionFile(version, _product);
            string productName = GetFileVersion(TargetFile).ProductName;
            string verFile = Path.Combine(UpdateCachePath, productName, "version.xml");
            Program.Log("下载Version文件路径:" + verFile);
            File.WriteAllText(verFile, xmlContent, Encoding.UTF8);
            //备份数据目录，将文件放在新的升级目录中
            string bakVersionFile = Path.Combine(DownBakFile, "version.xml");
            if (File.Exists(bakVersionFile))
            {
                File.Delete(bakVersionFile);
            }
            File.WriteAllText(Path.Combine(DownBakFile, "version.xml"), xmlContent, Encoding.UTF8);
            return verFile;
        }


        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="verFile"></param>
        private List<UpdateFile> Download(string version, string verFile, out bool isDownLoadFinished)
        {
            isDownLoadFinished = false;
            try
            {
                _refreshUI("开始下载文件...", _per);
                if (!File.Exists(verFile))
                {
                    return new List<UpdateFile>();
                }
                var xDoc = XDocument.Load(verFile);
                // Every manifest entry is downloaded, with no check against the installed files.
                var files = xDoc.Element("Update").Element("Files").Elements("File").Select(item =>
                {
                    var strName = item.Attribute("Name").Value;
                    var strDir = item.Attribute("Dir").Value;
                    var strFileVersion = item.Attribute("Version") == null ? string.Empty : item.Attribute("Version").Value;
                    var strMD5 = item.Attribute("MD5").Value;
                    var file = new UpdateFile
                    {
                        Name = strName,
                        RelativePath = strDir,
                        Version = strFileVersion,
                        MD5 = strMD5
                    };
                    string productName = GetFileVersion(TargetFile).ProductName;
                    string cacheUpdatePath = Path.Combine(UpdateCachePath, productName);
                    file.CombinationFilePath(cacheUpdatePath, UpdateTargetPath);
                    return file;
                }).ToList();
                int per = 1;
                if (_per < 100 && files.Count > 0)
                {
                    // Half of the remaining progress is spread across the downloads. With _per 20
                    // and 8 files: (100 - 20) / (8 * 2) = 5 per file, ending at 60, and CopyFiles
                    // uses the rest. Integer division makes the step 0 when there are more files
                    // than half the remaining range.
                    per = (100 - _per) / (files.Count * 2);
                }
                var count = files.Count;
                var index = 0;
                foreach (var item in files)
                {
                    // The counter is shown before it is incremented, so three files display 0/3,
                    // 1/3, 2/3.
                    _refreshUI(string.Format(@"正在下载文件:{0}  {1}/{2}", item.Name, index, count), _per);
                    index++;
                    byte[] bytes = UpgradeUtils.DownloadFile(item.DownloadFileName, version, _product);
                    _per += per;
                    // A null response is skipped rather than treated as a failure. CopyFiles later
                    // finds the missing TempFile.
                    if (bytes != null)
                    {
                        File.WriteAllBytes(item.TempFile, bytes);

                    }
                }
                //这里表示此次下载成功了
                isDownLoadFinished = true;
                // The marker is added and saved only after the loop ends. An interrupted run
                // leaves a manifest without it, so the next IsNeedDownLoadFiles call asks for a
                // download.
                var ele = new XElement("IsDownLoadFinished");
                ele.Value = "Y";
                xDoc.Root.Add(ele);
                xDoc.Save(verFile);

                return files;
            }
            catch (Exception exp)
            {
                Program.Log("下载报错:" + exp.ToString());
                isDownLoadFinished = false;
                return new List<UpdateFile>();
            }
        }

        /// <summary>
        /// 检查是否需要升级
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private bool CheckForUpdate(UpdateFile file)
        {
            // Checks run in this order. A missing installed file needs an update. A file named
            // exactly "version.xml" never does. With no Version in the manifest, only the MD5 is
            // compared. When the installed FileVersion equals the manifest Version, the MD5
            // decides. A different or absent FileVersion needs an update. Any exception, including
            // a failed hash, counts as needing an update.
            try
            {
                if (!File.Exists(file.TargetFile))
                {
                    return true;
                }
                //version.xml 不参与对比，不需要更新
                if (file.Name.Equals("version.xml", StringComparison.CurrentCulture))
                {
                    return false;
                }
                //输出包文件使用的是MD5对比
                if (string.IsNullOrEmpty(file.Version))
                {
                    string md5 = GetMD5HashFromFile(file.TargetFile);

                    return !md5.Equals(file.MD5, StringComparison.CurrentCultureIgnoreCase);
                }
                //空白  硬盘警告   都是使用MD5对比， 到这里的文件非MD5对比的肯定存在Version
                string fileVersion = GetFileVersion(file.TargetFile).FileVersion;
                //使用版本号对比
                if (fileVersion != null && fileVersion.Equals(file.Version, StringComparison.CurrentCultureIgnoreCase))
                {
                    string md5 = GetMD5HashFromFile(file.TargetFile);
                    return !md5.Equals(file.MD5, StringComparison.CurrentCultureIgnoreCase);
                }

                return true;
            }
            catch (Exception exp)
            {
                Program.Log(file.DownloadFileName + "对比版本异常：" + exp.ToString());
                return true;
            }
        }
        /// <summary>
        /// 获取MD5
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static string GetMD5HashFromFile(string fileName)
        {
            try
            {
                // Returns the MD5 of the file's bytes as 32 lowercase hex characters. Any error is
                // rethrown as a plain Exception carrying only the message.
                using (FileStream file = new FileStream(fileName, System.IO.FileMode.Open, FileAccess.Read))
                {
                    MD5 md5 = new MD5CryptoServiceProvider();
                    byte[] retVal = md5.ComputeHash(file);
                    file.Close();

                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < retVal.Length; i++)
                    {
                        sb.Append(retVal[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("GetMD5HashFromFile() fail,error:" + ex.Message);
            }
        }

        /// <summary>
        /// 覆盖文件
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        private bool CopyFiles(string version, List<UpdateFile> files, ref string msg)
        {
            try
            {
                // Each TempFile is copied over its TargetFile and into DownBakFile under its bare
                // Name. At the first missing TempFile the loop stops and one full re-download
                // runs, which replaces files through ref. Then every file is copied again,
                // including those already copied. A second missing file returns false with msg
                // set.
                int per = 1;
                if (_per < 100 && files.Count > 0)
                {
                    // The remaining progress is split evenly across the files. _per 60 with 4
                    // files gives 10 each, and the cap below keeps _per at or under 100.
                    per = (100 - _per) / files.Count();
                }
                // 先验证文件是否存在
                bool isReload = false;
                foreach (var item in files)
                {
                    _refreshUI(string.Format(@"正在更新文件:{0}", item.Name), _per);
                    if (!File.Exists(item.TempFile))
                    {
                        msg = string.Format(@"文件[{0}]不存在，下载数据异常", item.TempFile);
                        Program.Log(string.Format(@"文件[{0}]不存在，下载数据异常，将重新进行下载", item.TempFile));
                        isReload = true;
                        break;
                    }

                    File.Copy(item.TempFile, item.TargetFile, true);
                    //备份数据目录
                    File.Copy(item.TempFile, Path.Combine(DownBakFile, item.Name), true);

                    if (_per + per > 100)
                    {
                        _per = 100;
                    }
                    else
                    {
                        _per += per;
                    }
                }

                if (isReload)
                {
                    // Recomputed from the _per reached at the break, before DownLoadFiles adds its
                    // own steps.
                    per = 1;
                    if (_per < 100 && files.Count() > 0)
                    {
                        per = (100 - _per) / files.Count();
                    }
                    //如果下载数据异常，文件不存在，则重新下载，重新执行覆盖逻辑
                    DownLoadFiles(version, ref files);
                    foreach (var item in files)
                    {
                        _refreshUI(string.Format(@"正在更新文件:{0}", item.Name), _per);
                        if (!File.Exists(item.TempFile))
                        {
                            msg = string.Format(@"文件[{0}]不存在，下载数据异常", item.TempFile);
                            Program.Log(string.Format(@"文件[{0}]不存在，下载数据异常，将重新进行下载", item.TempFile));
                            return false;
                        }

                        File.Copy(item.TempFile, item.TargetFile, true);
                        //备份数据目录
                        File.Copy(item.TempFile, Path.Combine(DownBakFile, item.Name), true);

                        if (_per + per > 100)
                        {
                            _per = 100;
                        }
                        else
                        {
                            _per += per;
                        }
                    }
                }

                return true;

            }
            catch (Exception exp)
            {
                // Any copy exception returns false. Update and Start then show msg and exit.
                msg = string.Format("覆盖文件失败:" + exp.Message);
                Program.Log("覆盖文件失败:" + exp.ToString());
                return false;
            }
        }

        /// <summary>
        /// 启动升级程序
        /// </summary>
        private void StartApp()
        {
            try
            {
                // Application.Exit asks the WinForms message loops to close. The target is then
                // launched and this thread blocks until that new process exits. Errors are
                // ignored.
                Application.Exit();
                var processStart = new ProcessStartInfo(TargetFile);
                Process proc = Process.Start(processStart);
                proc.WaitForExit();
            }
            catch (Exception)
            {

            }
        }

        //升级客户端
        public UpdateHelper(Action<string, int> refreshUI)
        {
            // Stores only the callback. TargetFile, _product, paths and _newVersion stay unset
            // until Init succeeds, so Init must run before Start.
            _refreshUI = refreshUI;
        }

        public bool Init(ref string errMsg)
        {
            errMsg = string.Empty;
            _refreshUI("开始初始化校验...", 0);
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The client executable is looked for first in this program's own base directory. If
            // both executables exist, the client wins.
            if (File.Exists(Path.Combine(baseDir, "EVMETOR.Client.exe")))
            {
                TargetFile = Path.Combine(baseDir, "EVMETOR.Client.exe");  // TargetFile的值就是门店收银主程序这个exe的全路径
                _product = "client";
                _refreshUI("--当前升级产品为门店客户端", 0);
            }
            else if (File.Exists(Path.Combine(baseDir, "EVMETOR.MakeOut.exe")))
            {
                TargetFile = Path.Combine(baseDir, "EVMETOR.MakeOut.exe");
                _product = "makeout";
                _refreshUI("--当前升级产品为出品程序", 0);
            }
            else
            {
                errMsg = "当前运行目录异常，请将本程序放到门店程序\\出品程序目录下执行";
                _refreshUI("--当前运行目录异常，请将本程序放到门店程序\\出品程序目录下执行", 1);
                return false;
            }
            UpdateTargetPath = Path.GetDirectoryName(TargetFile); // 拿到主程序的根路径，真正要升级包括data、images等第三方资源
            // Both the Data folder and the product's config file are required, and either one
            // missing is reported as unregistered.
            if (!Directory.Exists(Path.Combine(baseDir, "Data")))
            {
                if (_product == "client")
                {
                    errMsg = "当前门店系统尚未注册，请先注册！";
                    _refreshUI("--当前门店系统尚未注册，请先注册！", 1);
                }
                else
                {
                    errMsg = "当前出品系统尚未注册，请先注册！";
                    _refreshUI("--当前出品系统尚未注册，请先注册！", 1);
                }
                return false;
            }
            var configFile = Path.Combine(
                baseDir, "Data", _product == "client" ? "EVMETOR.Client.xml" : "EVMETOR.MakeOut.xml");
            if (!File.Exists(configFile))
            {
                if (_product == "client")
                {
                    errMsg = "当前门店系统尚未注册，请先注册！";
                    _refreshUI("--当前门店系统尚未注册，请先注册！", 1);
                }
                else
                {
                    errMsg = "当前出品系统尚未注册，请先注册！";
                    _refreshUI("--当前出品系统尚未注册，请先注册！", 1);
                }
                return false;
            }
            string serverAddress = string.Empty;
            string version = string.Empty;
            try
            {
                var xDoc = XDocument.Load(configFile);
                var elements = xDoc.Root.Elements();
                //拿到数据地址
                var ele = elements.Where(x => x.Name == "ServerAddress").FirstOrDefault();
                if (ele == null)
                {
                    errMsg = string.Format("读取服务地址失败，请检查注册配置文件是否正常！\r\n" + configFile);
                    _refreshUI("--" + errMsg, 1);
                    return false;
                }
                serverAddress = ele.Value;
                // 拿到版本号
                var eleVer = elements.Where(x => x.Name == "Version").FirstOrDefault();
                if (eleVer == null)
                {
                    errMsg = string.Format(@"读取当前版本失败，请检查注册配置文件是否正常！\'r\n" + configFile);
                    _refreshUI("--" + errMsg, 1);
                    return false;
                }
                version = eleVer.Value;
            }
            catch (Exception exp)
            {
                errMsg = string.Format(@"读取服务地址以及当前版本失败！\r\n" + exp.Message);
                _refreshUI("--" + errMsg, 1);
                Program.Log(exp.ToString());
                return false;
            }
            _refreshUI(string.Format(@"读取到当前版本号:{1} 服务地址：{0} ", serverAddress, version), 0);

            try
            {
                var uri = new Uri(serverAddress);
                UpgradeUtils.UpdateBaseAddress = new Uri(string.Format(@"{0}://{1}:{2}/", uri.Scheme, uri.Host, (uri.Port + 100).ToString()));
            }
            catch (Exception exp)
            {
                errMsg = string.Format(@"加载升级服务地址失败！\r\n" + exp.Message);
                _refreshUI("--" + errMsg, 1);
                Program.Log(exp.ToString());
                return false;
            }
            //拿到服务器上发布的最新版本
            var lastVersion = UpgradeUtils.CheckLastServiceVersion(_product);
            Version newVer = null;
            Version oldVer = null;

            Version.TryParse(lastVersion, out newVer);
            Version.TryParse(version, out oldVer);
            // TryParse leaves null on failure. An unparsable latest version stops the upgrade. A
            // null oldVer compares below any Version, so an unparsable current version with a
            // parsable latest proceeds.
            if (newVer == null || newVer <= oldVer)
            {
                errMsg = string.Format(@"当前程序已经是最新版本，不需要升级！");
                _refreshUI("--" + errMsg, 1);
                return false;
            }
            _newVersion = lastVersion; // 获取到最新的版本
            _refreshUI(string.Format(@"当前服务器最新版本:{0} 即将升级！", lastVersion), 0);

            //创建升级临时存放目录
            var tempUpdatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update");
            // This path keeps the cache and DownBakFile under an Update folder in the base
            // directory, not beside the application name as the other constructor does.
            UpdateCachePath = Path.Combine(tempUpdatePath, "EVMETOR.UpdaterNew");
            if (!Directory.Exists(UpdateCachePath))
            {
                Directory.CreateDirectory(UpdateCachePath);
            }
            //备份数据目录
            DownBakFile = Path.Combine(tempUpdatePath, "Down");
            if (!Directory.Exists(DownBakFile))
            {
                Directory.CreateDirectory(DownBakFile);
            }
            _refreshUI(string.Format(@"设置升级临时目录：{0}！", UpdateCachePath), 0);
            Log(string.Format(@"1.UpdateCachePath:{0}, DownBakFile:{1}, TargetFile:{2}", UpdateCachePath, DownBakFile, TargetFile));
            return true;
        }
        /// <summary>
        /// 客户端升级流程
        /// </summary>
        public void Start()
        {
            // Compared with Update, this path has no process-closing step and no cache check. It
            // always downloads the manifest and files for _newVersion.
            var version = _newVersion;
            Log(string.Format(@"2.开始升级版本:{0}", version));

            //进行备份
            Backup();
            Thread.Sleep(500);

            List<UpdateFile> files = new List<UpdateFile>();
            // 客户端确保需要下载对应这个新版本的文件列表
            DownLoadFiles(version, ref files);


            // 覆盖文件
            string msg = string.Empty;
            bool isSuccess = CopyFiles(version, files, ref msg);
            if (!isSuccess)
            {
                MessageBox.Show(msg, "提示",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Asterisk);
                Environment.Exit(0);
                return;
            }
            //客户端 保存新的出品端版本号到配置文件
            if (!string.IsNullOrWhiteSpace(_product) && _product.Equals("client") && !string.IsNullOrEmpty(_newMakeoutZipVersion))
            {
                SaveSetting("makeoutZipVersion", _newMakeoutZipVersion);
            }

            _per += 10;
            _refreshUI("更新成功，正在重启！", 100);
            Thread.Sleep(2000);
            StartApp();
        }
        #region 日志
        static object _lock_log = new object();
        /// <summary>
        /// Any exception from Program.Log is swallowed, so logging never interrupts the upgrade.
        /// </summary>
        public void Log(string str)
        {
            try
            {
                Program.Log(str);
            }
            catch
            {
            }
        }
        #endregion
        #region 保存客户端配置
        public void SaveSetting(string configName, string value)
        {
            try
            {
                // Always edits the client config under UpdateTargetPath\Data. It updates the named
                // direct child of the root or appends a new one, then saves. Errors are ignored.
                var clientFile = Path.Combine(UpdateTargetPath, "Data", "EVMETOR.Client.xml");
                var srcXml = XDocument.Load(clientFile);

                #region 保存配置
                if (ExistsConfig(configName, srcXml))
                {
                    srcXml.Root.Element(configName).SetValue(value);
                }
                else
                {
                    var element = new XElement(configName);
                    element.Value = value;
                    srcXml.Root.Add(element);
                }
                srcXml.Save(clientFile);
                #endregion

            }
            catch
            {
            }
        }
        /// <summary>
        /// Looks only at direct children of the root.
        /// </summary>
        private bool ExistsConfig(string configName, XDocument xDoc)
        {
            return xDoc.Root.Element(configName) != null;
        }
        #endregion
    }
}
