using System;
using System.Collections.Generic;

namespace techdb.Database
{
    /// <summary>
    /// The driver of the OLE DB connection strings.
    /// </summary>
    public class SQLServer : DatabaseDriver
    {
        public SQLServer(string connectionString)
        {
            OpenConnection(connectionString);
        }

        public void DisposeSQLConnection()
        {
            Dispose();
        }

        /// <summary>
        /// The connection string of the server's database for a SQL Server login.
        /// </summary>
        internal static string GetConnectionString(string server, string user, string password, string databaseName)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            settings.Add("serverID", server);
            settings.Add("databaseName", databaseName);
            settings.Add("authenticationMode", "sql");
            settings.Add("userId", user);
            settings.Add("password", password);
            return Utils.GetSQLServerConnectionString(settings);
        }

        /// <summary>
        /// Opens master on the server with the login; "message" is "Valid Connection" or the
        /// error.
        /// </summary>
        public static Dictionary<string, string> ValidateSQLConnection(string server, string user, string password)
        {
            Dictionary<string, string> output = new Dictionary<string, string>();
            try
            {
                using (SQLServer driver = new SQLServer(GetConnectionString(server, user, password, "master")))
                {
                    output.Add("message", "Valid Connection");
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error (ValidateSQLConnection): " + exception.Message);
                output["message"] = exception.Message;
            }
            return output;
        }
    }
}
