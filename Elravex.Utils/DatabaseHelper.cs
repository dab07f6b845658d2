/*
 * Opens the app's two SQLite files and keeps their schemas current. Two static instances are
 * created, one for main.db and one for bookmark.db. Each is seeded from the packaged assets if
 * needed, opened, and switched to WAL by the base constructor. checkDB reads the stored schema
 * versions from AppSetting, runs Upgrade on the matching instance, and only then saves the latest
 * version. The query and write helpers all pass straight through to the synchronous DatabaseConn.
 * In this file, DatabaseAsyncConn is never used. GetDefaultFormat is separate from the schema work
 * and builds a fresh extension-to-flag map.
 */
using System;
using System.Collections.Generic;


namespace Elravex.Utils
{
    /// <summary>
    /// Concrete database with two shared instances. Each static field opens its file when the type
    /// is initialised.
    /// </summary>
    public class DataBaseHelper : DatabaseBase
    {
        /// <summary>
        /// Static initialisers run in the order written, so main.db is opened before bookmark.db.
        /// Each construction leaves its file on disk, either copied from the assets or created
        /// empty by SQLite.
        /// </summary>
        public static DataBaseHelper InstanceMainDb = new DataBaseHelper();
        public static DataBaseHelper InstanceBookmarkDb = new DataBaseHelper(DBNAME_BOOKMARK);

        /// <summary>
        /// Chains to the base parameterless constructor, which passes DBNAME_MAIN, so this instance
        /// always targets main.db.
        /// </summary>
        public DataBaseHelper()
            : base()
        {

        }

        /// <summary>
        /// Any non-null name becomes a file in the DB folder, and that file is created if it is
        /// absent. A null name makes the base constructor throw ArgumentException before any file
        /// is touched.
        /// </summary>
        public DataBaseHelper(string databaseName)
            : base(databaseName)
        {

        }

        /// <summary>
        /// The base constructor calls this override before the body of any DataBaseHelper
        /// constructor runs. Work added here must therefore not depend on fields those constructors
        /// set.
        /// </summary>
        protected override void InitializeDb()
        {
            base.InitializeDb();
        }

        /// <summary>
        /// Runs each version step after oldVersion up to newVersion. For example, old 2 and new 5
        /// runs steps 3, 4 and 5. Every statement ignores the error a rerun gives, so a step rerun
        /// against an already upgraded file does nothing harmful. Apart from the added columns, a
        /// failed step still counts as done.
        /// </summary>
        protected override void Upgrade(int oldVersion, int newVersion)
        {
            // Branches on an exact, case-sensitive match of the file name. The bookmark branch is
            // empty, so moving bookmark.db from 0 to 1 changes no schema, and any other name does
            // nothing.
            if (DatabaseName == DBNAME_MAIN)
            {
                // Starting at oldVersion + 1 keeps the step for the current version from running
                // again.
                for (int i = oldVersion + 1; i <= newVersion; i++)
                {
                    // Only steps 2 to 5 have bodies. For example, Upgrade(0, 5) visits i = 1 to 5,
                    // and i = 1 falls to default without doing anything.
                    switch (i)
                    {
                        #region v2, alter table, add column IsMusic
                        // SQLite allows adding a NOT NULL column only when it has a default, so
                        // existing rows get 0 for IsMusic.
                        case 2:
                            try
                            {
                                // A second run fails on the duplicate column, and the catch
                                // ignores it.
                                ExecuteNonQuery("alter table VideoFile add column IsMusic BOOLEAN DEFAULT '0' NOT NULL");
                            }
                            catch (Exception ex)
                            {
                                // Any error other than a duplicate column leaves Upgrade and then
                                // checkDB before the version is saved. The next checkDB then
                                // retries from the old stored version.
                                if (ex.Message.IndexOf("duplicate column", StringComparison.OrdinalIgnoreCase) < 0)
                                    throw;
                            }
                            break;
                        #endregion

                        #region v3, alter table, add column AudioTrackInfo
                        case 3:
                            try
                            {
                                // The column is nullable and has no default, so existing rows read
                                // NULL for AudioTrackInfo.
                                ExecuteNonQuery("alter table VideoFile add column AudioTrackInfo TEXT NULL");
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.IndexOf("duplicate column", StringComparison.OrdinalIgnoreCase) < 0)
                                    throw;
                            }
                            break;
                        #endregion

                        #region v4, weiboaccount table, videofile index, downloading table
                        case 4:
                        // Versions 4 and 5 share one body. Going from 3 to 5 runs it twice, and
                        // the second pass fails quietly on the objects that already exist.
                        case 5:
                            #region create weiboaccount table
                            // This empty catch, unlike the ones for steps 2 and 3, swallows every
                            // error. A real failure here goes unreported, and the stored version
                            // still advances.
                            try
                            {
                                // Type is the primary key, so the table holds at most one account
                                // row for each Type value.
                                ExecuteNonQuery("CREATE TABLE [WeiboAccount] ([Type] INTEGER  PRIMARY KEY NOT NULL,[AccessToken] TEXT  NULL,[RefreshToken] TEXT  NULL,[ExpiredTime] TEXT  NULL,[Id] INTEGER DEFAULT '0' NOT NULL,[UserId] TEXT  NULL,[UserNickName] TEXT  NULL,[UserAvatar] TEXT  NULL)");
                            }
                            catch { }
                            #endregion

                            #region create index videofile full name
                            // The index needs the VideoFile table to exist already. If it does
                            // not, the empty catch hides the failure.
                            try
                            {
                                // NOCASE makes lookups on FullName case-insensitive, which fits
                                // the Windows file system.
                                ExecuteNonQuery("CREATE INDEX [VideoFile_FullName] ON [VideoFile] ([FullName] COLLATE NOCASE ASC)");
                            }
                            catch { }
                            #endregion

                            #region create downloading table
                            try
                            {
                                // Id is the only key. In SQLite, AUTOINCREMENT keeps ids from
                                // being reused after rows are deleted.
                                ExecuteNonQuery(@"CREATE TABLE Downloading ( 
                                            VideoUrl       TEXT,
                                            ReferrerUrl    TEXT,
                                            Status         INTEGER,
                                            Type           INTEGER,
                                            Progress       INTEGER,
                                            Priority       INTEGER,
                                            FailedCount    INTEGER,
                                            Id             INTEGER         PRIMARY KEY AUTOINCREMENT
                                                                           NOT NULL,
                                            FileName       TEXT,
                                            FullName       TEXT,
                                            Duration       FLOAT,
                                            FileSize       BIGINT,
                                            Sample         TEXT,
                                            MediaInfo      TEXT,
                                            PlayPosition   FLOAT,
                                            PlayTime       BIGINT,
                                            IsMusic        INTEGER,
                                            AudioTrackInfo TEXT,
                                            Decoder        INTEGER,
                                            Sub            TEXT,
                                            IndexNum       INTEGER 
                                        )");
                            }
                            catch { }
                            #endregion

                            // Breaks after all three creations have been tried, whether each one
                            // succeeded or failed.
                            break;
                        #endregion
                        // Reached for i = 1 and for any step above 5 that has no case here.
                        default:
                            break;
                    }
                }
            }
            else if (DatabaseName == DBNAME_BOOKMARK)
            {
            }
        }

