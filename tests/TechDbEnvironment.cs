/*
 * Shared fixtures for the tests. TechDbEnvironment makes a temporary folder with a SQLite database
 * built from TechDB.sql and points database.config beside techdb.dll at it. Whenever the config is
 * written, it clears Startup's cached connection state; Dispose puts back the saved config text
 * and removes the folder. Execute and Scalar open a fresh connection on each call, Args turns an
 * anonymous object into the ExpandoObject the host passes, and Call blocks on a returned task.
 * SavedRegistryKey snapshots one current-user key and restores it. The config file, the registry
 * and Startup's statics are process-wide, so the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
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
        /// <summary>
        /// The folder of the assembly holding Startup, where database.config, TechDB.sql and the
        /// samples folder are looked up.
        /// </summary>
        public static readonly string DllFolder = Path.GetDirectoryName(typeof(Startup).Assembly.Location);
        private static readonly string ConfigPath = Path.Combine(DllFolder, "database.config");

        public readonly string Folder;
        public readonly string DbPath;
        private readonly string savedConfig;

        public TechDbEnvironment()
        {
            // A new GUID folder per instance keeps each test's files apart.
            Folder = Path.Combine(Path.GetTempPath(), "techdb-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // The config text is saved before any write, so Dispose can restore it.
            savedConfig = File.ReadAllText(ConfigPath);
            // The database is built first, so the config points at a file that already exists.
            DbPath = MakeDatabase("TechDB.db");
            WriteConfig(DbPath);
        }

        /// <summary>
        /// The default stamp is the one the configured database carries; the import tests name
        /// older or newer stamps against it.
        /// </summary>
        public string MakeDatabase(string name, string version = "2025/0701")
        {
            string path = Path.Combine(Folder, name);
            // Runs the whole schema script on the new file, then sets the stamp on every row of
            // TechDBVerInfoTable.
            Execute(path, File.ReadAllText(Path.Combine(DllFolder, "TechDB.sql")));
            Execute(path, "UPDATE TechDBVerInfoTable SET [Version] = '" + version + "'");
            return path;
        }

        public static void Execute(string dbPath, string sql)
        {
            // Opening a path that does not exist creates an empty database file, which is how
            // MakeDatabase makes its files.
            using (var connection = new SQLiteConnection("Data Source=" + dbPath))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// ExecuteScalar gives the first column of the first row: DBNull.Value for a NULL and null
        /// when there is no row.
        /// </summary>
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
            // Writes a ConnectionString setting and one sqlite entry marked as the default, both
            // for dbPath.
            WriteConfigText("<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><applicationSettings>" +
                "<setting name=\"ConnectionString\"><value>" + Utils.GetSQLiteConnectionString(dbPath) + "</value></setting>" +
                "<setting databaseType=\"sqlite\" Default=\"True\"><filePath>" + dbPath + "</filePath><description>Test</description></setting>" +
                "</applicationSettings></configuration>");
        }

        public void WriteConfigText(string xml)
        {
            File.WriteAllText(ConfigPath, xml);
            // Clears Startup's cache after every write so the next call uses the new config.
            ResetStartup();
        }

        private static void ResetStartup()
        {
            // Empties the cached connection string, disposes and drops the shared connection, and
            // clears the out-of-process flag that one test sets.
            Startup.cachedConnectionString = string.Empty;
            Startup._connection?.Dispose();
            Startup._connection = null;
            Startup.isInAnotherProcess = false;
        }

        /// <summary>The host hands JS objects over as ExpandoObject.</summary>
        public static ExpandoObject Args(object values)
        {
            // Copies each public property by name, null values included.
            IDictionary<string, object> args = new ExpandoObject();
            foreach (var property in values.GetType().GetProperties())
                args[property.Name] = property.GetValue(values);
            return (ExpandoObject)args;
        }

        public static T Call<T>(Task<object> call)
        {
            // Blocks until the task finishes; GetResult rethrows the task's own exception rather
            // than an AggregateException. The cast throws if the result is of another type.
            return (T)call.GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            // Restores the config before resetting, so Startup starts again from the original
            // settings.
            File.WriteAllText(ConfigPath, savedConfig);
            ResetStartup();
            // Releases pooled SQLite handles so the files can be deleted. If deletion still fails,
            // the IOException is ignored and the folder stays.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>An HKCU key as it was before the test: Dispose removes what the test made and puts its old values back.</summary>
    internal sealed class SavedRegistryKey : IDisposable
    {
        /// <summary>
        /// Key path under HKEY_CURRENT_USER.
        /// </summary>
        private readonly string path;
        /// <summary>
        /// The shortest prefix of the path that did not exist at construction, or null if the whole
        /// path existed.
        /// </summary>
        private readonly string outermostMissing;
        /// <summary>
        /// The value names and data of the key at construction, or null if the key was absent.
        /// </summary>
        private readonly Dictionary<string, object> values;

        public SavedRegistryKey(string path)
        {
            this.path = path;
            using (var key = Registry.CurrentUser.OpenSubKey(path))
                values = key?.GetValueNames().ToDictionary(n => n, n => key.GetValue(n));
            string[] parts = path.Split('\\');
            // Walks the prefixes from the shortest and stops at the first missing one. For A\B\C
            // where only A exists, it records A\B, so Dispose removes B and everything under it.
            for (int i = 1; i <= parts.Length && outermostMissing == null; i++)
                using (var key = Registry.CurrentUser.OpenSubKey(string.Join("\\", parts, 0, i)))
                    if (key == null) outermostMissing = string.Join("\\", parts, 0, i);
        }

        public void Set(string name, string value)
        {
            // CreateSubKey makes the key and any missing parents before the value is set.
            using (var key = Registry.CurrentUser.CreateSubKey(path))
                key.SetValue(name, value);
        }

        public string Get(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(path))
                return (string)key?.GetValue(name);
        }

        /// <summary>
        /// Deletes the key and its subkeys; the false argument means a missing key is not an error.
        /// </summary>
        public void Remove() => Registry.CurrentUser.DeleteSubKeyTree(path, false);

        public void Dispose()
        {
            // Deletes the branch the test created, or the key itself if it existed. It then
            // recreates the key only when it had values to put back.
            Registry.CurrentUser.DeleteSubKeyTree(outermostMissing ?? path, false);
            if (values != null)
                using (var key = Registry.CurrentUser.CreateSubKey(path))
                    foreach (var value in values)
                        key.SetValue(value.Key, value.Value);
        }
    }
}
