/*
 * Packs every file under a folder and its subfolders into one zip with SharpZipLib's
 * ZipOutputStream, encrypting it when a password is given. If the archive itself lies inside that
 * folder, it is left out.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace EVMETOR.DownLoad
{
    /// <summary>
    /// 压缩帮助类
    /// </summary>
    public class ZipHelper
    {
        /// <summary>
        /// 压缩文件夹，压缩包本身位于该文件夹内时不参与压缩
        /// </summary>
        /// <param name="folderToZip">要压缩的文件夹</param>
        /// <param name="zipFile">压缩包路径</param>
        /// <param name="password">密码，为空则不加密</param>
        /// <returns></returns>
        public bool ZipDirectory(string folderToZip, string zipFile, string password)
        {
            // The root keeps exactly one trailing separator, so Substring(root.Length) below
            // strips the folder. For example, C:\a\ and C:\a both give C:\a\, and C:\a\sub\b.txt
            // becomes sub\b.txt.
            string root = Path.GetFullPath(folderToZip).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string zipFullName = Path.GetFullPath(zipFile);
            using (ZipOutputStream zipStream = new ZipOutputStream(File.Create(zipFile)))
            {
                if (!string.IsNullOrEmpty(password))
                {
                    zipStream.Password = password;
                }
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    // The zip is already created when the folder is listed, so without this check
                    // it would be packed into itself.
                    if (string.Equals(Path.GetFullPath(file), zipFullName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    ZipEntry entry = new ZipEntry(ZipEntry.CleanName(file.Substring(root.Length)));
                    entry.DateTime = File.GetLastWriteTime(file);
                    zipStream.PutNextEntry(entry);
                    using (FileStream fs = File.OpenRead(file))
                    {
                        fs.CopyTo(zipStream);
                    }
                    zipStream.CloseEntry();
                }
            }
            // Errors come out as exceptions, so the result is true on every return.
            return true;
        }
    }
}
