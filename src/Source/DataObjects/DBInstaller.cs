/*
 * Builds SQL Server connection strings from a host and an optional instance. Over the master
 * connection, InstallCleanDB recreates the module database, adds a Windows login if one is
 * missing, then adds a user and a SchemaVersion table holding one row, and finally writes an event
 * log entry. DropDB drops the database from master. Each statement runs through Execute as its own
 * command on the already open connection.
 */
using System.Data.SqlClient;
using System.Diagnostics;

namespace DataObjects
{
    /// <summary>
    /// Creates and drops the service's SQL Server database.
    /// </summary>
    public static class DBInstaller
    {
        /// <summary>
        /// Builds the Windows authentication connection strings to the master database and to the module database.
        /// </summary>
        public static void BuildConnectionString(string hostName, string dbName, string instanceName, out string masterConnection, out string moduleConnection)
        {
            // Host "HOST" with instance "INST" gives "HOST\INST"; a null or empty instance gives
            // just "HOST".
            var dataSource = string.IsNullOrEmpty(instanceName) ? hostName : $"{hostName}\\{instanceName}";
            masterConnection = $"Data Source={dataSource};Initial Catalog=master;Integrated Security=True";
            moduleConnection = $"Data Source={dataSource};Initial Catalog={dbName};Integrated Security=True";
        }

        /// <summary>
        /// Creates the database afresh, with a login and a user for the account and the schema version.
        /// </summary>
        public static void InstallCleanDB(string hostName, string userAccountName, string dbName, string instanceName, string eventLogSourceName, int schemaVersion, string owner, out string serverMachineName)
        {
            // Only the master string is used, because the module database may not exist yet.
            BuildConnectionString(hostName, dbName, instanceName, out var masterConnection, out _);
            using (var connection = new SqlConnection(masterConnection))
            {
                connection.Open();
                serverMachineName = (string) new SqlCommand("SELECT CAST(SERVERPROPERTY('MachineName') AS nvarchar(128))", connection).ExecuteScalar();
                // An existing database with this name is dropped first, so its data is lost and
                // the install starts empty.
                Execute(connection, $"IF DB_ID(N'{dbName}') IS NOT NULL DROP DATABASE [{dbName}]");
                Execute(connection, $"CREATE DATABASE [{dbName}]");
                // Logins are server-level, so this runs while still on master. The check lets
                // repeated installs reuse an existing login.
                Execute(connection, $"IF SUSER_ID(N'{userAccountName}') IS NULL CREATE LOGIN [{userAccountName}] FROM WINDOWS");
                // Moves to the new database so that the user and the table are created inside it.
                connection.ChangeDatabase(dbName);
                Execute(connection, $"CREATE USER [{userAccountName}] FOR LOGIN [{userAccountName}] WITH DEFAULT_SCHEMA = [{owner}]");
                Execute(connection, $"CREATE TABLE [{owner}].[SchemaVersion] ([Version] int NOT NULL)");
                Execute(connection, $"INSERT INTO [{owner}].[SchemaVersion] ([Version]) VALUES ({schemaVersion})");
            }
            // Reached only if every statement above succeeded; any exception skips the event
            // entry.
            EventLog.WriteEntry(eventLogSourceName, $"Database {dbName} created on {serverMachineName}", EventLogEntryType.Information);
        }

        /// <summary>
        /// Drops the database.
        /// </summary>
        public static void DropDB(string dbName, string connectionString)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // SQL Server cannot drop a database that the connection is using, and
                // connectionString may point at it.
                connection.ChangeDatabase("master");
                Execute(connection, $"DROP DATABASE [{dbName}]");
            }
        }

        /// <summary>
        /// Disposes each command once it has run.
        /// </summary>
        private static void Execute(SqlConnection connection, string sql)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
