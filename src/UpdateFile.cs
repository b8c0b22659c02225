/*
 * Describes one file in an update package and resolves where it is downloaded to and where it is
 * finally placed. CombinationFilePath must run before TempFile and TargetFile are read; it joins
 * RelativePath and Name under each root, rejects results that resolve outside that root, and
 * creates the needed subdirectories in both trees. DownloadFileName gives the same relative name
 * without any root.
 */
using System;
using System.IO;

namespace EVMETOR.DownLoad
{
    public class UpdateFile
    {
        /// <summary>
        /// 文件名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 文件存放目录相对路径
        /// </summary>
        public string RelativePath { get; set; }
        /// <summary>
        /// 文件版本
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// 下载缓存文件路径
        /// </summary>
        public string TempFile { get; private set; }
        /// <summary>
        /// 文件目标路径
        /// </summary>
        public string TargetFile { get; private set; }
        /// <summary>
        /// 文件效验值
        /// </summary>
        public string MD5 { get; set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public decimal Size { get; set; }
        /// <summary>
        /// 压缩下载文件名
        /// </summary>
        public string DownloadFileName
        {
            get
            {
                // An empty path or one that is only a separator means the file sits at the root,
                // so only Name is returned; otherwise lib and a.dll give lib\a.dll on Windows.
                if (!string.IsNullOrEmpty(RelativePath)
                    && !RelativePath.Equals(Path.DirectorySeparatorChar.ToString()) && !RelativePath.Equals("/"))
                {
                    return Path.Combine(RelativePath, Name);
                }
                return Name;
            }
        }
        /// <summary>
        /// 组合Update文件下载位置及文件实际释放位置
        /// </summary>
        /// <param name="downloadPath">Update文件下载位置</param>
        /// <param name="targetPath">文件实际释放位置</param>
        public void CombinationFilePath(string downloadPath, string targetPath)
        {
            if (string.IsNullOrEmpty(RelativePath) || RelativePath.Equals("\\") || RelativePath.Equals("/")) //如果相对路径为空或者等于目录分隔符
            {
                // Root-level files need no subdirectories, so none are created in this branch.
                string tempFile = Path.Combine(downloadPath, Name);
                string targetFile = Path.Combine(targetPath, Name);
                EnsureWithin(downloadPath, tempFile);
                EnsureWithin(targetPath, targetFile);
                TempFile = tempFile;
                TargetFile = targetFile;
                return;
            }
            // A leading "\" or "/" would make Path.Combine treat RelativePath as rooted and drop
            // downloadPath and targetPath. This also changes RelativePath on the object for later
            // reads.
            if (RelativePath.StartsWith("\\") || RelativePath.StartsWith("/")) //如果相对路径以目录分隔符开始
                RelativePath = RelativePath.Substring(1); //去掉相对路径第一个目录分隔符

            string tempFile2 = Path.Combine(downloadPath, RelativePath, Name);
            string targetFile2 = Path.Combine(targetPath, RelativePath, Name);
            EnsureWithin(downloadPath, tempFile2);
            EnsureWithin(targetPath, targetFile2);

            // Directories are built only after both containment checks pass, so a rejected path
            // creates nothing; TempFile and TargetFile likewise stay unchanged when a check
            // throws.
            BuildDirectories(targetPath, RelativePath);
            BuildDirectories(downloadPath, RelativePath);

            TempFile = tempFile2;
            TargetFile = targetFile2;
        }

        /// <summary>
        /// 确认文件路径位于根目录之内
        /// </summary>
        /// <param name="basePath">根目录</param>
        /// <param name="filePath">文件路径</param>
        private static void EnsureWithin(string basePath, string filePath)
        {
            // An empty base falls back to the current directory. The trailing separator stops a
            // sibling such as C:\Upd2 from matching the root C:\Upd.
            string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(filePath);
            // Comparison is on fully resolved paths, so C:\Upd\..\x.dll resolves to C:\x.dll and
            // fails against C:\Upd\.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("文件路径超出目标目录：" + filePath);
        }

        /// <summary>
        /// 循环创建目录树
        /// </summary>
        /// <param name="basePath">所要创建的根目录</param>
        /// <param name="relativePath">相对路径</param>
        private void BuildDirectories(string basePath, string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) //相对路径为空，则退出
                return;

            // Only the platform separator splits levels; for a\b\c this creates base\a, then
            // base\a\b, then base\a\b\c, treating the last segment as a directory too.
            int idx = relativePath.IndexOf(Path.DirectorySeparatorChar.ToString()); //目录分隔符索引
            if (idx < 0) //如果没有索引，则说明是相对路径下的最后一个文件或目录
            {
                string path = Path.Combine(basePath, relativePath);
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                return; //退出
            }

            string dir = relativePath.Substring(0, idx); //相对路径的目录级
            string basePath2 = Path.Combine(basePath, dir); //创建的根基
            if (!Directory.Exists(basePath2)) //创建
                Directory.CreateDirectory(basePath2);

            // Recursion ends when no separator remains; a trailing separator leaves an empty
            // remainder, which returns at the first check.
            relativePath = relativePath.Substring(idx + 1); //取剩余的相对路径
            BuildDirectories(basePath2, relativePath); //递归创建
        }
    }
}
