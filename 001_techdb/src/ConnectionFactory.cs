/*
 * Builds SQLite or OLE DB connections, data adapters and commands, and hands them back as dynamic
 * values. An instance's GetConnection picks the provider from the connection string and stores
 * that choice and the string. The instance GetDataAdapter relies on that stored state, so
 * GetConnection must run first. The static overloads instead take the provider from a live
 * connection or a connection string through Utils.GetDatabaseType, or from a ConnectionType the
 * caller passes in for commands.
 */
using System;
using System.Data.SQLite;
using System.Data.OleDb;
using System.Linq;
using System.Data.Common;


namespace techdb
{
    public class ConnectionFactory
    {
        private object connection = null;

        public dynamic GetConnection(string connectionString)
        {

            // The check ignores case because of ToLower. Any other string, including an empty one,
            // is treated as OLE DB, and a null string throws here.
            if (connectionString.ToLower().Contains("olesqlite.sqlitesource"))
            {
                // Storing the type and string is what lets the instance GetDataAdapter build a
                // matching adapter. Each call overwrites both, so only the latest connection
                // counts.
                connectionType = ConnectionType.SQLiteType;
                this.connectionString = connectionString;
                connection = new SQLiteConnection(connectionString, parseViaFramework: true);
                return connection;
            }

            connectionType = ConnectionType.OleDBType;
            this.connectionString = connectionString;
            connection = new OleDbConnection(connectionString);
            return connection;
        }

        ConnectionType connectionType = ConnectionType.Undefined;

        private string connectionString = string.Empty;

        public ConnectionFactory()
        {

        }

        public dynamic GetDataAdapter(string query)
        {
            // connectionType starts as Undefined, so this returns null until GetConnection has
            // run. The adapter gets the stored string rather than the connection object.
            switch (connectionType)
            {
                case ConnectionType.SQLiteType:
                    return new SQLiteDataAdapter(query, connectionString);

                case ConnectionType.OleDBType:
                    return new OleDbDataAdapter(query, connectionString);

                default:
                    return null;
            }
        }

        internal static dynamic GetDataAdapter(ref dynamic _connection, string query)
        {

            var dbType = Utils.GetDatabaseType(ref _connection);
            // SQL Server and Access both map to OLE DB adapters, and any other detected type
            // yields null.
            switch (dbType)
            {
                case DatabaseType.SQLite:
                    return new SQLiteDataAdapter(query, _connection);

                case DatabaseType.SQLServer:
                case DatabaseType.MSAccess:
                    return new OleDbDataAdapter(query, _connection);

                default:
                    return null;
            }
        }

        internal static dynamic GetDataAdapter(string connectionString, string query)
        {

            var dbType = Utils.GetDatabaseType(connectionString);
            switch (dbType)
            {
                case DatabaseType.SQLite:
                    return new SQLiteDataAdapter(query, connectionString);

                case DatabaseType.SQLServer:
                case DatabaseType.MSAccess:
                    return new OleDbDataAdapter(query, connectionString);

                default:
                    return null;
            }
        }

        internal static dynamic GetDbCommand(ref dynamic connection,
            ref dynamic transaction, ConnectionType connectionType)
        {
            if (connectionType == ConnectionType.SQLiteType)
            {
                dynamic _command = new SQLiteCommand(connection);

                _command.Transaction = transaction;

                return _command;

            }
            else if (connectionType == ConnectionType.OleDBType)
            {
                // Unlike the SQLite branch, this command starts with no connection; only the
                // transaction is attached.
                dynamic _command = new OleDbCommand();

                _command.Transaction = transaction;

                return _command;
            }

            return null;
        }

        internal static dynamic GetDbCommand(ref dynamic connection,
            ref dynamic transaction, ConnectionType connectionType,
            string query)
        {
            if (connectionType == ConnectionType.SQLiteType)
            {
                // The casts choose the concrete constructor overload. A connection from the other
                // provider throws InvalidCastException, and an Undefined type falls through to
                // null.
                dynamic _command = new SQLiteCommand(query, (SQLiteConnection)connection);

                _command.Transaction = transaction;

                return _command;

            }
            else if (connectionType == ConnectionType.OleDBType)
            {
                dynamic _command = new OleDbCommand(query, (OleDbConnection)connection);

                _command.Transaction = transaction;

                return _command;
            }

            return null;
        }
    }

}
