// Stand-in for the Elravex.SQLite library (a renamed sqlite-net fork): the members the app calls,
// over Microsoft.Data.Sqlite.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Elravex.SQLite
{
    /// <summary>
    /// Open flags, with SQLite's own values.
    /// </summary>
    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadWrite = 0x2,
        Create = 0x4,
        FullMutex = 0x10000
    }

    /// <summary>
    /// Maps a class to a table; without it the table is named after the class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// Maps a property to a column; without a name the column is named after the property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute()
        {
        }

        public ColumnAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class UniqueAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute
    {
    }

    /// <summary>
    /// Any error reported by SQLite.
    /// </summary>
    public class SQLiteException : Exception
    {
        public SQLiteException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The app only constructs this; it keeps the arguments and opens nothing.
    /// </summary>
    public class SQLiteAsyncConnection
    {
        public SQLiteAsyncConnection(string databasePath, bool storeDateTimeAsTicks)
        {
            DatabasePath = databasePath;
            StoreDateTimeAsTicks = storeDateTimeAsTicks;
        }

        public string DatabasePath { get; private set; }

        public bool StoreDateTimeAsTicks { get; private set; }
    }

    /// <summary>
    /// One open database file. Every call holds a lock, so the connection can be shared by
    /// several threads. Parameters bind by position: the n-th argument goes to the n-th
    /// parameter of the statement, whether it is written ?, ?NNN or @name.
    /// </summary>
    public class SQLiteConnection
    {
        private readonly SqliteConnection _connection;
        private readonly object _lock = new object();
        private readonly bool _storeDateTimeAsTicks;

        public SQLiteConnection(string databasePath, SQLiteOpenFlags openFlags, bool storeDateTimeAsTicks)
        {
            _storeDateTimeAsTicks = storeDateTimeAsTicks;

            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = databasePath;
            if ((openFlags & SQLiteOpenFlags.Create) != 0)
            {
                builder.Mode = SqliteOpenMode.ReadWriteCreate;
            }
            else if ((openFlags & SQLiteOpenFlags.ReadWrite) != 0)
            {
                builder.Mode = SqliteOpenMode.ReadWrite;
            }
            else
            {
                builder.Mode = SqliteOpenMode.ReadOnly;
            }
            builder.Pooling = false;

            _connection = new SqliteConnection(builder.ToString());
            try
            {
                _connection.Open();
            }
            catch (SqliteException ex)
            {
                throw new SQLiteException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs a statement and returns the number of rows it changed.
        /// </summary>
        public int Execute(string query, params object[] args)
        {
            lock (_lock)
            {
                try
                {
                    using (SqliteCommand command = CreateCommand(query, args))
                    {
                        return command.ExecuteNonQuery();
                    }
                }
                catch (SqliteException ex)
                {
                    throw new SQLiteException(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Returns the first column of the first row converted to T, or default(T) when there
        /// is no row or the value is NULL.
        /// </summary>
        public T ExecuteScalar<T>(string query, params object[] args)
        {
            lock (_lock)
            {
                try
                {
                    using (SqliteCommand command = CreateCommand(query, args))
                    {
                        object value = FromDb(command.ExecuteScalar(), typeof(T));
                        return value == null ? default(T) : (T)value;
                    }
                }
                catch (SqliteException ex)
                {
                    throw new SQLiteException(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// One new T per row; each result column sets the mapped property of the same name
        /// (case-insensitive). Columns without a mapped property are skipped.
        /// </summary>
        public List<T> Query<T>(string query, params object[] args) where T : new()
        {
            TableMap map = TableMap.For(typeof(T));
            List<T> result = new List<T>();
            lock (_lock)
            {
                try
                {
                    using (SqliteCommand command = CreateCommand(query, args))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            T item = new T();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                ColumnMap column = map.Find(reader.GetName(i));
                                if (column != null)
                                {
                                    column.SetValue(item, FromDb(reader.GetValue(i), column.Type));
                                }
                            }
                            result.Add(item);
                        }
                    }
                }
                catch (SqliteException ex)
                {
                    throw new SQLiteException(ex.Message, ex);
                }
            }
            return result;
        }

        /// <summary>
        /// The fork's own addition: one dictionary per row, keyed by column name. A column that
        /// a property of the given type maps is keyed by that mapped column name and its value
        /// is converted to the property's type (an enum property gives the enum, int? gives a
        /// boxed int); NULL stays null. Other columns keep their name and raw SQLite value.
        /// Keys compare case-insensitively.
        /// </summary>
        public List<Dictionary<string, object>> QueryToDictionary(Type type, string query, params object[] args)
        {
            TableMap map = TableMap.For(type);
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            lock (_lock)
            {
                try
                {
                    using (SqliteCommand command = CreateCommand(query, args))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string name = reader.GetName(i);
                                object raw = reader.GetValue(i);
                                ColumnMap column = map.Find(name);
                                if (column != null)
                                {
                                    row[column.Name] = FromDb(raw, column.Type);
                                }
                                else
                                {
                                    row[name] = raw is DBNull ? null : raw;
                                }
                            }
                            result.Add(row);
                        }
                    }
                }
                catch (SqliteException ex)
                {
                    throw new SQLiteException(ex.Message, ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Inserts every mapped column except an auto-increment key, then writes the new row id
        /// back into that key. Returns the number of rows added.
        /// </summary>
        public int Insert(object obj)
        {
            if (obj == null)
            {
                return 0;
            }

            TableMap map = TableMap.For(obj.GetType());
            List<ColumnMap> columns = map.Columns.Where(c => !c.IsAutoIncrement).ToList();
            string sql;
            if (columns.Count == 0)
            {
                sql = "insert into " + Quote(map.TableName) + " default values";
            }
            else
            {
                sql = "insert into " + Quote(map.TableName)
                    + " (" + string.Join(", ", columns.Select(c => Quote(c.Name))) + ")"
                    + " values (" + string.Join(", ", columns.Select(c => "?")) + ")";
            }
            object[] values = columns.Select(c => c.GetValue(obj)).ToArray();

            lock (_lock)
            {
                int rows = Execute(sql, values);
                ColumnMap key = map.PrimaryKey;
                if (key != null && key.IsAutoIncrement)
                {
                    long id = ExecuteScalar<long>("select last_insert_rowid()");
                    key.SetValue(obj, FromDb(id, key.Type));
                }
                return rows;
            }
        }

        /// <summary>
        /// Writes every mapped column of the row with the object's primary key. Returns the
        /// number of rows changed.
        /// </summary>
        public int Update(object obj)
        {
            if (obj == null)
            {
                return 0;
            }

            TableMap map = TableMap.For(obj.GetType());
            ColumnMap key = RequireKey(map);
            List<ColumnMap> columns = map.Columns.Where(c => c != key).ToList();
            if (columns.Count == 0)
            {
                return 0;
            }

            string sql = "update " + Quote(map.TableName) + " set "
                + string.Join(", ", columns.Select(c => Quote(c.Name) + " = ?"))
                + " where " + Quote(key.Name) + " = ?";
            List<object> values = columns.Select(c => c.GetValue(obj)).ToList();
            values.Add(key.GetValue(obj));
            return Execute(sql, values.ToArray());
        }

        /// <summary>
        /// Deletes the row with the object's primary key. Returns the number of rows removed.
        /// </summary>
        public int Delete(object obj)
        {
            if (obj == null)
            {
                return 0;
            }

            TableMap map = TableMap.For(obj.GetType());
            ColumnMap key = RequireKey(map);
            string sql = "delete from " + Quote(map.TableName) + " where " + Quote(key.Name) + " = ?";
            return Execute(sql, key.GetValue(obj));
        }

        /// <summary>
        /// Creates the table from the mapped properties if it does not exist, or else adds the
        /// mapped columns that the existing table lacks.
        /// </summary>
        public void CreateTable<T>()
        {
            TableMap map = TableMap.For(typeof(T));
            lock (_lock)
            {
                HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (SqliteCommand command = CreateCommand("pragma table_info(" + Quote(map.TableName) + ")", null))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            existing.Add(reader.GetString(1));
                        }
                    }
                }
                catch (SqliteException ex)
                {
                    throw new SQLiteException(ex.Message, ex);
                }

                if (existing.Count == 0)
                {
                    string definitions = string.Join(", ", map.Columns.Select(c => ColumnDefinition(c, true)));
                    Execute("create table if not exists " + Quote(map.TableName) + " (" + definitions + ")");
                }
                else
                {
                    foreach (ColumnMap column in map.Columns)
                    {
                        if (!existing.Contains(column.Name))
                        {
                            Execute("alter table " + Quote(map.TableName) + " add column " + ColumnDefinition(column, false));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The fork's own addition: runs PRAGMA wal_checkpoint.
        /// </summary>
        public void WAL_CheckPoint()
        {
            Execute("PRAGMA wal_checkpoint");
        }

        private SqliteCommand CreateCommand(string query, object[] args)
        {
            List<string> names = new List<string>();
            SqliteCommand command = _connection.CreateCommand();
            command.CommandText = NumberParameters(query, names);
            for (int i = 0; i < names.Count; i++)
            {
                object value = (args != null && i < args.Length) ? ToDb(args[i]) : DBNull.Value;
                command.Parameters.AddWithValue(names[i] ?? "?" + (i + 1), value);
            }
            return command;
        }

        /// <summary>
        /// Microsoft.Data.Sqlite binds parameters by name only, so each bare ? becomes ?N, N
        /// being the index SQLite gives it. names[N - 1] receives the parameter's name at index
        /// N (a named parameter keeps its name and, like in SQLite, takes the next index when it
        /// first appears). Text in quotes, brackets and comments is copied unchanged.
        /// </summary>
        private static string NumberParameters(string sql, List<string> names)
        {
            StringBuilder output = new StringBuilder(sql.Length + 8);
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int end = i + 1;
                if (c == '\'' || c == '"' || c == '`' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    end = sql.IndexOf(close, i + 1);
                    end = end < 0 ? sql.Length : end + 1;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    end = sql.IndexOf('\n', i);
                    end = end < 0 ? sql.Length : end + 1;
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? sql.Length : end + 2;
                }
                else if (c == '?')
                {
                    while (end < sql.Length && char.IsDigit(sql[end]))
                    {
                        end++;
                    }
                    int index = end > i + 1
                        ? int.Parse(sql.Substring(i + 1, end - i - 1), CultureInfo.InvariantCulture)
                        : names.Count + 1;
                    while (names.Count < index)
                    {
                        names.Add(null);
                    }
                    names[index - 1] = "?" + index;
                    output.Append(names[index - 1]);
                    i = end;
                    continue;
                }
                else if ((c == '@' || c == ':' || c == '$') && end < sql.Length && IsNameChar(sql[end]))
                {
                    while (end < sql.Length && IsNameChar(sql[end]))
                    {
                        end++;
                    }
                    string name = sql.Substring(i, end - i);
                    if (!names.Contains(name))
                    {
                        names.Add(name);
                    }
                }
                output.Append(sql, i, end - i);
                i = end;
            }
            return output.ToString();
        }

        private static bool IsNameChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c > 127;
        }

        private object ToDb(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is Enum)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            if (value is float)
            {
                return (double)(float)value;
            }
            if (value is DateTime)
            {
                DateTime time = (DateTime)value;
                if (_storeDateTimeAsTicks)
                {
                    return time.Ticks;
                }
                return time.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            }
            return value;
        }

        /// <summary>
        /// Converts a value read from SQLite (long, double, string, byte[] or DBNull) to the
        /// given type; NULL gives null.
        /// </summary>
        private object FromDb(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }

            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(object) || target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (target.IsEnum)
            {
                string text = value as string;
                long number;
                if (text != null && !long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    return Enum.Parse(target, text, true);
                }
                return Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (target == typeof(bool))
            {
                string text = value as string;
                if (text != null)
                {
                    return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
                }
                return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
            }
            if (target == typeof(DateTime))
            {
                if (_storeDateTimeAsTicks)
                {
                    return new DateTime(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                }
                return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        private string ColumnDefinition(ColumnMap column, bool withConstraints)
        {
            string definition = Quote(column.Name) + " " + SqlType(column.Type);
            if (withConstraints && column.IsPrimaryKey)
            {
                definition += " primary key";
                if (column.IsAutoIncrement)
                {
                    definition += " autoincrement";
                }
                definition += " not null";
            }
            if (withConstraints && column.IsUnique)
            {
                definition += " unique";
            }
            return definition;
        }

        private string SqlType(Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string))
            {
                return "varchar";
            }
            if (target == typeof(double) || target == typeof(float) || target == typeof(decimal))
            {
                return "float";
            }
            if (target == typeof(DateTime))
            {
                return _storeDateTimeAsTicks ? "bigint" : "datetime";
            }
            if (target == typeof(byte[]))
            {
                return "blob";
            }
            return "integer";
        }

        private static ColumnMap RequireKey(TableMap map)
        {
            if (map.PrimaryKey == null)
            {
                throw new NotSupportedException("Table " + map.TableName + " has no primary key");
            }
            return map.PrimaryKey;
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>
    /// How a class maps to a table: its public instance properties that have a setter (of any
    /// visibility) and no [Ignore]. An override inherits the attributes of the property it
    /// overrides; an inherited [Ignore] yields to a [Column] on the override itself.
    /// </summary>
    internal class TableMap
    {
        private static readonly ConcurrentDictionary<Type, TableMap> Maps = new ConcurrentDictionary<Type, TableMap>();

        private readonly Dictionary<string, ColumnMap> _byName = new Dictionary<string, ColumnMap>(StringComparer.OrdinalIgnoreCase);

        private TableMap(Type type)
        {
            TableAttribute table = (TableAttribute)Attribute.GetCustomAttribute(type, typeof(TableAttribute), true);
            TableName = table != null && !string.IsNullOrEmpty(table.Name) ? table.Name : type.Name;

            Columns = new List<ColumnMap>();
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0 || property.GetGetMethod() == null)
                {
                    continue;
                }
                MethodInfo setter = FindSetter(property);
                if (setter == null)
                {
                    continue;
                }
                bool ownColumn = property.IsDefined(typeof(ColumnAttribute), false);
                if (!ownColumn && Attribute.IsDefined(property, typeof(IgnoreAttribute), true))
                {
                    continue;
                }

                ColumnAttribute columnAttribute = (ColumnAttribute)Attribute.GetCustomAttributes(property, typeof(ColumnAttribute), true).FirstOrDefault();
                ColumnMap column = new ColumnMap
                {
                    Name = columnAttribute != null && !string.IsNullOrEmpty(columnAttribute.Name) ? columnAttribute.Name : property.Name,
                    Type = property.PropertyType,
                    Property = property,
                    Setter = setter,
                    IsPrimaryKey = Attribute.IsDefined(property, typeof(PrimaryKeyAttribute), true),
                    IsAutoIncrement = Attribute.IsDefined(property, typeof(AutoIncrementAttribute), true),
                    IsUnique = Attribute.IsDefined(property, typeof(UniqueAttribute), true)
                };
                if (_byName.ContainsKey(column.Name))
                {
                    continue;
                }
                _byName.Add(column.Name, column);
                Columns.Add(column);
                if (column.IsPrimaryKey && PrimaryKey == null)
                {
                    PrimaryKey = column;
                }
            }
        }

        public string TableName { get; private set; }

        public List<ColumnMap> Columns { get; private set; }

        public ColumnMap PrimaryKey { get; private set; }

        public static TableMap For(Type type)
        {
            return Maps.GetOrAdd(type, t => new TableMap(t));
        }

        public ColumnMap Find(string columnName)
        {
            ColumnMap column;
            return _byName.TryGetValue(columnName, out column) ? column : null;
        }

        /// <summary>
        /// A private setter declared in a base class is not visible through the derived type's
        /// PropertyInfo, so it is looked up on the declaring type too.
        /// </summary>
        private static MethodInfo FindSetter(PropertyInfo property)
        {
            MethodInfo setter = property.GetSetMethod(true);
            if (setter == null && property.DeclaringType != property.ReflectedType)
            {
                PropertyInfo declared = property.DeclaringType.GetProperty(property.Name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                setter = declared == null ? null : declared.GetSetMethod(true);
            }
            return setter;
        }
    }

    internal class ColumnMap
    {
        public string Name { get; set; }

        public Type Type { get; set; }

        public PropertyInfo Property { get; set; }

        public MethodInfo Setter { get; set; }

        public bool IsPrimaryKey { get; set; }

        public bool IsAutoIncrement { get; set; }

        public bool IsUnique { get; set; }

        public object GetValue(object obj)
        {
            return Property.GetValue(obj, null);
        }

        public void SetValue(object obj, object value)
        {
            if (value == null && Type.IsValueType && Nullable.GetUnderlyingType(Type) == null)
            {
                value = Activator.CreateInstance(Type);
            }
            Setter.Invoke(obj, new object[] { value });
        }
    }
}
