/*
 * Tests schema reading for a SQLite table and the detection of a database kind from connection
 * strings and connection objects. The strings come from the Utils builders for SQLite, Access and
 * SQL Server.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using techdb;
using Xunit;

namespace Tests
{
    public class CoreClassTests
    {
        [Fact]
        public void GetTableSchemaListsTheColumnsOfATableAndNoneForAMissingOne()
        {
            using (var env = new TechDbEnvironment())
            {
                // Three columns cover each checked schema field: a primary key, a quoted default
                // and a plain REAL.
                TechDbEnvironment.Execute(env.DbPath, "CREATE TABLE Probe ([ID] INTEGER PRIMARY KEY, [Name] TEXT DEFAULT 'n', [Size] REAL)");

                var columns = TechDbEnvironment.Call<List<TableSchema>>(new Startup().GetTableSchema(TechDbEnvironment.Args(new { tableName = "Probe" })));
                var missing = TechDbEnvironment.Call<List<TableSchema>>(new Startup().GetTableSchema(TechDbEnvironment.Args(new { tableName = "NoSuchTable" })));

                Assert.Equal(new[] { "ID", "Name", "Size" }, columns.ConvertAll(c => c.name));
                Assert.Equal(new[] { "INTEGER", "TEXT", "REAL" }, columns.ConvertAll(c => c.type));
                Assert.True(columns[0].primaryKey);
                // The default value keeps its SQL quotes, so it is "'n'" and not "n".
                Assert.Equal("'n'", columns[1].defaultValue);
                // A table that does not exist gives an empty list rather than an exception.
                Assert.Empty(missing);
            }
        }

        [Fact]
        public void ConnectionStringsTellTheirDatabaseKind()
        {
            // SQL Server login settings come as a dictionary, while Windows login settings come as
            // an args object. GetSQLServerConnectionString accepts both forms.
            var sql = new Dictionary<string, string> { { "serverID", "srv" }, { "databaseName", "TechDB" }, { "authenticationMode", "sql" }, { "userId", "u" }, { "password", "p" } };
            var windows = TechDbEnvironment.Args(new { serverID = "srv", databaseName = "TechDB", authenticationMode = "windows" });

            Assert.Equal(DatabaseType.SQLite, Utils.GetDatabaseType(Utils.GetSQLiteConnectionString("a.db")));
            Assert.Equal(DatabaseType.MSAccess, Utils.GetDatabaseType(Utils.GetMSAccessConnectionString("a.mdb")));
            Assert.Equal(DatabaseType.SQLServer, Utils.GetDatabaseType(Utils.GetSQLServerConnectionString(sql)));
            Assert.Contains("User ID=u;Password=p", Utils.GetSQLServerConnectionString(sql));
            Assert.Contains("Integrated Security=SSPI", Utils.GetSQLServerConnectionString(windows));
            // A string holding only Data Source is not taken as SQLite, so kind detection needs
            // more than that key.
            Assert.Equal(DatabaseType.Undefined, Utils.GetDatabaseType("Data Source=a.db"));

            // The connection is only constructed, never opened. Detection works on the object
            // passed by ref.
            object connection = new SQLiteConnection("Data Source=a.db");
            Assert.True(Utils.IsSQLiteDatabase(ref connection));
            Assert.Equal(DatabaseType.SQLite, Utils.GetDatabaseType(ref connection));
        }
    }
}
