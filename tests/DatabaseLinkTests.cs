/*
 * Exercises the Startup calls that keep the database links in database.config: adding, making
 * default, changing, removing, renaming, checking existence and copying, plus settings, version
 * and query calls. Each test runs in its own TechDbEnvironment, whose default link points at
 * env.DbPath. The helpers parse the Config text anew on each use, so every assertion sees the file
 * as the last call wrote it. A new Startup is made for each call, so only static state and files
 * carry between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using techdb;
using Xunit;
using static Tests.TechDbEnvironment;

namespace Tests
{
    public class DatabaseLinkTests
    {
        private static Startup App => new Startup();

        /// <summary>
        /// Waits for the call through Call and reads its result as a Status.
        /// </summary>
        private static Status Run(Task<object> call) => Call<Status>(call);

        /// <summary>The setting of database.config that links the given file, or null.</summary>
        private static XElement Link(string path) =>
            XDocument.Parse(Config).Descendants("setting").SingleOrDefault(s => (string)s.Element("filePath") == path);

        /// <summary>
        /// The value of the setting named ConnectionString. Single fails the test when there is
        /// none or more than one.
        /// </summary>
        private static string ConfiguredConnectionString() =>
            (string)XDocument.Parse(Config).Descendants("setting").Single(s => (string)s.Attribute("name") == "ConnectionString").Element("value");

        /// <summary>
        /// Adds a non-default SQLite link described as "Other" for an existing or missing file.
        /// </summary>
        private static Status Start(string path) =>
            Run(App.Start(Args(new { databaseType = "sqlite", filePath = path, defaultValue = false, finalsettingdescription = "Other" })));

        [Fact]
        public void StartAndValidateAddDBConnectionAddLinks()
        {
            using (var env = new TechDbEnvironment())
            {
                string other = env.MakeDatabase("other.db"), third = env.MakeDatabase("third.db");

                // Adding a link answers sAddMessage and leaves the environment's own link as the
                // default.
                Status started = Start(other);
                Status added = Run(App.ValidateAddDBConnection(Args(new
                { DataAccessKind = "drarezodb", databaseType = "sqlite", filePath = third, Default = "False", finalsettingdescription = "Third" })));
                // A missing file is refused with sDatabaseFileDoesNotExist and adds no filePath,
                // so the count at the end stays at three.
                Status missing = Start(env.Folder + "/none.db");
                // The test expects the password to be absent from the config text, and the listed
                // "passwoard" value to differ from it. GetSQLServerConnectionString, given that
                // listed value, still yields the original password.
                Status server = Run(App.ValidateAddDBConnection(Args(new
                { DataAccessKind = "server", databaseType = "sql", serverID = "srv1", authenticationMode = "sql", userId = "u1", password = "Secret-4711", databaseName = "TechDB", Default = "False", finalsettingdescription = "Server" })));
                // An unsupported databaseType is refused with sInvalidDatabaseType before anything
                // is written.
                Status unknown = Run(App.ValidateAddDBConnection(Args(new { DataAccessKind = "server", databaseType = "oracle", Default = "True", finalsettingdescription = "X" })));
                // Exactly one listed link has databasetype "sql", so Single finds the server link.
                JToken listed = JArray.Parse(Call<string>(App.GetConfigDBList(Args(new { })))).Single(l => (string)l["databasetype"] == "sql");

                Assert.Equal(StatusCode.SUCCESS, server.Code);
                Assert.Equal("srv1", (string)listed["servername"]);
                Assert.DoesNotContain("Secret-4711", Config);
                Assert.NotEqual("Secret-4711", (string)listed["passwoard"]);
                Assert.Contains(";Password=Secret-4711;", Utils.GetSQLServerConnectionString(new Dictionary<string, string> { ["password"] = (string)listed["passwoard"] }));
                Assert.Equal("sInvalidDatabaseType", unknown.Message);
                Assert.Equal("sAddMessage", started.Message);
                Assert.Equal("False", (string)Link(other).Attribute("Default"));
                Assert.Equal(StatusCode.SUCCESS, added.Code);
                Assert.Equal("Third", (string)Link(third).Element("description"));
                Assert.Equal("True", (string)Link(env.DbPath).Attribute("Default"));
                Assert.Equal("sDatabaseFileDoesNotExist", missing.Message);
                Assert.Equal(3, XDocument.Parse(Config).Descendants("filePath").Count());
            }
        }

        [Fact]
        public void InvokeMakesAListedLinkTheDefault()
        {
            using (var env = new TechDbEnvironment())
            {
                string other = env.MakeDatabase("other.db");
                Start(other);

                // With status true the listed link becomes the default. The Default flag moves off
                // the old link, and the ConnectionString setting is rewritten to the new file.
                Status status = Run(App.Invoke(Args(new { databasetype = "sqlite", filepath = other, status = true, finalsettingdescription = "Other" })));
                Status wrongType = Run(App.Invoke(Args(new { databasetype = "oracle", filepath = other, status = true, finalsettingdescription = "" })));

                Assert.Equal("sDefaultMessage", status.Message);
                Assert.Equal("True", (string)Link(other).Attribute("Default"));
                Assert.Equal("False", (string)Link(env.DbPath).Attribute("Default"));
                Assert.Equal(Utils.GetSQLiteConnectionString(other), ConfiguredConnectionString());
                Assert.Equal("sInvalidDatabaseType", wrongType.Message);
            }
        }

        [Fact]
        public void ChangeDatabaseTypeRelinksTheDefaultWhichThenValidates()
        {
            using (var env = new TechDbEnvironment())
            {
                string old = env.MakeDatabase("old.db", "2024/0101"), other = env.MakeDatabase("other.db");

                // A database with an older stamp is refused. Info.Value holds the database stamp
                // and the app stamp joined by '|', and the default link is left in place.
                Status refused = Run(App.changeDatabaseType(Args(new { databaseType = "sqlite", filePath = old, finalsettingdescription = "Old" })));
                Assert.Equal("sInvalidDatabaseVersion", refused.Message);
                Assert.Equal("2024/0101|2025/0701", refused.Info.Value);
                Assert.NotNull(Link(env.DbPath));

                // An accepted change replaces the default link: the old one is gone, and the new
                // one is default with the given description.
                Status changed = Run(App.changeDatabaseType(Args(new { databaseType = "sqlite", filePath = other, finalsettingdescription = "Other" })));
                // Validation after the change runs against the newly configured connection string.
                Status validated = Run(App.validateSetDefaultDBConnection(Args(new { })));

                Assert.Equal("sDatabaseConnectionUpdated", changed.Message);
                Assert.Null(Link(env.DbPath));
                Assert.Equal("True", (string)Link(other).Attribute("Default"));
                Assert.Equal("Other", (string)Link(other).Element("description"));
                Assert.Equal(Utils.GetSQLiteConnectionString(other), ConfiguredConnectionString());
                Assert.Equal(StatusCode.SUCCESS, validated.Code);
            }
        }

        [Fact]
        public void RemoveDBAndRemoveDatabaseDropLinks()
        {
            using (var env = new TechDbEnvironment())
            {
                string other = env.MakeDatabase("other.db"), third = env.MakeDatabase("third.db");
                Start(other);
                Start(third);
                // An XML comment inside applicationSettings makes the removals below walk past a
                // node that is not a setting.
                env.WriteConfigText(Config.Replace("<applicationSettings>", "<applicationSettings><!-- links -->"));

                // removeDB returns the path of the link that stays default in Data["filePath"].
                Status removed = Run(App.removeDB(Args(new { databaseType = "sqlite", filePath = other })));
                Status removedToo = Run(App.RemoveDatabase(Args(new { databasetype = "sqlite", filepath = third, status = false })));
                // A wrong type is refused, and the default link survives.
                Status wrongType = Run(App.RemoveDatabase(Args(new { databasetype = "oracle", filepath = env.DbPath, status = true })));

                Assert.Equal(StatusCode.SUCCESS, removed.Code);
                Assert.Equal(env.DbPath, removed.Data["filePath"]);
                Assert.Null(Link(other));
                Assert.Null(Link(third));
                Assert.Equal("sInvalidDatabaseType", wrongType.Message);
                Assert.NotNull(Link(env.DbPath));
            }
        }

        [Fact]
        public void SaveSettingDBDescAndSaveDBDescriptionRenameALink()
        {
            using (var env = new TechDbEnvironment())
            {
                // saveSettingDBDesc takes camel-case argument names, while saveDBDescription below
                // takes lower-case ones.
                Status saved = Run(App.saveSettingDBDesc(Args(new { databaseType = "sqlite", filePath = env.DbPath, finalsettingdescription = "Renamed" })));
                Assert.Equal(StatusCode.SUCCESS, saved.Code);
                Assert.Equal("Renamed", (string)Link(env.DbPath).Element("description"));

                Status again = Run(App.saveDBDescription(Args(new { databasetype = "sqlite", filepath = env.DbPath, status = true, finalsettingdescription = "Again" })));
                Status wrongType = Run(App.saveDBDescription(Args(new { databasetype = "oracle", filepath = env.DbPath, status = true, finalsettingdescription = "No" })));

                Assert.Equal(StatusCode.SUCCESS, again.Code);
                Assert.Equal("sInvalidDatabaseType", wrongType.Message);
                Assert.Equal("Again", (string)Link(env.DbPath).Element("description"));
            }
        }

        [Fact]
        public void SqlDatabaseConnectionTellsWhetherTheFileExists()
        {
            using (var env = new TechDbEnvironment())
            {
                // Only the file's presence is checked, reported as sDatabaseFileDoesExist or
                // sDatabaseFileDoesNotExist.
                Status Check(string path) => Run(App.sqlDatabaseConnection(Args(new { databasetype = "sqlite", filepath = path, status = true, finalsettingdescription = "" })));
                Status found = Check(env.DbPath), missing = Check(env.Folder + "/none.db");

                Assert.Equal("sDatabaseFileDoesExist", found.Message);
                Assert.Equal("sDatabaseFileDoesNotExist", missing.Message);
            }
        }

        [Fact]
        public void CopyDatabaseCopiesAndLinksTheCopy()
        {
            using (var env = new TechDbEnvironment())
            {
                // The inserted row shows that the copy holds the source's content.
                Execute(env.DbPath, "INSERT INTO EDMMachine VALUES (1, 'wire')");
                string copy = env.Folder + "/copy.db";

                Status status = Run(App.Invoke_CopyDatabase(Args(new { srcpath = env.DbPath, trgpath = copy, databaseType = "sqlite", finalsettingdescription = "Copy" })));
                // Copying onto the database in use is refused with sFileCopyVD1.
                Status overActive = Run(App.Invoke_CopyDatabase(Args(new { srcpath = copy, trgpath = env.DbPath, databaseType = "sqlite", finalsettingdescription = "" })));

                Assert.Equal(StatusCode.SUCCESS, status.Code);
                Assert.Equal("wire", Scalar(copy, "SELECT Name FROM EDMMachine"));
                // The copy is linked but not made the default.
                Assert.Equal("False", (string)Link(copy).Attribute("Default"));
                Assert.Equal("sFileCopyVD1", overActive.Message);
            }
        }

        [Fact]
        public void UpdateAndGetTechDBSettings()
        {
            using (var env = new TechDbEnvironment())
            {
                string value = Utils.GetSQLiteConnectionString(env.Folder + "/other.db");

                // The lower-case location still updates the setting named ConnectionString.
                App.UpdateTechDBSettings(Args(new { location = "connectionstring", value })).GetAwaiter().GetResult();

                Assert.Equal(value, ConfiguredConnectionString());
                Assert.Equal(value, Call<string>(App.GetTechDBSettings(Args(new { location = "ConnectionString" }))));
                // An unknown setting name gives an empty string rather than null or an error.
                Assert.Equal("", Call<string>(App.GetTechDBSettings(Args(new { location = "NoSuchSetting" }))));
            }
        }

        [Fact]
        public void GetConfigSettingsReadsTheRegistry()
        {
            using (var env = new TechDbEnvironment())
            using (var debug = new SavedRegistryKey(@"Software\SolidWorks\SOLIDWORKS CAM\2026\Debug"))
            using (var product = new SavedRegistryKey(@"Software\SolidWorks\SOLIDWORKS CAM\2026"))
            {
                // The data path under the product key becomes toolingPath, and EnableChipBreak
                // comes from its Debug subkey.
                product.Set("CWDataPath", env.Folder);
                debug.Set("EnableChipBreak", "1");

                var settings = JObject.Parse(Call<string>(App.Invoke_GetConfigSettings(Args(new { }))));

                Assert.Equal(env.Folder, (string)settings["toolingPath"]);
                Assert.Equal("1", (string)settings["EnableChipBreak"]);
                // A Debug value that is not set reads as "0".
                Assert.Equal("0", (string)settings["EnableDuplicateStationNum"]);
                Assert.Equal(env.DbPath, (string)settings["filePath"]);
            }
        }

        [Fact]
        public void VersionAndGetAppInfoReportTheVersions()
        {
            using (var env = new TechDbEnvironment())
            {
                // A fresh database carries the same stamp as the app.
                var info = Call<Dictionary<string, string>>(App.Invoke_GetAppInfo(Args(new { })));
                Assert.Equal("2025/0701", info["appVersion"]);
                Assert.Equal("2025/0701", info["dbVersion"]);
                Assert.False(string.IsNullOrEmpty(Call<string>(App.Version(Args(new { })))));

                // With no row in TechDBVerInfoTable, dbVersion is empty.
                Execute(env.DbPath, "DELETE FROM TechDBVerInfoTable");
                var none = Call<Dictionary<string, string>>(App.Invoke_GetAppInfo(Args(new { })));
                Assert.Equal("", none["dbVersion"]);
            }
        }

        [Fact]
        public void RunQueryAndRunQueryAutoConnectionReturnRows()
        {
            using (var env = new TechDbEnvironment())
            {
                Execute(env.DbPath, "INSERT INTO MESMaterials VALUES (1, 'Steel', 1, 2)");
                var query = Args(new { query = "SELECT [Desc] FROM MESMaterials" });
                var wrong = Args(new { query = "SELECT * FROM NoSuchTable" });

                Assert.Equal("Steel", (string)JArray.Parse(Call<string>(App.RunQuery(query)))[0]["Desc"]);
                // A failing query gives a null result rather than a thrown exception, so GetResult
                // is read directly instead of through Call.
                Assert.Null(App.RunQuery(wrong).GetAwaiter().GetResult());
                Assert.Equal("Steel", (string)JArray.Parse(Call<string>(App.RunQueryAutoConnection(query)))[0]["Desc"]);
                Assert.Null(App.RunQueryAutoConnection(wrong).GetAwaiter().GetResult());
            }
        }
    }
}
