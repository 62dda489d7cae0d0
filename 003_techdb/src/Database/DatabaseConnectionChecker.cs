using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;

namespace techdb.Database
{
    public static class DatabaseConnectionChecker
    {
        /// <summary>
        /// The driver that the last check opened; it stays open until DisposeDatabaseConnection
        /// or the next check.
        /// </summary>
        public static object currentDBDriver = null;

        /// <summary>
        /// SQLite strings get a SQLiteDB driver and every other string, as in ConnectionFactory,
        /// the OLE DB driver SQLServer.
        /// </summary>
        public static Status CheckConnection(string connectionString)
        {
            try
            {
                (currentDBDriver as IDisposable)?.Dispose();
                currentDBDriver = null;

                if (Utils.GetDatabaseType(connectionString) == DatabaseType.SQLite)
                {
                    currentDBDriver = new SQLiteDB(connectionString);
                }
                else
                {
                    currentDBDriver = new SQLServer(connectionString);
                }
                return new Status(StatusCode.SUCCESS, "Valid Connection");
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error (CheckConnection): " + exception.Message);
                return new Status(StatusCode.FAILED, exception.Message);
            }
        }

        /// <summary>
        /// The names of the server's databases as a JSON list, or the error.
        /// </summary>
        public static RunQueryStruct GetSQLDatabaseNames(string server, string user, string password)
        {
            RunQueryStruct result = new RunQueryStruct();
            List<string> records = new List<string>();
            dynamic connection = null;
            try
            {
                using (connection = new ConnectionFactory().GetConnection(SQLServer.GetConnectionString(server, user, password, "master")))
                {
                    connection.Open();
                    using (var adapter = ConnectionFactory.GetDataAdapter(ref connection, @"SELECT * FROM sys.databases"))
                    {
                        DataTable table = new DataTable();
                        adapter.Fill(table);
                        // Column 0 of sys.databases is the database name.
                        foreach (DataRow row in table.Rows)
                        {
                            records.Add(row[0].ToString());
                        }
                    }
                }
                result.result = JsonConvert.SerializeObject(records);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error (GetSQLDatabaseNames): " + exception.Message);
                result.error = exception.Message;
            }
            return result;
        }

        /// <summary>
        /// The database's version stamp (dbVersion), the program's (appVersion) and DatabaseMigration's
        /// verdict on them (status). When the stamp cannot be read, status is FAILED and message
        /// holds the error.
        /// </summary>
        public static Dictionary<string, string> IsValidDBVersionToImport(string connectionString)
        {
            Dictionary<string, string> output = new Dictionary<string, string>();
            output.Add("dbVersion", "none");
            output.Add("appVersion", Constants.CW_TECHDB_VERSION);
            dynamic connection = null;
            try
            {
                using (connection = new ConnectionFactory().GetConnection(connectionString))
                {
                    connection.Open();
                    using (var adapter = ConnectionFactory.GetDataAdapter(ref connection, @"SELECT [Version] FROM TechDBVerInfoTable"))
                    {
                        DataTable table = new DataTable();
                        adapter.Fill(table);
                        output["dbVersion"] = table.Rows[0].ItemArray[0].ToString();
                    }
                }
                Console.WriteLine("Tech DB Version : " + output["dbVersion"]);
                output.Add("status", DatabaseMigration.CompareVersion(output["dbVersion"], Constants.CW_TECHDB_VERSION).ToString());
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error (IsValidDBVersionToImport): " + exception.Message);
                output["status"] = StatusCode.FAILED.ToString();
                output["message"] = exception.Message;
            }
            return output;
        }
    }
}
