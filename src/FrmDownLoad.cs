/*
 * Upgrades an installed program in place. On load, a background worker first works out which of
 * two executables sits in the application directory and reads its server address and version from
 * the matching XML file under Data. It then asks the upgrade server, on the same host at that port
 * plus 100, for the latest version, downloads the version list and every listed file into a cache
 * folder, copies them over the target directory and a backup folder, and writes the new version
 * back to the XML file. Init must succeed before Start runs, because it sets the paths, `_product`
 * and `_newVersion` that every later step reads. Worker-thread messages reach the list box through
 * `DisplayMsg`, and per-file progress reaches the grid rows through `ProgressChanged`.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.IO;
using System.Data;
using System.Linq;
using System.Diagnostics;
using System.Xml.Linq;

namespace EVMETOR.DownLoad
{
    public partial class FrmDownLoad : Form
    {
        /// <summary>
        /// Created afresh with the worker on every `DoWork` run, so a retry gets a new manager;
        /// `Download` uses it for each file.
        /// </summary>
        private DownloadManager _manager;
        /// <summary>
        /// One worker serves both the first run from Load and every Retry click; it runs `Init` and
        /// `Start` off the UI thread.
        /// </summary>
        private BackgroundWorker _BGWorker = new BackgroundWorker();
        /// <summary>
        /// Wraps `_listFiles`; `ProgressChanged` reads the row list back out of it.
        /// </summary>
        private BindingSource _bindingSource;
        private UpdateHelper _updateHelper;
        /// <summary>
        /// One row model per file in version.xml, where `Index` equals the row position. `Download`
        /// clears and refills this same instance, so the binding source never loses it.
        /// </summary>
        private List<ColModel> _listFiles = new List<ColModel>();
        /// <summary>
        /// Set by `Init` through its ref parameter and shown by `RunWorkerCompleted` when the run
        /// fails.
        /// </summary>
        private string errMsg = string.Empty;

        /// <summary>
        /// 是否是成功
        /// </summary>
        private bool isSuccess = false;
        /// <summary>
        /// Either "client" or "makeout", chosen by `Init` from whichever executable exists; it
        /// picks the config file and is passed to every `UpgradeUtils` call.
        /// </summary>
        private string _product = string.Empty;
        private string _newMakeoutZipVersion = "";
        /// <summary>
        /// Server version string set by `Init`; `Start` reads it and writes it to the config file.
        /// </summary>
        private string _newVersion = "";
        private string _configFile = "";//当前Update配置文件
        public FrmDownLoad()
        {
            InitializeComponent();
            _updateHelper = new UpdateHelper(DisplayMsg);
            // Without this flag, progress reports from the worker would throw instead of raising
            // `ProgressChanged`.
            _BGWorker.WorkerReportsProgress = true;
            _BGWorker.WorkerSupportsCancellation = true;
            _BGWorker.DoWork += _BGWorker_DoWork;
            _BGWorker.RunWorkerCompleted += _BGWorker_RunWorkerCompleted;
            _BGWorker.ProgressChanged += _BGWorker_ProgressChanged;
            dgvDown.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvDown.RowPostPaint += dgvDown_RowPostPaint;
            // Turning off column generation keeps only the two designer columns, bound by
            // `DataPropertyName` to `colName` and `colPer`, so `ColModel.path` and `Index` stay
            // hidden.
            dgvDown.AllowUserToAddRows = false;
            dgvDown.AutoGenerateColumns = false;
        }

        /// <summary>
        /// Draws a row number in each row header after the row paints.
        /// </summary>
        private void dgvDown_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            DataGridView dgv = (DataGridView)sender;
            SolidBrush brush = new SolidBrush(dgv.RowHeadersDefaultCellStyle.ForeColor);
            var table = dgv.DataSource as DataTable;
            // When a `DataTable` carrying an `IsSummaryRow` column is bound, summary rows are left
            // out of the numbering.
            if (table != null && table.Columns.Contains("IsSummaryRow"))
            {
                List<DataRow> rows = table.Select().Take(e.RowIndex + 1).Where(r => Convert.ToInt32(r["IsSummaryRow"]) == 1).ToList();
                // The summary rows among rows 0 to the current row are subtracted. Example: if row
                // 1 is a summary row, row 3 gets 3 - 1 + 1 = 3.
                int num = e.RowIndex - rows.Count + 1;
                bool isSummaryRow = Convert.ToInt32(table.Rows[e.RowIndex]["IsSummaryRow"]) == 1;
                if (!isSummaryRow) e.Graphics.DrawString(num.ToString(), dgv.DefaultCellStyle.Font, brush, e.RowBounds.Location.X + 10, e.RowBounds.Location.Y + 4);
            }
            else
            {
                // For a list source, the number is the 1-based row index, centred vertically in
                // the row.
                SizeF size = e.Graphics.MeasureString((e.RowIndex + 1).ToString(), dgv.DefaultCellStyle.Font);
                float height = size.Height;
                // Example: a 23-pixel row with 12-pixel text puts the text 11.5 - 6 = 5.5 pixels
                // below the row top.
                float newY = e.RowBounds.Location.Y + e.RowBounds.Height / 2f - height / 2;
                e.Graphics.DrawString((e.RowIndex + 1).ToString(), dgv.DefaultCellStyle.Font, brush, e.RowBounds.Location.X + 10, newY);

            }
            // A new brush is made on every paint call, so it is released here each time.
            brush.Dispose();
        }

        /// <summary>
        /// The binding source must exist before the worker starts, because `ProgressChanged` reads
        /// its `DataSource`.
        /// </summary>
        private void FrmDownLoad_Load(object sender, EventArgs e)
        {
            _bindingSource = new BindingSource();
            _bindingSource.DataSource = this._listFiles;
            this.dgvDown.DataSource = _bindingSource;
            _BGWorker.RunWorkerAsync();
        }

        #region 消息输出
        /// <summary>
        /// `per` selects the display mode: 1 marks an error message, 2 replaces the last log line
        /// instead of adding one, and any other value appends.
        /// </summary>
        public void DisplayMsg(string msg, int per)
        {
            // Calls from the worker are sent to the UI thread with a synchronous `Invoke`, so the
            // worker waits until each line is shown and lines keep their order.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, int>((text, p) => { DisplayMsg(text, p); }), new object[] { msg, per });
                return;
            }
            // Every message is written to the program log whatever its mode.
            Program.Log(msg);
            ListViewItem lvItem = new ListViewItem(string.Format("{0}{1}", msg, Environment.NewLine));
            if (per == 1)
            {
                lvItem.BackColor = Color.Red;
            }

            if (per == 2)
            {
                // Mode 2 needs at least one existing line; `Download` uses it so the "n/total"
                // counter keeps rewriting a single line.
                txtLog.Items[txtLog.Items.Count - 1] = lvItem.Text;
                txtLog.Refresh();
            }
            else
            {
                txtLog.Items.Add(lvItem.Text);
                txtLog.SelectedIndex = txtLog.Items.Count - 1;
            }

        }


        /// <summary>
        /// `BackgroundWorker` raises this on the UI thread. `UserState` is expected to be a
        /// `DownloadInfo`, and other states are ignored.
        /// </summary>
        private void _BGWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            DownloadInfo info = e.UserState as DownloadInfo;

            if (info != null)
            {
                _listFiles = this._bindingSource.DataSource as List<ColModel>;
                int index = 0;
                // Rows are matched on file name and temp path together, because `Download` stores
                // `TempFile` in `path`; this tells apart same-named files in different folders.
                ColModel c = _listFiles.Find(x => x.colName == info.FileName && x.path == info.FilePath);
                if (c != null)
                {
                    // If no row matches, `index` stays 0 and the first row becomes current.
                    index = c.Index;
                    // The percent is shown with no decimal places.
                    c.colPer = info.Percent.ToString("0") + "%";
                }
                // A closed form is skipped so nothing is posted to a disposed control.
                if (this.IsDisposed) return;
                this.BeginInvoke((MethodInvoker)(() =>
                {
                    if (index != -1)
                    {
                        this.dgvDown.CurrentCell = this.dgvDown.Rows[index].Cells[0];
                    }
                    // Makes the binding re-read the current item so the new `colPer` text is
                    // painted.
                    this._bindingSource.ResetCurrentItem();


                }));
            }
        }

        /// <summary>
        /// Runs on the UI thread after `DoWork`; when `Start` calls `Environment.Exit`, it never
        /// runs.
        /// </summary>
        private void _BGWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (isSuccess == false)
                MessageBox.Show(!string.IsNullOrEmpty(errMsg) ? errMsg : "下载升级文件失败！");
            else
                MessageBox.Show("更新成功！");
        }

        /// <summary>
        /// The local `isSuccess` holds `Init`'s result; the field is set only after `Init` fails or
        /// `Start` returns.
        /// </summary>
        private void _BGWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            this._manager = new DownloadManager(worker);

            bool isSuccess = Init(ref errMsg);
            if (!isSuccess)
            {
                this.isSuccess = false;
                return;
            }
            this.Start();

            this.isSuccess = true;

        }


        #endregion
        #region 更新方法执行

        /// <summary>
        /// 工作缓存目录
        /// </summary>
        public string UpdateCachePath { get; private set; }
        /// <summary>
        /// 目标程序的全名（绝对路径）
        /// </summary>
        public string TargetFile { get; private set; }
        /// <summary>
        /// 备份
        /// </summary>
        public string DownBakFile { get; set; }
        /// <summary>
        /// 目标程序所在的目录
        /// </summary>
        public string UpdateTargetPath { get; private set; }


        /// <summary>
        /// 升级程序核心文件夹初始化
        /// </summary>
        /// <returns></returns>
        public bool Init(ref string errMsg)
        {
            // Checks run in order, and the first failure sets `errMsg`, logs it as an error and
            // returns false.
            errMsg = string.Empty; DisplayMsg("开始初始化校验...", 0);

            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            // The client executable is checked first, so if both executables are present the
            // client is upgraded.
            if (File.Exists(Path.Combine(currentDir, "EVMETOR.Client.exe")))
            {
                TargetFile = Path.Combine(currentDir, "EVMETOR.Client.exe");
                _product = "client";
                DisplayMsg("当前升级产品为门店客户端", 0);
            }
            else if (File.Exists(Path.Combine(currentDir, "EVMETOR.MakeOut.exe")))
            {
                TargetFile = Path.Combine(currentDir, "EVMETOR.MakeOut.exe");
                _product = "makeout";
                DisplayMsg("当前升级产品为出品程序", 0);
            }
            else
            {
                errMsg = "当前运行目录异常，请将本程序放到门店程序\\出品程序目录下执行";
                DisplayMsg("当前运行目录异常，请将本程序放到门店程序\\出品程序目录下执行", 1);
                return false;
            }
            UpdateTargetPath = Path.GetDirectoryName(TargetFile);
            // A missing Data folder or config file is reported as an unregistered system.
            if (!Directory.Exists(Path.Combine(currentDir, "Data")))
            {
                if (this._product == "client")
                {
                    errMsg = "当前门店系统尚未注册，请先注册！"; DisplayMsg("当前门店系统尚未注册，请先注册！", 1);
                }
                else { errMsg = "当前出品系统尚未注册，请先注册！"; DisplayMsg("当前出品系统尚未注册，请先注册！", 1); }
                return false;
            }
            _configFile = Path.Combine(currentDir, "Data", _product == "client" ? "EVMETOR.Client.xml" : "EVMETOR.MakeOut.xml");
            if (!File.Exists(_configFile))
            {
                if (this._product == "client")
                {
                    errMsg = "当前门店系统尚未注册，请先注册！"; DisplayMsg("当前门店系统尚未注册，请先注册！", 1);
                }
                else { errMsg = "当前出品系统尚未注册，请先注册！"; DisplayMsg("当前出品系统尚未注册，请先注册！", 1); }
                return false;

            }

            string serviceAddress = string.Empty;//服务器地址
            string version = string.Empty;//当前版本
            try
            {
                //加载文件获取 服务地址（ServiceAddress）当前版本（Version）
                var xdoc = XDocument.Load(_configFile);
                // Only direct children of the root are searched, and the first match is taken.
                var topLevel = xdoc.Root.Elements();
                var addr = topLevel.Where(x => x.Name == "ServerAddress").FirstOrDefault();
                if (addr == null)
                {
                    errMsg = string.Format("读取服务地址失败，请检查注册配置文件是否正常！\\'r\\n" + _configFile); DisplayMsg(errMsg, 1); return false;
                }
                else serviceAddress = addr.Value;
                var ver = topLevel.Where(x => x.Name == "Version").FirstOrDefault();
                if (ver == null)
                {
                    errMsg = string.Format("读取当前版本失败，请检查注册配置文件是否正常！\\r\\n" + _configFile); DisplayMsg(errMsg, 1); return false;
                }
                else version = ver.Value;
            }
            catch (Exception ex)
            {
                errMsg = string.Format("读取服务地址以及当前版本失败！\\r\\n" + ex.Message); DisplayMsg(errMsg, 1); Program.Log(ex.ToString()); return false;
            }
            DisplayMsg(string.Format("读取到当前版本号:{0}  ", version), 0);
            try
            {
                Uri uri = new Uri(serviceAddress);
                // Set before any `UpgradeUtils` call in this form.
                UpgradeUtils.UpdateBaseAddress = new Uri(string.Format("{0}://{1}:{2}/", uri.Scheme, uri.Host, (uri.Port + 100).ToString()));
            }
            catch (Exception ex) { errMsg = string.Format("加载升级服务地址失败！\\r\\n" + ex.Message); DisplayMsg(errMsg, 1); Program.Log(ex.ToString()); return false; }
            DisplayMsg(string.Format("服务地址：{0} ", serviceAddress), 0);

            string newVersion = UpgradeUtils.CheckLastServiceVersion(_product);
            DisplayMsg(string.Format("当前服务器最新版本：{0} ", newVersion), 0);
            Version newVer = null;
            Version oldVer = null;
            // A failed parse leaves the value null.
            Version.TryParse(newVersion, out newVer);
            Version.TryParse(version, out oldVer);
            // A null server version counts as already current and prompts the user. A null local
            // version with a valid server version compares as newer, so the upgrade proceeds
            // without asking. Example: 2.1.0 against 2.0.5 proceeds.
            if (newVer == null || newVer <= oldVer)
            {
                // Answering Yes reinstalls the same version.
                if (DialogResult.No == MessageBox.Show("当前程序已经是最新版本，是否需要重新升级覆盖？", "提示", MessageBoxButtons.YesNo))
                {
                    errMsg = string.Format("当前程序已经是最新版本，不需要升级！"); DisplayMsg(errMsg, 1); return false;
                }

            }
            this._newVersion = newVersion;
            DisplayMsg(string.Format("即将开始升级:{0}！", newVersion), 0);

            // The cache folder receives the downloads. The Down folder keeps a copy of version.xml
            // and of every installed file.
            string updatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update");
            this.UpdateCachePath = Path.Combine(updatePath, "EVMETOR.UpdaterNew");
            if (!Directory.Exists(UpdateCachePath))
            {
                Directory.CreateDirectory(UpdateCachePath);
            }
            this.DownBakFile = Path.Combine(updatePath, "Down");
            if (!Directory.Exists(DownBakFile))
            {
                Directory.CreateDirectory(DownBakFile);
            }

            DisplayMsg(string.Format("设置升级临时目录：{0}！", UpdateCachePath), 0);

            Log(string.Format("1.UpdateCachePath:{0}, DownBakFile:{1}, TargetFile:{2}", UpdateCachePath, DownBakFile, TargetFile));

            return true;
        }
        /// <summary>
        /// Exceptions from the program log are swallowed so logging can never stop the upgrade.
        /// </summary>
        public void Log(string str)
        {
            try
            {
                Program.Log(str);
            }
            catch { }

        }
        /// <summary>
        /// Downloads until success or exit, copies the files, then records the version; it relies
        /// on the state set by `Init`.
        /// </summary>
        public void Start()
        {
            string version = this._newVersion;

            DisplayMsg(string.Format("开始升级版本：{0}！", version), 0);

            List<UpdateFile> files = new List<UpdateFile>();
            DownLoadFiles(version, ref files);
            this.BeginInvoke((MethodInvoker)(() =>
            {
                this.dgvDown.Refresh();
            }));
            string msg = string.Empty;
            // If copying fails, the whole process exits with code 0 after the message box.
            bool isCopied = CopyFiles(version, files, ref msg);
            if (!isCopied)
            {
                MessageBox.Show(msg, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Environment.Exit(0);
                return;
            }

            // The version is saved only after every copy succeeds, so an interrupted run still
            // reports the old version next time.
            this.SaveSetting("Version", _newVersion);
            this.DisplayMsg(String.Format("更新完成！", version), 0);
        }

        /// <summary>
        /// Parses version.xml the same way `Download` does, without downloading anything; any error
        /// yields an empty list.
        /// </summary>
        private List<UpdateFile> GetDownLoadedFiles(string verFile)
        {
            try
            {


                if (!File.Exists(verFile)) return new List<UpdateFile>();
                XDocument xdoc = XDocument.Load(verFile);
                List<UpdateFile> updateFileList = xdoc.Element("Update").Element("Files")
                    .Elements("File").Select(item =>
                    {
                        // `Name`, `Dir` and `MD5` are required, and a missing one throws inside
                        // the catch; `Version` is optional.
                        string name = item.Attribute("Name").Value;
                        string relativePath = item.Attribute("Dir").Value;
                        string ver = item.Attribute("Version") == null ? string.Empty : item.Attribute("Version").Value;
                        string md5 = item.Attribute("MD5").Value;
                        UpdateFile updateFile = new UpdateFile()
                        {
                            Name = name,
                            RelativePath = relativePath,
                            Version = ver,
                            MD5 = md5
                        };
                        // The cache subfolder is named after the target executable's
                        // `ProductName`; if the target is missing, `GetFileVersion` returns null
                        // and this throws.
                        string cacheUpdatePath = Path.Combine(UpdateCachePath, GetFileVersion(TargetFile).ProductName);
                        updateFile.CombinationFilePath(cacheUpdatePath, this.UpdateTargetPath);
                        // An entry whose combined paths leave either folder, such as `Dir`
                        // "..\..", throws, and the whole list is discarded.
                        if (!IsUnderDirectory(updateFile.TempFile, cacheUpdatePath) || !IsUnderDirectory(updateFile.TargetFile, this.UpdateTargetPath))
                        {
                            throw new InvalidOperationException(string.Format("文件路径异常:{0}", name));
                        }
                        return updateFile;
                    }).ToList();
                return updateFileList;
            }
            catch (Exception)
            {
                return new List<UpdateFile>();
            }
        }

        /// <summary>
        /// Both paths are made absolute and a separator is added to the base, so "C:\App2\x" does
        /// not count as under "C:\App". The comparison ignores case, and the base folder itself
        /// does not count as under itself.
        /// </summary>
        private static bool IsUnderDirectory(string path, string baseDir)
        {
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取文件内部版本号
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private FileVersionInfo GetFileVersion(string file)
        {
            // Any failure, including a missing file, returns null rather than throwing.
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
        /// Deletes and recreates the cache subfolder so each download attempt starts empty and no
        /// stale file can pass the existence checks in `CopyFiles`.
        /// </summary>
        private void CreateUpdateDirectory()
        {
            DisplayMsg("正在创建升级目录...", 0);
            string cacheUpdatePath = Path.Combine(UpdateCachePath, GetFileVersion(TargetFile).ProductName);
            if (Directory.Exists(cacheUpdatePath))
            {
                Directory.Delete(cacheUpdatePath, true);
            }
            Directory.CreateDirectory(cacheUpdatePath);
        }

        private void DownLoadFiles(string version, ref List<UpdateFile> files)
        {

            // Each pass empties the cache, fetches version.xml again and downloads every file.
            // Success needs the finished flag; Cancel ends the process.
            while (true)
            {

                CreateUpdateDirectory();
                string verFile = GetVersionFile(version);
                bool isDownLoadFinished;
                files = Download(version, verFile, out isDownLoadFinished);
                if (isDownLoadFinished && files != null)
                    break;
                else if (DialogResult.Retry != MessageBox.Show("升级文件下载失败，重新下载请点击【重试】，退出后重新升级请点击【取消】！", "提示",
                    MessageBoxButtons.RetryCancel, MessageBoxIcon.Question))
                {
                    Environment.Exit(0);
                    return;
                }
            }
            Thread.Sleep(500);

            DisplayMsg("文件下载完成", 0);

        }

        /// <summary>
        /// Must run after `CreateUpdateDirectory`, which would delete the file written here. The
        /// same content goes to the cache and to the Down folder as UTF-8.
        /// </summary>
        private string GetVersionFile(string version)
        {
            DisplayMsg("下载版本信息文件...", 0);
            string data = UpgradeUtils.GetVersionFile(version, _product);
            string cacheUpdatePath = Path.Combine(UpdateCachePath, GetFileVersion(TargetFile).ProductName);

            string verFile = Path.Combine(cacheUpdatePath, "version.xml");

            Program.Log("下载Version文件路径:" + verFile);
            File.WriteAllText(verFile, data, System.Text.Encoding.UTF8);
            string decVerFile = Path.Combine(this.DownBakFile, "version.xml");
            if (File.Exists(decVerFile)) File.Delete(decVerFile);
            File.WriteAllText(Path.Combine(this.DownBakFile, "version.xml"), data, System.Text.Encoding.UTF8);
            return verFile;
        }

        /// <summary>
        /// Overwrites each target file and keeps a backup copy. On the first missing temp file it
        /// stops, downloads everything again and copies all files once more; a second miss returns
        /// false.
        /// </summary>
        private bool CopyFiles(string version, List<UpdateFile> files, ref string msg)
        {
            try
            {
                bool isReload = false;
                foreach (var item in files)
                {
                    this.DisplayMsg(string.Format("正在更新文件:{0}", item.Name), 0);
                    if (!File.Exists(item.TempFile))
                    {
                        msg = string.Format("文件[{0}]不存在，下载数据异常", item.TempFile);
                        Program.Log(string.Format("文件[{0}]不存在，下载数据异常，将重新进行下载", item.TempFile));
                        isReload = true;
                        break;
                    }
                    try
                    {
                        // Files whose download name contains "evmetor.download" are neither copied
                        // to the target nor backed up.
                        if (item.DownloadFileName.ToLower().Contains("evmetor.download")) continue;
                        File.Copy(item.TempFile, item.TargetFile, true);

                    }
                    catch (Exception ex)
                    {
                        // A failed copy returns at once, and files copied before it stay replaced.
                        msg = string.Format("覆盖文件{0}失败:" + ex.Message, item.DownloadFileName); Program.Log("覆盖文件失败:" + ex.ToString()); return false;
                    }
                    // An empty `Dir`, "\" or "/" places the backup in the Down folder root;
                    // otherwise the relative folder is created first.
                    if (string.IsNullOrEmpty(item.RelativePath) || item.RelativePath.Equals("\\") ||
                        item.RelativePath.Equals("/"))
                    {
                        File.Copy(item.TempFile, Path.Combine(this.DownBakFile, item.Name), true);
                    }
                    else
                    {
                        if (!Directory.Exists(Path.Combine(this.DownBakFile, item.RelativePath)))
                            Directory.CreateDirectory(Path.Combine(this.DownBakFile, item.RelativePath));
                        File.Copy(item.TempFile, Path.Combine(this.DownBakFile, item.RelativePath, item.Name), true);
                    }
                }
                if (isReload)
                {
                    // This replaces `files` through ref and may end the process.
                    DownLoadFiles(version, ref files);
                    foreach (var item in files)
                    {
                        this.DisplayMsg(string.Format("正在更新文件:{0}", item.Name), 0);
                        if (!File.Exists(item.TempFile))
                        {
                            msg = string.Format("文件[{0}]不存在，下载数据异常", item.TempFile);
                            Program.Log(string.Format("文件[{0}]不存在，下载数据异常，将重新进行下载", item.TempFile));
                            return false;
                        }
                        if (item.DownloadFileName.ToLower().Contains("evmetor.download")) continue;
                        File.Copy(item.TempFile, item.TargetFile, true);
                        // In this pass the backup path comes from `DownloadFileName`, and its
                        // folder is created before copying.
                        string bakFile = Path.Combine(this.DownBakFile, item.DownloadFileName);
                        Directory.CreateDirectory(Path.GetDirectoryName(bakFile));
                        File.Copy(item.TempFile, bakFile, true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                msg = string.Format("覆盖文件失败:" + ex.Message);
                Program.Log("覆盖文件失败:" + ex.ToString());
                return false;
            }
        }
        /// <param name="verFile"></param>
        /// <param name="isDownLoadFinished">所有文件是否下载完毕</param>
        /// <returns></returns>

        private List<UpdateFile> Download(string version, string verFile, out bool isDownLoadFinished)
        {
            // The flag stays false unless every file downloads.
            isDownLoadFinished = false;
            try
            {
                DisplayMsg("开始下载文件...", 0);
                // A missing version file gives an empty list with the flag false, so
                // `DownLoadFiles` offers a retry.
                if (!File.Exists(verFile)) return new List<UpdateFile>();
                XDocument xdoc = XDocument.Load(verFile);
                List<UpdateFile> files = xdoc.Element("Update").Element("Files")
                    .Elements("File").Select(item =>
                    {
                        //获取File节点下相应的值
                        string name = item.Attribute("Name").Value;
                        string relativePath = item.Attribute("Dir").Value;
                        string ver = item.Attribute("Version") == null ? string.Empty : item.Attribute("Version").Value;
                        string md5 = item.Attribute("MD5").Value;
                        UpdateFile file = new UpdateFile()
                        {
                            Name = name,
                            RelativePath = relativePath,
                            Version = ver,
                            MD5 = md5
                        };
                        string cacheUpdatePath = Path.Combine(UpdateCachePath, GetFileVersion(TargetFile).ProductName);
                        file.CombinationFilePath(cacheUpdatePath, this.UpdateTargetPath);
                        if (!IsUnderDirectory(file.TempFile, cacheUpdatePath) || !IsUnderDirectory(file.TargetFile, this.UpdateTargetPath))
                        {
                            throw new InvalidOperationException(string.Format("文件路径异常:{0}", name));
                        }
                        return file;
                    }).ToList();

                // The list is cleared in place so the binding source still holds it.
                this._listFiles.Clear();

                // The counter makes each `Index` equal its row position, which `ProgressChanged`
                // uses to select the row.
                int i = 0;
                files.ForEach(x =>
                {
                    ColModel col = new ColModel()
                    {
                        colName = x.Name,
                        colPer = "等待下载",
                        path = x.TempFile,
                        Index = i
                    };
                    this._listFiles.Add(col);

                    i++;
                });
                DisplayMsg("获取下载文件列表...", 0);
                this.BeginInvoke((MethodInvoker)(() =>
                {
                    this.dgvDown.DataSource = _listFiles;
                    this.dgvDown.Refresh();
                }));
                // Example: with 3 files, the log shows "1/3", then "2/3", then "3/3", each
                // overwriting the previous line; the first one overwrites the file-list message.
                int total = files.Count, num = 1;
                foreach (var file in files)
                {
                    DisplayMsg(string.Format("正在下载文件:{0}  {1}/{2}", file.Name, num, total), 2);
                    num++;
                    string downloadUrl = UpgradeUtils.GetDownloadFileURL(file.DownloadFileName, version, _product);
                    // The first failed file ends the loop and returns an empty list; later files
                    // are not attempted.
                    if (!_manager.DownloadFile(downloadUrl, file.TempFile, file.Name)) return new List<UpdateFile>();
                }
                isDownLoadFinished = true;

                // The marker is added only to the cache copy of version.xml, not to the Down copy.
                XElement element = new XElement("IsDownLoadFinished");
                element.Value = "Y";
                xdoc.Root.Add(element);
                xdoc.Save(verFile);

                return files;
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing attribute or a path outside the folders, is
                // logged and yields an empty list.
                Program.Log("下载报错:" + ex.ToString());
                isDownLoadFinished = false;
                return new List<UpdateFile>();
            }

        }
        /// <summary>
        /// Updates the first root child with this name or appends a new one, then saves; any error
        /// is swallowed, so a failed save is silent.
        /// </summary>
        public void SaveSetting(string configName, string value)
        {
            try
            {
                var xdoc = XDocument.Load(_configFile);

                if (ExistsConfig(configName, xdoc))
                {
                    xdoc.Root.Element(configName).SetValue(value);
                }
                else
                {
                    XElement element = new XElement(configName);
                    element.Value = value;
                    xdoc.Root.Add(element);
                }

                xdoc.Save(_configFile);
            }
            catch { }
        }

        /// <summary>
        /// 是否存在指定配置
        /// </summary>
        /// <param name="configName">要检查的配置名称</param>
        /// <returns></returns>
        private bool ExistsConfig(string configName, XDocument xDoc)
        {
            return xDoc.Root.Element(configName) != null;
        }
        #endregion myRegion


        private void btnRetry_Click(object sender, EventArgs e)
        {
            // `RunWorkerAsync` throws while the worker is busy, so a retry during a run is
            // refused.
            if (_BGWorker.IsBusy)
            {
                MessageBox.Show("正在下载中，请稍后再试");
                return;
            }
            // A retry repeats the whole run, starting again from `Init`.
            this._BGWorker.RunWorkerAsync();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }
    }

}
