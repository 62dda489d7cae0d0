/*
 * Tests the connection check and its kept driver, the comparison of a database's version stamp
 * with the app's, and the culture listing. Each call goes through the TechDbEnvironment helpers,
 * which build the dynamic args and wait for the task result.
 */
using System.Collections.Generic;
using System.IO;
using techdb;
using techdb.Database;
using Xunit;

namespace Tests
{
    public class CheckerTests
    {
        [Fact]
        public void ConnectionCheckKeepsTheDriverThatDisposeThenCloses()
        {
            using (var env = new TechDbEnvironment())
            {
                var startup = new Startup();
                // The folder "missing" does not exist, so opening this SQLite file fails.
                string missing = Utils.GetSQLiteConnectionString(Path.Combine(env.Folder, "missing", "none.db"));

                // The failing check runs first, so the driver seen at the next assertion is the
                // one the successful check kept.
                var failed = TechDbEnvironment.Call<Status>(startup.DatabaseConnectionCheck(TechDbEnvironment.Args(new { connectionString = missing })));
                var valid = TechDbEnvironment.Call<Status>(startup.DatabaseConnectionCheck(TechDbEnvironment.Args(new { connectionString = Utils.GetSQLiteConnectionString(env.DbPath) })));
                Assert.IsType<SQLiteDB>(DatabaseConnectionChecker.currentDBDriver);
                // Disposing reports true and clears the static currentDBDriver, as the last
                // assertion checks.
                var disposed = TechDbEnvironment.Call<bool>(startup.DisposeDatabaseConnection(TechDbEnvironment.Args(new { })));

                Assert.Equal(StatusCode.FAILED, failed.Code);
                Assert.Equal(StatusCode.SUCCESS, valid.Code);
                Assert.Equal("Valid Connection", valid.Message);
                Assert.True(disposed);
                Assert.Null(DatabaseConnectionChecker.currentDBDriver);
            }
        }

        [Fact]
        public void IsValidDBVersionToImportGivesTheStampsAndTheVerdict()
        {
            using (var env = new TechDbEnvironment())
            {
                // Each call makes its own database file stamped with the given version. '/' is
                // replaced by '_' because the stamp becomes part of a file name.
                Dictionary<string, string> Check(string version) => TechDbEnvironment.Call<Dictionary<string, string>>(new Startup().IsValidDBVersionToImport(
                    TechDbEnvironment.Args(new { connString = Utils.GetSQLiteConnectionString(env.MakeDatabase(version.Replace('/', '_') + ".db", version)) })));

                // A stamp older than the app's gives SUCCESS, and both stamps come back. An equal
                // stamp gives SIMILAR_VERSION, and a newer one gives FAILED.
                var older = Check("2024/0626");
                Assert.Equal("2024/0626", older["dbVersion"]);
                Assert.Equal("2025/0701", older["appVersion"]);
                Assert.Equal("SUCCESS", older["status"]);
                Assert.Equal("SIMILAR_VERSION", Check("2025/0701")["status"]);
                Assert.Equal("FAILED", Check("2026/0101")["status"]);
            }
        }

        [Fact]
        public void GetCultureInfoListsTheCurrentCultureOrAllOfThem()
        {
            var startup = new Startup();
            var current = TechDbEnvironment.Call<List<SystemCultureInfo>>(startup.GetCultureInfo(TechDbEnvironment.Args(new { CultureInfoType = "current" })));
            var all = TechDbEnvironment.Call<List<SystemCultureInfo>>(startup.GetCultureInfo(TechDbEnvironment.Args(new { CultureInfoType = "all" })));
            // An unrecognised CultureInfoType yields an empty list, not an error.
            var other = TechDbEnvironment.Call<List<SystemCultureInfo>>(startup.GetCultureInfo(TechDbEnvironment.Args(new { CultureInfoType = "some" })));

            Assert.Equal(System.Globalization.CultureInfo.CurrentCulture.Name, Assert.Single(current).Name);
            Assert.Contains(all, c => c.Name == "en-US" && c.EnglishName == "English (United States)");
            Assert.Empty(other);
        }
    }
}
