/*
 * Downloads a URL into a local file on the calling thread, copying it in 1024-byte chunks and
 * reporting progress through a BackgroundWorker. DownloadFile is the public entry point and calls
 * the private copy method. That method fills DownloadInfo objects and hands them to
 * DownloadingStatusChanged, which forwards each one as the worker's progress state. Cancel sets a
 * flag that the copy loop checks after each read, and the loop clears it again once it has handled
 * it. The stopwatch, byte counters and cancel flag belong to the instance and are shared by every
 * download run on it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ComponentModel;

namespace EVMETOR.DownLoad
{
    class DownloadManager
    {
        /// <summary>
        /// Size of each read from the response stream; each pass of the loop writes at most this
        /// many bytes and sends one progress report.
        /// </summary>
        private const int BufferSize = 1024;//缓冲区字节

        /// <summary>
        /// Proxy settings shared by all instances; a proxy is set up only when the address is not
        /// empty.
        /// </summary>
        private static string UserProxyAddress = @"";      //代理的地址
        private static string ProxyUserName = @"";//初始化为空，避免为null
        private static string ProxyUserPasswd = @"";      //代理的用户密码
        private static string DomainName = @"";           //代理的用户登录的域名

        /// <summary>
        /// Times the current speed window; it is restarted each time a speed is computed, so each
        /// speed covers only the bytes since the last restart.
        /// </summary>
        private Stopwatch _downloadStopWatch; //计时器
        private int _currentDownloadTotalBytes;   //当前下文件总共字节数
        private int _currentDownloadBytesSinceStopWatch;//最近已经下载字节数
        /// <summary>
        /// Set by Cancel and read by the copy loop; set back to false once a cancelled download has
        /// been reported.
        /// </summary>
        private bool _cancelDownload = false;
        /// <summary>
        /// Receives every status report; when it is null, downloads still run but nothing is
        /// reported.
        /// </summary>
        private BackgroundWorker _bgWorker = null;
        public DownloadManager(BackgroundWorker bgWorker)
        {
            _bgWorker = bgWorker;
            _downloadStopWatch = new Stopwatch();
        }
        /// <summary>
        /// 调用方法
        /// </summary>
        /// <param name="url"></param>
        /// <param name="fileName"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool DownloadFile(string url, string fileName, string name)
        {
            bool ret = false;
            string temp = string.Empty;

            try
            {
                //下载文件
                if (!WebClientDownloadInstallerFile(url, fileName, name, out temp))
                {
                    return false;
                }

                FileInfo fInfo = new FileInfo(fileName);
                long size = fInfo.Length;
                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// 取消下载
        /// </summary>
        public void Cancel()
        {
            _cancelDownload = true;
        }

        /// <summary>
        /// 采取webclient的方式再次下载资源文件
        /// </summary>
        /// <param name="url"></param>
        /// <param name="fileName"></param>
        /// <param name="failureReason"></param>
        /// <returns></returns>
        private bool WebClientDownloadInstallerFile(string url, string fileName, string name, out string failureReason)
        {
            // Deletes any old file, creates fileName, opens the URL, then copies the response into
            // the file until the stream ends or Cancel is called. Returns true only after a full
            // copy that was not cancelled; exceptions thrown inside the try are caught, their
            // message goes to failureReason and the result stays false.
            failureReason = string.Empty;
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }
            bool ret = false;
            Stream responseStream = null;
            FileStream localStream = null;
            double totalBytes = 0;
            long totalReceived = 0;
            // Started before the try so that the finally block stops it on every path.
            _downloadStopWatch.Start();
            try
            {
                Uri actualUri = new Uri(url);
                _currentDownloadTotalBytes = 0;
                _currentDownloadBytesSinceStopWatch = 0;

                using (MyWebClient webClient = new MyWebClient())
                {

                    if (!string.IsNullOrEmpty(UserProxyAddress))
                    {
                        webClient.CustomWebProxy = new WebProxy(UserProxyAddress);
                        if (ProxyUserName != null && ProxyUserPasswd != null)
                        {
                            webClient.CustomWebProxy.Credentials = new NetworkCredential(ProxyUserName, ProxyUserPasswd, DomainName);
                        }
                    }

                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);   //删除原来的文
                    }

                    localStream = new FileStream(fileName, FileMode.Create);   //打开新文

                    responseStream = webClient.OpenRead(actualUri); //加载链接

                    // Read after OpenRead because the headers come from that response; 0 means the
                    // length is unknown.
                    totalBytes = GetContentLength(webClient); //获取总共的字节数



                    byte[] byteBuffer = new byte[BufferSize];//定义字节组



                    long sizeTemp = 0;
                    int bytesRead;
                    // Read runs before the cancel check, so once Cancel is called the chunk just
                    // read is dropped, not written.
                    while ((bytesRead = responseStream.Read(byteBuffer, 0, BufferSize)) > 0 && !_cancelDownload)
                    {
                        localStream.Write(byteBuffer, 0, bytesRead);
                        totalReceived += bytesRead;
                        sizeTemp += bytesRead;

                        int speed = 0;
                        // Speed in KB/s over the window since the last restart: for example, 20480
                        // bytes in 200 ms gives 20 / 0.2 = 100. Passes that fall inside a window
                        // of 100 ms or less report a speed of 0.
                        if (_downloadStopWatch.ElapsedMilliseconds > 100)
                        {

                            double KByte = sizeTemp / 1024.0;
                            double second = _downloadStopWatch.ElapsedMilliseconds / 1000.0;
                            double speedTmp = KByte / second;

                            speed = (int)Math.Round(speedTmp, 0);
                            _downloadStopWatch.Reset();
                            _downloadStopWatch.Start();
                            sizeTemp = 0;
                        }

                        // Fraction done, capped at 1 in case more bytes arrive than Content-Length
                        // stated. With an unknown length it stays 0, so every report shows 0
                        // percent. Example: 512000 of 1024000 bytes gives 0.5, then 50.
                        double per = 0;                        
                        if (totalBytes > 0)
                        {
                            per = totalReceived / totalBytes;
                            if (per > 1)
                                per = 1;
                        }                        
                        
                        int percent = (int)(per * 100);
                        if (totalReceived != 0)
                        {
                            DownloadInfo info = new DownloadInfo();
                            info.AllByte = totalBytes / 1024.0;
                            info.FilePath = fileName;
                            // AllByte uses floating-point division, but HasDownByte uses
                            // whole-number long division before widening: 1500 bytes gives 1, not
                            // about 1.46.
                            info.HasDownByte = totalReceived / 1024;
                            info.FileName = name;
                            info.Message = name;
                            info.Percent = percent;
                            info.Speed = speed;
                            DownloadingStatusChanged(info);
                        }
                    }

                    // A cancelled download reports 100 percent with its own message, leaves the
                    // partial file on disk and returns false; the next download runs again.
                    if (_cancelDownload)
                    {
                        _cancelDownload = false;
                        //下载结束
                        DownloadInfo info = new DownloadInfo();
                        info.Message = "已取消下载";
                        info.FilePath = fileName;
                        info.FileName = name;
                        info.Percent = 100;
                        info.Speed = 0;
                        DownloadingStatusChanged(info);

                    }
                    else
                    {
                        if (bytesRead >= 0)
                        {
                            ret = true;
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                // Delete, create, open and read failures all end here, and the final success
                // report is then skipped.
                failureReason = ex.Message;
            }
            finally
            {
                // The streams are closed on every path, including exceptions and cancel.
                _downloadStopWatch.Stop();
                if (localStream != null)
                {
                    localStream.Close();
                }

                if (responseStream != null)
                {
                    responseStream.Close();
                }
            }


            //成功下载
            if (ret)
            {
                DownloadInfo info = new DownloadInfo();
                info.Message = "xxx";
                info.FileName = name;
                info.FilePath = fileName;
                info.Percent = 100;

                info.Speed = 0;
                info.AllByte = totalBytes / 1024.0;
                info.HasDownByte = totalBytes / 1024.0;
                DownloadingStatusChanged(info);

            }

            return ret;


        }

        /// <summary>
        /// 或者http下载数据的大小
        /// </summary>
        /// <param name="webClient"></param>
        /// <returns></returns>
        private static double GetContentLength(MyWebClient webClient)
        {
            // A missing or non-numeric Content-Length yields 0, which the caller treats as an
            // unknown length.
            double totalBytes = 0;
            if (webClient.ResponseHeaders[@"Content-Length"] != null)
            {
                string contentLength = webClient.ResponseHeaders[@"Content-Length"];
                if (!double.TryParse(contentLength, out totalBytes))
                {
                    totalBytes = 0;
                }
            }
            return totalBytes;
        }

        /// <summary>
        /// 通知下载状态改变
        /// </summary>
        /// <param name="info"></param>
        private void DownloadingStatusChanged(DownloadInfo info)
        {
            // The progress percentage is always passed as 0, so receivers read Percent from the
            // DownloadInfo user state. ReportProgress throws if the worker was not set to report
            // progress.
            if (_bgWorker != null && info != null)
            {
                _bgWorker.ReportProgress(0, info);
            }
        }
    }

    /// <summary>
    /// Carries one status report: sizes in kilobytes, Percent from 0 to 100 and Speed in KB/s.
    /// </summary>
    class DownloadInfo
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public int Percent { get; set; }
        public string Message { get; set; }
        public int Speed { get; set; }
        public double AllByte { get; set; }
        public double HasDownByte { get; set; }
    }
}
