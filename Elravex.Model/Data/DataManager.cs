/*
 * Keeps process-wide lists of web history, search engines, recommendations, bookmarks, video files
 * and video folders, each created on first request, and keeps them in step with the database and,
 * for videos, with files on disk. Writes go to the database or file system first, and only the
 * items that succeeded change the cached list. Video and folder lookups read plain List snapshots,
 * which are copied when a list is first loaded and again after inserts, deletes and folder
 * changes. A disk scan compares disk with the snapshots, then applies folder deletes, video
 * deletes, folder adds and batched video inserts in that order, and finally recounts files per
 * folder.
 */
using Elravex.MediaEngine;
using Elravex.Model.Base;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Elravex.Model.Data
{
    public class DataManager
    {
        #region History
        /// <summary>
        /// Shared by every history caller; GetAllHistoryList creates it on first use, and the two
        /// methods below change it in place.
        /// </summary>
        private static WebHistoryList _webHistoryList;
        public static WebHistoryList GetAllHistoryList()
        {
            if (_webHistoryList == null)
            {
                _webHistoryList = new WebHistoryList();
            }
            return _webHistoryList;
        }
        /// <summary>
        /// Records visits in the database and moves them to the head of the cached list. A URL that
        /// is already stored keeps its row and only gets a fresh UpdateTime. A new URL is inserted
        /// and then read back by URL, so the cached item is the stored record. No cached items are
        /// added until every database write for the batch is done.
        /// </summary>
        public static void InsertWebHistorys(ICollection<History> historys)
        {
            // A null collection is treated as empty, so the method simply returns.
            historys = historys ?? new List<History>();
            if (!historys.Any())
            {
                return;
            }
            var hl = GetAllHistoryList();
            IList<History> insertMarks = new List<History>();
            foreach (var mark in historys)
            {
                var existHistory = History.DataBaseOperation.GetHistoryByUrl(mark.Url);
                if (existHistory != null)
                {
                    // The old cached entry is matched by database Id, not by reference, because
                    // existHistory is a fresh object read from the database.
                    hl.Remove(hl.FirstOrDefault(h => h.Id == existHistory.Id));
                    existHistory.UpdateTime = DateTime.Now.Ticks;
                    History.DataBaseOperation.UpdateHistory(existHistory);
                }
                else if (History.DataBaseOperation.InsertHistory(mark))
                {
                    // Read back so the cached item carries the values the database assigned; if
                    // the insert fails, nothing is cached for this URL.
                    existHistory = History.DataBaseOperation.GetHistoryByUrl(mark.Url);
                }
                if (existHistory != null)
                {
                    insertMarks.Add(existHistory);
                }
            }
            foreach (var item in insertMarks)
            {
                // Each item goes to index 0, so the order is reversed: input [a, b] leaves the
                // list as [b, a, ...older entries].
                hl.Insert(0, item);
            }
        }
        /// <summary>
        /// Returns how many histories the database reported as deleted; only those are taken out of
        /// the cached list.
        /// </summary>
        public static int DeleteHistorys(ICollection<History> marks)
        {
            int deleteCount = 0;
            marks = marks ?? new List<History>();
            if (!marks.Any())
            {
                return deleteCount;
            }
            // ToList forces the filter to run here, so every database delete happens before the
            // cached list is touched.
            var deleteVideos = marks.Where(History.DataBaseOperation.DeleteHistory).ToList();
            var hl = GetAllHistoryList();
            foreach (var item in deleteVideos)
            {
                hl.Remove(item);
                deleteCount++;
            }
            return deleteCount;
        }
        #endregion

        #region SearchEngine
        /// <summary>
        /// Created on first request and then reused; nothing in this class replaces it.
        /// </summary>
        private static SearchEngineList _searchEngineList;
        public static SearchEngineList GetSearchEngineList()
        {
            if (_searchEngineList == null)
            {
                _searchEngineList = new SearchEngineList();
            }
            return _searchEngineList;
        }
        #endregion

        #region Recommmm
        /// <summary>
        /// Created on first request and then reused; nothing in this class replaces it.
        /// </summary>
        private static RecommendationList _recommendationList;
        public static RecommendationList GetRecommendationList()
        {
            if (_recommendationList == null)
            {
                _recommendationList = new RecommendationList();
            }
            return _recommendationList;
        }
        #endregion

        #region Bookmark
        /// <summary>
        /// Shared cached bookmark list, created on first use and changed in place by the insert and
        /// delete methods below.
        /// </summary>
        private static BookmarkList _bookmarkList;
        public static BookmarkList GetAllBookmarkList()
        {
            if (_bookmarkList == null)
            {
                _bookmarkList = new BookmarkList();
            }
            return _bookmarkList;
        }
        /// <summary>
        /// Inserts bookmarks into the database and returns how many inserts succeeded. Each success
        /// is read back by URL and put at the front of the cached list, with the same reversal as
        /// web history: inputs [a, b] end up as [b, a, ...]. Failed inserts are skipped without an
        /// error.
        /// </summary>
        public static int InserBookMarks(ICollection<Bookmark> marks)
        {
            int insertCount = 0;
            marks = marks ?? new List<Bookmark>();
            if (!marks.Any())
            {
                return insertCount;
            }
            IList<Bookmark> insertMarks = new List<Bookmark>();
            var videoList = GetAllBookmarkList();
            foreach (var mark in marks)
            {
                if (Bookmark.DataBaseOperation.InsertBookmark(mark))
                {
                    var tempMark = Bookmark.DataBaseOperation.GetBookmarkByUrl(mark.Url);
                    insertMarks.Add(tempMark);
                }
            }

            foreach (var ivf in insertMarks)
            {
                videoList.Insert(0, ivf);
                insertCount++;
            }
            return insertCount;
        }
        /// <summary>
        /// Only bookmarks whose database delete reported success are removed from the cached list;
        /// the others stay listed.
        /// </summary>
        public static void DeleteBookMarks(ICollection<Bookmark> marks)
        {
            marks = marks ?? new List<Bookmark>();
            if (!marks.Any())
            {
                return;
            }
            //删除数据库中的记录
            IList<Bookmark> deleteVideos = new List<Bookmark>();
            foreach (var video in marks)
            {
                if (Bookmark.DataBaseOperation.DeleteBookmark(video))
                {
                    deleteVideos.Add(video);
                }
            }
            //删除集合中的记录
            var videoList = GetAllBookmarkList();
            foreach (var dvf in deleteVideos)
            {
                videoList.Remove(dvf);
            }
        }
        #endregion

        #region VideoFile
        /// <summary>
        /// Live list of all videos, first built by GetAllVideoFileList.
        /// </summary>
        private static VideoFileList _allVideoFileList;
        /// <summary>
        /// Plain copy of _allVideoFileList that every lookup and the scan read. It is copied again
        /// after Insert and Delete, so lookups do not see changes made to the live list by other
        /// means until then.
        /// </summary>
        private static List<VideoFile> _allVideoFileListReadonly;
        public static VideoFileList GetAllVideoFileList()
        {
            if (_allVideoFileList == null)
            {
                _allVideoFileList = new VideoFileList();
                _allVideoFileListReadonly = _allVideoFileList.ToList();
            }
            return _allVideoFileList;
        }
        /// <summary>
        /// Returns an empty list, never null, if the video list has not been loaded yet, so lookups
        /// made before the first load find nothing.
        /// </summary>
        public static List<VideoFile> GetAllVideoFileListForReadOnly()
        {
            return _allVideoFileListReadonly ?? new List<VideoFile>();
        }
        #endregion

        #region VideoFolder
        /// <summary>
        /// Same pattern as the video list: a live folder list plus a copy that is taken again after
        /// each folder change made through this class.
        /// </summary>
        private static VideoFolderList _videoFolderList;
        private static List<VideoFolder> _videoFolderListReadonly;
        public static VideoFolderList GetVideoFolderList()
        {
            if (_videoFolderList == null)
            {
                _videoFolderList = new VideoFolderList();
                _videoFolderListReadonly = _videoFolderList.ToList();
            }
            return _videoFolderList;
        }
        public static List<VideoFolder> GetVideoFolderListForReadOnly()
        {
            return _videoFolderListReadonly ?? new List<VideoFolder>();
        }
        #endregion

        #region 文件
        /// <summary>
        /// "Camera" and "SDCard" are pseudo-paths that match the folders ScanSpecialFolder creates
        /// under those names. For them, IsCameraVideo and IsSDCardVideo pick the videos instead of
        /// the folder name. Any other path must equal a video's FolderName exactly, so videos in
        /// subdirectories are left out. The folder is looked up by the same path and may be null.
        /// </summary>
        public static VideoFileList GetVideoInFolderList(string folderPath)
        {
            var allVideoFileListReadonly = GetAllVideoFileListForReadOnly();
            if (folderPath == "Camera")
            {
                return new VideoFileList(allVideoFileListReadonly.Where(a => a.IsCameraVideo()).ToList(), GetFolderByPath(folderPath));
            }
            if (folderPath == "SDCard")
            {
                return new VideoFileList(allVideoFileListReadonly.Where(a => a.IsSDCardVideo()).ToList(), GetFolderByPath(folderPath));
            }
            return new VideoFileList(allVideoFileListReadonly.Where(a => a.FolderName == folderPath).ToList(), GetFolderByPath(folderPath));
        }
        /// <summary>
        /// Same selection as GetVideoInFolderList, but returns a fresh plain list for callers that
        /// only read or iterate it.
        /// </summary>
        public static IList<VideoFile> GetVideoInFolderListReadonly(string folderPath)
        {
            var allVideoFileListReadonly = GetAllVideoFileListForReadOnly();
            if (folderPath == "Camera")
            {
                return allVideoFileListReadonly.Where(a => a.IsCameraVideo()).ToList();
            }
            if (folderPath == "SDCard")
            {
                return allVideoFileListReadonly.Where(a => a.IsSDCardVideo()).ToList();
            }
            return allVideoFileListReadonly.Where(a => a.FolderName == folderPath).ToList();
        }
        public static VideoFile GetVideoFile(string path)
        {
            return GetAllVideoFileListForReadOnly().FirstOrDefault(a => a.FullName == path);
        }
        /// <summary>
        /// Videos whose Id is null never match.
        /// </summary>
        public static VideoFile GetVideoFileById(int Id)
        {
            return GetAllVideoFileListForReadOnly().FirstOrDefault(a => a.Id != null && a.Id.Value == Id);
        }
        #endregion

        #region 文件夹
        /// <summary>
        /// The default folder is excluded, so it cannot be found by name; this also keeps
        /// RenameFolder from acting on it.
        /// </summary>
        public static VideoFolder GetFolderByName(string name)
        {
            return GetVideoFolderListForReadOnly().FirstOrDefault(a => !a.IsDefaultFolder() && a.Name == name);
        }
        /// <summary>
        /// Matches the stored path exactly, including the "Camera" and "SDCard" pseudo-paths.
        /// </summary>
        public static VideoFolder GetFolderByPath(string path)
        {
            return GetVideoFolderListForReadOnly().FirstOrDefault(a => a.Path == path);
        }
        #endregion

        #region History
        private static HistoryList _historyList;
        /// <summary>
        /// Built once from videos with a PlayTime, newest first; the first call loads the videos
        /// if nothing has yet.
        /// </summary>
        public static HistoryList GetHistoryList()
        {
            if (_historyList == null)
            {
                // Goes through GetAllVideoFileList, so this call also creates the read-only
                // snapshot if it does not exist yet.
                var video = GetAllVideoFileList().ToList();
                _historyList = new HistoryList(video.Where(a => a.PlayTime > 0).OrderByDescending(a=>a.PlayTime).ToList());
            }
            return _historyList;
        }

        /// <summary>
        /// Does nothing when there is no history. Otherwise it resets each played video, then
        /// empties the cached history list, then clears recent-video data in the database, in that
        /// order.
        /// </summary>
        public static void ClearHistory()
        {
            if (GetHistoryList().Count > 0)
            {
                var videos = DataManager.GetAllVideoFileListForReadOnly();

                foreach (var video in videos)
                {
                    if (video.PlayTime > 0)
                    {
                        video.ClearHistory();
                    }
                }
                DataManager.GetHistoryList().ClearHistory();
                VideoFile.DataBaseOperation.ClearRecentVideoFile();
            }
        }
        #endregion

        #region Operation
        /// <summary>
        /// Exact, case-sensitive match on FullName against the snapshot; ScanSpecialFolder uses
        /// this to decide which files on disk are new.
        /// </summary>
        public static bool IsExistFile(string fullName)
        {
            var videos = GetAllVideoFileListForReadOnly();
            return videos.Exists(a => a.FullName == fullName);
        }
        /// <summary>
        /// Compares against the folder Path, not its Name, using the folder snapshot.
        /// </summary>
        public static bool IsExistFolder(string fullName)
        {
            var folders = GetVideoFolderListForReadOnly();
            return folders.Exists(a => a.Path == fullName);
        }

        /// <summary>
        /// Each video is inserted into the database and, on success, read back by FullName so the
        /// cached item carries its stored Id. Each read-back video is also queued for media info
        /// parsing. Failed inserts and failed read-backs are dropped without an error.
        /// </summary>
        public static void Insert(ICollection<VideoFile> videos, bool updateFolder = true)
        {
            if (videos != null && videos.Count() > 0)
            {
                IList<VideoFile> insertVideos = new List<VideoFile>();
                var videoList = GetAllVideoFileList();
                foreach (var ivf in videos)
                {
                    if (VideoFile.DataBaseOperation.InsertVideoFile(ivf))
                    {
                        var tempVideoFile = VideoFile.DataBaseOperation.GetVideoFileByFullName(ivf.FullName);
                        if (tempVideoFile != null)
                        {
                            insertVideos.Add(tempVideoFile);
                            Singleton<MediaInfoParser>.Instance.AddJob(new ParserJob(tempVideoFile));
                        }
                    }
                }
                videoList.AddRange(insertVideos);
                // The snapshot is copied again so lookups and IsExistFile see the new videos; this
                // must happen before UpdateFolderInfo, which counts from the snapshot.
                _allVideoFileListReadonly = GetAllVideoFileList().ToList();
                // Callers that make several changes in a row pass false and recount once at the
                // end.
                if (updateFolder)
                {
                    UpdateFolderInfo();
                }
            }
        }

        /// <summary>
        /// For each video, the file on disk is removed first; the sample, subtitle files and
        /// database row are removed only if that succeeds. A video leaves the cached lists only
        /// when its database delete also succeeds, so a video whose file is gone but whose row
        /// remains stays listed.
        /// </summary>
        public static void Delete(ICollection<VideoFile> videos, bool updateFolder = true)
        {
            if (videos != null && videos.Count() > 0)
            {
                IList<VideoFile> deleteVideos = new List<VideoFile>();
                foreach (var video in videos)
                {
                    try
                    {
                        string path = video.FullName;
                        if (FileManager.removeFile(path))
                        {
                            if (video.HasSample())
                            {
                                FileManager.removeFile(video.Sample);
                            }

                            var subTitlePaths = Utility.GetSubTitleFullPaths(path);
                            if (subTitlePaths != null)
                            {
                                foreach (var str in subTitlePaths)
                                {
                                    FileManager.removeFile(str);
                                }
                            }
                            if (VideoFile.DataBaseOperation.DeleteVideoFile(video))
                            {
                                deleteVideos.Add(video);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception on one video is logged, and the loop goes on with the next
                        // video.
                        Log.LogValue = ex.Message;
                    }
                }
                GetAllVideoFileList().RemoveRange(deleteVideos);
                // History holds the same video objects, so deleted videos are dropped there too.
                GetHistoryList().RemoveRange(deleteVideos);
                // Refreshed before the recount, for the same reason as in Insert.
                _allVideoFileListReadonly = GetAllVideoFileList().ToList();
                if (updateFolder)
                {
                    UpdateFolderInfo();
                }
            }

        }

        /// <summary>
        /// Runs on the thread pool and returns the videos whose file move succeeded. For each moved
        /// video, the subtitle files found for its FullName are moved to the same target, and the
        /// database record is pointed at the target path. A null or empty input, or a null target,
        /// returns an empty list and touches nothing.
        /// </summary>
        public static Task<List<VideoFile>> Move(ICollection<VideoFile> videos, VideoFolder sourceFolder, VideoFolder targetFolder)
        {
            return Task.Run<List<VideoFile>>(() =>
            {
                List<VideoFile> movedFiles = new List<VideoFile>();
                if (videos == null || videos.Count == 0 || targetFolder == null)
                {
                    return movedFiles;
                }
                var targetPath = targetFolder.GetPhysicalPath();
                foreach (var video in videos)
                {
                    try
                    {

                        if (FileManager.moveFile(video.FullName, targetPath, video.FileName))
                        {

                            movedFiles.Add(video);

                            //移动字幕
                            var subTitlePaths = Utility.GetSubTitleFullPaths(video.FullName);
                            if (subTitlePaths != null)
                            {
                                foreach (var str in subTitlePaths)
                                {
                                    FileManager.moveFile(str, targetPath, System.IO.Path.GetFileName(str));
                                }
                            }

                            VideoFile.DataBaseOperation.MoveFile(video, targetPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.LogValue = ex.Message;
                    }
                }
                // Folder counts are recomputed once, after all the moves.
                UpdateFolderInfo();
                return movedFiles;
            });
        }

        /// <summary>
        /// Deletes every video in each folder from disk and from the database, then removes the
        /// folder through the folder list. Delete runs with updateFolder false because the folder
        /// itself is being removed, and the snapshot is copied once at the end.
        /// </summary>
        public static void DeleteFolder(ICollection<VideoFolder> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return;
            }

            foreach (var item in folders)
            {
                // Uses the pseudo-path rules, so deleting the Camera or SDCard folder deletes the
                // videos that those predicates select.
                var videos = GetVideoInFolderListReadonly(item.Path);

                Delete(videos, false);
                GetVideoFolderList().Delete(item);
            }
            _videoFolderListReadonly = GetVideoFolderList().ToList();
        }
      
        /// <summary>
        /// Unlike DeleteFolder, this deletes no video files; it only calls RemoveFolder on the
        /// folder list and copies the snapshot again.
        /// </summary>
        public static void RemoveFolder(ICollection<VideoFolder> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return;
            }

            foreach (var item in folders)
            {
                GetVideoFolderList().RemoveFolder(item);
            }
            _videoFolderListReadonly = GetVideoFolderList().ToList();
        }
        /// <summary>
        /// The snapshot is copied again only when Create reports success.
        /// </summary>
        public static bool CreateFolder(string path)
        {
            if (GetVideoFolderList().Create(path))
            {
                _videoFolderListReadonly = GetVideoFolderList().ToList();
                return true;
            }
            else
            {
                return false;
            }
        }
        public static void AddFolder(ICollection<VideoFolder> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return;
            }

            foreach (var item in folders)
            {
                GetVideoFolderList().Insert(item);
            }
            _videoFolderListReadonly = GetVideoFolderList().ToList();
            // Counts are computed after the snapshot refresh, so the new folders get their file
            // counts right away.
            UpdateFolderInfo();
        }

        /// <summary>
        /// Renames a non-default folder, found by name, on disk and in the database, and rewrites
        /// the folder and full paths of its videos. The out value receives the full new path, not
        /// only the name. For example, a folder at X\Movies renamed to Films becomes X\Films.
        /// </summary>
        public static bool RenameFolder(string olderName,string newName,out string newFolderName)
        {
            newFolderName = null;
            var folder = GetFolderByName(olderName);
            if (folder == null)
            {
                return false;
            }
            var oldPath = folder.Path;
            var directoryInfo = new System.IO.DirectoryInfo(folder.Path);
            // folder.Path is set before the disk rename so the out value can be filled; if the
            // rename fails, Path is set back below, but the out value keeps the attempted path.
            newFolderName = folder.Path = System.IO.Path.Combine(directoryInfo.Parent.FullName, newName);
            if (FileManager.renameDirectory(oldPath, newName))
            {
                VideoFolder.DataBaseOperation.UpdateFolder(folder);
                // Looked up by the old path, which the snapshot videos still carry at this point.
                var videos = GetVideoInFolderListReadonly(oldPath);
                foreach (var video in videos)
                {
                    video.FolderName = folder.Path;
                    video.FullName = System.IO.Path.Combine(video.FolderName, video.FileName);
                }
                // The snapshot objects were updated in memory above; this applies the same path
                // change to every matching row in the database.
                VideoFile.DataBaseOperation.UpdateFolderName(oldPath, folder.Path);
                return true;
            }
            folder.Path = oldPath;
            return false;
        }
        public static bool UpdateVideoName(VideoFile file, string newName)
        {
            // The short-circuit && means the database name is updated only if the file rename
            // succeeds.
            return FileManager.renameFile(file.FullName, newName) && VideoFile.DataBaseOperation.UpdateName(file, newName);
        }
        /// <summary>
        /// Recounts videos per folder from the snapshots and writes a folder to the database only
        /// when its count changed. Camera and SDCard folders count by the video predicates; other
        /// folders count by an exact FolderName match.
        /// </summary>
        public static void UpdateFolderInfo()
        {
            var ticks = DateTime.Now.Ticks;
            var files = GetAllVideoFileListForReadOnly();
            var folders = GetVideoFolderListForReadOnly();

            foreach (var item in folders)
            {
                var count = 0;
                if (item.IsCameraFolder())
                {
                    count = files.Count(a => a.IsCameraVideo());
                }
                else if (item.IsSDCardFolder())
                {
                    count = files.Count(a => a.IsSDCardVideo());
                }
                else
                {
                    count = files.Count(a => a.FolderName == item.Path);
                }
                if (count != item.FileCount)
                {
                    item.FileCount = count;
                    VideoFolder.DataBaseOperation.UpdateFolder(item);
                }
            }
            // Ticks are 100 ns units, so dividing by 10000 logs milliseconds: 50,000,000 ticks log
            // as 5000.
            Log.LogValue = "UpdateFolderInfo duration: " + (DateTime.Now.Ticks - ticks) / 10000;
        }
        #endregion

        #region scan file

        /// <summary>
        /// Keeps scans from overlapping; it is set when a scan starts and cleared when the scan
        /// task finishes or fails.
        /// </summary>
        private static bool _isFileScanning = false;
        public static bool IsFileScanning { get { return _isFileScanning; } }

        private static long _startTime = 0;
        /// <summary>
        /// Starts a background scan unless one is already running. A null list means a full scan;
        /// otherwise each listed folder path is scanned in turn and the results are merged. The
        /// action runs on the background task after all results have been applied.
        /// </summary>
        public static void StartFileScanning(List<string> specilaFolder = null,Action action = null)
        {
            if (!_isFileScanning)
            {
                _isFileScanning = true;

                // The parser stays stopped from here until one of the Start calls below, on both
                // the success path and the failure path.
                Singleton<MediaInfoParser>.Instance.Stop();

                _startTime = DateTime.Now.Ticks;
                Log.LogValue = "start Scanning";
                Task scanningTask = new Task(async() =>
                {
                    try
                    {
                    List<VideoFile> newVideos = new List<VideoFile>();
                    List<VideoFile> deleteVideos = new List<VideoFile>();
                    List<VideoFolder> newFolders = new List<VideoFolder>();
                    List<VideoFolder> deleteFolders = new List<VideoFolder>();
                    if (specilaFolder == null)
                    {
                        var scanForPhoneFile = await DataManager.ScanSpecialFolder(null);
                        // The result slots are fixed by ScanSpecialFolder: 0 holds deleted videos,
                        // 1 new videos, 2 deleted folders and 3 new folders.
                        deleteVideos.AddRange(scanForPhoneFile[0] as List<VideoFile>);
                        newVideos.AddRange(scanForPhoneFile[1] as List<VideoFile>);
                        deleteFolders.AddRange(scanForPhoneFile[2] as List<VideoFolder>);
                        newFolders.AddRange(scanForPhoneFile[3] as List<VideoFolder>);
                    }
                    else
                    {
                        foreach (var item in specilaFolder)
                        {
                            var scanResult = await DataManager.ScanSpecialFolder(item);
                            deleteVideos.AddRange(scanResult[0] as List<VideoFile>);
                            newVideos.AddRange(scanResult[1] as List<VideoFile>);
                            deleteFolders.AddRange(scanResult[2] as List<VideoFolder>);
                            newFolders.AddRange(scanResult[3] as List<VideoFolder>);
                        }
                    }
                    Log.LogValue = "end get files:" + ((DateTime.Now.Ticks - _startTime) / 10000);


                    var tickss = (DateTime.Now.Ticks);
                    // Order matters. Deleting folders first also deletes their videos, and folders
                    // are added before videos so the recount done by each Insert sees them.
                    DataManager.DeleteFolder(deleteFolders);
                    DataManager.Delete(deleteVideos, false);
                    DataManager.AddFolder(newFolders);

                    // Videos are inserted in batches of 100, each followed by a folder recount;
                    // 250 new videos give batches of 100, 100 and 50.
                    for (int i = 0; i < newVideos.Count; i += 100)
                    {
                        int count = Math.Min(100, newVideos.Count - i);
                        DataManager.Insert(newVideos.GetRange(i, count));
                    }


                    // The parser restarts only after every batch has queued its parsing jobs.
                    Singleton<MediaInfoParser>.Instance.Start();

                    DataManager.UpdateFolderInfo();
                    Log.LogValue = "end update:" + ((DateTime.Now.Ticks - tickss) / 10000);
                    if (action != null)
                    {
                        action();
                    }
                    // Cleared only after every step, including the callback, has run. If anything
                    // above throws, the catch below restarts the parser and clears the flag.
                    _isFileScanning = false;
                    Log.LogValue = "end Scanning:" + ((DateTime.Now.Ticks - _startTime) / 10000);
                    }
                    catch (Exception ex)
                    {
                        Log.LogValue = ex.Message;
                        Singleton<MediaInfoParser>.Instance.Start();
                        _isFileScanning = false;
                    }
                });
                scanningTask.Start();

            }
        }
        /// <summary>
        /// Compares disk with the snapshots and returns lists of deleted videos, new videos,
        /// deleted folders and new folders, in that order, without changing anything. A null or
        /// empty folder means a full scan. Otherwise only that folder's videos and files are
        /// checked, and no folder changes are reported.
        /// </summary>
        public static async Task<object[]> ScanSpecialFolder(string specilaFolder)
        {
            List<VideoFile> newVideos = new List<VideoFile>();
            List<VideoFile> deleteVideos = new List<VideoFile>();
            List<VideoFolder> newFolders = new List<VideoFolder>();
            List<VideoFolder> deleteFolders = new List<VideoFolder>();

            if (string.IsNullOrEmpty(specilaFolder))
            {
                // Only user folders are checked against disk here; the default, Camera and SDCard
                // entries are handled separately below.
                var videoFolders = GetVideoFolderListForReadOnly().Where(a => !a.IsDefaultFolder() && !a.IsCameraFolder()&& !a.IsSDCardFolder());
                foreach (var item in videoFolders)
                {
                    if (!System.IO.Directory.Exists(item.Path))
                    {
                        deleteFolders.Add(item);
                    }
                }
                var sdCard = GetVideoFolderListForReadOnly().FirstOrDefault(a => a.IsSDCardFolder());//介入存储卡
                // Whether the D: path exists decides the SDCard pseudo-folder. It is added when
                // the path exists and no such folder is known, and it is removed when it is known
                // but the path is gone.
                bool existSDCard = System.IO.Directory.Exists("D:");                    
                // Each top-level directory under the media root becomes a new folder unless a
                // folder with that exact path is already known; deeper directories are not added
                // here.
                var rootDirectory = System.IO.Directory.GetDirectories(Singleton<FileManager>.Instance.MediaRoot);
                if (rootDirectory != null && rootDirectory.Length > 0)
                {
                    foreach (var str in rootDirectory)
                    {
                        if (!IsExistFolder(str))
                        {
                            newFolders.Add(new VideoFolder(str));
                        }
                    }
                }
                if (GetVideoFolderListForReadOnly().FirstOrDefault(a => a.IsDefaultFolder()) == null)
                {
                    newFolders.Add(new VideoFolder(Singleton<FileManager>.Instance.MediaRoot));
                }
                if (GetVideoFolderListForReadOnly().FirstOrDefault(a => a.IsCameraFolder()) == null)
                {
                    newFolders.Add(new VideoFolder() { Path = "Camera", Name = "Camera" });
                }
                if (sdCard == null && existSDCard)
                {
                    newFolders.Add(new VideoFolder() { Path = "SDCard", Name = "SDCard" });
                }
                else if(sdCard!=null && !existSDCard)
                {
                    deleteFolders.Add(sdCard);
                }
            }
            IList<VideoFile> videos;
            if (string.IsNullOrEmpty(specilaFolder))
            {
                videos = GetAllVideoFileListForReadOnly();
            }
            else
            {
                videos = GetVideoInFolderListReadonly(specilaFolder);
            }
            // Every known video whose file no longer exists is reported for deletion.
            foreach (var item in videos)
            {
                if (!System.IO.File.Exists(item.FullName))
                {
                    deleteVideos.Add(item);
                }
            }

            // In a full scan, files from the media root, the D: path and the camera roll are
            // gathered together; any file whose FullName is not yet known becomes a new VideoFile.
            List<System.IO.FileInfo> files = new List<System.IO.FileInfo>();
            if (string.IsNullOrEmpty(specilaFolder))
            {
                files.AddRange(await VideoFile.GetAllFilesFromDir(AppSetting.Instance.MediaRoot, true, 0));//手机文件
                files.AddRange(await VideoFile.GetAllFilesFromDir("D:", true, 0));//存储卡
                files.AddRange(await VideoFile.GetAllFilesFromDir(Singleton<FileManager>.Instance.LocalCameraRoll.Path, true, 0));
            }
            else
            {
                files.AddRange(await VideoFile.GetAllFilesFromDir(specilaFolder, true, 0));//手机文件
            }

            foreach (var file in files)
            {
                if (!DataManager.IsExistFile(file.FullName))
                {
                    newVideos.Add(new VideoFile(file));
                }
            }
            object[] result = { deleteVideos, newVideos, deleteFolders, newFolders };
            return result;
        }
        #endregion
    }
}
