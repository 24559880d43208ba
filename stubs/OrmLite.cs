// Replacement for ServiceStack.OrmLite and its Alias attribute (the package is not served for .NET 10):
// only the members that the services call, over Dapper on the open SQLite connection. Predicates are
// compiled and applied in memory to the rows read; the rows and counts are the real ones.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Dapper;
using InovarDal.IdentOrmModel;
using ServiceStack.DataAnnotations;

namespace ServiceStack.DataAnnotations
{
    /// <summary>Table name of an entity class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AliasAttribute : Attribute
    {
        /// <summary>
        /// Only classes take Alias here; ServiceStack's Alias can also rename a property's column,
        /// which these helpers would ignore, since they use property names as column names.
        /// </summary>
        public string Name { get; }

        public AliasAttribute(string name)
        {
            Name = name;
        }
    }
}

namespace ServiceStack.OrmLite
{
    public static class Sql
    {
        public static bool In<T>(T value, IEnumerable<T> list)
        {
            return list.Contains(value);
        }
    }

    public static class OrmLiteConnectionExtensions
    {
        // Microsoft.Data.Sqlite wants the open transaction on every command of its connection.
        private static readonly ConditionalWeakTable<IDbConnection, IDbTransaction> Transactions = new ConditionalWeakTable<IDbConnection, IDbTransaction>();

        internal static string Table(Type type)
        {
            return type.GetCustomAttribute<AliasAttribute>()?.Name ?? type.Name;
        }

        /// <summary>(alias, column) pairs of x => x.A or x => new { x.A, B = x.C }.</summary>
        internal static List<KeyValuePair<string, string>> Columns(LambdaExpression fields)
        {
            Expression body = fields.Body is UnaryExpression convert ? convert.Operand : fields.Body;
            if (body is NewExpression anonymous)
            {
                return anonymous.Members.Select((m, i) => new KeyValuePair<string, string>(m.Name,
                    ((MemberExpression)(anonymous.Arguments[i] is UnaryExpression u ? u.Operand : anonymous.Arguments[i])).Member.Name)).ToList();
            }
            string name = ((MemberExpression)body).Member.Name;
            return new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(name, name) };
        }

        private static IDbTransaction Transaction(IDbConnection db)
        {
            return Transactions.TryGetValue(db, out IDbTransaction transaction) && transaction.Connection != null ? transaction : null;
        }

        public static IDbTransaction OpenTransaction(this IDbConnection db)
        {
            IDbTransaction transaction = db.BeginTransaction();
            Transactions.AddOrUpdate(db, transaction);
            return transaction;
        }

        public static List<T> SqlList<T>(this IDbConnection db, string sql, object param = null)
        {
            if (param is IDictionary<string, object> values)
            {
                param = new DynamicParameters(values);
            }
            return db.Query<T>(sql, param, Transaction(db)).AsList();
        }

        public static List<T> Select<T>(this IDbConnection db)
        {
            return db.SqlList<T>("SELECT * FROM " + Table(typeof(T)));
        }

