/*
 * Entry point of the updater: a named mutex keyed on the product name lets only one copy run, and
 * otherwise the download form is shown. Unhandled exceptions are routed to that form's message
 * display, and Log appends timestamped lines to a text file under the Update folder.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Threading;


namespace EVMETOR.DownLoad
{
    static class Program
    {
       static Mutex mutex;//更新程序加锁，防止重复运行
       /// <summary>
       /// 应用程序的主入口点。
       /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew=false;
            // Passing true requests initial ownership; createdNew is false when another process
            // already created the mutex, and the static field keeps it referenced while the form
            // runs.
            mutex = new Mutex(true, Application.ProductName, out createdNew);//创建新命名的互斥
            if (!createdNew)
            {
                MessageBox.Show("当前已有更新程序运行中，请稍候尝试！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                mutex.Close();
                Environment.Exit(0);
            }
            else
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                FrmDownLoad frmDownLoad = new FrmDownLoad();

                Application.Run(frmDownLoad);

            }                    
        }
        /// <summary>
        /// 捕获所有未处理异常(窗体上非UI的异常处理)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            #region 异常处理

            // Nothing is shown if no download form is open or the thrown object is not an
            // Exception.
            FrmDownLoad frm = Application.OpenForms.OfType<FrmDownLoad>().FirstOrDefault();
            Exception exc = e.ExceptionObject as Exception;
            if (frm != null && exc != null)
            {
                frm.DisplayMsg(exc.ToString(), 0);
            }

            #endregion
        }
        //简单记录下
        public static void Log(string str)
        {
            // The folder is created first because AppendAllText does not create missing
            // directories.
            if (!Directory.Exists(Path.Combine(Application.StartupPath, "Update")))
            {
                Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Update"));
            }
            File.AppendAllText(Application.StartupPath + @"\\Update\\DownLoadLog.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + str + Environment.NewLine);
        }
    }
}
