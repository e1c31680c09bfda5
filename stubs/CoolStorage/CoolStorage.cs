// Stand-in for the CoolStorage ORM (Activa.CoolStorage), which no registry serves: only the members
// the pages call. Each class maps to the table its MapTo attribute names, each public property to
// the column of the same name, and "ID" is the key; filters run as SQL WHERE text with their
// parameters against SQLite through Mono.Data.Sqlite, on the connection string "CoolStorage".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Web;
using Mono.Data.Sqlite;

namespace Activa.CoolStorage
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MapToAttribute : Attribute
    {
        public MapToAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class CSParameterCollection
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public void Add(string name, object value)
        {
            Values[name] = value;
        }
    }

    public abstract class CSObject<T> where T : CSObject<T>, new()
    {
        internal static string Table
        {
            get { return typeof(T).GetCustomAttribute<MapToAttribute>().Name; }
        }

        internal static PropertyInfo[] Columns
        {
            get { return typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToArray(); }
        }

        public static CSList<T> List(string filter)
        {
            return new CSList<T>(filter, new CSParameterCollection(), null, 0, 0);
        }

        public static CSList<T> List(string filter, CSParameterCollection parameters)
        {
            return new CSList<T>(filter, parameters, null, 0, 0);
        }

        /// <summary>
        /// The first matching row, or null.
        /// </summary>
        public static T ReadFirst(string filter)
        {
            return List(filter).Range(1, 1).FirstOrDefault();
        }

        public static T New()
        {
            return new T();
        }

        /// <summary>
        /// Inserts a new object (ID 0) with the columns that hold a value, so the others take their
        /// defaults, and reads it back; updates an existing one by ID.
        /// </summary>
        public bool Save()
        {
            PropertyInfo key = typeof(T).GetProperty("ID");
            bool isNew = Convert.ToInt64(key.GetValue(this)) == 0;
            PropertyInfo[] columns = Columns.Where(p => p.Name != "ID" && (!isNew || p.GetValue(this) != null)).ToArray();
            using (SqliteConnection connection = CSDatabase.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = isNew
                    ? "INSERT INTO " + Table + " (" + string.Join(", ", columns.Select(p => p.Name)) + ") VALUES (" + string.Join(", ", columns.Select(p => "@" + p.Name)) + "); SELECT last_insert_rowid();"
                    : "UPDATE " + Table + " SET " + string.Join(", ", columns.Select(p => p.Name + " = @" + p.Name)) + " WHERE ID = @ID; SELECT changes();";
                foreach (PropertyInfo p in columns)
                    command.Parameters.AddWithValue("@" + p.Name, p.GetValue(this) ?? DBNull.Value);
                command.Parameters.AddWithValue("@ID", key.GetValue(this));
                long result = Convert.ToInt64(command.ExecuteScalar());
                if (isNew)
                {
                    key.SetValue(this, Convert.ChangeType(result, key.PropertyType));
                    CSList<T>.Load(List("ID = " + result).Range(1, 1).First(), this);
                }
                return result > 0;
            }
        }
    }

    public abstract class CSObject<T, TKey> : CSObject<T> where T : CSObject<T, TKey>, new()
    {
        public static T Read(TKey key)
        {
            CSParameterCollection parameters = new CSParameterCollection();
            parameters.Add("@key", key);
            return List("ID = @key", parameters).Range(1, 1).FirstOrDefault();
        }
    }

    public class CSList<T> : IEnumerable<T> where T : CSObject<T>, new()
    {
        private readonly string _filter;
        private readonly CSParameterCollection _parameters;
        private readonly string _order;
        private readonly int _first;
        private readonly int _count;
        private List<T> _items;

        internal CSList(string filter, CSParameterCollection parameters, string order, int first, int count)
        {
            _filter = filter;
            _parameters = parameters;
            _order = order;
            _first = first;
            _count = count;
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public T this[int index]
        {
            get { return Items[index]; }
        }

        /// <summary>
        /// "COL-" sorts descending, "COL" ascending; several are separated by commas.
        /// </summary>
        public CSList<T> OrderedBy(string order)
        {
            string sql = string.Join(", ", order.Split(',').Select(o => o.Trim()).Select(o => o.EndsWith("-") ? o.TrimEnd('-') + " DESC" : o.TrimEnd('+') + " ASC"));
            return new CSList<T>(_filter, _parameters, sql, _first, _count);
        }

        /// <summary>
        /// count rows from the first (1-based).
        /// </summary>
        public CSList<T> Range(int first, int count)
        {
            return new CSList<T>(_filter, _parameters, _order, first, count);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private List<T> Items
        {
            get
            {
                if (_items == null)
                    _items = Query();
                return _items;
            }
        }

        private List<T> Query()
        {
            List<T> result = new List<T>();
            using (SqliteConnection connection = CSDatabase.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM " + CSObject<T>.Table + " WHERE " + (string.IsNullOrEmpty(_filter) ? "1 = 1" : _filter)
                    + (_order == null ? "" : " ORDER BY " + _order)
                    + (_count > 0 ? " LIMIT " + _count + " OFFSET " + Math.Max(0, _first - 1) : "");
                foreach (KeyValuePair<string, object> parameter in _parameters.Values)
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        T item = new T();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            PropertyInfo p = typeof(T).GetProperty(reader.GetName(i));
                            if (p != null && !reader.IsDBNull(i))
                                p.SetValue(item, Convert.ChangeType(reader.GetValue(i), Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
                        }
                        result.Add(item);
                    }
                }
            }
            return result;
        }

        internal static void Load(T from, CSObject<T> to)
        {
            foreach (PropertyInfo p in CSObject<T>.Columns)
                p.SetValue(to, p.GetValue(from));
        }
    }

    internal static class CSDatabase
    {
        /// <summary>
        /// |DataDirectory| in the connection string stands for the site's App_Data folder.
        /// </summary>
        internal static SqliteConnection Open()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["CoolStorage"].ConnectionString
                .Replace("|DataDirectory|", HttpRuntime.AppDomainAppPath.TrimEnd('/', '\\') + "/App_Data/");
            SqliteConnection connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}