        public override T ExecuteScalar<T>(string sql, params object[] args)
        {
            // Runs on the synchronous, FullMutex connection. The new() constraint comes from the
            // abstract declaration in DatabaseBase.
            return DatabaseConn.ExecuteScalar<T>(sql, args);
        }

        /// <summary>
        /// Untyped form of ExecuteScalar, which reads the result as object.
        /// </summary>
        public object ExecuteScalar(string sql, params object[] args)
        {
            // object satisfies the new() constraint, so the single column is returned as whatever
            // boxed value the connection gives back.
            return ExecuteScalar<object>(sql, args);
        }

        public override int ExecuteNonQuery(string sql, params object[] args)
        {
            // Returns the connection's Execute result unchanged. Errors are not caught here, and
            // Upgrade relies on that to see duplicate-column failures.
            return DatabaseConn.Execute(sql, args);
        }

        public override List<T> Query<T>(string query, params object[] args)
        {
            // Adds nothing beyond the base method, which throws ArgumentException on a null query
            // before reaching the connection.
            return base.Query<T>(query, args);
        }

        public List<Dictionary<string, object>> QueryToDictionary(Type type, string query, params object[] args)
        {
            return DatabaseConn.QueryToDictionary(type, query, args);
        }

        /// <summary>
        /// Insert, Update and Delete hand the object directly to DatabaseConn, and their return
        /// values come from that connection unchanged.
        /// </summary>
        public int Insert(object obj)
        {
            return DatabaseConn.Insert(obj);
        }

        public int Update(object obj)
        {
            return DatabaseConn.Update(obj);
        }

        public int Delete(object obj)
        {
            return DatabaseConn.Delete(obj);
        }

