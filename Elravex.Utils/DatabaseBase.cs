/*
 * Base class for SQLite databases kept in the app's database folder. The constructor stores the
 * file name and runs InitializeDb. InitializeDb copies a prebuilt file from the installed
 * Assets/Raw folder when none exists yet, opens a synchronous and an asynchronous connection to
 * the same file, and switches the journal to WAL. Subclasses supply Upgrade and the scalar and
 * non-query helpers, while Query here goes through the synchronous connection.
 */
using System.Collections.Generic;
using System.IO;
using Elravex.SQLite;


namespace Elravex.Utils
{
    public abstract class DatabaseBase
    {
        protected const string DBNAME_BOOKMARK = "bookmark.db";
        protected const int DB_BOOKMARK_VERSION_LATEST = 1;

        protected const string DBNAME_MAIN = "main.db";
        protected const int DB_MAIN_VERSION_LATEST = 5;

        public SQLiteConnection DatabaseConn { get; protected set; }
        public SQLiteAsyncConnection DatabaseAsyncConn { get; protected set; }
        protected string DatabaseName;

        protected abstract void Upgrade(int oldVersion, int newVersion);
        public abstract T ExecuteScalar<T>(string sql, params object[] args) where T : new();
        public abstract int ExecuteNonQuery(string sql, params object[] args);

        /// <summary>
        /// Without a name, the main database, main.db, is used.
        /// </summary>
        public DatabaseBase()
            : this(DBNAME_MAIN)
        {

        }

        public DatabaseBase(string databaseName)
        {
            if (null == databaseName)
                throw new System.ArgumentException("Database name cant't be null");

            this.DatabaseName = databaseName;
            // InitializeDb is virtual and runs inside this constructor, so an override executes
            // before the derived constructor's body has run.
            InitializeDb();
        }

        protected virtual void InitializeDb()
        {
            string dbFilename = Path.Combine(Singleton<FileManager>.Instance.DBFolder, DatabaseName);
            // If the asset file is not found, the Create flag below still opens the path, giving a
            // new empty database.
            if (false == File.Exists(dbFilename))
            {
                CopyDbFileFromAssets();
            }

            // FullMutex lets SQLite serialize calls on this connection from several threads.
            DatabaseConn = new SQLiteConnection(dbFilename, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, false);
            DatabaseAsyncConn = new SQLiteAsyncConnection(dbFilename, false);

            //开启写日志
            EnableWAL();
        }

        /// <summary>
        /// Checks only that the file exists; it neither opens nor copies it.
        /// </summary>
        public static bool IsDBFileExist(string dbName)
        {
            string dbFilename = Path.Combine(Singleton<FileManager>.Instance.DBFolder, dbName);
            return File.Exists(dbFilename);
        }

        protected void CreateDbFile()
        {
        }

        private void CopyDbFileFromAssets()
        {
            //通过appxmanifest的content选项，来获取下面的目录和文件。
            string assetsDb = Path.Combine("Assets", "Raw", DatabaseName);

            try
            {
                // Only FileNotFoundException is caught; any other copy error leaves the
                // constructor as an exception.
                FileManager.copyFile(System.IO.Path.Combine(Singleton<FileManager>.Instance.InstallFolder.Path, assetsDb),
                     System.IO.Path.Combine(Singleton<FileManager>.Instance.DBFolder, DatabaseName));
            }
            catch (FileNotFoundException ex)
            {
                Singleton<Log>.Instance.WriteLog("asset folder {0} not found." + ex, assetsDb);
            }
        }

        public virtual List<T> Query<T>(string query, params object[] args) where T : new()
        {
            if (null == query)
                throw new System.ArgumentException("Query string cant't be null");

            return DatabaseConn.Query<T>(query, args);
        }

        protected bool EnableWAL()
        {
            bool bRet = true;

            string strQuery = "PRAGMA journal_mode=WAL;";
            // journal_mode replies with the mode actually in effect, so any reply other than WAL
            // means the switch did not happen.
            string result = DatabaseConn.ExecuteScalar<string>(strQuery);
            if (result.ToUpper() != "WAL")
            {
                Singleton<Log>.Instance.WriteLog("-- Enable WAL failed");
                bRet = false;
            }
            else
            {
                // A checkpoint moves pages already in the WAL file into the main database file.
                DatabaseConn.WAL_CheckPoint();
                Singleton<Log>.Instance.WriteLog("-- Enable WAL success");
            }

            return bRet;
        }

        protected bool DisableWAL()
        {
            bool bRet = true;

            // DELETE is SQLite's default rollback-journal mode; success is checked against its
            // reply in the same way.
            string strQuery = "PRAGMA journal_mode=DELETE;";
            string result = DatabaseConn.ExecuteScalar<string>(strQuery);
            if (result.ToUpper() != "DELETE")
            {
                Singleton<Log>.Instance.WriteLog("-- Disable WAL failed");
                bRet = false;
            }
            else
            {
                Singleton<Log>.Instance.WriteLog("-- Disable WAL success");
            }

            return bRet;
        }
    }
}
