/*
 * Persists download tasks as rows of a SQLite Downloading table and presents each one as a
 * playable media source. The Downloading entity holds the stored columns plus live display values
 * such as speed, status text and site name. A setter also raises change notifications for the
 * display properties derived from the value it sets. The nested DatabaseOperation class runs its
 * queries and commands through the shared main database helper and reports failures as false, 0,
 * null or an empty list instead of throwing. GetNextDownloading chooses which task runs next, and
 * the static path helpers map a task Id to its folder and playlist file under the download folder.
 */
using Elravex.MediaEngine.Primitives;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Elravex.Download
{
    /// <summary>
    /// Only properties marked Column are stored in the Downloading table; those marked Ignore are
    /// live or derived display values.
    /// </summary>
    [Elravex.SQLite.Table("Downloading")]
    public class Downloading : Model.VideoFileBase
    {
        /// <summary>
        /// Playlist file name inside each task's folder. For task 42, GetFullName gives the folder
        /// named 42 under the download folder, then 1.m3u8 inside it.
        /// </summary>
        private const string kM3U8Name = "1.m3u8";

        /// <summary>
        /// A task with a null or empty video URL is never returned by GetNextDownloading, since
        /// each of its queries requires length(VideoUrl)&gt;0.
        /// </summary>
        private string _videoUrl;
        private string _referrerUrl;
        /// <summary>
        /// Saved as its integer value; the SQL filters in DatabaseOperation compare the column
        /// against (int) casts of DownloadStatus.
        /// </summary>
        private DownloadStatus _status;
        private int _progress;
        private int _priority;
        private int _failedCount;
        /// <summary>
        /// First sort key in the task-list and next-task queries (IndexNum, then Priority, then
        /// Id), so it outranks Priority.
        /// </summary>
        private int _indexNum;
        /// <summary>
        /// Live state only: Speed is excluded from the table.
        /// </summary>
        private int _speed;

        public Downloading()
        {
            // New instances start out seekable, whatever their progress.
            CanSeek = true;
        }

        [Elravex.SQLite.Column("VideoUrl")]
        public string VideoUrl
        {
            get
            {
                return _videoUrl;
            }
            set
            {
                _videoUrl = value;

                NotifyPropertyChanged("VideoUrl");
                // SiteName is derived from ReferrerUrl or VideoUrl, so changing either must
                // refresh it.
                NotifyPropertyChanged("SiteName");
            }
        }

     

        public override bool IsMusic
        {
            get
            {
                // With no file name yet, the task cannot be classified and counts as non-music.
                if (string.IsNullOrEmpty(FileName))
                {
                    return false;
                }

                return Utility.IsMusic(FileName);
            }

            set
            {
                // The value goes to the base property, but the getter above answers from FileName
                // instead.
                base.IsMusic = value;
            }
        }


        [Elravex.SQLite.Column("ReferrerUrl")]
        public override string ReferrerUrl
        {
            get
            {
                return _referrerUrl;
            }
            set
            {
                _referrerUrl = value;

                NotifyPropertyChanged("ReferrerUrl");
                // getDownloadSite prefers ReferrerUrl over VideoUrl, so this also refreshes
                // SiteName.
                NotifyPropertyChanged("SiteName");
            }
        }

        [Elravex.SQLite.Column("Status")]
        public DownloadStatus Status
        {
            get
            {
                return _status;
            }

            set
            {
                _status = value;

                NotifyPropertyChanged("Status");
                // SpeedString shows a speed only while Downloading and the status text otherwise,
                // so any status change must refresh it.
                NotifyPropertyChanged("SpeedString");
            }
        }

        [Elravex.SQLite.Column("Progress")]
        public int Progress
        {
            get
            {
                return _progress;
            }

            set
            {
                _progress = value;

                NotifyPropertyChanged("Progress");
            }
        }

        [Elravex.SQLite.Column("Priority")]
        public int Priority
        {
            get
            {
                return _priority;
            }

            set
            {
                _priority = value;

                NotifyPropertyChanged("Priority");
            }
        }


        [Elravex.SQLite.Column("FailedCount")]
        public int FailedCount
        {
            get
            {
                return _failedCount;
            }

            set
            {
                _failedCount = value;

                NotifyPropertyChanged("FailedCount");
            }
        }

        [Elravex.SQLite.Column("IndexNum")]
        public int IndexNum
        {
            get
            {
                return _indexNum;
            }

            set
            {
                _indexNum = value;
                NotifyPropertyChanged("IndexNum");
            }
        }

        /// <summary>
        /// Static data access for the Downloading table, all through DataBaseHelper.InstanceMainDb.
        /// Each query or command runs inside a try block, so callers must check the returned flag,
        /// count, null or empty list rather than catch exceptions.
        /// </summary>
        public class DatabaseOperation
        {
            /// <summary>
            /// Returns false when the helper throws. The log line is written only after a
            /// successful insert.
            /// </summary>
            public static bool Insert(Downloading downloading)
            {
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                    objDataBase.Insert(downloading);
                }
                catch
                {
                    return false;
                }

                Log.LogValue = "File " + downloading.VideoUrl + "   insert success!";

                return true;
            }

            /// <summary>
            /// A null Id counts as success without touching the database. Otherwise a new instance
            /// carrying just that Id is handed to the helper's Delete.
            /// </summary>
            public static bool Delete(int? downloadingId)
            {
                bool bRet = true;

                if (downloadingId != null)
                {
                    DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                    try
                    {
                        objDataBase.Delete(new Downloading() { Id = downloadingId });
                    }
                    catch
                    {
                        bRet = false;
                    }
                }

                return bRet;
            }

            /// <summary>
            /// Passes the whole object to the helper; NotifyMediaSourcePropertyChanged relies on
            /// this method to save any property change.
            /// </summary>
            public static bool Update(Downloading downloading)
            {
                bool bRet = true;
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                    objDataBase.Update(downloading);
                }
                catch(Exception)
                {
                    bRet = false;
                }

                return bRet;
            }

            public static bool StartAll()
            {
                // After this runs, GetNextDownloading's Pending tier can pick up every previously
                // Stopped, Downloading or Failed task, while its two Failed tiers find none of
                // them.
                bool bRet = true;
                // Finished rows keep their status and every other row becomes Pending.
                string strSql = string.Format("update Downloading set Status={0} where Status!={1} and Status!={2}",
                    (int)DownloadStatus.Pending, (int)DownloadStatus.Downloaded,(int)DownloadStatus.Pending);
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                    objDataBase.ExecuteNonQuery(strSql);
                }
                catch (Exception)
                {
                    bRet = false;
                }

                return bRet;
            }

            public static bool StopAll()
            {
                bool bRet = true;
                // Only Pending or Downloading rows are stopped. Failed and finished rows keep
                // their status.
                string strSql = string.Format("update Downloading set Status={0} where (Status={1} or Status={2})",
                    (int)DownloadStatus.Stopped, (int)DownloadStatus.Pending, (int)DownloadStatus.Downloading);
                // Failed rows are untouched, so GetNextDownloading can still retry them after
                // StopAll.
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                    objDataBase.ExecuteNonQuery(strSql);
                }
                catch (Exception)
                {
                    bRet = false;
                }

                return bRet;
            }
            /// <summary>
            /// index selects what is counted: 0 counts rows with PlayTime above 0 (the set
            /// GetRecent lists), 1 counts Downloaded rows, 2 counts all other statuses and 3 counts
            /// every row. Any other index returns 0 without a query, and a failed query also yields
            /// 0.
            /// </summary>
            public static int GetDownloadingCount(int index)
            {
                int count = 0;
                string strSql = null; 
                if (index == 0)
                {
                    strSql = "select count(Id) as Count from Downloading where PlayTime>0";
                }
                else if(index==1)
                {
                    strSql = string.Format("select count(Id) as Count from Downloading where Status={0}",(int)DownloadStatus.Downloaded);
                }
                else if(index==2)
                {
                    strSql = string.Format("select count(Id) as Count from Downloading where Status<>{0}", (int)DownloadStatus.Downloaded);
                }
                else if (index == 3)
                {
                    strSql = "select count(Id) as Count from Downloading";
                }
                if (strSql != null)
                {
                    DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                    try
                    {
                        count = objDataBase.ExecuteScalar<int>(strSql);
                    }
                    catch (Exception)
                    {
                    }
                }
                return count;
            }

            public static string GetDownloadNameByUrl(string url,string siteJsonFile)
            {
                if (string.IsNullOrEmpty(url))
                {
                    return string.Empty;
                }
              
                return string.Empty;
            }

            /// <summary>
            /// Returns every row in queue order, IndexNum then Priority then Id. The result is
            /// never null and is empty on failure.
            /// </summary>
            public static List<Downloading> GetDownloading()
            {
                List<Downloading> oList = null;
                string strSql = "select * from Downloading order by IndexNum,Priority,Id";
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                    oList = objDataBase.Query<Downloading>(strSql);
                }
                catch (Exception)
                {
                }

                if (oList == null)
                {
                    oList = new List<Downloading>();
                }

                return oList;
            }

            /// <summary>
            /// Rows played at least once (PlayTime above 0), with the most recent PlayTime first;
            /// the result is never null.
            /// </summary>
            public static List<Downloading> GetRecent()
            {
                List<Downloading> oList = null;
                string strSql = "select * from Downloading where PlayTime>0 order by PlayTime desc";
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                    oList = objDataBase.Query<Downloading>(strSql);
                }
                catch (Exception)
                {
                }

                if (oList == null)
                {
                    oList = new List<Downloading>();
                }

                return oList;
            }

            public static List<Downloading> GetDownloading(DownloadStatus status)
            {
                List<Downloading> oList = null;
                string strSql = "select * from Downloading where Status=" + (int)status;
                // Finished tasks are listed by name; every other status keeps queue order.
                if (status == DownloadStatus.Downloaded)
                {
                    strSql += " order by IndexNum,FileName";
                }
                else
                {
                    strSql += " order by IndexNum,Priority,Id";
                }
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                    oList = objDataBase.Query<Downloading>(strSql);
                    if (status == DownloadStatus.Downloaded)
                    {
                        // OrderBy is stable, so the final list is sorted by FileName alone. Equal
                        // names keep the IndexNum order the SQL produced.
                        oList = oList.OrderBy(d => d.FileName).ToList();
                    }
                }
                catch (Exception)
                {
                }

                if (oList == null)
                {
                    oList = new List<Downloading>();
                }

                return oList;
            }

            /// <summary>
            /// Returns null both when no row has this Id and when the query fails.
            /// </summary>
            public static Downloading GetDownloading(int downloadingId)
            {
                Downloading downloading = null;
                string strSql = "select * from Downloading where Id=" + downloadingId;
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                    List<Downloading> list = objDataBase.Query<Downloading>(strSql);

                    if (list != null && list.Count > 0)
                    {
                        downloading = list[0];
                    }
                }
                catch (Exception)
                {
                }

                return downloading;
            }

            /// <summary>
            /// Picks the row with the highest Id, or null when the table is empty or the query
            /// fails.
            /// </summary>
            public static Downloading GetNewDownloading()
            {
                Downloading downloading = null;
                string strSql = "select * from Downloading order by Id desc LIMIT 1";
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                    List<Downloading> list = objDataBase.Query<Downloading>(strSql);

                    if (list != null && list.Count > 0)
                    {
                        downloading = list[0];
                    }
                }
                catch (Exception)
                {
                }

                return downloading;
            }

            /// <summary>
            /// The URL is bound as a query parameter. If several rows share it, the first row
            /// returned is used. Null or empty input returns null without a query.
            /// </summary>
            public static Downloading GetDownloadingByVideoUrl(string videoUrl)
            {
                if (string.IsNullOrEmpty(videoUrl))
                {
                    return null;
                }

                Downloading downloading = null;
                string strSql = "select * from Downloading where VideoUrl=?";
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                    List<Downloading> list = objDataBase.Query<Downloading>(strSql, videoUrl);

                    if (list != null && list.Count > 0)
                    {
                        downloading = list[0];
                    }
                }
                catch (Exception)
                {
                }

                return downloading;
            }

            /// <summary>
            /// Same lookup as GetDownloadingByVideoUrl, matched on ReferrerUrl, with the same null
            /// results.
            /// </summary>
            public static Downloading GetDownloadingByReferrer(string referrerUrl)
            {
                Downloading downloading = null;

                if (string.IsNullOrEmpty(referrerUrl))
                {
                    return downloading;
                }

                string strSql = "select * from Downloading where ReferrerUrl=?";
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                    List<Downloading> list = objDataBase.Query<Downloading>(strSql, referrerUrl);

                    if (list!=null&&list.Count > 0)
                    {
                        downloading = list[0];
                    }
                }
                catch (Exception)
                {
                }

                return downloading;
            }

            /// <summary>
            /// Lists rows with exactly this FailedCount that are Failed or have a null or empty
            /// VideoUrl, ordered by Id. The rows without a VideoUrl are ones GetNextDownloading can
            /// never pick.
            /// </summary>
            public static List<Downloading> GetDownloadingByFailedCount(int failCount)
            {
                List<Downloading> listDownload = null;
                string strSql = string.Format("select * from Downloading where FailedCount={0} and (Status={1} or length(VideoUrl)=0 or VideoUrl is null) order by Id",
                    failCount, (int)DownloadStatus.Failed);
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                     listDownload = objDataBase.Query<Downloading>(strSql);
                }
                catch (Exception)
                {
                }

                if (listDownload == null)
                {
                    listDownload = new List<Downloading>();
                }

                return listDownload;
            }

            /// <summary>
            /// Each tier takes the first row in queue order and needs a non-empty VideoUrl. Let r
            /// be FailedCount % FAILEDRETRYMOD. Tier one takes Failed rows with r below
            /// MAXRETRYCOUNT, so these retries run ahead of any Pending row. Tier three takes
            /// Failed rows with r from MAXRETRYCOUNT up to 9. A Failed row with r of 10 or more is
            /// never returned, and neither is a Stopped, Downloading or Downloaded row.
            /// </summary>
            public static Downloading GetNextDownloading()
            {
                Downloading downloading = null;
                //获取一个可下载的任务
                string strSql = string.Format("select * from Downloading where Status={0} and (FailedCount % {1})<{2} and length(VideoUrl)>0 order by IndexNum,Priority,Id limit 1",
                    (int)DownloadStatus.Failed, DownloadHelper.FAILEDRETRYMOD, DownloadHelper.MAXRETRYCOUNT);
                DataBaseHelper objDataBase = DataBaseHelper.InstanceMainDb;
                try
                {
                    List<Downloading> listDownload = objDataBase.Query<Downloading>(strSql);

                    if (listDownload != null && listDownload.Count > 0)
                    {
                        downloading = listDownload[0];
                    }
                }
                catch (Exception)
                {
                }
                //没有可下载的任务，则获取一个等待中任务开始下载
                if (downloading == null)
                {
                    strSql = string.Format("select * from Downloading where Status={0} and length(VideoUrl)>0 order by IndexNum,Priority,Id limit 1",
                        (int)DownloadStatus.Pending);
                    try
                    {
                        List<Downloading> listDownload = objDataBase.Query<Downloading>(strSql);

                        if (listDownload != null && listDownload.Count > 0)
                        {
                            downloading = listDownload[0];
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                //处于等待状态的任务也没有，则获取一个下载失败的任务
                if (downloading == null)
                {
                    // Example: a Failed row whose r equals MAXRETRYCOUNT misses tier one and can
                    // only be taken here, once no Pending row with a URL is left.
                    strSql = string.Format("select * from Downloading where Status={0} and (FailedCount % {1})>={2} and (FailedCount %{1})<10 and length(VideoUrl)>0 order by IndexNum,Priority,Id limit 1",
                       (int)DownloadStatus.Failed, DownloadHelper.FAILEDRETRYMOD, DownloadHelper.MAXRETRYCOUNT);
                    try
                    {
                        List<Downloading> listDownload = objDataBase.Query<Downloading>(strSql);

                        if (listDownload != null && listDownload.Count > 0)
                        {
                            downloading = listDownload[0];
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return downloading;
            }

            public static List<Downloading> GetCurrentDownloading()
            {
                // Filters in memory, keeping the queue order and dropping Downloaded rows: the
                // same set that GetDownloadingCount counts for index 2.
                List<Downloading> downloadingList = GetDownloading();
                List<Downloading> result = (from d in downloadingList
                                            where d.Status != DownloadStatus.Downloaded
                                            select d).ToList();

                return result;
            }
        }

        /// <summary>
        /// Builds the per-task folder named after the Id under the download folder, and creates it
        /// if it is missing. A null Id formats as an empty name, so the download folder itself is
        /// returned. Only IOException is swallowed; other exceptions from the check or the creation
        /// reach the caller.
        /// </summary>
        public static string GetM3u8Folder(int? downloadingId)
        {
            string strFolder = Path.Combine(FileManager.Instance.DownloadFolder
                , string.Format("{0}", downloadingId));

            try
            {
                if (!Directory.Exists(strFolder))
                {
                    Directory.CreateDirectory(strFolder);
                }
            }
            catch (IOException)
            {
            }

            return strFolder;
        }

        public static string GetFullName(int downloadingId)
        {
            // As a side effect, this creates the task folder through GetM3u8Folder.
            return Path.Combine(GetM3u8Folder(downloadingId), kM3U8Name);
        }

        public static Elravex.Model.Site getDownloadSite(Downloading downloading)
        {
            if (downloading == null)
            {
                return null;
            }

            // ReferrerUrl wins over VideoUrl. With both empty, url stays null and the lookup
            // returns null.
            string url = null;
            if (!string.IsNullOrEmpty(downloading.ReferrerUrl))
            {
                url = downloading.ReferrerUrl;
            }
            else if (!string.IsNullOrEmpty(downloading.VideoUrl))
            {
                url = downloading.VideoUrl;
            }

            return getDownloadSiteByUrl(url);
        }

        public static Elravex.Model.Site getDownloadSiteByUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            Uri uri = null;
            try
            {
                // Relative or malformed URLs make the constructor throw, and that is treated as no
                // site.
                uri = new Uri(url);
            }
            catch
            {
            }

            if (uri == null)
            {
                return null;
            }

            // Matching uses the URI host only. Two host spellings are first rewritten to other
            // domain names.
            string domain = uri.Host;
            if (domain.IndexOf("letv.cn") >= 0)
            {
                domain = "letv.com";
            }
            else if (domain.IndexOf("dp.sina.cn") >= 0)
            {
                domain = "sina.com.cn";
            }

            List<Elravex.Model.Site> listSite = Elravex.Model.Site.GetAllSite();
            if (listSite == null || listSite.Count == 0)
            {
                return null;
            }

            Elravex.Model.Site currentSite = null;
            // The first site whose Url occurs anywhere in the host wins, so the host
            // media.example.org matches a site entry example.org. The order from GetAllSite
            // decides which entry is checked first.
            foreach (Elravex.Model.Site site in listSite)
            {
                if (domain.IndexOf(site.Url) >= 0)
                {
                    currentSite = site;
                    break;
                }
            }

            if (currentSite == null)
            {
                return null;
            }

            return currentSite;
        }

        [Elravex.SQLite.Ignore]
        public int Speed
        {
            get
            {
                return _speed;
            }

            set
            {
                _speed = value;

                NotifyPropertyChanged("Speed");
                // SpeedString formats Speed, so it is refreshed as well.
                NotifyPropertyChanged("SpeedString");
            }
        }

        [Elravex.SQLite.Ignore]
        public string SpeedString
        {
            get
            {
                // Speed is in bytes per second, scaled in steps of 1024: 512 gives 512 B/s, 1536
                // gives 1.5 KB/s and 3145728 gives 3.0 MB/s. Any status other than Downloading
                // shows StatusString instead.
                if (Status == DownloadStatus.Downloading)
                {
                    if (Speed == 0)
                    {
                        return "0 KB/s";
                    }
                    else if (Speed < 1024)
                    {
                        return string.Format("{0} B/s", Speed);
                    }
                    else if (Speed < 1024 * 1024)
                    {
                        return string.Format("{0:0.0} KB/s", Speed / 1024.0f);
                    }
                    else
                    {
                        return string.Format("{0:0.0} MB/s", Speed / 1024.0f / 1024.0f);
                    }
                }
                else
                {
                    return StatusString;
                }
            }
        }
        

        [Elravex.SQLite.Ignore]
        public string StatusString
        {
            get
            {
                // Downloading has no text here because SpeedString shows the speed for it. A value
                // outside these four statuses also gives an empty string.
                if (Status == DownloadStatus.Pending)
                    return Utility.GetResourcesString("DownloadPendingName");
                else if (Status == DownloadStatus.Failed)
                    return Utility.GetResourcesString("DownloadFailedName");
                else if (Status == DownloadStatus.Stopped)
                    return Utility.GetResourcesString("DownloadStoppedName");
                else if (Status == DownloadStatus.Downloaded)
                    return Utility.GetResourcesString("DownloadedName");
                else
                    return string.Empty;
            }
        }

        [Elravex.SQLite.Ignore]
        public string SiteName
        {
            get
            {
                // Recomputed on every read by scanning the site list; nothing is cached.
                Model.Site site = getDownloadSite(this);
                if (site == null)
                {
                    return string.Empty;
                }

                return site.Name;
            }
        }

        public bool CanPlay
        {
            get
            {
                // Reading CanPlay may assign FullName and create the task folder: a task with an
                // Id but no FullName gets the playlist path from GetFullName.
                if (string.IsNullOrEmpty(FullName) && Id != null)
                {
                    FullName = GetFullName((int)Id);
                }

                // Playable once Downloaded, or while Progress exceeds 10 (11 qualifies, 10 does
                // not), and only with a FullName.
                return (Status == DownloadStatus.Downloaded || Progress > 10) && !string.IsNullOrEmpty(FullName);
            }
        }

        /// <summary>
        /// Hardware decoding is always reported as unsupported, and the setter discards any value.
        /// </summary>
        [Elravex.SQLite.Ignore]
        public override bool SupportHardDecode
        {
            get
            {
                return false;
            }

            set
            {
            }
        }

        /// <summary>
        /// Fixed to the software decoder, consistent with SupportHardDecode; assignments are
        /// ignored.
        /// </summary>
        public override DecoderType Decoder
        {
            get
            {
                return DecoderType.SOFT_DECODER;
            }

            set
            {
            }
        }

        /// <summary>
        /// Every instance reports itself as a downloading video, whatever SourceSubType holds.
        /// </summary>
        [Elravex.SQLite.Ignore]
        public override MediaSourceType SourceType
        {
            get
            {
                return MediaSourceType.Downloading_Video;
            }
        }

        /// <summary>
        /// Stored in the Type column rather than in a column named after the property.
        /// </summary>
        [Elravex.SQLite.Column("Type")]
        public override MediaSourceSubType SourceSubType
        {
            get;
            set;
        }

        /// <summary>
        /// Only the name of a public property on the runtime type triggers a save; any other name
        /// is ignored. The whole object is saved on a worker thread through Update. Because the
        /// method is async void, the caller cannot await the save, and the returned success flag is
        /// dropped.
        /// </summary>
        public async override void NotifyMediaSourcePropertyChanged(string propertyName)
        {
            var pi = GetType().GetProperty(propertyName);
            if (pi != null)
            {
                await Task.Run(() =>
                {
                    return DatabaseOperation.Update(this);
                });
            }
        }

        /// <summary>
        /// _mediaInfo and HasSample come from the base class; either one alone is enough.
        /// </summary>
        public override bool HasMediaInfo()
        {
            if (!string.IsNullOrEmpty(_mediaInfo) || HasSample())
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Stored and compared in SQL by integer value, Pending 0 up to Failed 4, so reordering or
    /// inserting members would change the meaning of saved rows and of the filters above.
    /// </summary>
    public enum DownloadStatus
    {
        Pending,
        Downloading,
        Stopped,
        Downloaded,
        Failed,

        /// <summary>
        /// Completed has the same value as Downloaded (3), so both names match the same stored
        /// rows.
        /// </summary>
        Completed = Downloaded,
        /// <summary>
        /// Running: pausing it needs no network.
        /// </summary>
        Ready = Downloading,
    }

    public enum DownloadOperation
    {
        Add,
        Remove,
        Update,
        UpdateProgress,
        Reset,
        Unknown,

        /// <summary>
        /// The names the listeners use for what is posted.
        /// </summary>
        DownloadingStatusUpdate = UpdateProgress,
        Updated = UpdateProgress,
        Delete = Remove,
        Canceled = Remove,
        Reload = Reset,
        Started = Add,
        /// <summary>
        /// Complete and Failed both equal Update, so code that switches on the value cannot tell
        /// them apart; the same holds for the other aliases here.
        /// </summary>
        Complete = Update,
        Failed = Update,
    }


    /// <summary>
    /// Ordinal values 0 to 4; the limit each one stands for is carried only by its name.
    /// </summary>
    public enum LimitSpaceType
    {
        NoLimit,
        LimitTo200M,
        LimitTo500M,
        LimitTo1G,
        LimitTo2G,
    }
}
