/*
 * Keeps an observable, thread-safe list of video folders in step with the folder table and the
 * disk. The constructor loads every stored folder and sorts it by Num, with the default, camera
 * and SD card folders first. Insert, Create, Delete and RemoveFolder change the database, and for
 * Create and Delete the disk too, before the list, so the list changes only after those calls
 * succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elravex.Utils;

namespace Elravex.Model
{
    public class VideoFolderList : ObservableCollectionThreadSafe<VideoFolder>
    {

        /// <summary>
        /// Loads all folders and adds them sorted by Num. Example: default, A, camera, B, SD get
        /// -100, 1, -99, 2, -98, so the list becomes default, camera, SD, A, B.
        /// </summary>
        public VideoFolderList()
        {
            List<VideoFolder> videoFolderList = VideoFolder.DataBaseOperation.GetAllVideoFolderFromDb();
            int num = 1;
            foreach (VideoFolder videoFolder in videoFolderList)
            {
                // The checks run in this order, so a folder matching several kinds takes the
                // lowest number.
                if (videoFolder.IsDefaultFolder())
                {
                    videoFolder.Num = -100;
                    continue;
                }
                if (videoFolder.IsCameraFolder())
                {
                    videoFolder.Num = -99;
                    continue;
                }
                if (videoFolder.IsSDCardFolder())
                {
                    videoFolder.Num = -98;
                    continue;
                }

                videoFolder.Num = num++;
            }

            IEnumerable<VideoFolder> videoFolderQuery = from a in videoFolderList orderby a.Num select a;

            foreach (VideoFolder item in videoFolderQuery)
            {
                Add(item);
            }                   
            
                        
        }
       
        /// <summary>
        /// Matches by Path only, so another object with the same path counts as present.
        /// </summary>
        public bool IsExists(VideoFolder videoFolder)
        {
            foreach (VideoFolder folder in this)
            {
                if (folder.Path == videoFolder.Path)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Saves the folder, then reads it back by path so the list holds the database copy.
        /// Special folders stay at the front in default, camera, SD order, and other folders are
        /// appended. Returns false and leaves the list untouched when the save fails.
        /// </summary>
        public bool Insert(VideoFolder videoFolder)
        {
            if (VideoFolder.DataBaseOperation.CreateFolder(videoFolder))
            {
                VideoFolder dbVideoFolder = VideoFolder.DataBaseOperation.GetFolderByPath(videoFolder.Path);

                if (dbVideoFolder.IsDefaultFolder())
                {
                    Insert(0, dbVideoFolder);
                }
                else if (dbVideoFolder.IsCameraFolder())
                {
                    if (Count > 0 && this[0].IsDefaultFolder())
                    {
                        Insert(1, dbVideoFolder);
                    }
                    else
                    {
                        Insert(0, dbVideoFolder);
                    }
                }
                else if (dbVideoFolder.IsSDCardFolder())
                {
                    // Example: [default, camera, X] puts the SD folder at index 2, while [camera,
                    // X] puts it at index 1 below.
                    if (Count > 1 && this[1].IsCameraFolder())
                    {
                        Insert(2, dbVideoFolder);
                    }
                    else
                    {
                        if (Count > 0 && (this[0].IsDefaultFolder() || this[0].IsCameraFolder()))
                        {
                            Insert(1, dbVideoFolder);
                        }
                        else
                        {
                            Insert(0, dbVideoFolder);
                        }
                    }
                }
                else
                {
                    Add(dbVideoFolder);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the entry by Path and copies FileCount, ImageUrl and Name onto it before saving,
        /// so the entry holds the new values even when UpdateFolder returns false.
        /// </summary>
        public bool Update(VideoFolder videoFolder)
        {
            VideoFolder my = (from folder in this where folder.Path == videoFolder.Path select folder).FirstOrDefault();

            if (my != null)
            {
                my.FileCount = videoFolder.FileCount;
                my.ImageUrl = videoFolder.ImageUrl;
                my.Name = videoFolder.Name;

                if (VideoFolder.DataBaseOperation.UpdateFolder(my))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Creates the directory first and registers it only if that works.
        /// </summary>
        public bool Create(string path)
        {
            if (Elravex.Utils.FileManager.createFolder(path))
            {
                VideoFolder videoFolder = new VideoFolder(path);
                return Insert(videoFolder);
            }
            return false;
        }

        /// <summary>
        /// Deletes the directory, then the database row, then the list entry; each step runs only
        /// after the previous one succeeds.
        /// </summary>
        public bool Delete(VideoFolder videoFolder)
        {
            string path = videoFolder.Path;

            if (Elravex.Utils.FileManager.deleteFolder(path))
            {
                if (VideoFolder.DataBaseOperation.DeleteFolder(videoFolder) && Remove(videoFolder))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same as Delete but leaves the directory on disk.
        /// </summary>
        public bool RemoveFolder(VideoFolder videoFolder)
        {
            string path = videoFolder.Path;
            if (VideoFolder.DataBaseOperation.DeleteFolder(videoFolder) && Remove(videoFolder))
            {
                return true;
            }
            return false;
        }

        public VideoFolder GetMe(string folderPath)
        {
            return (from folder in this where folder.Path == folderPath select folder).FirstOrDefault();
        }

        /// <summary>
        /// Queries a copy of the list and returns the first folder in list order with a larger Num,
        /// which is the next folder while the list stays sorted by Num, or null.
        /// </summary>
        public VideoFolder GetMyNext(VideoFolder me)
        {
            List<VideoFolder> list = new List<VideoFolder>(this);
            return (from videoFolder in list where videoFolder.Num > me.Num select videoFolder).FirstOrDefault();
        }

        /// <summary>
        /// Reversing the copy makes the first smaller Num the nearest preceding folder; returns
        /// null when none is smaller.
        /// </summary>
        public VideoFolder GetMyPrevious(VideoFolder me)
        {
            List<VideoFolder> list = new List<VideoFolder>(this);
            list.Reverse();
            return (from videoFolder in list where videoFolder.Num < me.Num select videoFolder).FirstOrDefault();
        }
    }
}
