using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Dynamic;
using System.IO;
using System.Threading.Tasks;
using techdb;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A folder with a TechDB database made from TechDB.sql, linked as the default in the
    /// database.config beside techdb.dll; the config and Startup's static state are put back on
    /// Dispose.
    /// </summary>
    public sealed class TechDbEnvironment : IDisposable
    {
        public static readonly string DllFolder = Path.GetDirectoryName(typeof(Startup).Assembly.Location);
        private static readonly string ConfigPath = Path.Combine(DllFolder, "database.config");

        public readonly string Folder;
        public readonly string DbPath;
        private readonly string savedConfig;

        public TechDbEnvironment()
        {
            Folder = Path.Combine(Path.GetTempPath(), "techdb-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            savedConfig = File.ReadAllText(ConfigPath);
            DbPath = MakeDatabase("TechDB.db");
            WriteConfig(DbPath);
        }

        public string MakeDatabase(string name, string version = "2025/0701")
        {
            string path = Path.Combine(Folder, name);
            Execute(path, File.ReadAllText(Path.Combine(DllFolder, "TechDB.sql")));
            Execute(path, "UPDATE TechDBVerInfoTable SET [Version] = '" + version + "'");
            return path;
        }

        public static void Execute(string dbPath, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + dbPath))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }

        public static object Scalar(string dbPath, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + dbPath))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                    return command.ExecuteScalar();
            }
        }

        public static string Config => File.ReadAllText(ConfigPath);

        public void WriteConfig(string dbPath)
        {
            WriteConfigText("<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><applicationSettings>" +
                "<setting name=\"ConnectionString\"><value>" + Utils.GetSQLiteConnectionString(dbPath) + "</value></setting>" +
                "<setting databaseType=\"sqlite\" Default=\"True\"><filePath>" + dbPath + "</filePath><description>Test</description></setting>" +
                "</applicationSettings></configuration>");
        }

        public void WriteConfigText(string xml)
        {
            File.WriteAllText(ConfigPath, xml);
            ResetStartup();
        }

        private static void ResetStartup()
        {
            Startup.cachedConnectionString = string.Empty;
            Startup._connection?.Dispose();
            Startup._connection = null;
            Startup.isInAnotherProcess = false;
        }

        /// <summary>The host hands JS objects over as ExpandoObject.</summary>
        public static ExpandoObject Args(object values)
        {
            IDictionary<string, object> args = new ExpandoObject();
            foreach (var property in values.GetType().GetProperties())
                args[property.Name] = property.GetValue(values);
            return (ExpandoObject)args;
        }

        public static T Call<T>(Task<object> call)
        {
            return (T)call.GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            File.WriteAllText(ConfigPath, savedConfig);
            ResetStartup();
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