        /// <summary>
        /// Builds a new map on every call, with every format set to false. Add throws on a repeated
        /// key, so each extension may appear only once.
        /// </summary>
        public Dictionary<string, bool> GetDefaultFormat()
        {
            // Uses the default comparer, so keys are case-sensitive and must be looked up in lower
            // case. For example, "mkv" is found but "MKV" is not.
            Dictionary<string, bool> dfmt = new Dictionary<string, bool>();

            dfmt.Add("0",false);
            dfmt.Add("0000",false);
            dfmt.Add("001",false);
            dfmt.Add("10mb",false);
            dfmt.Add("10-v300",false);
            dfmt.Add("264",false);
            dfmt.Add("26l",false);
            dfmt.Add("3g2",false);
            dfmt.Add("3gp",false);
            dfmt.Add("4kn",false);
            dfmt.Add("5kn",false);
            dfmt.Add("5ks",false);
            dfmt.Add("aac",false);
            dfmt.Add("aacp",false);
            dfmt.Add("ac3",false);
            dfmt.Add("acm",false);
            dfmt.Add("acm-2",false);
            dfmt.Add("act",false);
            dfmt.Add("aif",false);
            dfmt.Add("aiff",false);
            dfmt.Add("amr",false);
            dfmt.Add("amv",false);
            dfmt.Add("aob",false);
            dfmt.Add("ape",false);
            dfmt.Add("asf",false);
            dfmt.Add("asx",false);
            dfmt.Add("at3",false);
            dfmt.Add("au",false);
            dfmt.Add("avc",false);
            dfmt.Add("avd",false);
            dfmt.Add("avi",false);
            dfmt.Add("avs",false);
            dfmt.Add("awb",false);
            dfmt.Add("ax",false);
            dfmt.Add("bit",false);
            dfmt.Add("bits",false);
            dfmt.Add("caf",false);
            dfmt.Add("cap",false);
            dfmt.Add("cdk",false);
            dfmt.Add("cmp",false);
            dfmt.Add("cpk",false);
            dfmt.Add("cpl",false);
            dfmt.Add("dat",false);
            dfmt.Add("divx",false);
            dfmt.Add("dll-2",false);
            dfmt.Add("dmskm",false);
            dfmt.Add("drc",false);
            dfmt.Add("dts",false);
            dfmt.Add("duk",false);
            dfmt.Add("dump",false);
            dfmt.Add("dv",false);
            dfmt.Add("dvr-ms",false);
            dfmt.Add("eac3",false);
            dfmt.Add("evo",false);
            dfmt.Add("f4v",false);
            dfmt.Add("fa",false);
            dfmt.Add("flac",false);
            dfmt.Add("flc",false);
            dfmt.Add("fli",false);
            dfmt.Add("flv",false);
            dfmt.Add("guangdong",false);
            dfmt.Add("gxf",false);
            dfmt.Add("h264",false);
            dfmt.Add("hlv",false);
            dfmt.Add("hunan",false);
            dfmt.Add("ivf",false);
            dfmt.Add("jsv",false);
            dfmt.Add("jvt",false);
            dfmt.Add("k3g",false);
            dfmt.Add("kar",false);
            dfmt.Add("la",false);
            dfmt.Add("lvf",false);
            dfmt.Add("lxf",false);
            dfmt.Add("m2p",false);
            dfmt.Add("m2t",false);
            dfmt.Add("m2ts",false);
            dfmt.Add("m2v",false);
            dfmt.Add("m4a",false);
            dfmt.Add("m4b",false);
            dfmt.Add("m4v",false);
            dfmt.Add("mcm",false);
            dfmt.Add("mid",false);
            dfmt.Add("midi",false);
            dfmt.Add("mjpg",false);
            dfmt.Add("mka",false);
            dfmt.Add("mkv",false);
            dfmt.Add("mlp",false);
            dfmt.Add("mmv",false);
            dfmt.Add("mod",false);
            dfmt.Add("mov",false);
            dfmt.Add("movie",false);
            dfmt.Add("mp1",false);
            dfmt.Add("mp2",false);
            dfmt.Add("mp3",false);
            dfmt.Add("mp4",false);
            dfmt.Add("mpc",false);
            dfmt.Add("mpeg",false);
            dfmt.Add("mpg",false);
            dfmt.Add("mqv",false);
            dfmt.Add("mts",false);
            dfmt.Add("mtv",false);
            dfmt.Add("mxf",false);
            dfmt.Add("mza",false);
            dfmt.Add("neimeng",false);
            dfmt.Add("neo",false);
            dfmt.Add("nsv",false);
            dfmt.Add("nuv",false);
            dfmt.Add("ocx",false);
            dfmt.Add("ogg",false);
            dfmt.Add("ogm",false);
            dfmt.Add("ogv",false);
            dfmt.Add("oma",false);
            dfmt.Add("orc",false);
            dfmt.Add("oxm",false);
            dfmt.Add("pcm",false);
            dfmt.Add("pmd",false);
            dfmt.Add("pmf",false);
            dfmt.Add("pmp",false);
            dfmt.Add("pss",false);
            dfmt.Add("pva",false);
            dfmt.Add("qcp",false);
            dfmt.Add("qt",false);
            dfmt.Add("qts",false);
            dfmt.Add("qtx",false);
            dfmt.Add("r3d",false);
            dfmt.Add("ra",false);
            dfmt.Add("ram",false);
            dfmt.Add("rec",false);
            dfmt.Add("rm",false);
            dfmt.Add("rma",false);
            dfmt.Add("rmvb",false);
            dfmt.Add("rmx",false);
            dfmt.Add("s16",false);
            dfmt.Add("sfd",false);
            dfmt.Add("shn",false);
            dfmt.Add("skm",false);
            dfmt.Add("smv",false);
            dfmt.Add("snm",false);
            dfmt.Add("so",false);
            dfmt.Add("spc",false);
            dfmt.Add("spu",false);
            dfmt.Add("spx",false);
            dfmt.Add("ssif",false);
            dfmt.Add("swf",false);
            dfmt.Add("swp",false);
            dfmt.Add("td",false);
            dfmt.Add("tiff",false);
            dfmt.Add("tp",false);
            dfmt.Add("trp",false);
            dfmt.Add("try2",false);
            dfmt.Add("ts",false);
            dfmt.Add("tta",false);
            dfmt.Add("vc1",false);
            dfmt.Add("vcm",false);
            dfmt.Add("vdr",false);
            dfmt.Add("vid",false);
            dfmt.Add("vmf",false);
            dfmt.Add("vob",false);
            dfmt.Add("vp5",false);
            dfmt.Add("vp6",false);
            dfmt.Add("vp7",false);
            dfmt.Add("vqa",false);
            dfmt.Add("vqf",false);
            dfmt.Add("vwp",false);
            dfmt.Add("w64",false);
            dfmt.Add("wav",false);
            dfmt.Add("webm",false);
            dfmt.Add("webp",false);
            dfmt.Add("wm",false);
            dfmt.Add("wma",false);
            dfmt.Add("wmv",false);
            dfmt.Add("wot",false);
            dfmt.Add("wtv",false);
            dfmt.Add("wv",false);
            dfmt.Add("xa",false);
            dfmt.Add("xesc",false);
            dfmt.Add("xma",false);
            dfmt.Add("znm",false);
            // The list is in alphabetical order up to this point, and these two keys are added
            // after it. Before adding a key, check the whole list, because a repeat throws.
            dfmt.Add("m3u8", false);
            dfmt.Add("tak", false);

            // Each caller gets its own dictionary, so changing one caller's flags never affects
            // another caller or a later call.
            return dfmt;
        }

