/*
 * Runs DatabaseMigration directly, without Startup, on SQLite files. Parameters builds the string
 * dictionary the migration reads: source and target connection strings, the standalone and force
 * flags, and one True/False flag per category. Each test then reads values back from the target
 * database. The tests check that only the chosen categories are copied and that turret, tool and
 * operation rows come out with post-processed values. They also check how IsValidDBVersionToImport
 * ranks stamps, including an overriding TechDBAppVersion and a forced import.
 */
using System.Collections.Generic;
using techdb;
using Xunit;

namespace Tests
{
    public class MigrationTests
    {
        /// <summary>
        /// bool.ToString gives "True" or "False", which is how the category flags are passed.
        /// </summary>
        private static Dictionary<string, string> Parameters(string source, string target, bool mill, bool turn, bool millTurn, bool edm)
        {
            return new Dictionary<string, string>
            {
                { "sourceDBConnString", Utils.GetSQLiteConnectionString(source) },
                { "targetDBConnString", Utils.GetSQLiteConnectionString(target) },
                { "isStandAloneApp", "false" },
                { "forceToImport", "false" },
                { "MillData", mill.ToString() }, { "TurnData", turn.ToString() },
                { "Mill_TurnData", millTurn.ToString() }, { "EDMData", edm.ToString() }
            };
        }

        /// <summary>
        /// SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
        /// </summary>
        private static long Count(string db, string table) => (long)TechDbEnvironment.Scalar(db, "SELECT COUNT(*) FROM " + table);

        [Fact]
        public void RunCopiesOnlyTheChosenCategoriesAndPostProcessesThem()
        {
            using (var env = new TechDbEnvironment())
            {
                string source = env.MakeDatabase("source.db", "2024/0626");
                // The turret row with ID 7 sits at station 2 and the one with ID 8 at station 1,
                // so the stations run in the reverse order of the IDs.
                TechDbEnvironment.Execute(source, "INSERT INTO MESMaterials VALUES (1, 'Steel', 1, 2);" +
                    "INSERT INTO TurnToolTurretTools (ID, CRIBID, StnNo, Sub_Station_Number) VALUES (7, 1, 2, 0), (8, 1, 1, 0);" +
                    "INSERT INTO MTMachine VALUES (1, 1, 0); INSERT INTO EDMMachine VALUES (1, 'wire');");
                // The target already holds its own mill and mill-turn rows. Those categories are
                // not chosen below, so both rows must stay as they are.
                TechDbEnvironment.Execute(env.DbPath, "INSERT INTO MESMaterials VALUES (1, 'Old', 0, 2); INSERT INTO MTMachine VALUES (5, 2, 0);");

                // Only turn and EDM data are chosen.
                Status status = new DatabaseMigration().Run(Parameters(source, env.DbPath, false, true, false, true));
                int value = 0;
                string message = null;
                // Progress is a static read through ref parameters, taken here after Run has
                // returned.
                DatabaseMigration.GetProgressStatus(ref value, ref message);

                Assert.Equal(StatusCode.SUCCESS, status.Code);
                Assert.Equal(100, value);
                // The mill row keeps its old description because mill data was not chosen.
                Assert.Equal("Old", TechDbEnvironment.Scalar(env.DbPath, "SELECT [Desc] FROM MESMaterials"));
                Assert.Equal(5L, TechDbEnvironment.Scalar(env.DbPath, "SELECT ID FROM MTMachine"));
                Assert.Equal(1L, Count(env.DbPath, "EDMMachine"));
                // Sequence ids follow the station numbers, and the offsets take the station number.
                Assert.Equal(1L, TechDbEnvironment.Scalar(env.DbPath, "SELECT SequenceID FROM TurnToolTurretTools WHERE ID = 8"));
                // Row 7, at station 2, gets PrimaryOffset 2.
                Assert.Equal(2L, TechDbEnvironment.Scalar(env.DbPath, "SELECT PrimaryOffset FROM TurnToolTurretTools WHERE ID = 7"));
            }
        }

