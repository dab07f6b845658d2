/*
 * Resolves the app's storage locations and wraps common file and folder operations. One instance,
 * reached through the Singleton base, keeps the package's local and install folders captured at
 * construction. The media, database, cache, temp, thumbnail and download properties each read a
 * path from AppSetting on first access, create the directory if it is absent, and cache the string
 * in a field. The static helpers copy, move, rename and delete with System.IO, and most of them
 * report failure as false instead of throwing. Several have async twins that run the blocking
 * version with Task.Run, while copyDir and the StorageFolder checks use the WinRT storage API.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using System.IO;
using Windows.ApplicationModel;
using Windows.Storage.Search;
using FileSystem;
namespace Elravex.Utils
{
    public class FileManager : Singleton<FileManager>
    {
        //Root
        StorageFolder localFolder;
        StorageFolder installFolder;
        /// <summary>
        /// Cached media path. Null means it has not been resolved yet, so the getter reads
        /// AppSetting again only while this stays null.
        /// </summary>
        string _mediaRoot;
        //end Root

        public FileManager()
        {
            // Both handles are taken once here and are not refreshed later, so they stay fixed for
            // the life of the instance.
            this.localFolder = ApplicationData.Current.LocalFolder;
            this.installFolder = Package.Current.InstalledLocation;
        }
        public StorageFolder LocalFolder { get { return localFolder; } }
        public StorageFolder InstallFolder { get { return installFolder; } }
        /// <summary>
        /// Read from KnownFolders on every access instead of being kept in a field.
        /// </summary>
        public StorageFolder LocalCameraRoll { get { return KnownFolders.CameraRoll; } }
        /// <summary>
        /// Only composes a path and never checks or creates anything. For a local folder L it
        /// yields L\Shared\Media\Start.wav.
        /// </summary>
        public string TmpAudioPath { get { return Path.Combine(LocalFolder.Path, "Shared", "Media", "Start.wav"); } }
        public string ShellContentFolder
        {
            get
            {
                // The trailing separator makes this value usable as a folder prefix when file
                // names are appended to it.
                return Path.Combine(this.localFolder.Path, "Shared", "ShellContent") + Path.DirectorySeparatorChar;
            }
        }
        /// <summary>
        /// 媒体文件夹，图片、视频、音频、书籍存放位置
        /// </summary>
        public string MediaRoot
        {
            get
            {
                // The setting is read only while the cache is null, so a later change to
                // AppSetting.Instance.MediaRoot is not picked up by this instance.
                if (_mediaRoot == null)
                {
                    _mediaRoot = AppSetting.Instance.MediaRoot;
                    if (!System.IO.Directory.Exists(_mediaRoot))
                    {
                        // Creation failures are swallowed here, unlike the other folder getters.
                        // The path is therefore cached and returned even when the directory could
                        // not be made.
                        try
                        {
                            System.IO.Directory.CreateDirectory(_mediaRoot);
                        }
                        catch { }
                    }
                }
                return _mediaRoot;
            }
        }
        string _dbFolder;
        public string DBFolder
        {
            get
            {
                // Same lazy pattern as MediaRoot, but a CreateDirectory failure reaches the
                // caller. Because the field is assigned before the create, the next access returns
                // the cached path without checking or retrying.
                if (_dbFolder == null)
                {
                    _dbFolder = AppSetting.Instance.DBRoot;
                    if (!System.IO.Directory.Exists(_dbFolder))
                    {
                        System.IO.Directory.CreateDirectory(_dbFolder);
                    }
                }
                return _dbFolder;
            }
        }
        string _cacheFolder;
        public string CacheFolder
        {
            get
            {
                // Same behaviour as DBFolder: failures propagate, and the path is cached before
                // the directory is created.
                if (_cacheFolder == null)
                {
                    _cacheFolder = AppSetting.Instance.CacheRoot;
                    if (!System.IO.Directory.Exists(_cacheFolder))
                    {
                        System.IO.Directory.CreateDirectory(_cacheFolder);
                    }
                }
                return _cacheFolder;
            }
        }
        string _tempFolder;
        public string TempFolder
        {
            get
            {
                // Same behaviour as DBFolder.
                if (_tempFolder == null)
                {
                    _tempFolder = AppSetting.Instance.TempRoot;
                    if (!System.IO.Directory.Exists(_tempFolder))
                    {
                        System.IO.Directory.CreateDirectory(_tempFolder);
                    }
                }
                return _tempFolder;
            }
        }
        string _thumbnailFolder;
        public string ThumbnailFolder
        {
            get
            {
                // Same behaviour as DBFolder.
                if (_thumbnailFolder == null)
                {
                    _thumbnailFolder = AppSetting.Instance.ThumbnailRoot;
                    if (!System.IO.Directory.Exists(_thumbnailFolder))
                    {
                        System.IO.Directory.CreateDirectory(_thumbnailFolder);
                    }
                }
                return _thumbnailFolder;
            }
        }
        string _downloadFolder;
        public string DownloadFolder
        {
            get
            {
                // Same behaviour as DBFolder.
                if (_downloadFolder == null)
                {
                    _downloadFolder = AppSetting.Instance.DownloadRoot;
                    if (!System.IO.Directory.Exists(_downloadFolder))
                    {
                        System.IO.Directory.CreateDirectory(_downloadFolder);
                    }
                }
                return _downloadFolder;
            }
        }
        /// <summary>
        /// 复制文件夹
        /// </summary>
        /// <param name="destDir"></param>
        /// <param name="sourceDir"></param>
        public async Task copyDir(StorageFolder sourceDir, StorageFolder destDir)
        {
            // Subfolders are recreated and filled by recursion before this folder's own files are
            // copied, so the tree is mirrored depth-first. OpenIfExists merges into folders that
            // already exist in the destination instead of failing.
            foreach (StorageFolder dir in await sourceDir.GetFoldersAsync())
            {
                string folderName = Path.GetFileName(dir.Path);
                StorageFolder subFolder = await destDir.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
                await copyDir(dir, subFolder);
            }
            foreach (StorageFile file in await sourceDir.GetFilesAsync())
            {
                string fileName = Path.GetFileName(file.Path);
                // ReplaceExisting overwrites any same-named file already in the destination
                // folder.
                await file.CopyAsync(destDir, fileName, NameCollisionOption.ReplaceExisting);
                Log.Instance.WriteLog("copy file from {0} to {1}", file.Path, destDir);
            }
        }
        /// <summary>
        /// File.Copy is called without the overwrite flag, so an existing destination file makes it
        /// fail. Every exception, including that one, becomes false.
        /// </summary>
        public static bool copyFile(string sourcePth, string destPath)
        {
            try
            {
                File.Copy(sourcePth, destPath);
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }
        public static async Task<bool> copyFileAsync(string sourcePth, string destPath)
        {
            // Moves the blocking copy onto the thread pool, so the awaiting caller is not held
            // while the file is written.
            return await Task.Run(() =>
            {
                return copyFile(sourcePth, destPath);
            });
        }

        /// <summary>
        /// 判断文件夹是否存在
        /// </summary>
        /// <param name="path">文件夹路径</param>
        /// <returns>bool</returns>
        public static async Task<bool> isFolderExistsAsync(string path)
        {
            // Existence is decided by whether the storage API can open the folder. Only
            // FileNotFoundException maps to false; other errors, such as a denied access, still
            // propagate to the caller.
            try
            {
                StorageFolder storageFolder = await StorageFolder.GetFolderFromPathAsync(path);
            }
            catch (FileNotFoundException ex)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Uses System.IO, which reports false rather than throwing for missing, invalid or
        /// inaccessible paths.
        /// </summary>
        public static bool isFolderExists(string path)
        {
            return System.IO.Directory.Exists(path);
        }


        /// <summary>
        /// Searches only the folder's direct contents with an Advanced Query Syntax filter on the
        /// file name, quoting the name. For example, a.jpg becomes System.FileName:"a.jpg". A null
        /// folder gives false without any query.
        /// </summary>
        public async static Task<bool> FileExist(StorageFolder folder, string FileName)
        {
            if (folder != null)
            {
                var queryOption = new QueryOptions();
                queryOption.FolderDepth = FolderDepth.Shallow;
                queryOption.UserSearchFilter = "System.FileName:\"" + FileName + "\"";
                var files = await folder.CreateFileQueryWithOptions(queryOption).GetFilesAsync();
                return files.Count > 0;
            }
            else return false;
        }
        /// <summary>
        /// 判断相关文件夹是否存在
        /// </summary>
        /// <param name="targetFolder">目标文件夹</param>
        /// <param name="relativeFolderName">相关文件夹</param>
        /// <returns>bool</returns>
        public static async Task<bool> isFolderExistsAsync(StorageFolder targetFolder, string relativeFolderName)
        {
            // Joins the relative name onto the folder's path and reuses the path overload, so the
            // same exception rules apply. A null targetFolder throws here.
            string path = System.IO.Path.Combine(targetFolder.Path, relativeFolderName);
            return await isFolderExistsAsync(path);
        }

        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="fullPath">路径</param>
        public static bool createFolder(string fullPath)
        {
            return NativeFileSystem.CreateDirectory(fullPath);
        }
        /// <summary>
        ///  创建文件夹
        /// </summary>
        /// <param name="fullPath">路径</param>
        public static async Task<bool> createFolderAsync(string fullPath)
        {
            return await Task.Run(() => createFolder(fullPath));
        }
        /// <summary>
        /// 删除文件夹
        /// </summary>
        /// <param name="fullPath">路径</param>
        public static bool deleteFolder(string fullPath)
        {
            // The delete runs in its own task, which is started and then waited on. The call
            // therefore still blocks its caller until the delete ends. A folder that does not
            // exist counts as success.
            Task<bool> deletingTask = new Task<bool>(() =>
            {
                bool bResult = true;
                try
                {
                    if (Directory.Exists(fullPath))
                    {
                        Directory.Delete(fullPath, true);
                    }
                }
                catch (IOException ex)
                {
                    bResult = false;
                }
                catch (Exception ex)
                {
                    bResult = false;
                }
                return bResult;
            });
            deletingTask.Start();
            deletingTask.Wait();
            return deletingTask.Result;
        }
        /// <summary>
        /// 删除文件夹
        /// </summary>
        /// <param name="fullPath">路径</param>
        public static async Task<bool> deleteFolderAsync(string fullPath)
        {
            // Wraps the blocking deleteFolder, which starts a further task of its own, in
            // Task.Run.
            return await Task.Run<bool>(() => deleteFolder(fullPath));
        }
        /// <summary>
        /// 移动文件
        /// </summary>
        /// <param name="oldFullName">完整路径+文件名</param>
        /// <param name="destdir">目标文件夹路径</param>
        /// <param name="newName">移动后的文件名</param>
        public static bool moveFile(string oldFullName, string destdir, string newName)
        {
            // A missing source returns false before any destination directory is created.
            if (!File.Exists(oldFullName))
            {
                return false;
            }
            try
            {
                string filename = Path.GetFileName(oldFullName);
                // The destination folder is created on demand inside the try, so a failure here
                // also yields false.
                if (!Directory.Exists(destdir))
                {
                    Directory.CreateDirectory(destdir);
                }
                string fullNewName;
                // A null or empty newName keeps the original name. Moving C:\a\x.txt to C:\b with
                // no new name gives C:\b\x.txt.
                if (!string.IsNullOrEmpty(newName))
                {
                    fullNewName = Path.Combine(destdir, newName);
                }
                else
                {
                    fullNewName = Path.Combine(destdir, filename);
                }
                // File.Move fails when the target file already exists, and the catch turns that
                // into false.
                File.Move(oldFullName, fullNewName);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public static async Task<bool> moveFileAsync(string oldFullName, string destdir, string newName)
        {
            return await Task.Run(() => moveFile(oldFullName, destdir, newName));
        }
        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="fullPath">待删除完整路径</param>
        public static bool removeFile(string fullPath)
        {
            try
            {
                // A missing file is treated as success, so true only means no exception occurred.
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 删除文件(异步)
        /// </summary>
        /// <param name="fullPath">待删除完整路径</param>
        public static async Task<bool> removeFileAsync(string fullPath)
        {
            return await Task.Run(() => removeFile(fullPath));
        }
        /// <summary>
        /// 重命名文件
        /// </summary>
        /// <param name="fullPathOld">原完整路径</param>
        /// <param name="newName">新文件名和后缀</param>
        public static bool renameFile(string fullPathOld, string newName)
        {
            if (!File.Exists(fullPathOld))
            {
                return false;
            }
            try
            {
                // The new name is joined to the source's own directory, so normally only the name
                // changes. A newName that carries a path of its own moves the file elsewhere.
                string directoryName = Path.GetDirectoryName(fullPathOld);
                string newFullname = Path.Combine(directoryName, newName);
                // Only IOException is caught below. Errors of other types, such as
                // UnauthorizedAccessException, reach the caller.
                File.Move(fullPathOld, newFullname);
                return true;
            }
            catch (IOException ex)
            {
                return false;
            }
        }
        /// <summary>
        /// 重命名文件
        /// </summary>
        /// <param name="fullPathOld">原完整路径</param>
        /// <param name="newName">新文件名和后缀</param>
        /// <returns></returns>  
        public static async Task<bool> renameFileAsync(string fullPathOld, string newName)
        {
            return await Task.Run(() => renameFile(fullPathOld, newName));
        }
        /// <summary>
        /// 重命名文件夹
        /// </summary>
        /// <param name="fullPathOld">文件夹原绝对路径（绝地路径指文件夹路劲直到文件夹名，）</param>
        /// <param name="newName">新文件夹名</param>      
        public static bool renameDirectory(string fullPathOld, string newName)
        {
            try
            {
                if (!Directory.Exists(fullPathOld))
                {
                    return false;//原目录不存在，则返回假

                }
                DirectoryInfo dinfoOld = new DirectoryInfo(fullPathOld);//获取文件夹目录信息
                // The new path is a sibling in the same parent: C:\a\old with newName new becomes
                // C:\a\new. A root folder has no Parent, so that case ends in the catch.
                string NewPath = System.IO.Path.Combine(dinfoOld.Parent.FullName, newName);//获取新目录的绝对路径
                if (Directory.Exists(NewPath))
                {
                    return false;//文件夹已存在同名，不能移动，返回假
                }
                dinfoOld.MoveTo(NewPath);//移动文件夹，此方法相当于对文件夹进行重命名
                return true;//重命名完毕，返回真
            }
            catch (Exception ex)
            {
                // The exception text is stored in Log.LogValue instead of being rethrown.
                Log.LogValue = ex.ToString();
                return false;//出现异常，重命名失败，返回假
            }
        }
        /// <summary>
        /// Turns a path under the local folder into an isostore: URI by stripping that prefix and
        /// switching backslashes to slashes. For L\Shared\a.png it returns isostore:/Shared/a.png.
        /// Paths that do not start with the local folder path give an empty string.
        /// </summary>
        public static string GetIsostoreUri(string localPath)
        {
            // The method is static, so it reaches the local folder through the singleton instance.
            string localFolderPath = Singleton<FileManager>.Instance.LocalFolder.Path;
            if (localPath.IndexOf(localFolderPath) == 0)
            {
                string sPath = localPath.Substring(localFolderPath.Length).Replace("\\", "/");
                string rUri = string.Format("isostore:{0}", sPath);
                return rUri;
            }
            return string.Empty;
        }
    }
}
