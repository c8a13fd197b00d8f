/*
 * Stand-in for the installed product's Norririx.Framework.Data.DatabaseProvider, which can't be had
 * here: only the members the updater calls. A connection string may name its client in a Provider
 * part ("Provider=MySqlConnector;Data Source=..."); without one it is SQL Server. Connections are
 * real ones, handed on to System.Data.SqlClient or to MySqlConnector (MariaDB), but for those that ask
 * for Integrated Security, which go to the SQL Server stand-in (SqlServerStandIn.cs).
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using MySqlConnector;

namespace Norririx.Framework.Data
{
    public class DatabaseProvider
    {
        public const string SqlClient = "SqlClient";
        public const string MySqlClient = "MySqlConnector";
        private const string ProviderKey = "Provider";
        private const string IntegratedSecurityKey = "Integrated Security";

        private string clientType;
        private string connectionString;

        public static string GetClientType(string connectionString)
        {
            DbConnectionStringBuilder sb = new DbConnectionStringBuilder();
            sb.ConnectionString = connectionString;
            object provider;
            return sb.TryGetValue(ProviderKey, out provider) ? provider.ToString() : SqlClient;
        }

        public static string RemoveProvider(string connectionString)
        {
            DbConnectionStringBuilder sb = new DbConnectionStringBuilder();
            sb.ConnectionString = connectionString;
            sb.Remove(ProviderKey);
            return sb.ConnectionString;
        }

        public void Initialize(string clientType, string connectionString)
        {
            this.clientType = clientType;
            this.connectionString = connectionString;
        }

        public IDbConnection GetNewConnection()
        {
            IDbConnection cn;
            DbConnectionStringBuilder sb = new DbConnectionStringBuilder();
            sb.ConnectionString = connectionString;
            if (sb.ContainsKey(IntegratedSecurityKey))
            {
                cn = new SqlServerStandInConnection(connectionString);
            }
            else if (string.Equals(clientType, MySqlClient, StringComparison.OrdinalIgnoreCase))
            {
                cn = new MySqlConnection(connectionString);
            }
            else if (string.Equals(clientType, SqlClient, StringComparison.OrdinalIgnoreCase))
            {
                cn = new SqlConnection(connectionString);
            }
            else
            {
                throw new NotSupportedException("Unknown database client type: " + clientType);
            }
            cn.Open();
            return cn;
        }

        public IDbCommand CreateCommand(string text, IDbConnection connection)
        {
            IDbCommand cmd = connection.CreateCommand();
            cmd.CommandText = text;
            return cmd;
        }
    }
}
