/*
 * Keeps a recently played list newest first with at most one entry per FullName, and on each
 * insert tries to publish the entry to the media hub history. Publishing draws the sample image at
 * 173 by 173 and adds a 40 by 40 watermark from the app icon and the title through MediaHubImage.
 * It writes the result as a JPEG in the temp folder, then hands that file to MediaHistory as a
 * recent play. Failures there are logged to Log.LogValue and never reach the caller of Insert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Devices;
using Elravex.MediaEngine;
using Elravex.Model.Base;
using Elravex.Utils;
using Elravex.Utils.Extensions;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace Elravex.Model
{
    public class HistoryList : ObservableCollectionThreadSafe<IHistory>
    {
        public HistoryList()
        {
            
        }

        public HistoryList(ICollection<VideoFile> videos)
            : base(videos)
        {
            
        }

        public void Insert(IHistory history)
        {
            // An existing entry with the same FullName is removed first, so playing an item again
            // moves it to index 0 rather than duplicating it.
            var historyExsit = this.FirstOrDefault(a => a.FullName == history.FullName);
            if (historyExsit != null)
            {
                Remove(historyExsit);
            }
            Insert(0, history);
            AddHistoryToMediaHub(history);
        }

        public void ClearHistory()
        {
            Clear();
        }

        public void AddHistoryToMediaHub(IHistory history)
        {
            // Nothing is published when the media hub setting is off, the sample file does not
            // exist, or the manifest has no icon path.
            if (AppSetting.Instance.MediaHubEnable == false)
            {
                return;
            }
            string destFile = null;
            try
            {
                var sample = history.Sample;
                // Paths under /Assets are app-relative. For example "/Assets/a/b.png" becomes
                // "<install>/Assets/a/b.png", with the system's separator.
                if (sample.StartsWith(@"/Assets"))
                {
                    sample = sample.Substring(1).Replace('/', Path.DirectorySeparatorChar);
                    sample = Path.Combine(Singleton<FileManager>.Instance.InstallFolder.Path, sample);
                }
                if (File.Exists(sample) == false)
                {
                    return;
                }
                var watermarkPath = AppManifest.IconPath;
                if (watermarkPath == null || watermarkPath == string.Empty)
                {
                    return;
                }
                var bmp = new MediaHubImage();
                var bmp0 = new WriteableBitmap(173, 173);
                var img = new Image { Width = 173, Height = 173, Source = new BitmapImage(new Uri(sample)) };
                bmp0.Render(img, null);
                bmp0.Invalidate();
                var bmp1 = new WriteableBitmap(40, 40);
                bmp1.SetSource(File.OpenRead(Path.Combine(Singleton<FileManager>.Instance.InstallFolder.Path, watermarkPath)));
                bmp1.Invalidate();
                bmp.SetSource(bmp0, bmp1, history.Title);

                var bmpWrite = new WriteableBitmap(bmp, null);
                bmpWrite.Invalidate();
                // Ticks give each call its own temp file name; the JPEG is written at quality 100.
                destFile = Path.Combine(Singleton<FileManager>.Instance.TempFolder, DateTime.Now.Ticks.ToString() + ".jpg");
                var stream = new FileStream(destFile, FileMode.Create);
                bmpWrite.SaveJpeg(stream, bmpWrite.PixelHeight, bmpWrite.PixelWidth, 0, 100);
                stream.Flush(true);
                stream.Close();
            }
            catch (Exception ex)
            {
                Log.LogValue = ex.ToString();
                // A null destFile marks the image step as failed, so the hub write below is
                // skipped.
                destFile = null;
            }
            if (destFile != null)
            {
                try
                {
                    var historyItem = new MediaHistoryItem();
                    historyItem.ImageStream = File.OpenRead(destFile);
                    historyItem.Source = string.Empty;
                    historyItem.Title = history.Title;
                    // The history Id goes in as the "path" context value; a null Id throws here
                    // and is only logged.
                    historyItem.PlayerContext.Add("path", history.Id.Value.ToString());
                    MediaHistory.Instance.WriteRecentPlay(historyItem);
                }
                catch (Exception ex)
                {
                    Log.LogValue = ex.ToString();
                }
            }
        }
    }
}
