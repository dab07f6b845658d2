using Elravex.SQLite;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Elravex.Model
{
    /// <summary>
    /// A folder of the library: a directory under the media root, the media root itself (the
    /// default folder), or one of the virtual folders "Camera" and "SDCard", which hold files by
    /// where they lie.
    /// </summary>
    public class VideoFolder : INotifyPropertyChanged
    {
        private string _path;
        private int _fileCount;

        public event PropertyChangedEventHandler PropertyChanged;

        public VideoFolder()
        {
        }

        public VideoFolder(string path)
        {
            Path = path;
        }

        [PrimaryKey]
        [AutoIncrement]
        public int? Id { get; set; }

        /// <summary>
        /// Setting the path names the folder after its last part.
        /// </summary>
        public string Path
        {
            get { return _path; }
            set
            {
                _path = value;
                Name = NickName = System.IO.Path.GetFileName(value);
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("NickName"));
            }
        }

        public string Name { get; set; }

        public string NickName { get; set; }

        public int Num { get; set; }

        public int FileCount
        {
            get { return _fileCount; }
            set
            {
                _fileCount = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FileCount"));
            }
        }

        public string ImageUrl { get; set; }

        public bool IsDefaultFolder()
        {
            return Path == Singleton<FileManager>.Instance.MediaRoot;
        }

        public bool IsCameraFolder()
        {
            return Path == "Camera";
        }

        public bool IsSDCardFolder()
        {
            return Path == "SDCard";
        }

        /// <summary>
        /// Only a directory of the media root's own can be renamed and deleted.
        /// </summary>
        public bool CanDelete()
        {
            return !IsDefaultFolder() && !IsCameraFolder() && !IsSDCardFolder();
        }

        /// <summary>
        /// Every folder but the default one can leave the library.
        /// </summary>
        public bool CanRemove()
        {
            return !IsDefaultFolder();
        }

        /// <summary>
        /// Files can be moved into the folders the app writes: the media root and its directories.
        /// </summary>
        public bool CanEditVideos()
        {
            return !IsCameraFolder() && !IsSDCardFolder();
        }

        /// <summary>
        /// The directory a file moved into this folder goes to.
        /// </summary>
        public string GetPhysicalPath()
        {
            if (IsCameraFolder())
                return Singleton<FileManager>.Instance.LocalCameraRoll.Path;
            if (IsSDCardFolder())
                return "D:";
            return Path;
        }

        public static class DataBaseOperation
        {
            private const string CmdGetAllVideoFolder = "select * from VideoFolder order by Id";
            private const string CmdGetVideoFolderByPath = "select * from VideoFolder where Path=?";

            public static List<VideoFolder> GetAllVideoFolderFromDb()
            {
                return DataBaseHelper.InstanceMainDb.Query<VideoFolder>(CmdGetAllVideoFolder);
            }

            /// <summary>
            /// Returns false for a path already stored and for a database error.
            /// </summary>
            public static bool CreateFolder(VideoFolder folder)
            {
                try
                {
                    if (GetFolderByPath(folder.Path) != null)
                        return false;
                    DataBaseHelper.InstanceMainDb.Insert(folder);
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }

            public static VideoFolder GetFolderByPath(string path)
            {
                var list = DataBaseHelper.InstanceMainDb.Query<VideoFolder>(CmdGetVideoFolderByPath, path);
                return list != null && list.Count > 0 ? list[0] : null;
            }

            public static bool UpdateFolder(VideoFolder folder)
            {
                try
                {
                    return DataBaseHelper.InstanceMainDb.Update(folder) > 0;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public static bool DeleteFolder(VideoFolder folder)
            {
                try
                {
                    return DataBaseHelper.InstanceMainDb.Delete(folder) > 0;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
