/*
 * Provides a small data layer over PostgreSQL through Npgsql. Database.Execute opens the
 * connection named in the configuration, binds positional parameters and hands the command to a
 * callback. Table<T> builds SELECT, INSERT and UPDATE text on top of it and maps rows to T by
 * reflection. The column list for writes is read once per connection and table, from a SELECT with
 * LIMIT 0, and cached for the process. MD5 hex hashing and comma-joining helpers sit alongside.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Npgsql;

namespace VALRIVIA.UseFul
{
    public static class UseFulExtensions
    {
        /// <summary>MD5 of the UTF-8 bytes, as lower-case hex.</summary>
        public static string AsEncodeMD5(this string value)
        {
            // A null value is hashed as the empty string. Each of the 16 hash bytes becomes two
            // lower-case hex digits, so the result is always 32 characters.
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")).Select(b => b.ToString("x2")));
        }

        public static string CommaSeparate<T, TValue>(this IEnumerable<T> items, Func<T, TValue> selector)
        {
            // No escaping is done, so a value that itself contains a comma cannot be told apart.
            // For example, ids 1, 2 and 3 give "1,2,3", and an empty sequence gives "".
            return string.Join(",", items.Select(selector));
        }

        public static string CommaSeparateString<T>(this IEnumerable<T> items, Func<T, string> selector)
        {
            // Calls CommaSeparate with the value type fixed to string.
            return items.CommaSeparate(selector);
        }
    }

    public static class Database
    {
        /// <summary>Runs <paramref name="sql"/> on the connection string named <paramref name="connectionName"/>,
        /// with <paramref name="args"/> as the parameters <c>@0</c>, <c>@1</c>, ….</summary>
        public static TResult Execute<TResult>(string connectionName, string sql, object[] args, Func<NpgsqlCommand, TResult> run)
        {
            // The connection and command are disposed as soon as run returns. Run must therefore
            // read all the results it needs before returning, and a reader handed back from it
            // would be unusable.
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings[connectionName].ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                for (var i = 0; i < args.Length; i++)
                    command.Parameters.AddWithValue(i.ToString(), args[i] ?? DBNull.Value);
                // The connection opens only after every parameter is bound, just before run
                // receives the command.
                connection.Open();
                return run(command);
            }
        }
    }

    /// <summary>
    /// One database table read into and written from <typeparamref name="T"/>: columns match properties by name,
    /// ignoring case; the key is <c>Id</c>. Values always go as parameters <c>@0</c>, <c>@1</c>, ….
    /// </summary>
    public class Table<T> where T : new()
    {
        /// <summary>
        /// The field is static, so each entity type T has one dictionary, keyed "connection.table".
        /// The cache is never refreshed, so a column added to the table later is not written until
        /// the process restarts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string[]> Columns = new ConcurrentDictionary<string, string[]>();
        private readonly string connectionName;
        private readonly string tableName;

        public Table(string connectionName, string tableName)
        {
            this.connectionName = connectionName;
            this.tableName = tableName;
        }

        public List<T> All(string where = null, string orderBy = null, int limit = 0, params object[] args)
        {
            // The where and orderBy text goes into the SQL as given; only args are sent as
            // parameters. A limit of 0 or less adds no LIMIT. For example, All("Ten = @0", "Id",
            // 5, "x") runs SELECT * FROM t WHERE Ten = @0 ORDER BY Id LIMIT 5.
            return Query("SELECT * FROM " + tableName
                + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where)
                + (string.IsNullOrEmpty(orderBy) ? "" : " ORDER BY " + orderBy)
                + (limit > 0 ? " LIMIT " + limit : ""), args);
        }

        public T Single(string where, params object[] args)
        {
            // LIMIT 1 is added. If no row matches, the result is default(T), which is null for the
            // classes used here.
            return All(where, null, 1, args).FirstOrDefault();
        }

        public T Single(object id)
        {
            return Single("Id = @0", id);
        }

        public void Insert(T entity)
        {
            // Null properties are left out, so their columns take database defaults. Id is never
            // in the list, because Values leaves it out.
            var values = Values(entity).Where(v => v.Value != null).ToList();
            var sql = "INSERT INTO " + tableName + " (" + string.Join(", ", values.Select(v => v.Key)) + ") VALUES ("
                + string.Join(", ", values.Select((v, i) => "@" + i)) + ") RETURNING Id";
            var id = Execute(sql, values.Select(v => v.Value).ToArray(), command => command.ExecuteScalar());
            // The key returned by RETURNING Id is written back into the entity through reflection,
            // so T needs a public property named exactly Id.
            typeof(T).GetProperty("Id").SetValue(entity, id);
        }

        public void Update(T entity)
        {
            // Nulls are kept, so the update overwrites with NULL every mapped column the entity
            // leaves unset.
            var values = Values(entity).ToList();
            // The key's parameter index is values.Count, so it always comes after the SET values.
            // For example, columns Ten and Email give UPDATE t SET Ten = @0, Email = @1 WHERE Id =
            // @2, with the Id value appended last.
            var sql = "UPDATE " + tableName + " SET " + string.Join(", ", values.Select((v, i) => v.Key + " = @" + i))
                + " WHERE Id = @" + values.Count;
            Execute(sql, values.Select(v => v.Value).Concat(new[] { typeof(T).GetProperty("Id").GetValue(entity) }).ToArray(),
                command => command.ExecuteNonQuery());
        }

        /// <summary>Runs a query whose rows are <typeparamref name="T"/>.</summary>
        public List<T> Query(string sql, params object[] args)
        {
            return Execute(sql, args, command =>
            {
                var list = new List<T>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var entity = new T();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            // Result columns with no property of the same name (ignoring case) are
                            // skipped. A database NULL leaves the property at its default value.
                            var property = Property(reader.GetName(i));
                            if (property != null && !reader.IsDBNull(i))
                                property.SetValue(entity, Convert.ChangeType(reader.GetValue(i),
                                    Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
                        }
                        list.Add(entity);
                    }
                return list;
            });
        }

        /// <summary>The entity's values for the table's columns, the key left out.</summary>
        private IEnumerable<KeyValuePair<string, object>> Values(T entity)
        {
            // GetOrAdd may run the factory more than once when calls race, but only one result is
            // kept. LIMIT 0 returns the column names without reading any rows.
            var columns = Columns.GetOrAdd(connectionName + "." + tableName,
                key => Execute("SELECT * FROM " + tableName + " LIMIT 0", new object[0], command =>
                {
                    using (var reader = command.ExecuteReader())
                        return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                }));
            // Id is excluded, so it never appears in a SET or INSERT column list. Columns with no
            // matching property are skipped, and properties with no column are never written.
            return columns.Where(c => !c.Equals("Id", StringComparison.OrdinalIgnoreCase) && Property(c) != null)
                .Select(c => new KeyValuePair<string, object>(c, Property(c).GetValue(entity)));
        }

        private static System.Reflection.PropertyInfo Property(string column)
        {
            // The properties are scanned on every call. If two property names differ only by case,
            // the first one returned wins.
            return typeof(T).GetProperties().FirstOrDefault(p => p.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
        }

        private TResult Execute<TResult>(string sql, object[] args, Func<NpgsqlCommand, TResult> run)
        {
            return Database.Execute(connectionName, sql, args, run);
        }
    }
}
