/*
 * Keeps named settings as rows of a Config table in the main database, one row per unique Name.
 * Reading a missing name stores the given default and returns it, so the first read creates the
 * row; writing updates the found row or inserts one. The generic read passes the default as
 * invariant-culture text and converts the stored text back to T.
 */
using Elravex.Utils;
using System.Collections.Generic;
using System.Globalization;

namespace Elravex.Model
{
    /// <summary>
    /// 配置文件
    /// </summary>
    public class Config
    {
        [Elravex.SQLite.PrimaryKeyAttribute]
        [Elravex.SQLite.AutoIncrementAttribute]
        /// <summary>
        /// 主键
        /// </summary>
        public int? Id { get; set; }

        [Elravex.SQLite.UniqueAttribute]
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public string Value { get; set; }

        private const string CmdQueryConfig = "select * from Config where Name = @Name";

        public static string GetConfig(string name, string defaultValue)
        {
            DataBaseHelper db = DataBaseHelper.InstanceMainDb;
            List<Config> list = db.Query<Config>(CmdQueryConfig, name);
            if (list == null || list.Count == 0)
            {
                // SetConfig queries again, finds no row and inserts one.
                SetConfig(name, defaultValue);
                return defaultValue;
            }
            return list[0].Value;
        }

        /// <summary>
        /// The setting's value as T (a string or a number), read as above.
        /// </summary>
        public static T GetConfig<T>(string name, T defaultValue)
        {
            string value = GetConfig(name, defaultValue == null ? null : System.Convert.ToString(defaultValue, CultureInfo.InvariantCulture));
            // Example: GetConfig("Volume", 5) returns 7 when the row holds "7", or stores "5" and
            // returns 5 when no row exists; null text gives back the default.
            return value == null ? defaultValue : (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static void SetConfig(string name, string value)
        {
            DataBaseHelper db = DataBaseHelper.InstanceMainDb;
            List<Config> list = db.Query<Config>(CmdQueryConfig, name);
            if (list == null || list.Count == 0)
            {
                db.Insert(new Config { Name = name, Value = value });
            }
            else
            {
                // Name is unique, so at most one row matches.
                Config config = list[0];
                config.Value = value;
                db.Update(config);
            }
        }
    }
}
