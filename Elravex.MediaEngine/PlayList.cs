/*
 * Keeps an ordered, observable list of media sources with a current position, and steps through it
 * by a play style (circle, random, single, step or none). Every constructor reads that style from
 * a SQLite key/value table. GetNext and GetPreview ask GetNextIndex or GetPreviousIndex for a
 * target index and assign it through CurrentPos, which raises CurrentItemChanged. The list-order
 * methods ignore the style and do not wrap. The nested PlayListInfo stores settings as Key/Value
 * rows: play style, saved index and a need-update flag. The outer DBAction replaces the
 * MediaSource table with the current list on save and rebuilds a PlayList from it on load; saving
 * sets the flag and loading clears it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Elravex.MediaEngine.Interface;
using System.Windows;
using Elravex.Utils;
using System.Linq;
using Elravex.SQLite;
using TableAttribute = Elravex.SQLite.TableAttribute;

namespace  Elravex.MediaEngine
{
    public class PlayList:IPlayListProvider
    {
        /// <summary>
        /// Sentinel that GetNextIndex and GetPreviousIndex return when no step is possible; callers
        /// compare against it before indexing _list.
        /// </summary>
        public const int kNaNIndex = -1;
        /// <summary>
        /// Index of the current item, 0 by default. It is not kept in range by Clear or Remove,
        /// which is why CurrentItem and GetItem check bounds.
        /// </summary>
        private int _currentPos;

        /// <summary>
        /// Returns the backing collection itself, so edits made through it do not shift the current
        /// position the way Remove does.
        /// </summary>
        public ObservableCollection<IMediaSource> List
        {
            get
            {
                return _list;
            }
        }

        private readonly ObservableCollection<IMediaSource> _list = new ObservableCollection<IMediaSource>();

        /// <summary>
        /// Starts with an empty list at position 0; like every constructor, this reads the stored
        /// play style from the database.
        /// </summary>
        public PlayList()
        {
            CurrentStyle = PlayListInfo.DBAction.GetPlayStyle();
        }

        public PlayList(IMediaSource media)
        {
            CurrentStyle = PlayListInfo.DBAction.GetPlayStyle();
            _list.Add(media);
            _currentPos = 0;
        }

        /// <summary>
        /// Copies medias in order. Because the loop does not stop at a match, the last item equal
        /// to startItem (reference equality on the interface) becomes current. With no match, or
        /// with medias null, startItem goes in front and becomes current: [A,B] with C gives
        /// [C,A,B] at position 0. A null startItem is inserted here as well.
        /// </summary>
        public PlayList(ObservableCollection<IMediaSource> medias, IMediaSource startItem)
        {
            CurrentStyle = PlayListInfo.DBAction.GetPlayStyle();

            var hasStartItem = false;

            if (medias != null)
            {
                var index = 0;
                foreach (var media in medias)
                {
                    _list.Add(media);
                    if (media == startItem)
                    {
                        _currentPos = index;
                        hasStartItem = true;
                    }
                    index++;
                }
            }

            if (!hasStartItem)
            {
                _list.Insert(0, startItem);
                _currentPos = 0;
            }
        }

        /// <summary>
        /// Same as the collection overload, except that a null startItem is neither matched nor
        /// inserted, so the position stays 0. An ObservableCollection argument binds to the
        /// overload above, because its parameter type is more specific.
        /// </summary>
        public PlayList(IEnumerable<IMediaSource> medias, IMediaSource startItem)
        {
            CurrentStyle = PlayListInfo.DBAction.GetPlayStyle();

            var hasStartItem = false;

            if (medias != null)
            {
                var index = 0;
                foreach (var media in medias)
                {
                    _list.Add(media);
                    if (startItem != null && media == startItem)
                    {
                        _currentPos = index;
                        hasStartItem = true;
                    }
                    index++;
                }
            }

            if (!hasStartItem && startItem != null)
            {
                _list.Insert(0, startItem);
                _currentPos = 0;
            }
        }

        /// <summary>
        /// Used by LoadFromDB. Any index outside the list falls back to 0; for example, 5 with
        /// three items gives position 0.
        /// </summary>
        public PlayList(IList<MediaSource> medias, int index =0)
        {
            CurrentStyle = PlayListInfo.DBAction.GetPlayStyle();
            _currentPos = 0;
            foreach (var media in medias)
            {
                _list.Add(media);
            }

            if(index >= 0 && index < _list.Count)
            {
                _currentPos = index;
            }
        }


        public int GetPlayCount()
        {
            return _list.Count;
        }

        /// <summary>
        /// Negative and too-large values are dropped without an event. Any valid value raises
        /// CurrentItemChanged, even when it equals the current position, so Single style still
        /// fires the event on every step.
        /// </summary>
        public int CurrentPos
        {
            get
            {
                return _currentPos;
            }
            set
            {
                if(value >=0)
                {
                    if(value >= _list.Count)
                    {
                        return;
                    }

                    _currentPos = value;
                    OnCurrentItemChanged();
                }
            }
        }

        /// <summary>
        /// Null when the list is empty or the stored position is stale after Clear or Remove.
        /// </summary>
        public IMediaSource CurrentItem
        {
            get
            {

                if(CurrentPos >=0 && CurrentPos < _list.Count)
                {
                    return _list[CurrentPos];
                }

                return null;
            }
        }

        /// <summary>
        /// Moves by the play style and returns the new current item. It returns null when the style
        /// gives no next index (Step at the end, None, or an unknown style). On an empty list the
        /// index stays 0 and CurrentItem is null.
        /// </summary>
        public IMediaSource GetNext()
        {
            var index = GetNextIndex();
            if(index != kNaNIndex)
            {
                CurrentPos = index;
                return CurrentItem;
            }

            return null;
        }

        /// <summary>
        /// Backward counterpart of GetNext, with the same null cases. Step stops at index 0.
        /// </summary>
        public IMediaSource GetPreview()
        {
            var index = GetPreviousIndex();
            if (index != kNaNIndex)
            {
                CurrentPos = index;
                return CurrentItem;
            }
            return null;
        }


        /// <summary>
        /// Constructors fill this from the stored setting. Changes are persisted only by SaveStyle
        /// or SaveList.
        /// </summary>
        public PlayListStyle CurrentStyle
        {
            get;
            set;
        }

        /// <summary>
        /// Steps by the play style to the next music item. Null when stepping gives none, or when
        /// a whole round of the list brings none (a list without music, or single style on a
        /// non-music item).
        /// </summary>
        public IMediaSource GetNextMusic()
        {
            return StepToKind(GetNext, true);
        }

        public IMediaSource GetNextVideo()
        {
            return StepToKind(GetNext, false);
        }

        public IMediaSource GetPreviewMusic()
        {
            return StepToKind(GetPreview, true);
        }

        public IMediaSource GetPreviewVideo()
        {
            return StepToKind(GetPreview, false);
        }

        /// <summary>
        /// Calls step at most Count times, and each call moves CurrentPos, so the position has
        /// changed even when null is returned. In Circle style with [video, video, music] at 0,
        /// GetNextMusic steps to 1 and then to 2 and returns the music item. With no match, three
        /// steps bring a three-item list back to its start. In Random style a matching item can be
        /// missed.
        /// </summary>
        private IMediaSource StepToKind(Func<IMediaSource> step, bool music)
        {
            for (int i = 0; i < _list.Count; i++)
            {
                var src = step();
                if (src == null)
                {
                    return null;
                }

                if (src.IsMusic == music)
                {
                    return src;
                }
            }

            return null;
        }

        public IMediaSource GetItem(int pos)
        {
            if(pos <0 || pos >= _list.Count)
            {
                return null;
            }
            return _list[pos];
        }

        public void Add(IMediaSource item)
        {
            _list.Add(item);
        }

        /// <summary>
        /// The index is read before removal so that the current item keeps its place. [A,B,C] at
        /// position 2, remove A, gives position 1, still C. Removing the current item leaves the
        /// position unchanged, so it now points at the following item, or past the end if the item
        /// was last. No event is raised, and items not in the list change nothing.
        /// </summary>
        public void Remove(IMediaSource item)
        {
            int index = _list.IndexOf(item);
            _list.Remove(item);
            if (index >= 0 && index < _currentPos)
            {
                _currentPos--;
            }
        }

        /// <summary>
        /// Leaves _currentPos unchanged; CurrentItem is null until the position is valid again.
        /// </summary>
        public void Clear()
        {
            _list.Clear();
        }

        /// <summary>
        /// 返回当前项下一个 IMediaSource
        /// </summary>
        public IMediaSource NextItem
        {
            get
            {
                int index = GetNextIndex();
                if (index != kNaNIndex)
                {
                    return _list[index];
                }
                return null;
            }
        }

        /// <summary>
        /// 前一个IMediaSource
        /// </summary>
        public IMediaSource PrivewItem
        {
            get
            {
                int index = GetPreviousIndex();
                if (index != kNaNIndex)
                {
                    return _list[index];
                }
                return null;
            }
        }


        /// <summary>
        /// 所有字幕(仅拖拽进去播放的文件才有)
        /// </summary>
        public List<string> SubTitles { get; set; }

        /// <summary>
        /// With SubTitles set, returns for each entry other than the video itself the part after a
        /// shared file-name prefix. These are suffixes, not full paths. Without SubTitles, URLs
        /// give null and local paths go to Utility.GetSubTitles.
        /// </summary>
        public List<string> GetSubTitles(string fullPath)
        {
           
            if (SubTitles != null)
            {
                //字幕与视频 只取文件名匹配 .
                var filePath = Uri.UnescapeDataString(fullPath);
                // The prefix runs up to and including the last dot. "C:\v\movie.mkv" gives
                // "C:\v\movie.", so "C:\v\movie.en.srt" yields "en.srt". A path without a dot
                // gives an empty prefix, which matches every entry and returns it whole.
                var findName = filePath.Substring(0, filePath.LastIndexOf('.') + 1);

                List<string> sub = new List<string>();
                foreach (var subTitle in SubTitles)
                {
                    if (subTitle != filePath)
                    {
                        if (subTitle.StartsWith(findName))
                        {
                            sub.Add(subTitle.Substring(findName.Length));
                        }
                    }
                };

                return sub;
            }
            else
            {
                //解析文件路径
                if(Utility.IsURL(fullPath))
                {
                    //流媒体 暂时没有 先做字幕
                    return null;
                }

                return Utility.GetSubTitles(fullPath);
            }
        }

        #region Implement IPlayList

        /// <summary>
        /// 播放列表的当前项发生变化
        /// </summary>
        public event RoutedEventHandler CurrentItemChanged;

        /// <summary>
        /// The handler is copied to a local so that an unsubscribe between the check and the call
        /// cannot null it. The CurrentPos setter is its only caller.
        /// </summary>
        private void OnCurrentItemChanged()
        {
            var handler = CurrentItemChanged;
            if (handler != null)
            {
                handler(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Circle wraps past the end: position 2 of 3 gives 0. Random creates a new Random each
        /// call and may repeat the current index; on an empty list Next(0) gives 0. Single returns
        /// the current index, so the same item replays. Step returns kNaNIndex at the end or on a
        /// null entry. None and unlisted styles also return kNaNIndex.
        /// </summary>
        private int GetNextIndex()
        {
            switch (CurrentStyle)
            {
                case PlayListStyle.Style_Circle:
                    {
                        int nextIndex = CurrentPos + 1;
                        if (nextIndex >= _list.Count || nextIndex < 0)
                        {
                            return 0;
                        }
                        return nextIndex;
                    } 
                case PlayListStyle.Style_Random:
                    {
                        var random = new Random();
                        return random.Next(_list.Count);
                    } 
                case PlayListStyle.Style_Single:
                    {
                        return CurrentPos;
                    }
                case PlayListStyle.Style_Step:
                    {
                        if (CurrentPos + 1 >= _list.Count)
                        {
                            return kNaNIndex;

                        }

                        var media = GetItem(CurrentPos + 1);
                        if (media != null)
                        {
                            return CurrentPos + 1;
                        }

                        return kNaNIndex;
                    }
                case PlayListStyle.Style_None:
                    return kNaNIndex;
            }

            return kNaNIndex;
        }

        /// <summary>
        /// Circle wraps from 0 to the last item: position 0 of 3 gives 2. A stale position past the
        /// end also lands on the last item. On an empty list the result is -1, which equals
        /// kNaNIndex, so GetPreview returns null.
        /// </summary>
        private int GetPreviousIndex()
        {
            switch (CurrentStyle)
            {
                case PlayListStyle.Style_Circle:
                    {
                        int pre_index = CurrentPos - 1;
                        if (pre_index >= _list.Count || pre_index < 0)
                        {
                            pre_index = _list.Count - 1;
                        }

                        return pre_index;
                    }
                case PlayListStyle.Style_Random:
                    {
                        var random = new Random();
                        return random.Next(_list.Count);
                    } 
                case PlayListStyle.Style_Single:
                    {
                       return CurrentPos;
                    }
                case PlayListStyle.Style_Step:
                    {
                        if (CurrentPos - 1 < 0)
                        {
                            return kNaNIndex;
                        }
                        var media = GetItem(CurrentPos - 1);
                        if (media != null)
                        {
                            return CurrentPos - 1;
                        }

                        return kNaNIndex;   
                    }
                case PlayListStyle.Style_None:
                    return kNaNIndex;
            }

            return kNaNIndex;
        }

        /// <summary>
        /// Follows list order whatever the style and never wraps. At the end it returns null and
        /// leaves the position as it was.
        /// </summary>
        public IMediaSource GetListNext()
        {
             var nextIndex = CurrentPos + 1;
             if (nextIndex >= _list.Count || nextIndex < 0)
             {
                 return null;
             }

             CurrentPos = nextIndex;

             return CurrentItem;    
        }

        /// <summary>
        /// Backward list-order step; at index 0 it returns null without moving.
        /// </summary>
        public IMediaSource GetListPrevious()
        {
           var nextIndex = CurrentPos - 1;
           if (nextIndex >= _list.Count || nextIndex < 0)
           {
               return null;
           }

           CurrentPos = nextIndex;
           return CurrentItem;
        }

        /// <summary>
        /// List-order peek at the following item, without moving.
        /// </summary>
        public IMediaSource NextListItem
        {
            get
            {
                int nextIndex = CurrentPos + 1;
                if (nextIndex >= _list.Count || nextIndex < 0)
                {
                    return null;
                }
                return _list[nextIndex];
            }
        }

        /// <summary>
        /// List-order peek at the preceding item, without moving.
        /// </summary>
        public IMediaSource PriviousListItem
        {
            get
            {
                int pre_index = CurrentPos - 1;
                if (pre_index >= _list.Count || pre_index < 0)
                {
                    return null;
                }
                return _list[pre_index];
            }
        }


        /// <summary>
        /// Persists only the style; SaveList also stores the items, the index and the need-update
        /// flag.
        /// </summary>
        public void SaveStyle()
        {
            PlayListInfo.DBAction.SetPlayStyle(CurrentStyle);
        }

        public void SaveList()
        {
            // This is the outer PlayList.DBAction (the MediaSource table), not
            // PlayListInfo.DBAction. Its bool result is not used here.
            PlayList.DBAction.SaveToDB(this);
        } 

        #endregion

        /// <summary>
        /// Row type for the key/value settings table. Key is unique, so each setting has at most
        /// one row.
        /// </summary>
        [TableAttribute("PlayListInfo")]
        public class PlayListInfo
        {
            public const string KIndexKey = "Index";
            public const string kNeedUpdateKey = "NeedUpdate";
            public const string kPlayStyleKey = "PlayStyle";
            [PrimaryKey, AutoIncrement]
            public int? Id { get; set; }

            [Column("Key"), Unique]
            public string Key
            {
                get;
                set;
            }

            [Column("Value")]
            public string Value
            {
                get;
                set;
            }

            public static class DBAction
            {
                const string CmdQueryConfig = "select * from PlayListInfo where Key = @Key";
                const string CmdDeleteConfig = "delete from PlayListInfo where Key = @Key";

                /// <summary>
                /// Shared by GetInfo, SetInfo and DeleteInfo, so that CreateTable runs at most once
                /// per process through these methods.
                /// </summary>
                private static bool _tableCreated = false;
                /// <summary>
                /// Returns the first matching row's Value, or defaultValue when no row exists. On
                /// SQLiteException it logs and returns an empty string instead of the default.
                /// Callers must handle that: GetPlayStyle falls back to Circle and NeedUpdate to
                /// false.
                /// </summary>
                public static string GetInfo(string name, string defaultValue)
                {
                    try
                    {
                        var dbHelper = DataBaseHelper.InstanceMainDb;
                        if (!_tableCreated)
                        {
                            dbHelper.DatabaseConn.CreateTable<PlayList.PlayListInfo>();
                            _tableCreated = true;
                        }

                        List<PlayList.PlayListInfo> existConfigs = dbHelper.Query<PlayList.PlayListInfo>(CmdQueryConfig, name);
                        if (existConfigs == null || existConfigs.Count == 0)
                        {
                            return defaultValue;
                        }
                        else
                        {
                            return existConfigs[0].Value;
                        }
                    }
                    catch (SQLiteException ex)
                    {
                        Log.Instance.WriteLog("-- PlayListInfo.DBAction.GetInfo failed {0}", ex.Message);
                    }

                    return string.Empty;
                }

                /// <summary>
                /// Inserts a row for a new key, or updates the Value of the existing row. SQLite
                /// errors are logged and swallowed, so callers cannot tell that a write failed.
                /// </summary>
                public static void SetInfo(string key, string value)
                {
                    try
                    {
                        var dbHelper = DataBaseHelper.InstanceMainDb;
                        if (!_tableCreated)
                        {
                            dbHelper.DatabaseConn.CreateTable<PlayList.PlayListInfo>();
                            _tableCreated = true;
                        }

                        List<PlayList.PlayListInfo> existConfigs = dbHelper.Query<PlayList.PlayListInfo>(CmdQueryConfig, key);
                        if (existConfigs == null || existConfigs.Count == 0)
                        {
                            dbHelper.Insert(new PlayList.PlayListInfo { Key = key, Value = value });
                        }
                        else
                        {
                            var config = existConfigs[0];
                            config.Value = value;
                            dbHelper.Update(config);
                        }
                    }
                    catch (SQLiteException ex)
                    {
                        Log.Instance.WriteLog("-- PlayListInfo.DBAction.SetInfo failed {0}", ex.Message);
                    }
                }

                /// <summary>
                /// Any non-zero count of affected rows is written to the log.
                /// </summary>
                public static void DeleteInfo(string key)
                {
                    try
                    {
                        var dbHelper = DataBaseHelper.InstanceMainDb;
                        if (!_tableCreated)
                        {
                            dbHelper.DatabaseConn.CreateTable<PlayList.PlayListInfo>();
                            _tableCreated = true;
                        }

                        int affectedRows = dbHelper.ExecuteNonQuery(CmdDeleteConfig, key);
                        if (affectedRows != 0)
                        {
                            Log.Instance.WriteLog("-- delete config {0} error {1}.", key, affectedRows);
                        }
                    }
                    catch (SQLiteException ex)
                    {
                        Log.Instance.WriteLog("-- PlayListInfo.DBAction.DeleteInfo failed {0}", ex.Message);
                    }
                }

                /// <summary>
                /// No stored row gives Step. An unparsable value, including the empty string from a
                /// failed read, gives Circle. Enum.TryParse also accepts numeric strings.
                /// </summary>
                public static PlayListStyle GetPlayStyle()
                {
                    //默认存储
                    var style = GetInfo(kPlayStyleKey, PlayListStyle.Style_Step.ToString());

                    PlayListStyle playStyle;
                    if (Enum.TryParse(style, out playStyle))
                    {
                        return playStyle;
                    }

                    return PlayListStyle.Style_Circle;
                }

                public static void SetPlayStyle(PlayListStyle style)
                {
                    SetInfo(kPlayStyleKey, style.ToString());
                }

                /// <summary>
                /// No row gives false. Values are parsed case-insensitively; anything that is not a
                /// boolean, such as the empty string from a failed read, is caught as
                /// FormatException and gives false.
                /// </summary>
                public static bool NeedUpdate()
                {
                    var style = GetInfo(kNeedUpdateKey, bool.FalseString);

                    try
                    {
                        var ret = Convert.ToBoolean(style);
                        return ret;
                    }
                    catch (FormatException)
                    {
                    }
                    return false;
                }

                public static void SetNeedUpdate(bool need)
                {
                    // Writes "True" or "False", which NeedUpdate parses back.
                    SetInfo(kNeedUpdateKey, need ? bool.TrueString : bool.FalseString);
                }

                /// <summary>
                /// No row gives 0. Convert.ToInt32 throws FormatException for an empty or
                /// non-numeric value, and this method does not catch it.
                /// </summary>
                public static int CurrentPlayIndex()
                {
                    var idx = GetInfo(KIndexKey, "0");
                    return Convert.ToInt32(idx); 
                }

                public static void UpdatePlayIndex(int index)
                {
                    SetInfo(KIndexKey, index.ToString());
                }
            }
        }

        /// <summary>
        /// Stores the list itself as MediaSource rows; LoadFromDB reads them back ordered by Id.
        /// </summary>
        public static class DBAction
        {
            private const string CmdDropMediaSource = "drop table MediaSource";
            private const string CmdClearMediaSource = "delete from MediaSource";
            private const string CmdGetAllItem = "select * from MediaSource order by Id asc";

            /// <summary>
            /// Ensures the table exists, deletes every item, resets the saved index to 0 and sets
            /// the need-update flag. Any exception is swallowed, and PlayList objects in memory are
            /// not touched.
            /// </summary>
            public static void ClearList()
            {
                try
                {
                    var dbHelper = DataBaseHelper.InstanceMainDb;
                    dbHelper.DatabaseConn.CreateTable<MediaSource>();
                    dbHelper.ExecuteNonQuery(CmdClearMediaSource);

                    PlayListInfo.DBAction.UpdatePlayIndex(0);
                    PlayListInfo.DBAction.SetNeedUpdate(true);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// 保存播放列表 清空之前的媒体数据 保存当前需要播放的数据
            /// </summary>
            /// <param name="plist"></param>
            /// <returns></returns>
            public static bool SaveToDB(PlayList plist)
            {
                try
                {
                    // The query is deferred, so each MediaSource copy is built inside the foreach
                    // after the old rows are deleted. An exception while inserting leaves only the
                    // rows written so far and returns false.
                    var medias = from s in plist._list select new MediaSource(s);
                    var dbHelper = DataBaseHelper.InstanceMainDb;
                    dbHelper.DatabaseConn.CreateTable<MediaSource>();
                    dbHelper.ExecuteNonQuery(CmdClearMediaSource);
                    foreach(var d in medias)
                    {
                        dbHelper.Insert(d);
                    }

                    // These setters log and swallow their own SQLite errors, so such failures do
                    // not make this method return false.
                    PlayListInfo.DBAction.UpdatePlayIndex(plist.CurrentPos);
                    PlayListInfo.DBAction.SetPlayStyle(plist.CurrentStyle);
                    PlayListInfo.DBAction.SetNeedUpdate(true);
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
                
            }

            /// <summary>
            /// The out-of-range index fallback comes from the IList constructor. The style is read
            /// once by the constructor and again by the initializer. Database exceptions are not
            /// caught here, unlike in SaveToDB.
            /// </summary>
            public static PlayList LoadFromDB()
            {
                var index = PlayListInfo.DBAction.CurrentPlayIndex();
                var dbHelper = DataBaseHelper.InstanceMainDb;
                dbHelper.DatabaseConn.CreateTable<MediaSource>();
                var list = dbHelper.Query<MediaSource>(CmdGetAllItem);
                PlayListInfo.DBAction.SetNeedUpdate(false);
                return new PlayList(list,index) {CurrentStyle = PlayListInfo.DBAction.GetPlayStyle()};
            }  

        }
    }
}
