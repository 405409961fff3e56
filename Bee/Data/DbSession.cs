/*
 * Opens one connection in the constructor, optionally with a transaction that every later command
 * joins, and keeps it until Dispose. Query, Insert, Update and Delete build SQL text from the
 * table name and the keys of BeeDataAdapter; values go in through CreateCommand as parameters,
 * data keys as @key and where keys as @wkey, so one column can be both set and tested without a
 * name clash. Query maps each row onto a new T through the entity proxy. With a transaction,
 * Commit must come before Dispose, or nothing written is kept.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Linq;
using Bee.Core;

namespace Bee.Data
{
    /// <summary>
    /// One open connection named in the site's configuration, reached through its ADO.NET provider.
    /// Column names come from the caller; every value goes in as a parameter.
    /// </summary>
    public class DbSession : IDisposable
    {
        private readonly DbConnection connection;
        private readonly DbTransaction transaction;

        public DbSession(string connectionName, bool useTransaction)
        {
            // A name missing from the configuration gives null here, and the next line then throws
            // NullReferenceException.
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[connectionName];
            // ProviderName is the ADO.NET invariant name that picks the factory, and so the kind
            // of connection.
            this.connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
            this.connection.ConnectionString = settings.ConnectionString;
            this.connection.Open();
            // Without a transaction this field stays null: commands run with no transaction and
            // Commit does nothing.
            if (useTransaction) this.transaction = this.connection.BeginTransaction();
        }

        /// <summary>
        /// The rows whose columns equal every value in where, each mapped onto a new T by column name.
        /// </summary>
        public List<T> Query<T>(string tableName, BeeDataAdapter where) where T : new()
        {
            IEntityProxy entityProxy = EntityProxyManager.Instance.GetEntityProxyFromType(typeof(T));
            List<T> list = new List<T>();
            // Query passes no data, so only @w parameters are made. A where value of null becomes
            // "column = NULL", which matches no row in SQL.
            using (DbCommand command = this.CreateCommand("select * from " + tableName + WhereClause(where), null, where))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    T entity = new T();
                    // Every column is offered to the proxy; a column with no property of that
                    // name, or holding DBNull, is skipped and the property keeps its value from
                    // new T().
                    for (int i = 0; i < reader.FieldCount; i++)
                        entityProxy.SetPropertyValue(entity, reader.GetName(i), reader.GetValue(i));
                    list.Add(entity);
                }
            }
            return list;
        }

        public int Insert(string tableName, BeeDataAdapter data) =>
            this.Execute("insert into " + tableName + " (" + string.Join(", ", data.Keys) + ") values (" +
                string.Join(", ", data.Keys.Select(k => "@" + k)) + ")", data, null);

        public int Update(string tableName, BeeDataAdapter data, BeeDataAdapter where) =>
            this.Execute("update " + tableName + " set " + string.Join(", ", data.Keys.Select(k => k + " = @" + k)) + WhereClause(where), data, where);

        /// <summary>
        /// As with Update, an empty where deletes every row of the table.
        /// </summary>
        public int Delete(string tableName, BeeDataAdapter where) =>
            this.Execute("delete from " + tableName + WhereClause(where), null, where);

        public void Commit() => this.transaction?.Commit();

        public void Dispose()
        {
            // The transaction is disposed before the connection it belongs to.
            this.transaction?.Dispose();
            this.connection.Dispose();
        }

        private static string WhereClause(BeeDataAdapter where) =>
            where.Count == 0 ? string.Empty : " where " + string.Join(" and ", where.Keys.Select(k => k + " = @w" + k));

        private int Execute(string sql, BeeDataAdapter data, BeeDataAdapter where)
        {
            using (DbCommand command = this.CreateCommand(sql, data, where))
                return command.ExecuteNonQuery();
        }

        private DbCommand CreateCommand(string sql, BeeDataAdapter data, BeeDataAdapter where)
        {
            DbCommand command = this.connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = this.transaction;
            // Two passes, one per prefix; Query and Delete pass no data and Insert passes no
            // where, and a null adapter is skipped.
            foreach (var (prefix, values) in new[] { ("@", data), ("@w", where) })
            {
                if (values == null) continue;
                foreach (KeyValuePair<string, object> item in values)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = prefix + item.Key;
                    // A parameter whose Value is null counts as not supplied, so null is sent as
                    // DBNull, which is SQL NULL.
                    parameter.Value = item.Value ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
            }
            return command;
        }
    }
}
