/*
 * Deletes a file if it is present and retries once for each of two failure kinds. An IOException
 * is retried after a 500 ms pause, and an access error on a read-only file is retried after that
 * attribute is cleared. A null or empty path throws ArgumentNullException, a missing file does
 * nothing, and a failure on either retry propagates.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.Windows.Forms;


namespace EVMETOR.DownLoad
{
    public class Util
    {
       
        /// <summary>
        /// 如果文件存在则删除
        /// </summary>
        /// <param name="filePath"></param>
        public static void DeleteFileIfExists(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (System.IO.IOException)
                {
                    System.Threading.Thread.Sleep(500);
                    File.Delete(filePath);
                }
                catch (UnauthorizedAccessException)
                {
                    FileAttributes fileAttributes = File.GetAttributes(filePath);
                    // Only the read-only attribute is cleared before retrying; if the file is not
                    // read-only the access error propagates.
                    if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        // Only the read-only bit is removed; all other attributes are kept.
                        File.SetAttributes(filePath, fileAttributes & ~ FileAttributes.ReadOnly);
                        File.Delete(filePath);
                    }
                    else
                    {
                        throw;
                    }
                    

                }
            }
        }
    }

  
}