        /// <summary>
        /// Brings both databases up to the latest schema and records the new version in settings.
        /// The recorded version changes only after Upgrade returns.
        /// </summary>
        public static void checkDB()
        {
            #region main db
            // Worked example: stored 3 gives Upgrade(3, 5), which runs steps 4 and 5, and then 5
            // is saved.
            int mainDbVersion = AppSetting.Instance.CurrentDBVersion;
            // A stored value above the latest also enters this branch. Upgrade then runs no steps,
            // because oldVersion + 1 is greater than newVersion, and the stored value is lowered
            // to the latest. The file check only tells a first install apart if it runs before
            // InstanceMainDb is constructed, because constructing it creates main.db.
            if (mainDbVersion != DB_MAIN_VERSION_LATEST)
            {

                // Version 0 with no file means a first install. The seeded asset copy is then
                // taken as current and no steps run. Version 0 with an existing file upgrades from
                // scratch.
                if (mainDbVersion != 0 || IsDBFileExist(DBNAME_MAIN))
                    DataBaseHelper.InstanceMainDb.Upgrade(mainDbVersion, DB_MAIN_VERSION_LATEST);

                // Reached only if Upgrade returned normally. After this, later launches skip the
                // block until DB_MAIN_VERSION_LATEST is raised.
                AppSetting.Instance.CurrentDBVersion = DB_MAIN_VERSION_LATEST;
            }
            #endregion

            #region bookmark db
            // Uses its own setting, so the bookmark version moves independently of the main
            // database version.
            int bookDbVersion = AppSetting.Instance.CurrentBookmarkDBVerion;
            if (bookDbVersion != DB_BOOKMARK_VERSION_LATEST)
            {
                // Same rule as for the main database.
                if (bookDbVersion != 0 || IsDBFileExist(DBNAME_BOOKMARK))
                    DataBaseHelper.InstanceBookmarkDb.Upgrade(bookDbVersion, DB_BOOKMARK_VERSION_LATEST);

                // With the bookmark Upgrade branch empty, this write is the only lasting effect
                // for bookmark.db.
                AppSetting.Instance.CurrentBookmarkDBVerion = DB_BOOKMARK_VERSION_LATEST;
            }
            #endregion
        }
    }        
}