        public static List<T> Select<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            // The predicate runs on objects after every row is read, so a member call on a null
            // column (such as x.Nome.StartsWith) throws here, where OrmLite sends it as SQL and
            // the row just does not match.
            return db.Select<T>().Where(predicate.Compile()).ToList();
        }

        public static List<T> SelectParam<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            return db.Select(predicate);
        }

        public static T GetById<T>(this IDbConnection db, int id)
        {
            return db.SqlList<T>("SELECT * FROM " + Table(typeof(T)) + " WHERE Id = @id", new { id }).FirstOrDefault();
        }

        public static T GetByIdParam<T>(this IDbConnection db, int id)
        {
            return db.GetById<T>(id);
        }

        public static int Count<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            return db.Select(predicate).Count;
        }

        public static TKey GetScalar<T, TKey>(this IDbConnection db, Expression<Func<T, TKey>> field)
        {
            return db.ExecuteScalar<TKey>("SELECT " + Columns(field)[0].Value + " FROM " + Table(typeof(T)) + " LIMIT 1", null, Transaction(db));
        }

        public static int DeleteById<T>(this IDbConnection db, int id)
        {
            return db.DeleteByIds<T>(new[] { id });
        }

        public static int DeleteByIds<T>(this IDbConnection db, IEnumerable<int> ids)
        {
            return db.Execute("DELETE FROM " + Table(typeof(T)) + " WHERE Id IN @ids", new { ids }, Transaction(db));
        }

        public static int Delete<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) where T : EntidadeAuditada
        {
            return db.DeleteByIds<T>(db.Select(predicate).Select(x => x.Id).ToList());
        }

        /// <summary>Writes the listed columns of obj on the rows that match the predicate.</summary>
        public static int UpdateOnly<T>(this IDbConnection db, T obj, Expression<Func<T, object>> fields, Expression<Func<T, bool>> where) where T : EntidadeAuditada
        {
            var param = new DynamicParameters();
            var sets = new List<string>();
            foreach (string column in Columns(fields).Select(x => x.Value))
            {
                sets.Add(column + " = @" + column);
                param.Add(column, typeof(T).GetProperty(column).GetValue(obj));
            }
            param.Add("ids", db.Select(where).Select(x => x.Id).ToList());
            return db.Execute("UPDATE " + Table(typeof(T)) + " SET " + string.Join(", ", sets) + " WHERE Id IN @ids", param, Transaction(db));
        }

        public static void InsertAll<T>(this IDbConnection db, IEnumerable<T> rows)
        {
            foreach (T row in rows)
            {
                Insert(db, row);
            }
        }

        private static List<string> WrittenColumns(Type type)
        {
            return type.GetProperties().Where(p => p.CanWrite && p.Name != "Id").Select(p => p.Name).ToList();
        }

        /// <summary>Inserts every column but Id and returns the new row's Id.</summary>
        internal static int Insert(IDbConnection db, object row)
        {
            List<string> columns = WrittenColumns(row.GetType());
            return db.ExecuteScalar<int>("INSERT INTO " + Table(row.GetType()) + " (" + string.Join(", ", columns) + ") VALUES (@"
                + string.Join(", @", columns) + "); SELECT last_insert_rowid();", row, Transaction(db));
        }

        /// <summary>Writes every column but Id on the row with the object's Id.</summary>
        internal static void Update(IDbConnection db, object row)
        {
            db.Execute("UPDATE " + Table(row.GetType()) + " SET " + string.Join(", ", WrittenColumns(row.GetType()).Select(c => c + " = @" + c))
                + " WHERE Id = @Id", row, Transaction(db));
        }

        public static SqlExpressionVisitor<T> CreateExpression<T>(this IDbConnection db)
        {
            return new SqlExpressionVisitor<T>();
        }
    }

    public class SqlExpressionVisitor<T>
    {
        private string select = "SELECT *";

        public SqlExpressionVisitor<T> SelectDistinct(Expression<Func<T, object>> fields)
        {
            select = "SELECT DISTINCT " + string.Join(", ", OrmLiteConnectionExtensions.Columns(fields).Select(x => x.Value));
            return this;
        }

        public string ToSelectStatement()
        {
            return select + " FROM " + OrmLiteConnectionExtensions.Table(typeof(T));
        }
    }

    /// <summary>
    /// SELECT ... FROM the base table with its joins; each join adds whichever of its two tables is not
    /// yet in the query, and columns are written table.column so that a WHERE can be appended.
    /// </summary>
    public class JoinSqlBuilder<TNew, TBase>
    {
        private readonly List<string> tables = new List<string> { OrmLiteConnectionExtensions.Table(typeof(TBase)) };
        private readonly StringBuilder joins = new StringBuilder();
        private readonly List<string> columns = new List<string>();

        public JoinSqlBuilder<TNew, TBase> Join<TSource, TDestination>(Expression<Func<TSource, object>> source, Expression<Func<TDestination, object>> destination)
        {
            return AddJoin("INNER JOIN", source, destination);
        }

        public JoinSqlBuilder<TNew, TBase> LeftJoin<TSource, TDestination>(Expression<Func<TSource, object>> source, Expression<Func<TDestination, object>> destination)
        {
            return AddJoin("LEFT JOIN", source, destination);
        }

        private JoinSqlBuilder<TNew, TBase> AddJoin<TSource, TDestination>(string kind, Expression<Func<TSource, object>> source, Expression<Func<TDestination, object>> destination)
        {
            string sourceTable = OrmLiteConnectionExtensions.Table(typeof(TSource));
            string destinationTable = OrmLiteConnectionExtensions.Table(typeof(TDestination));
            string joined = tables.Contains(destinationTable) ? sourceTable : destinationTable;
            tables.Add(joined);
            joins.Append(" " + kind + " " + joined + " ON " + sourceTable + "." + OrmLiteConnectionExtensions.Columns(source)[0].Value
                + " = " + destinationTable + "." + OrmLiteConnectionExtensions.Columns(destination)[0].Value);
            return this;
        }

        public JoinSqlBuilder<TNew, TBase> SelectAll<T>()
        {
            columns.Add(OrmLiteConnectionExtensions.Table(typeof(T)) + ".*");
            return this;
        }

        public JoinSqlBuilder<TNew, TBase> Select<T>(Expression<Func<T, object>> fields)
        {
            string table = OrmLiteConnectionExtensions.Table(typeof(T));
            columns.AddRange(OrmLiteConnectionExtensions.Columns(fields).Select(x => table + "." + x.Value + " AS " + x.Key));
            return this;
        }

        public string ToSql()
        {
            return "SELECT " + string.Join(", ", columns) + " FROM " + tables[0] + joins;
        }
    }
}