        [Fact]
        public void MillImportSetsHandOfCutAndToolPositionInTheTarget()
        {
            using (var env = new TechDbEnvironment())
            {
                string source = env.MakeDatabase("source.db", "2024/0626");
                // The hand-of-cut text differs in case between rows ("left hand", "Right hand",
                // "Left hand").
                TechDbEnvironment.Execute(source, "INSERT INTO MchToolTypeDesc VALUES (2, 'drill', 1), (3, 'flat mill', 1);" +
                    "INSERT INTO MillToolFlatMill VALUES (1, 'f', 'left hand', 0); INSERT INTO MillToolDrill VALUES (1, 'd', 'Right hand', 0);" +
                    "INSERT INTO ThreadMillCondition VALUES (1, 'Left hand', 0);" +
                    "INSERT INTO Operation VALUES (5, 'op'); INSERT INTO FeaOper1 VALUES (1, 1, 5, 1, 0), (2, 2, 5, 2, 0);");

                Status status = new DatabaseMigration().Run(Parameters(source, env.DbPath, true, false, false, false));

                Assert.Equal(StatusCode.SUCCESS, status.Code);
                // Both "left hand" and "Left hand" map to 2, so the case of the text does not
                // change the id.
                Assert.Equal(2L, TechDbEnvironment.Scalar(env.DbPath, "SELECT HandOfCutID FROM MillToolFlatMill"));
                Assert.Equal(1L, TechDbEnvironment.Scalar(env.DbPath, "SELECT HandOfCutID FROM MillToolDrill"));
                Assert.Equal(2L, TechDbEnvironment.Scalar(env.DbPath, "SELECT HandOfCutID FROM ThreadMillCondition"));
                Assert.Equal(50L, TechDbEnvironment.Scalar(env.DbPath, "SELECT PositionToolat FROM FeaOper1 WHERE ID = 1"));
                Assert.Equal(2L, TechDbEnvironment.Scalar(env.DbPath, "SELECT PositionToolat FROM FeaOper1 WHERE ID = 2"));
            }
        }

        [Fact]
        public void VersionCheckComparesStampsAndForceToImportPassesANewerOne()
        {
            using (var env = new TechDbEnvironment())
            {
                // A newer source is checked against the configured database as the target.
                var parameters = Parameters(env.MakeDatabase("newer.db", "2026/0101"), env.DbPath, true, true, true, true);
                var migration = new DatabaseMigration();

                // With no override, the source is compared with the target's stamp and is refused
                // as newer.
                Status newer = migration.IsValidDBVersionToImport(parameters);
                // TechDBAppVersion replaces the stamp being compared against: an equal value gives
                // SIMILAR_VERSION and a later one gives SUCCESS.
                parameters["TechDBAppVersion"] = "2026/0101";
                Status same = migration.IsValidDBVersionToImport(parameters);
                parameters["TechDBAppVersion"] = "2026/0202";
                Status older = migration.IsValidDBVersionToImport(parameters);
                parameters.Remove("TechDBAppVersion");
                // With the override removed, forceToImport lets the newer source through.
                parameters["forceToImport"] = "true";
                Status forced = migration.IsValidDBVersionToImport(parameters);
                // A source that cannot be opened still fails, even with forceToImport set.
                parameters["sourceDBConnString"] = Utils.GetSQLiteConnectionString(env.Folder + "/missing/none.db");
                Status unreadable = migration.IsValidDBVersionToImport(parameters);

                Assert.Equal(StatusCode.FAILED, newer.Code);
                Assert.Equal("2026/0101|2025/0701", newer.Info.Value);
                Assert.Equal(StatusCode.SIMILAR_VERSION, same.Code);
                Assert.Equal(StatusCode.SUCCESS, older.Code);
                Assert.Equal(StatusCode.SUCCESS, forced.Code);
                Assert.Equal(StatusCode.FAILED, unreadable.Code);
            }
        }
    }
}
