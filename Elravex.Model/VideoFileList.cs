/*
 * Holds video files in a thread-safe observable list, filled either from the database with 1-based
 * numbers or from a given collection tied to a folder. StartGradually empties the list and re-adds
 * its items: the first five at once, the rest one at a time through the UI dispatcher from a
 * background task. StopGradually clears the shared flag that halts that refill.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System;
using Elravex.MediaEngine.Interface;
using System.Windows;
using Elravex.Utils;
using System.Threading.Tasks;

namespace Elravex.Model
{
    public class VideoFileList : ObservableCollectionThreadSafe<VideoFile>
    {
        private VideoFolder _parentFolder;

        public VideoFolder ParentFolder
        {
            get { return _parentFolder; }
        }

        private bool _graduallyB = true;

        public VideoFileList()
        {
            var list = VideoFile.DataBaseOperation.GetAllVideoFileList();
            var num = 1;
            foreach (var videoFile in list)
            {
                // Numbers start at 1 in database order; GetMyNext and GetMyPrevious compare these
                // Num values.
                videoFile.Num = num++;
            }
            AddRange(list);
        }

        public VideoFileList(ICollection<VideoFile> videos, VideoFolder parentFolder):
            base(videos)
        {
            _parentFolder=parentFolder;
        }

        public void StopGradually()
        {
            _graduallyB = false;
        }

        public void StartGradually()
        {
            // Lists of ten or fewer items are left unchanged and the flag is not reset.
            if (Count <= 10)
                return;
            _graduallyB = true;
            var items = this.ToList();
            this.Clear();
            var index = 0;
            for (index = 0;index<5;index++)
            {
                this.Add(items[index]);
            }

            Task.Run(delegate
            {
                for (;index< items.Count;index++)
                {
                    // The flag is checked here and again in the queued callback, so a stop also
                    // drops adds that are already queued.
                    if (!_graduallyB) 
                        return;
                    // Copies index so each queued callback adds its own item even though the loop
                    // keeps advancing index.
                    var i = index;
                    (Deployment.Current).Dispatcher.BeginInvoke(
                        () =>
                        {
                            if (_graduallyB)
                                Add(items[i]);
                        });
                };
            });
        }

        public VideoFile GetMyNext(VideoFile me)
        {
            var items = new List<VideoFile>(this);
            // Returns the first item in list order whose Num is larger, or null if there is none.
            return items.FirstOrDefault(videoFile => videoFile.Num > me.Num);
        }

        public VideoFile GetMyPrevious(VideoFile me)
        {
            var items = new List<VideoFile>(this);
            // Reversing makes the search return the last item in list order whose Num is smaller.
            items.Reverse();
            return items.FirstOrDefault(videoFile => videoFile.Num < me.Num);
        }

        public ObservableCollection<IMediaSource> ToIMediaSourceList()
        {
            var mediaSourceList = new ObservableCollection<IMediaSource>();
            foreach (var videoFile in Items)
            {
                mediaSourceList.Add(videoFile);
            }
            return mediaSourceList;
        }
    }

}
