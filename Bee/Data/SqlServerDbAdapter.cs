/*
 * Produces SQL Server specific SQL text and reads schema details for the Bee data layer, and
 * builds parameterized update commands. The 2005 adapter assembles paged select text from
 * caller-supplied clause pieces, and it reads object lists, table schemas and stored procedure
 * parameters by running commands through the inherited ExecuteCommand. The 2008 adapter inherits
 * all of this unchanged. UpdateCommand gets the table schema from its session, drops keys that
 * cannot be updated, and has an InsertSqlTranslator produce the set clause and parameters before
 * adding the optional criteria. SQL templates and result column names are stored encoded and
 * decoded at run time through StringDecoder.Decode.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Linq.Expressions;
using System.Data.Common;
using Bee.Data;
using Bee.Strings;
using Bee.Util;

namespace Bee.Data
{
    /// <summary>
    /// Adapter that overrides paging and schema discovery; connection handling and ExecuteCommand
    /// come from AbstractDbAdapter.
    /// </summary>
    class SqlServer2005DbAdapter : Bee.Data.AbstractDbAdapter
    {
        public SqlServer2005DbAdapter(DbProviderFactory dbpf, string connectionString, string strategyKey)
            : base(dbpf, connectionString, strategyKey)
        {
        }

        /// <summary>
        /// Fills one of two encoded templates with the clause strings, so the caller must pass
        /// clauses that fit those templates as they stand.
        /// </summary>
        public override string GetPagedSelectCmdText(string selectClause, string fromClause, string whereClause, string orderbyClause, int pageIndex, int pageSize)
        {
            // Page numbers below 1, including zero and negatives, are treated as page 1.
            pageIndex = pageIndex < 1 ? 1 : pageIndex;
            string commandText = string.Empty;
            if (pageIndex == 1)
            {
                // The first page uses a five-argument template whose last argument is pageIndex *
                // pageSize, for example 20 when pageSize is 20.
                commandText = string.Format(StringDecoder.Decode("cwBlAGwAZQBjAHQAIAB0AG8AcAAgAHsANAB9ACAAewAwAH0AIAANAAoAZgByAG8AbQAgAHsAMQB9ACAADQAKAHcAaABlAHIAZQAgAHsAMgB9ACAADQAKAHsAMwB9AA=="), selectClause, fromClause, whereClause, orderbyClause, pageIndex * pageSize);
            }
            else
            {
                // Later pages pass the exclusive lower bound and inclusive upper bound as the
                // fifth and sixth arguments; pageIndex 3 with pageSize 20 gives 40 and 60.
                commandText = string.Format(StringDecoder.Decode("cwBlAGwAZQBjAHQAIAB7ADAAfQANAAoAZgByAG8AbQAgACgADQAKAHMAZQBsAGUAYwB0ACAAewAwAH0ALAAgAFIATwBXAF8ATgBVAE0AQgBFAFIAKAApACAAbwB2AGUAcgAgACgAewAzAH0AKQAgAGEAcwAgAGIAZQBlAHIAbwB3AF8AbgB1AG0AYgBlAHIADQAKAGYAcgBvAG0AIAB7ADEAfQANAAoAdwBoAGUAcgBlACAAewAyAH0ADQAKACkAIABUAA0ACgB3AGgAZQByAGUAIABiAGUAZQByAG8AdwBfAG4AdQBtAGIAZQByACAAPgAgAHsANAB9ACAAYQBuAGQAIABiAGUAZQByAG8AdwBfAG4AdQBtAGIAZQByACAAPAA9ACAAewA1AH0A"), selectClause, fromClause, whereClause, orderbyClause, (pageIndex - 1) * pageSize, pageIndex * pageSize);
            }
            return commandText;
        }

        public override List<DbObject> GetDbObjectList()
        {
            List<DbObject> list = new List<DbObject>();
            // Runs a fixed command with no parameters; a null result yields an empty list rather
            // than an exception.
            DataTable table = this.ExecuteCommand(StringDecoder.Decode("cwBlAGwAZQBjAHQAIABbAG4AYQBtAGUAXQAsACAAWwB0AHkAcABlAF0AIABmAHIAbwBtACAAcwB5AHMALgBvAGIAagBlAGMAdABzACAAdwBoAGUAcgBlACAAdAB5AHAAZQAgAGkAbgAoACcAVQAnACwAJwBWACcALAAnAFAAJwApACAAbwByAGQAZQByACAAYgB5ACAAbgBhAG0AZQA="), null);
            if (table != null)
            {
                foreach (DataRow row in table.Rows)
                {
                    string objectName = row[StringDecoder.Decode("TgBhAG0AZQA=")].ToString();
                    string type = row[StringDecoder.Decode("dAB5AHAAZQA=")].ToString();
                    // Any type text that matches neither the view marker nor the procedure marker
                    // is reported as a table.
                    DbObjectType dbot = DbObjectType.Table;

                    if (type == StringDecoder.Decode("VgAgAA=="))
                    {
                        dbot = DbObjectType.View;
                    }
                    else if (type == StringDecoder.Decode("UAAgAA=="))
                    {
                        dbot = DbObjectType.SP;
                    }

                    list.Add(new DbObject(objectName, dbot));
                }
            }
            return list;
        }

        /// <summary>
        /// Builds the schema from three commands that share one parameter set holding the table
        /// name: primary key lookup, column listing, then foreign keys.
        /// </summary>
        public override TableSchema GetTableSchema(string tableName)
        {
            TableSchema schema = new TableSchema(tableName);
            BeeDataAdapter data = new BeeDataAdapter();
            data.Add(StringDecoder.Decode("bwBiAGoASQBkAA=="), tableName);

            DataTable table = this.ExecuteCommand(StringDecoder.Decode("cwBwAF8AcABrAGUAeQBzACAAQABvAGIAagBJAGQA"), data);
            string primaryKey = string.Empty;
            // Only the first row is read, so a single key column is recognized; with no rows
            // primaryKey stays empty and no column is marked primary.
            if (table != null && table.Rows.Count != 0)
            {
                primaryKey = table.Rows[0][StringDecoder.Decode("YwBvAGwAdQBtAG4AXwBuAGEAbQBlAA==")].ToString();
            }

            table = this.ExecuteCommand(
                string.Concat(
                    StringDecoder.Decode("cwBlAGwAZQBjAHQAIABhAC4AbgBhAG0AZQAsACAAdAB5AHAAZQBfAG4AYQBtAGUAKAB1AHMAZQByAF8AdAB5AHAAZQBfAGkAZAApACAAdAB5AHAAZQAsACAAaQBzAF8AbgB1AGwAbABhAGIAbABlACwAIABpAHMAXwBpAGQAZQBuAHQAaQB0AHkALAAgAA0ACgBDAE8ATABVAE0ATgBQAFIATwBQAEUAUgBUAFkAKABvAGIAagBlAGMAdABfAGkAZAAsACAAYQAuAG4AYQBtAGUALAAnAFAAUgBFAEMASQBTAEkATwBOACcAKQAgAGEAcwAgAG0AYQB4AGwAZQBuAGcAdABoACwAIABiAC4AdgBhAGwAdQBlACAAYQBzACAAZABlAHMAYwByAGkAcAB0AGkAbwBuAA0ACgBmAHIAbwBtACAAcwB5AHMALgBjAG8AbAB1AG0AbgBzACAAYQAgAGwAZQBmAHQAIABqAG8AaQBuACAAcwB5AHMALgBlAHgAdABlAG4AZABlAGQAXwBwAHIAbwBwAGUAcgB0AGkAZQBzACAAYgANAAoAbwBuACAAbwBiAGoAZQBjAHQAXwBpAGQAIAA9ACAAIABtAGEAagBvAHIAXwBpAGQAIABhAG4AZAAgACAAYwBvAGwAdQBtAG4AXwBpAGQAIAA9ACAAbQBpAG4AbwByAF8AaQBkACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAANAAoAdwBoAGUAcgBlACAAbwBiAGoAZQBjAHQAXwBpAGQAKABAAG8AYgBqAEkAZAApACAAPQAgAG8AYgBqAGUAYwB0AF8AaQBkAA0ACgBvAHIAZABlAHIAIABiAHkAIABhAC4AbgBhAG0AZQA="
                    )),
                data);

            if (table != null)
            {
                // The bool casts throw if a value is DBNull, and int.Parse throws FormatException
                // when the length text is not an integer.
                foreach (DataRow dr in table.Rows)
                {
                    //字段名
                    string columnName = dr[StringDecoder.Decode("TgBhAG0AZQA=")].ToString();
                    //列类型
                    string columnType = dr[StringDecoder.Decode("dAB5AHAAZQA=")].ToString();
                    //是否允许空
                    bool isNullable = (bool)dr[StringDecoder.Decode("aQBzAF8AbgB1AGwAbABhAGIAbABlAA==")];
                    //是否自动增长
                    bool isIdentity = (bool)dr[StringDecoder.Decode("aQBzAF8AaQBkAGUAbgB0AGkAdAB5AA==")];
                    //最大长度
                    int maxLength = int.Parse(dr[StringDecoder.Decode("bQBhAHgAbABlAG4AZwB0AGgA")].ToString());
                    //描叙
                    string description = dr[StringDecoder.Decode("ZABlAHMAYwByAGkAcAB0AGkAbwBuAA==")].ToString();
                    //是否主键
                    bool isPrimary = false;
                    // The comparison ignores case, so a column named ID matches a key reported as
                    // id.
                    if (string.Compare(columnName, primaryKey, true) == 0)
                    {
                        isPrimary = true;
                    }

                    ColumnSchema cSchema = new ColumnSchema(columnName);
                    cSchema.ColumnType = columnType;
                    cSchema.Description = description;
                    cSchema.IsIdentity = isIdentity;
                    cSchema.IsNullable = isNullable;
                    cSchema.IsPrimary = isPrimary;
                    cSchema.MaxLength = maxLength;
                    // The column's type is looked up in DbTypeMap using the raw type name returned
                    // by the query.
                    cSchema.Type = DbTypeMap[columnType];

                    schema.ColumnList.Add(cSchema);
                }
            }

            // Each returned row becomes one ForeignKey built from three named columns; no rows
            // means an empty ForeignKeyList.
            table = this.ExecuteCommand(StringDecoder.Decode("cwBwAF8AZgBrAGUAeQBzACAAQABvAGIAagBJAGQA"), data);
            if (table != null)
            {
                foreach (DataRow dr in table.Rows)
                {
                    string pkColumn = dr[StringDecoder.Decode("UABLAEMAbwBsAHUAbQBuAF8ATgBhAG0AZQA=")].ToString();
                    string fkTableName = dr[StringDecoder.Decode("RgBLAFQAYQBiAGwAZQBfAE4AYQBtAGUA")].ToString();
                    string fkColumnName = dr[StringDecoder.Decode("RgBLAEMAbwBsAHUAbQBuAF8ATgBhAG0AZQA=")].ToString();

                    ForeignKey fk = new ForeignKey(pkColumn, fkTableName, fkColumnName);
                    schema.ForeignKeyList.Add(fk);
                }
            }

            return schema;
        }

        /// <summary>
        /// Reads one row per procedure parameter, passing the procedure name through the same
        /// parameter key used by GetTableSchema.
        /// </summary>
        public override SPSchema GetSpSchema(string spName)
        {
            SPSchema schema = new SPSchema(spName);
            BeeDataAdapter data = new BeeDataAdapter();
            data.Add(StringDecoder.Decode("bwBiAGoASQBkAA=="), spName);
            DataTable table = this.ExecuteCommand(
                string.Concat(
                    StringDecoder.Decode("cwBlAGwAZQBjAHQAIABuAGEAbQBlACwAVABZAFAARQBfAE4AQQBNAEUAKAB1AHMAZQByAF8AdAB5AHAAZQBfAGkAZAApACAAdAB5AHAAZQAsAGkAcwBfAG8AdQB0AHAAdQB0AA0ACgAsACAAQwBPAEwAVQBNAE4AUABSAE8AUABFAFIAVABZACgAbwBiAGoAZQBjAHQAXwBpAGQALAAgAG4AYQBtAGUALAAgACcAUABSAEUAQwBJAFMASQBPAE4AJwApACAAYQBzACAAbQBhAHgAXwBsAGUAbgBnAHQAaAANAAoAZgByAG8AbQAgAHMAeQBzAC4AcABhAHIAYQBtAGUAdABlAHIAcwANAAoAdwBoAGUAcgBlACAAbwBiAGoAZQBjAHQAXwBpAGQAKABAAG8AYgBqAEkAZAApACAAPQAgAG8AYgBqAGUAYwB0AF8AaQBkAA=="
                )), data);

            if (table != null)
            {
                // Substring(1) removes the first character of each parameter name, and it throws
                // on an empty name.
                foreach (DataRow dr in table.Rows)
                {
                    //参数名
                    string paraName = dr[StringDecoder.Decode("bgBhAG0AZQA=")].ToString().Substring(1);
                    //类型
                    string paraType = dr[StringDecoder.Decode("dAB5AHAAZQA=")].ToString();
                    //输入输出方向
                    ParameterDirection direction = dr[StringDecoder.Decode("aQBzAF8AbwB1AHQAcAB1AHQA")].ToString() == StringDecoder.Decode("MQA=") ? ParameterDirection.InputOutput : ParameterDirection.Input;
                    //长度
                    int size = 0;
                    // TryParse leaves size at 0 when the length text does not parse as an integer.
                    if (dr[StringDecoder.Decode("bQBhAHgAXwBsAGUAbgBnAHQAaAA=")] != null)
                    {
                        int.TryParse(dr[StringDecoder.Decode("bQBhAHgAXwBsAGUAbgBnAHQAaAA=")].ToString(), out size);
                    }

                    SPParameter sp = new SPParameter(paraName, paraType, size, direction);
                    schema.ParameterList.Add(sp);
                }
            }

            return schema;
        }
    }
}
namespace Bee.Data
{
    /// <summary>
    /// Adds no overrides, so paging and schema reads behave the same as in the 2005 adapter.
    /// </summary>
    class SqlServer2008DbAdapter : SqlServer2005DbAdapter
    {
        public SqlServer2008DbAdapter(DbProviderFactory dbpf, string connectionString, string strategyKey) : base(dbpf, connectionString, strategyKey)
        {
        }
    }
}
namespace Bee.Data
{
    /// <summary>
    /// Builds an update command for one table from column values and an optional filter, using the
    /// session's schema and driver.
    /// </summary>
    class UpdateCommand : DbCommandPart
    {
        //更新的数据
        private BeeDataAdapter data;
        //筛选条件
        private SqlCriteria criteria;
        //更新的表名
        private string tableName;
        /// <summary>
        /// Criteria may be null; the update text then has no filter clause.
        /// </summary>
        public UpdateCommand(DbSession dbSession, string tableName, BeeDataAdapter data, SqlCriteria criteria) : base(dbSession, DbCommandType.Update)
        {
            ThrowExceptionUtil.ArgumentNotNullOrEmpty(tableName, "tableName");
            // Rejects null or empty data up front, because a command with no values to set cannot
            // be built.
            ThrowExceptionUtil.ArgumentConditionTrue(data != null && data.Count != 0, "data", "data should not bee null or empty.");

            this.tableName = tableName;
            this.data = data;
            this.criteria = criteria;
        }

        /// <summary>
        /// Order matters: columns are filtered first, the translator runs on what remains, and then
        /// the criteria parameters are added ahead of the set-clause parameters.
        /// </summary>
        protected override void BuildCommand()
        {
            BeeDataAdapter data = new BeeDataAdapter();
            // Keys are removed from this local adapter, not from this.data, so ToString still
            // reports what the caller supplied.
            data.Merge(this.data, true);
            TableSchema tSchema = this.dbSession.GetTableSchema(this.tableName);
            List<string> removedColumns = new List<string>();

            //从data中去除不存在的字段
            foreach (string key in data.Keys)
            {
                // Keys are collected in removedColumns instead of being removed right away, which
                // keeps data.Keys unchanged while the loop enumerates it.
                if (!tSchema.ContainsColumn(key))
                {
                    removedColumns.Add(key);
                }
            }

            //不更新自增字段
            if (tSchema.IdentityColumn != null)
            {
                // The identity column is excluded even when the caller supplied a value for it.
                removedColumns.Add(tSchema.IdentityColumn.ColumnName);
            }

            //移除'不可更新'字段
            foreach (string key in removedColumns)
            {
                // If every key is removed here, the translator receives an empty adapter.
                data.RemoveKey(key);
            }

            //生成CommandText
            InsertSqlTranslator translator = new InsertSqlTranslator(this.dbSession, data);
            string strCri = string.Empty;
            if (this.criteria != null)
            {
                // Owner is set before WhereClause and DbParameters are read, tying the criteria to
                // this session.
                this.criteria.Owner = this.dbSession;
                strCri = string.Format(StringDecoder.Decode("dwBoAGUAcgBlACAAewAwAH0A"), this.criteria.WhereClause);
                // The criteria parameters go onto the same command as the set-clause parameters,
                // so their names must not collide.
                this.dbCommand.Parameters.AddRange(this.criteria.DbParameters.ToArray());
            }

            // The table name is formatted by the driver, and strCri stays empty when there is no
            // criteria.
            this.dbCommand.CommandText = string.Format(StringDecoder.Decode("dQBwAGQAYQB0AGUAIAB7ADAAfQAgAA0ACgBzAGUAdAAgAHsAMQB9ACAADQAKAHsAMgB9AA=="), this.dbSession.DbDriver.FormatField(this.tableName), translator.SetClause, strCri);
            this.dbCommand.Parameters.AddRange(translator.DbParameters.ToArray());
        }

        public override string ToString()
        {
            return string.Format(StringDecoder.Decode("VQBwAGQAYQB0AGUAIAB7ADAAfQAsACAARABhAHQAYQAgAHsAMQB9ACwAIABjAHIAaQB0AGUAcgBpAGEAOgB7ADIAfQA="), this.tableName, this.data, this.criteria);
        }

        /// <summary>
        /// Builds a readable SQL string by replacing each prefixed parameter name with its value's
        /// text, so it can be shown but not run.
        /// </summary>
        protected override string ToSqlString()
        {
            string cmdText = this.dbCommand.CommandText;
            foreach (DbParameter param in this.dbCommand.Parameters)
            {
                // A null value is replaced with an empty string, and values are inserted with no
                // quoting.
                cmdText = cmdText.Replace(this.dbSession.DbDriver.ParameterPrefix + param.ParameterName, (param.Value == null) ? "" : param.Value.ToString());
            }
            return cmdText;
        }
    }
}
