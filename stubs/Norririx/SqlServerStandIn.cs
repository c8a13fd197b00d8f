/*
 * Plain stand-in for SQL Server itself (RESTORE, CREATE ASSEMBLY, the CLR), which can't be had here
 * and is not rebuilt. DatabaseProvider hands it the connections that ask for Integrated Security (the
 * Windows login the updater's RestoreDatabase, CopySettings and DropDatabase use). It opens without
 * a server and runs nothing: each batch it is given is appended, as given and followed by a GO line,
 * to SqlServerStandIn.log in the program's folder. Nothing is restored, copied or dropped.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;

namespace Norririx.Framework.Data
{
    public class SqlServerStandInConnection : DbConnection
    {
        public const string LogFileName = "SqlServerStandIn.log";
        private ConnectionState state = ConnectionState.Closed;

        public SqlServerStandInConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        public override string Database { get { return string.Empty; } }
        public override string DataSource { get { return string.Empty; } }
        public override string ServerVersion { get { return string.Empty; } }
        public override ConnectionState State { get { return state; } }

        public override void Open()
        {
            state = ConnectionState.Open;
        }

        public override void Close()
        {
            state = ConnectionState.Closed;
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlServerStandInCommand();
        }

        public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException(); }
    }

    public class SqlServerStandInCommand : DbCommand
    {
        public override string CommandText { get; set; }

        public override int ExecuteNonQuery()
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SqlServerStandInConnection.LogFileName), CommandText + "\r\nGO\r\n");
            return 0;
        }

        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { throw new NotSupportedException(); } }
        public override void Cancel() { throw new NotSupportedException(); }
        public override object ExecuteScalar() { throw new NotSupportedException(); }
        public override void Prepare() { throw new NotSupportedException(); }
        protected override DbParameter CreateDbParameter() { throw new NotSupportedException(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { throw new NotSupportedException(); }
    }
}
