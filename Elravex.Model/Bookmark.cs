/*
 * Defines the Bookmark and History records, which share the same columns and are read and written
 * through DataBaseHelper.InstanceBookmarkDb by the static DataBaseOperation classes nested in each
 * type. Bookmark queries use the Type column to keep recommendations apart from ordinary
 * bookmarks. The insert methods first look up the Url and refuse duplicates. Caught database
 * exceptions turn into a false result. The extension method copies a bookmark into a new History
 * row.
 */
using System;
using System.Collections.Generic;
using Elravex.SQLite;
using Elravex.Utils;

namespace Elravex.Model
{
    public static class Extensions
    {
        /// <summary>
        /// Returns null for a null bookmark. Otherwise it copies the fields into a new History with
        /// Id left null, so the copy does not carry the bookmark's key; Id is marked
        /// auto-increment.
        /// </summary>
        public static History Bookmark2History(this Bookmark mark)
        {
            if (mark == null)
            {
                return null;
            }
            return new History()
            {
                Id = null,
                Name = mark.Name,
                Url = mark.Url,
                Type = mark.Type,
                UpdateTime = mark.UpdateTime,
            };
        }
    }
    /// <summary>
    /// A saved page of the browser, a recommended site or a search engine (bookmark.db). History
    /// rows have the same columns.
    /// </summary>
    public class Bookmark
    {
        /// <summary>
        /// Null until the row is inserted; the list queries only return rows with Id greater than
        /// zero.
        /// </summary>
        [PrimaryKeyAttribute]
        [AutoIncrementAttribute]
        public int? Id { get; set; }

        public string Name { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// GetAllBookmarks excludes BookmarkType.Recommend, and GetAllRecommendations returns only
        /// that type.
        /// </summary>
        public BookmarkType Type { get; set; }

        /// <summary>
        /// Ticks of the last save or visit.
        /// </summary>
        public long UpdateTime { get; set; }

        public static class DataBaseOperation
        {
            /// <summary>
            /// The ? placeholder receives the enum cast to int, and results come newest UpdateTime
            /// first; recommendations are ordered by Id instead.
            /// </summary>
            private const string CmdGetAllBookmarks = "select * from Bookmark where Id>0 and Type<>? order by UpdateTime desc";
            private const string CmdGetAllRecommendations = "select * from Bookmark where Type=? order by Id";
            private const string CmdGetBookmarkByUrl = "select * from Bookmark where Url=?";

            public static IEnumerable<Bookmark> GetAllBookmarks()
            {
                return DataBaseHelper.InstanceBookmarkDb.Query<Bookmark>(CmdGetAllBookmarks, (int)BookmarkType.Recommend);
            }

            public static IEnumerable<Bookmark> GetAllRecommendations()
            {
                return DataBaseHelper.InstanceBookmarkDb.Query<Bookmark>(CmdGetAllRecommendations, (int)BookmarkType.Recommend);
            }

            /// <summary>
            /// Returns false for a Url already saved and for a database error.
            /// </summary>
            public static bool InsertBookmark(Bookmark bookmark)
            {
                try
                {
                    // An exact Url match counts as a duplicate; an exception thrown by the lookup
                    // also yields false.
                    if (GetBookmarkByUrl(bookmark.Url) != null)
                        return false;
                    DataBaseHelper.InstanceBookmarkDb.Insert(bookmark);
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }

            public static Bookmark GetBookmarkByUrl(string url)
            {
                var list = DataBaseHelper.InstanceBookmarkDb.Query<Bookmark>(CmdGetBookmarkByUrl, url);
                // Only the first matching row is returned; a null or empty result gives null.
                return list != null && list.Count > 0 ? list[0] : null;
            }

            public static bool DeleteBookmark(Bookmark bookmark)
            {
                try
                {
                    // True only when the delete reports at least one affected row; any exception
                    // gives false.
                    return DataBaseHelper.InstanceBookmarkDb.Delete(bookmark) > 0;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// Stored in its own History table, as its queries show, while keeping the Bookmark columns.
    /// </summary>
    public class History : Bookmark
    {

        public History()
        {
            // The private setter leaves the constructor as the only place that sets IsHistory.
            this.IsHistory = true;
        }
        [IgnoreAttribute]
        public bool IsHistory { get; private set; }

        [IgnoreAttribute]
        public int Index { get { throw new Exception("no index"); } }

        public static class DataBaseOperation
        {
            /// <summary>
            /// Newest visits first; as with bookmarks, rows with Id zero or below are skipped.
            /// </summary>
            private const string CmdGetAllHistory = "select * from History where Id>0 order by UpdateTime desc";
            private const string CmdGetHistoryByUrl = "select * from History where Url=@Url";
            public static IEnumerable<History> GetAllHistory()
            {
                var dataBase = DataBaseHelper.InstanceBookmarkDb;

                return dataBase.Query<History>(CmdGetAllHistory);
            }

            public static bool DeleteHistory(History history)
            {
                var dataBase = DataBaseHelper.InstanceBookmarkDb;
                try
                {
                    // Returns true whenever Delete does not throw, whatever row count it reports.
                    dataBase.Delete(history);
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }

            public static bool InsertHistory(History history)
            {
                var dataBase = DataBaseHelper.InstanceBookmarkDb;
                try
                {
                    //如果已经存在了，那么返回false
                    if (GetHistoryByUrl(history.Url) != null)
                    {
                        // Records the duplicate in Log.LogValue before returning false.
                        Log.LogValue = "History " + history.Url + "   is exists!";
                        return false;
                    }
                    dataBase.Insert(history);
                }
                catch (Exception)
                {
                    return false;
                }
                // The success message is written only after Insert has returned without an
                // exception.
                Log.LogValue = "History " + history.Url + "   insert success!";
                return true;
            }

            public static History GetHistoryByUrl(string url)
            {
                var dataBase = DataBaseHelper.InstanceBookmarkDb;
                var list =
                    dataBase.Query<History>(CmdGetHistoryByUrl, url);
                if (list != null && list.Count > 0)
                {
                    return list[0];
                }
                return null;
            }

            /// <summary>
            /// Not wrapped in try, so database exceptions reach the caller; true when at least one
            /// row was updated.
            /// </summary>
            public static bool UpdateHistory(History history)
            {
                var dataBase = DataBaseHelper.InstanceBookmarkDb;
                return dataBase.Update(history) > 0;
            }
        }
    }
}
