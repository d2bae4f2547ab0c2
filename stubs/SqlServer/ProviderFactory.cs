// Stand-in for SQL Server's ADO.NET provider (System.Data.SqlClient) under System.Web's
// SqlMembershipProvider, SqlRoleProvider and SqlProfileProvider: it hands Npgsql's objects on, so that
// their stored procedure calls reach the PostgreSQL functions of schema.sql. Registered under
// <system.data><DbProviderFactories> with the invariant name "SqlServerStandIn".
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Npgsql;

namespace SqlServerStandIn
{
    public sealed class ProviderFactory : DbProviderFactory
    {
        public static readonly ProviderFactory Instance = new ProviderFactory();

        public override DbConnection CreateConnection() { return NpgsqlFactory.Instance.CreateConnection(); }

        public override DbCommand CreateCommand() { return new Command(new NpgsqlCommand()); }

        public override DbParameter CreateParameter() { return NpgsqlFactory.Instance.CreateParameter(); }
    }

    /// <summary>
    /// Npgsql never fills a return value parameter and refuses a null value: before it runs, a
    /// return value parameter becomes an output one (filled from the column of its name), a null
    /// value DBNull and an enum value its number.
    /// </summary>
    public sealed class Command : DbCommand
    {
        private readonly NpgsqlCommand _inner;

        internal Command(NpgsqlCommand inner) { _inner = inner; }

        public override string CommandText { get { return _inner.CommandText; } set { _inner.CommandText = value; } }
        public override int CommandTimeout { get { return _inner.CommandTimeout; } set { _inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return _inner.CommandType; } set { _inner.CommandType = value; } }
        public override UpdateRowSource UpdatedRowSource { get { return _inner.UpdatedRowSource; } set { _inner.UpdatedRowSource = value; } }
        protected override DbConnection DbConnection { get { return _inner.Connection; } set { _inner.Connection = (NpgsqlConnection)value; } }
        protected override DbParameterCollection DbParameterCollection { get { return _inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return _inner.Transaction; } set { _inner.Transaction = (NpgsqlTransaction)value; } }
        public override bool DesignTimeVisible { get { return _inner.DesignTimeVisible; } set { _inner.DesignTimeVisible = value; } }

        public override void Cancel() { _inner.Cancel(); }
        public override void Prepare() { _inner.Prepare(); }
        protected override DbParameter CreateDbParameter() { return _inner.CreateParameter(); }

        /// <summary>
        /// A procedure that ends with a second result set holding the count of all matches is a
        /// function with one more column, "TotalRecords": its rows come first, then that count.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            Adapt();
            DbDataReader reader = _inner.ExecuteReader(behavior);
            if (!Enumerable.Range(0, reader.FieldCount).Any(i => reader.GetName(i) == "TotalRecords"))
                return reader;

            DataTable rows = new DataTable();
            rows.Load(reader);
            DataTable total = new DataTable();
            total.Columns.Add("TotalRecords", typeof(int));
            total.Rows.Add(rows.Rows.Count == 0 ? 0 : rows.Rows[0]["TotalRecords"]);
            rows.Columns.Remove("TotalRecords");
            return new DataTableReader(new[] { rows, total });
        }
        public override int ExecuteNonQuery() { Adapt(); return _inner.ExecuteNonQuery(); }
        public override object ExecuteScalar() { Adapt(); return _inner.ExecuteScalar(); }

        private void Adapt()
        {
            foreach (NpgsqlParameter parameter in _inner.Parameters)
            {
                if (parameter.Direction == ParameterDirection.ReturnValue)
                    parameter.Direction = ParameterDirection.Output;
                if (parameter.Direction == ParameterDirection.Output)
                    continue;
                if (parameter.Value == null)
                    parameter.Value = DBNull.Value;
                else if (parameter.Value is Enum)
                    parameter.Value = Convert.ToInt32(parameter.Value);
            }
        }
    }
}
