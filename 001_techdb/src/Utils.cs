/*
 * Builds OLE DB connection strings for SQLite, Access and SQL Server, and sorts a connection or
 * its string back into a DatabaseType that callers use to pick an SQL dialect. SQL Server
 * passwords go through UnprotectSecret, the reverse of ProtectSecret's per-user DPAPI Base64 form.
 * It also reads a registry flag for the 64-bit material library and compares table fields by
 * column name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace techdb
{
    public static class Utils
    {
        /// <summary>
        /// GetDatabaseType finds SQLite strings through this constant but matches the Access and
        /// SQL Server providers by its own literal text, so a provider changed here must still
        /// contain that text.
        /// </summary>
        private const string SQLITE_PROVIDER = "OleSQLite.SQLiteSource";
        private const string ACCESS_PROVIDER = "Microsoft.ACE.OLEDB.12.0";
        private const string SQLSERVER_PROVIDER = "MSOLEDBSQL";
        private const string MATLIB_X64_VALUE = "MatlibX64";

        public static string GetSQLiteConnectionString(string filePath)
        {
            return "Provider=" + SQLITE_PROVIDER + ";Data Source=" + filePath;
        }

        public static string GetMSAccessConnectionString(string filePath)
        {
            return "Provider=" + ACCESS_PROVIDER + ";Data Source=" + filePath;
        }

        /// <summary>
        /// Takes the keys serverID, databaseName, authenticationMode, userId and password from a
        /// string dictionary or from the host's ExpandoObject.
        /// </summary>
        public static string GetSQLServerConnectionString(object args)
        {
            var values = new Dictionary<string, string>();
            // Any other argument type, null included, leaves the dictionary empty, so every key
            // reads as empty.
            if (args is IDictionary<string, string> strings)
            {
                foreach (var item in strings) values[item.Key] = item.Value;
            }
            else if (args is IDictionary<string, object> objects)
            {
                foreach (var item in objects) values[item.Key] = item.Value?.ToString();
            }

            string Read(string key) => values.TryGetValue(key, out string value) ? value : string.Empty;

            string connectionString = "Provider=" + SQLSERVER_PROVIDER + ";Data Source=" + Read("serverID") + ";Initial Catalog=" + Read("databaseName") + ";";
            // Only the exact lowercase "windows" picks integrated security; any other or missing
            // mode falls to a SQL login.
            if (Read("authenticationMode") == "windows")
            {
                return connectionString + "Integrated Security=SSPI;";
            }
            // A plain password that does not decrypt goes in as typed, because UnprotectSecret
            // hands back its input.
            return connectionString + "User ID=" + Read("userId") + ";Password=" + UnprotectSecret(Read("password")) + ";";
        }

        /// <summary>
        /// A password, or a connection string that holds one, is kept in database.config encrypted
        /// for the current user (DPAPI) as Base64; protecting a protected value keeps one layer.
        /// </summary>
        public static string ProtectSecret(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            // Decrypting first means a protected value is re-encrypted from its plain text, while
            // a plain value passes through unchanged.
            byte[] plain = Encoding.UTF8.GetBytes(UnprotectSecret(value));
            return Convert.ToBase64String(ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Text that does not decrypt, such as a value stored before it was protected, is given
        /// back as it is.
        /// </summary>
        public static string UnprotectSecret(string value)
        {
            try
            {
                // Bad Base64, data protected for another user, or a null value throws here, so
                // null in gives null out.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return value;
            }
        }

        public static DatabaseType GetDatabaseType(string connectionString)
        {
            // SQLite is tested first, and matching ignores case. Example:
            // "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=a.accdb" contains
            // "microsoft.ace.oledb" once lowercased and gives MSAccess; a null or unknown string
            // gives Undefined.
            string lower = (connectionString ?? string.Empty).ToLower();
            if (lower.Contains(SQLITE_PROVIDER.ToLower()))
                return DatabaseType.SQLite;
            if (lower.Contains("microsoft.ace.oledb") || lower.Contains("microsoft.jet.oledb"))
                return DatabaseType.MSAccess;
            if (lower.Contains("msoledbsql") || lower.Contains("sqloledb") || lower.Contains("sqlncli"))
                return DatabaseType.SQLServer;
            return DatabaseType.Undefined;
        }

        public static DatabaseType GetDatabaseType(ref object connection)
        {
            if (IsSQLiteDatabase(ref connection))
                return DatabaseType.SQLite;
            return GetDatabaseType((string)((dynamic)connection).ConnectionString);
        }

        public static bool IsSQLiteDatabase(ref object connection)
        {
            // An OLE DB connection through the SQLite provider is not a SQLiteConnection, so it
            // returns false here even though its string classifies as SQLite.
            return connection is SQLiteConnection;
        }

        /// <summary>
        /// The 64-bit material library marks itself with a non-zero MatlibX64 value under the
        /// product's root key, per user or for the machine.
        /// </summary>
        public static bool is64BitMatlibInstalled(string registryRoot)
        {
            try
            {
                // The current user's hive is read first, and the first hive holding the value
                // decides, so a "0" there returns false without reading the machine hive.
                foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                {
                    using (RegistryKey key = hive.OpenSubKey(registryRoot))
                    {
                        object value = key?.GetValue(MATLIB_X64_VALUE);
                        if (value != null)
                            return value.ToString() != "0";
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (is64BitMatlibInstalled): " + ex.Message);
            }
            return false;
        }

        public class CWStringComparison : IComparer<TableField>
        {
            public int Compare(TableField x, TableField y)
            {
                // Ordinal and case-blind, so "ID" and "id" compare as equal.
                return string.Compare(x.COLUMN_NAME, y.COLUMN_NAME, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
