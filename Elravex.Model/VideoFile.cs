/*
 * Represents one media file as a database-backed model and also scans folders for playable media.
 * GetAllFilesFromDir walks the camera roll or a directory tree and keeps files whose extension is
 * in the database's default format table. The constructors fill a VideoFile either from a FileInfo
 * or from a database row dictionary. Once a loaded instance is initialised, each property setter
 * writes its own column through the nested DataBaseOperation class. GetFolderPath returns the same
 * "Camera" and "SDCard" keys that GetAllFilesFromDir accepts.
 */
using Microsoft.Phone.BackgroundAudio;
using Elravex.Common;
using Elravex.MediaEngine.Primitives;
using Elravex.Model.Data;
using Elravex.Utils;
using Elravex.SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

using StorageFile = Windows.Storage.StorageFile;


namespace Elravex.Model
{
    public class VideoFile : VideoFileBase, IGroupKeyProvider
    {
        /// <summary>
        /// Recursion limit for GetAllFilesFromDir; depths 0 through 10 are scanned, so at most
        /// eleven directory levels.
        /// </summary>
        private const int MAXDEEP = 10;
        private string _sub = null;
        private string _trackInfo = null;
        /// <summary>
        /// Gate for per-property database writes; it only becomes true at the end of the
        /// AudioTrackInfo setter, so setters run before that point change memory only.
        /// </summary>
        private bool _isInited = false;
        /// <summary>
        /// Collects matching files, recursing into non-hidden subfolders when containSub is true
        /// and returning an empty list for a null or empty path or a depth past MAXDEEP.
        /// </summary>
        public static async Task<List<FileInfo>> GetAllFilesFromDir(string folderPath, bool containSub = true, int deep = 0)
        {
            var fileInfos = new List<FileInfo>();
            if (string.IsNullOrEmpty(folderPath) || deep > MAXDEEP)
                return fileInfos;


            // "Camera" is a key rather than a path and is read through the camera roll
            // StorageFolder, not DirectoryInfo; this branch never recurses.
            if (folderPath == "Camera")
            {
                IReadOnlyList<StorageFile> files =
                    await FileManager.Instance.LocalCameraRoll.GetFilesAsync();
                var format = DataBaseHelper.InstanceMainDb.GetDefaultFormat();
                foreach (var file in files)
                {
                    if (file.Name.Equals("WPSettings.dat", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Unlike the directory branch below, the extension is not lowercased or
                    // trimmed here; it goes straight to the format lookup as GetExtension returns
                    // it.
                    var extension = file.Path.GetExtension();
                    if (string.IsNullOrEmpty(extension))
                        continue;

                    if (!format.ContainsKey(extension))
                        continue;

                    fileInfos.Add(new FileInfo(file.Path));
                }

                return fileInfos;
            }

            // "SDCard" is another key, mapped to the root of drive D before the directory scan.
            if (folderPath == "SDCard")
                folderPath = "D:";


            var dirInfo = new DirectoryInfo(folderPath);
            if (dirInfo == null || !dirInfo.Exists)
                return fileInfos;

            // Any exception at this level ends its scan and returns whatever was collected so far;
            // a failing subfolder catches inside its own call, so its siblings are still scanned.
            try
            {
                var fileInfoArray = dirInfo.GetFiles();
                var format = DataBaseHelper.InstanceMainDb.GetDefaultFormat();
                foreach (var fileInfo in fileInfoArray)
                {
                    if (fileInfo.Attributes.HasFlag(FileAttributes.Hidden))
                        continue;
                    if (fileInfo.FullName.Contains(".ElravexData"))
                        continue;
                    if (fileInfo.Name.Equals("WPSettings.dat", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Zero-byte files are dropped before the format check.
                    if (fileInfo.Length  == 0)
                        continue;
                    // Any extension containing m3u8 is excluded even if the format table lists it.
                    if (fileInfo.Extension.ToLower().Contains("m3u8"))
                        continue;

                    // Extension is normalised before the lookup, e.g. ".MP4" becomes "mp4".
                    if (format.ContainsKey(fileInfo.Extension.ToLower().TrimStart('.')))
                    {
                        fileInfos.Add(fileInfo);
                    }
                }

                if (containSub)
                {
                    var dirInfoArray = dirInfo.GetDirectories();
                    foreach (var directoryInfo in dirInfoArray)
                    {
                        if (directoryInfo.Attributes.HasFlag(FileAttributes.Hidden))
                            continue;

                        // deep + 1 makes each nested level count toward MAXDEEP; results are
                        // appended after the current folder's own files.
                        var tempFiles = await GetAllFilesFromDir(directoryInfo.FullName, containSub, deep + 1);
                        fileInfos.AddRange(tempFiles);
                    }
                }
            }
            catch (Exception)
            {
                //ignore
            }

            return fileInfos;
        }

        public VideoFile()
        {
        }

        /// <summary>
        /// Rebuilds from the file on disk at the other instance's FullName, so only disk-derived
        /// fields are copied, not Id or playback history.
        /// </summary>
        public VideoFile(VideoFile videoFile) : this(new FileInfo(videoFile.FullName))
        {
        }

        /// <summary>
        /// Reads Length from disk, so the file must exist for this constructor to succeed.
        /// </summary>
        public VideoFile(FileInfo info)
        {
            FolderName = info.DirectoryName;
            FileName = info.Name;
            FullName = info.FullName;
            FileSize = info.Length;
            IsMusic = Utility.IsMusic(FileName);
        }

        public VideoFile(string fullPath):this(new FileInfo(fullPath))
        {
        }

        /// <summary>
        /// Default decoder for new instances, also restored by ClearHistory.
        /// </summary>
        private DecoderType _decoder= DecoderType.FFmpegDecoder;
        /// <summary>
        /// Cached results of IsCameraVideo and IsSDCardVideo; null means not yet computed, and the
        /// FullName setter resets both.
        /// </summary>
        private bool? _isCameraVideo=null;
        private bool? _isSDCardVideo=null;
        /// <summary>
        /// Builds an instance from a database row; the casts need each key present with a value of
        /// exactly the cast type.
        /// </summary>
        public VideoFile(Dictionary<string, object> dic)
        {
            Id = (int)dic["Id"];
            FolderName = (string)dic["FolderName"];
            FileName = (string)dic["FileName"];
            FullName = (string)dic["FullName"];
            Duration = (double)dic["Duration"];
            FileSize = (long)dic["FileSize"];
            Sample = (string)dic["Sample"];
            MediaInfo = (string)dic["MediaInfo"];
            PlayPosition = (double)dic["PlayPosition"];
            PlayTime = (long)dic["PlayTime"];
            Sub = (string)dic["Sub"];
            Decoder = (DecoderType)dic["Decoder"];
            IsMusic = (bool)dic["IsMusic"];
            // AudioTrackInfo is assigned last on purpose: its setter sets _isInited, so none of
            // the earlier assignments writes back to the database while loading.
            AudioTrackInfo = (String)dic["AudioTrackInfo"];
        }

        #region properties

        [Column("FolderName")]
        public string FolderName { get; set; }

        [Unique]
        [Column("FullName")]
        public override string FullName
        {
            get { return _fullName; }
            // Clearing the cached flags here keeps IsCameraVideo and IsSDCardVideo correct after
            // MoveFile or UpdateName change the path.
            set
            {
                _fullName = value;
                _isCameraVideo = null;
                _isSDCardVideo = null;
                NotifyPropertyChanged("FullName");
            }
        }

        [Column("Sample")]
        public override string Sample
        {
            // Falls back to a default icon path chosen by IsMusic when no sample is stored.
            get
            {
                string icon = IsMusic? "/Assets/Imgs/MusicDefaultIcon.png"
                    :"/Assets/Imgs/VideoDefaultIcon.png";
                return string.IsNullOrEmpty(_sample) ? icon : _sample;
            }

            set
            {
                _sample = value;
                NotifyPropertyChanged("Sample");
            }
        }
        [Column("MediaInfo")]
        public override string MediaInfo
        {
            get { return _mediaInfo; }
            // Writes to the database only for an initialised, already-stored instance;
            // UpdateMediaInfo also stores Sample and Duration together with this value.
            set
            {
                _mediaInfo = value;
                if (_isInited && Id.HasValue)
                    DataBaseOperation.UpdateMediaInfo(this);
                NotifyPropertyChanged("MediaInfo");
            }
        }

        [Column("PlayPosition")]
        public override double PlayPosition
        {
            get { return _playPosition; }
            // The status notifications tell bindings that the derived play and duration status
            // changed along with the position.
            set
            {
                _playPosition = value;
                if (_isInited && Id.HasValue)
                    DataBaseOperation.UpdatePlayPosition(this);
 
                NotifyPropertyChanged("PlayPosition");
                NotifyPropertyChanged("PlayStatus");
                NotifyPropertyChanged("DurationStatus");
            }
        }

        [Column("PlayTime")]
        public override long PlayTime
        {
            get { return _playTime; }
            // For an initialised, stored file, each new play time also inserts the file into the
            // history list before the database write.
            set
            {
                _playTime = value;

                if (_isInited && Id.HasValue)
                {
                    DataManager.GetHistoryList().Insert(this);
                    DataBaseOperation.UpdatePlayTime(this);
                }

                NotifyPropertyChanged("PlayTime");
            }
        }

        [Column("Sub")]
        public override string Sub
        {
            get { return _sub; }

            set
            {
                _sub = value;
                if (_isInited && Id.HasValue)
                    DataBaseOperation.UpdateSub(this);
                NotifyPropertyChanged("Sub");
            }
        }

        [Column("Decoder")]
        public override DecoderType Decoder
        {
            get { return _decoder; }

            set
            {
                _decoder = value;
                if (_isInited && Id.HasValue)
                    DataBaseOperation.UpdateDecoder(this);
                NotifyPropertyChanged("Decoder");
            }
        }

        [Column("AudioTrackInfo")]
        public override string AudioTrackInfo
        {
            get { return _trackInfo; }
            // Besides storing the value, this setter is where _isInited turns true, so later
            // setter calls on this instance start writing to the database.
            set
            {
                _trackInfo = value;
                if (_isInited && Id != null)
                    DataBaseOperation.UpdateTrackInfo(this);

                NotifyPropertyChanged("AudioTrackInfo");
                _isInited = true;
            }
        }

        #endregion



        /// <summary>
        /// Saves every mapped column in one update, unlike the per-property setters.
        /// </summary>
        public override bool SaveToDb()
        {
            return DataBaseOperation.UpdateVideoFile(this);
        }

        /// <summary>
        /// Compares case-insensitively against the local camera roll path plus a separator, or the
        /// camera roll folder on drive D, then caches the answer.
        /// </summary>
        public bool IsCameraVideo()
        {
            if (_isCameraVideo == null)
                _isCameraVideo =
                    FullName.ToLower().StartsWith((FileManager.Instance.LocalCameraRoll.Path + Path.DirectorySeparatorChar).ToLower()) ||
                    FullName.ToLower().StartsWith("D:\\Pictures\\Camera Roll\\".ToLower());
 
            return _isCameraVideo.Value;
        }

        /// <summary>
        /// A path on drive D counts as SD card only if it is not camera media, e.g.
        /// "D:\Pictures\Camera Roll\a.mp4" is camera, while "D:\Movies\a.mp4" is SD card.
        /// </summary>
        public bool IsSDCardVideo()
        {
            if (_isSDCardVideo == null)
                _isSDCardVideo = !this.IsCameraVideo() && FullName.ToLower().StartsWith("D:\\".ToLower());
            return _isSDCardVideo.Value;
        }

        /// <summary>
        /// Camera and SD card folders match by location category; any other folder must equal
        /// FolderName exactly, with case-sensitive comparison.
        /// </summary>
        public bool IsBelongToFolder(VideoFolder folder)
        {
            if (folder.IsCameraFolder() && IsCameraVideo())
                return true;
            if (folder.IsSDCardFolder() && IsSDCardVideo())
                return true;

               return folder.Path.Equals(FolderName);
           
        }

        /// <summary>
        /// Returns the scan key used by GetAllFilesFromDir instead of the real folder for camera
        /// and SD card media.
        /// </summary>
        public string GetFolderPath()
        {
            if (this.IsCameraVideo())
                return "Camera";

            if (this.IsSDCardVideo())
                return "SDCard";

            return FolderName;
        }


        /// <summary>
        /// Writes the backing fields directly instead of using the setters, so no per-field
        /// database updates fire here.
        /// </summary>
        public override void ClearHistory()
        {
            base.ClearHistory();
            _sub = "";
            _decoder = DecoderType.FFmpegDecoder;
            _trackInfo = "";
            NotifyPropertyChanged("Decoder");
            NotifyPropertyChanged("AudioTrackInfo");
        }

        /// <summary>
        /// Only music gets a background audio track; videos return null.
        /// </summary>
        public override AudioTrack ToTrack()
        {

            if (!IsMusic)
                return null;

            // The track points at the full path resolved from Source, with Caption as its title.
            var path = Utility.GetVideoFileFullPath(Source);

            AudioTrack currentTrack = new AudioTrack(
                        null, 
                        Caption,
                        null,
                        "internal",
                        null,
                        path,
                        EnabledPlayerControls.Pause 
                        | EnabledPlayerControls.FastForward
                        | EnabledPlayerControls.Rewind
                        | EnabledPlayerControls.SkipPrevious
                        | EnabledPlayerControls.SkipNext
                    );

            return currentTrack;
        }

        /// <summary>
        /// Groups items by the Title from the base class.
        /// </summary>
        public string GetGroupKey()
        {
            return Title;
        }


        /// <summary>
        /// Static SQL helpers for the VideoFile table, all working on the main database instance.
        /// </summary>
        public static class DataBaseOperation
        {
            #region SQL


            /// <summary>
            /// Rows with Id 0 or below are left out by the Id&gt;0 filters in these queries.
            /// </summary>
            private const string CmdGetVideoFileFromFolder = "select * from VideoFile where Id>0 and FolderName = @FolderName";
            private const string CmdGetAllVideoFile = "select * from VideoFile where Id>0 order by FileName";
            /// <summary>
            /// Uses a positional ? parameter; GetVideoFileByFullName passes the name positionally
            /// to match.
            /// </summary>
            private const string CmdGetVideoFileByFullName = "select * from VideoFile where FullName=?";
            private const string CmdGetVideoFileById = "select * from VideoFile where Id=@Id";


            private const string CmdGetVideoFileIncludeHiddenFiles = "select * from VideoFile order by FileName";
            private const string CmdGetVideoFileByFolder = "select * from VideoFile where Id>0 FolderPath=@FolderPath order by FileName";
            private const string CmdGetVideoFileByName =
                "select [Id],[FileName],[Duration],[FileSize],[Sample],[PlayPosition],[MediaInfo] from VideoFile where FileName=? "+
                "union all select [Id],[FileName],[Duration],[FileSize],[Sample],[PlayPosition],[MediaInfo] from RecentVideoFile where FileName=?";
            private const string CmdGetAllVideoFolder = "select distinct FolderPath from VideoFile";
            private const string CmdDeleteVideoFile = "delete from VideoFile where FullName=?";
            private const string CmdGetVideoFileByStartId = "select * from VideoFile where Id>@Id order by Id asc LIMIT 1";
            private const string CmdGetAllSamples ="select Sample from VideoFile";

            private const string CmdClearVideoFolder = "delete from VideoFolder";
            private const string CmdGetVideoFolder = "select * from VideoFolder";
            private const string CmdGetRecentVideoFile = "select * from VideoFile where PlayTime > 0";
            /// <summary>
            /// Resets history columns for every row at once; ClearHistory does the matching reset
            /// in memory.
            /// </summary>
            private const string CmdClearRecentVideoFile = "update VideoFile set PlayTime = 0, PlayPosition = 0, Sub='', Decoder = 0";
            #endregion

            public static bool DeleteVideoFile(VideoFile videoFile)
            {
                return DeleteVideoFile(videoFile.FullName);
            }

            /// <summary>
            /// Any exception becomes false; a name with no matching row still returns true.
            /// </summary>
            public static bool DeleteVideoFile(string videoFileFullName)
            {
                var db = DataBaseHelper.InstanceMainDb;
                try
                {
                    db.ExecuteNonQuery(CmdDeleteVideoFile, videoFileFullName);
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Rejects a FullName that is already stored and logs it; the lookup runs inside the
            /// try, so its exceptions also return false.
            /// </summary>
            public static bool InsertVideoFile(VideoFile videoFile)
            {
                var db = DataBaseHelper.InstanceMainDb;
                try
                {
                    if (GetVideoFileByFullName(videoFile.FullName) != null)
                    {
                        Log.LogValue = "File " + videoFile.FullName + "   is exists!";
                        return false;
                    }

                    db.Insert(videoFile);
                }
                catch
                {
                    return false;
                }
                Log.LogValue= "File " + videoFile.FullName + "   insert success!";

                return true;
            }

            public static bool UpdateVideoFile(VideoFile videoFile)
            {
                var db = DataBaseHelper.InstanceMainDb;
                try
                {
                    db.Update(videoFile);
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The in-memory object is changed before the database write and is not rolled back if
            /// the write fails; the FullName setter also clears the cached location flags.
            /// </summary>
            public static bool MoveFile(VideoFile sourceFile, string destFileFolder)
            {
                sourceFile.FolderName = destFileFolder;
                sourceFile.FullName = Path.Combine(destFileFolder, sourceFile.FileName);
                var db = DataBaseHelper.InstanceMainDb;
                try
                {
                    db.ExecuteNonQuery("update VideoFile set FolderName=?, FullName=? where Id=?", sourceFile.FolderName,
                        sourceFile.FullName, sourceFile.Id);
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Renames within the current folder: FullName is rebuilt from FolderName and the new
            /// name, and the object keeps the change even if the database write fails.
            /// </summary>
            public static bool UpdateName(VideoFile sourceFile, string newName)
            {
                sourceFile.FileName = newName;
                sourceFile.FullName = Path.Combine(sourceFile.FolderName, newName);
                var db = DataBaseHelper.InstanceMainDb;
                try
                {
                    db.ExecuteNonQuery("update VideoFile set FileName=?, FullName=? where Id=?", sourceFile.FileName,
                        sourceFile.FullName, sourceFile.Id);
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Returns only the first matching row, or null when nothing matches.
            /// </summary>
            public static VideoFile GetVideoFileByFullName(string fullName)
            {
                var db = DataBaseHelper.InstanceMainDb;

                var videoFiles = db.QueryToDictionary(typeof(VideoFile), CmdGetVideoFileByFullName, fullName);
                if (videoFiles != null && videoFiles.Count > 0)
                {
                    return new VideoFile( videoFiles[0]);
                }

                return null;
            }

            public static List<VideoFile> GetAllVideoFileList()
            {
                // Ticks are 100-nanosecond units, so dividing the difference by 10000 logs
                // milliseconds, e.g. 25,000,000 ticks logs 2500.
                var start = DateTime.Now.Ticks;
                var videoFiles = new List<VideoFile>();

                var db = DataBaseHelper.InstanceMainDb;
                var dics = db.QueryToDictionary(typeof(VideoFile), CmdGetAllVideoFile);

                foreach (var dic in dics)
                {
                    var file = new VideoFile(dic);
                    videoFiles.Add(file);
                }

                Log.LogValue = "GetAllVideoFileList Duration: " + (DateTime.Now.Ticks - start) / 10000;

                return videoFiles;
            }

           
            /// <summary>
            /// Returns the value ExecuteNonQuery gives for the reset of all rows.
            /// </summary>
            public static int ClearRecentVideoFile()
            {
                var db = DataBaseHelper.InstanceMainDb;
                return db.ExecuteNonQuery(CmdClearRecentVideoFile);
            }

            /// <summary>
            /// Fire-and-forget: callers cannot await the write, and the value is read when the
            /// background task runs, so a later change made before then is what gets stored.
            /// </summary>
            public static async void UpdatePlayTime(VideoFile video)
            {
                await Task.Run(() =>
                {
                    if (!video.Id.HasValue)
                        return;

                    var db = DataBaseHelper.InstanceMainDb;
                    db.ExecuteNonQuery("update VideoFile set PlayTime=? where Id=?", video.PlayTime, video.Id);
                });
            }

            public static async void UpdateDecoder(VideoFile video)
            {
                await Task.Run(() =>
                {
                    if (!video.Id.HasValue)
                        return;

                    var db = DataBaseHelper.InstanceMainDb;
                    // The enum is stored as its integer value.
                    db.ExecuteNonQuery("update VideoFile set Decoder=? where Id=?", (int)(video.Decoder), video.Id);
                });
            }

            public static async void UpdatePlayPosition(VideoFile video)
            {
                await Task.Run(() =>
                {
                    if (!video.Id.HasValue)
                        return;

                    var db = DataBaseHelper.InstanceMainDb;
                    db.ExecuteNonQuery("update VideoFile set PlayPosition=? where Id=?", video.PlayPosition, video.Id);
                });
            }

            /// <summary>
            /// Queued through SerializeOperation.SQL instead of Task.Run; because Sample is read
            /// through its getter, an empty sample stores the default icon path.
            /// </summary>
            public static void UpdateMediaInfo(VideoFile video)
            {
                SerializeOperation.SQL.DispatchAction(() =>
                {
                    if (!video.Id.HasValue)
                    {
                        Log.LogValue = "error: video id is null";
                        return;
                    }
                    
                    var db = DataBaseHelper.InstanceMainDb;
                    db.ExecuteNonQuery("update VideoFile set MediaInfo=?, Sample=?, Duration=? where Id=?",
                        video.MediaInfo,video.Sample,video.Duration, video.Id);
                }, null, null, null);
            }

            public static async void UpdateSub(VideoFile video)
            {
                await Task.Run(() =>
                {
                    if (!video.Id.HasValue)
                        return;

                    var db = DataBaseHelper.InstanceMainDb;
                    db.ExecuteNonQuery("update VideoFile set Sub=? where Id=?", video.Sub, video.Id);
                });
            }

            internal static async void UpdateTrackInfo(VideoFile video)
            {
                await Task.Run(() =>
                {
                    if (!video.Id.HasValue)
                        return;

                    var db = DataBaseHelper.InstanceMainDb;
                    db.ExecuteNonQuery("update VideoFile set AudioTrackInfo=? where Id=?", video.AudioTrackInfo, video.Id);
                });
            }

            /// <summary>
            /// Moves every row from one folder name to another and rewrites the folder prefix
            /// inside FullName, e.g. old "D:\Movies" and new "D:\Films" turn "D:\Movies\a.mp4" into
            /// "D:\Films\a.mp4"; subfolders have a different FolderName and are not touched.
            /// </summary>
            public static void UpdateFolderName(string oldFolderPath, string newFolderPath)
            {
                var db = DataBaseHelper.InstanceMainDb;
                db.ExecuteNonQuery(
                    "update VideoFile set FolderName=?, " + 
                    "FullName=replace(FullName,?,?) where FolderName=?",
                    newFolderPath, oldFolderPath + "\\", newFolderPath + "\\", oldFolderPath);
            }
        }
    }
}
