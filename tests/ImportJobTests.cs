/*
 * Checks Startup's import and replace calls against throwaway SQLite files. Source fills a
 * database with one row in each category table. IntoMachine builds import arguments that choose
 * only the mill and EDM data, and Run waits on a call for its Status. Each test counts rows in the
 * configured database, in backups written beside it and in explicit targets. This shows which
 * categories were copied, what was backed up and which cases were refused: the same source and
 * target, a newer version stamp, or an import type other than a file.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Threading.Tasks;
using techdb;
using Xunit;

namespace Tests
{
    public class ImportJobTests
    {
        /// <summary>
        /// Waits on a host-style call and casts its result to Status.
        /// </summary>
        private static Status Run(Task<object> call) => TechDbEnvironment.Call<Status>(call);

        /// <summary>
        /// COUNT(*) comes back from SQLite as a 64-bit integer, so the cast is to long.
        /// </summary>
        private static long Count(string db, string table) => (long)TechDbEnvironment.Scalar(db, "SELECT COUNT(*) FROM " + table);

        /// <summary>A database with one row in a mill, a turn, a mill-turn and an EDM table.</summary>
        private static string Source(TechDbEnvironment env, string name, string version = "2024/0626")
        {
            string path = env.MakeDatabase(name, version);
            // MESMaterials is the mill table here; each statement adds exactly one row, so every
            // count after a copy is 0 or 1.
            TechDbEnvironment.Execute(path, "INSERT INTO MESMaterials VALUES (1, 'Steel', 1, 2); INSERT INTO TurnMachine VALUES (1, 1, 0);" +
                "INSERT INTO MTMachine VALUES (1, 1, 0); INSERT INTO EDMMachine VALUES (1, 'wire');");
            return path;
        }

        /// <summary>
        /// Mill and EDM are chosen while turn and mill-turn are not, so an import with these flags
        /// should fill MESMaterials and EDMMachine and leave TurnMachine and MTMachine empty.
        /// </summary>
        private static ExpandoObject IntoMachine(string filePath, bool backup) => TechDbEnvironment.Args(new
        {
            ImportDatabaseType = "sqlite", FilePath = filePath, CreateBackupCopy = backup,
            MillData = true, TurnData = false, Mill_TurnData = false, EDMData = true
        });

        [Fact]
        public void ImportDatabaseRunsAScriptAgainstTheConfiguredDatabaseButNotAMissingOne()
        {
            using (var env = new TechDbEnvironment())
            {
                string script = Path.Combine(env.Folder, "import.sql");
                // The script inserts two EDM machines, so a successful run leaves a count of 2.
                File.WriteAllText(script, "INSERT INTO EDMMachine VALUES (1, 'wire'); INSERT INTO EDMMachine VALUES (2, 'sinker');");

                // ImportDatabase takes its args wrapped in an object array, unlike the other
                // calls.
                Status status = Run(new Startup().ImportDatabase(new object[] { TechDbEnvironment.Args(new { filePath = script }) }));
                // A script path that does not exist gives FAILED.
                Status missing = Run(new Startup().ImportDatabase(new object[] { TechDbEnvironment.Args(new { filePath = script + ".none" }) }));

                Assert.Equal(StatusCode.SUCCESS, status.Code);
                Assert.Equal(2L, Count(env.DbPath, "EDMMachine"));
                Assert.Equal(StatusCode.FAILED, missing.Code);
            }
        }

        [Fact]
        public void ReplaceDatabaseBacksUpAndCopiesOverTheConfiguredFileButOnlyFromAFile()
        {
            using (var env = new TechDbEnvironment())
            {
                string other = Source(env, "other.db");

                // The import type "sql" is refused with this message key, before any copy.
                Status wrongType = Run(new Startup().ReplaceDatabase(TechDbEnvironment.Args(new { ImportDatabaseType = "sql", FilePath = other })));
                // The import type "sqlite" overwrites the configured file with other's contents.
                Status status = Run(new Startup().ReplaceDatabase(TechDbEnvironment.Args(new { ImportDatabaseType = "sqlite", FilePath = other })));

                Assert.Equal("sNotSupportedConfiguredAndImportDatabaseCombination", wrongType.Message);
                Assert.Equal(StatusCode.SUCCESS, status.Code);
                // The message names the configured database path that was overwritten.
                Assert.Equal("Copied to " + env.DbPath, status.Message);
                Assert.Equal(1L, Count(env.DbPath, "TurnMachine"));
                // The backup holds the configured file as it was before the copy, with no
                // TurnMachine row.
                Assert.Equal(0L, Count(Path.Combine(env.Folder, "Backup of TechDB.db"), "TurnMachine"));
            }
        }

        [Fact]
        public void ImportIntoMachineWithBackupCopyReportsTheBackupAndAFailedImportDeletesIt()
        {
            using (var env = new TechDbEnvironment())
            {
                Status status = Run(new Startup().importDatabaseIntoMachine(IntoMachine(Source(env, "source.db"), true)));
                // A newer stamp is still refused when a backup is requested.
                Status newer = Run(new Startup().importDatabaseIntoMachine(IntoMachine(Source(env, "newer.db", "2026/0101"), true)));

                string backup = Path.Combine(env.Folder, "Backup of TechDB.db");
                Assert.Equal(StatusCode.SUCCESS, status.Code);
                Assert.Equal("sDatabaseImportedSuccessfully", status.Message);
                // Info carries the backup message key and the backup path.
                Assert.Equal("sBackupFilePathMessage", status.Info.Key);
                Assert.Equal(backup, status.Info.Value);
                // The backup was taken before the import, so it has none of the imported rows.
                Assert.Equal(0L, Count(backup, "MESMaterials"));
                Assert.Equal(1L, Count(env.DbPath, "MESMaterials"));
                Assert.Equal(1L, Count(env.DbPath, "EDMMachine"));
                Assert.Equal(0L, Count(env.DbPath, "TurnMachine"));
                Assert.Equal(0L, Count(env.DbPath, "MTMachine"));

                Assert.Equal(StatusCode.FAILED, newer.Code);
                Assert.Equal("sInvalidDatabaseVersion", newer.Message);
                // The refused import leaves no second backup beside the first one.
                Assert.False(File.Exists(Path.Combine(env.Folder, "Backup of TechDB 1.db")));
            }
        }

        [Fact]
        public void ImportIntoMachineWithoutBackupCopyMakesNoneAndProgressStatusReportsTheEnd()
        {
            using (var env = new TechDbEnvironment())
            {
                // Importing the configured database into itself is refused.
                Status same = Run(new Startup().importDatabaseIntoMachine(IntoMachine(env.DbPath, false)));
                Status status = Run(new Startup().importDatabaseIntoMachine(IntoMachine(Source(env, "source.db"), false)));
                // Progress is read after the import has finished.
                var progress = TechDbEnvironment.Call<Dictionary<string, string>>(new Startup().GetProgressStatus(TechDbEnvironment.Args(new { })));

                Assert.Equal("sTargetAndSourceFilesAreSame", same.Message);
                Assert.Equal(StatusCode.SUCCESS, status.Code);
                // With no backup requested, Info.Value is empty rather than a path.
                Assert.Equal("", status.Info.Value);
                Assert.False(File.Exists(Path.Combine(env.Folder, "Backup of TechDB.db")));
                Assert.Equal(1L, Count(env.DbPath, "MESMaterials"));
                // The progress at the end reads Value "100" with Message "POSTPROCESSING".
                Assert.Equal("100", progress["Value"]);
                Assert.Equal("POSTPROCESSING", progress["Message"]);

                // Outside the host process the progress comes from the COM helper, which is not here.
                Startup.isInAnotherProcess = true;
                // The flag set above is cleared again by ResetStartup when env is disposed.
                Assert.StartsWith("Error @ GetProgressStatus", TechDbEnvironment.Call<string>(new Startup().GetProgressStatus(TechDbEnvironment.Args(new { }))));
            }
        }

        [Fact]
        public void ImportBatchModeCopiesTheChosenCategoriesBetweenFilesButNotIntoItself()
        {
            using (var env = new TechDbEnvironment())
            {
                // The target is a fresh, empty database with the default stamp.
                string source = Source(env, "source.db"), target = env.MakeDatabase("target.db");
                // dynamic lets the same ExpandoObject have targetFilepath changed before the
                // second call.
                dynamic args = TechDbEnvironment.Args(new
                {
                    sourceDbType = "sqlite", targetDbType = "sqlite", sourceFilepath = source, targetFilepath = target,
                    millData = false, turnData = true, millTurnData = true, edmData = false
                });

                Status status = Run(new Startup().importDatabaseBatchMode(args));
                // The source now doubles as the target, so the second call should be refused.
                args.targetFilepath = source;
                Status same = Run(new Startup().importDatabaseBatchMode(args));

                Assert.Equal(StatusCode.SUCCESS, status.Code);
                Assert.Equal(1L, Count(target, "TurnMachine"));
                Assert.Equal(1L, Count(target, "MTMachine"));
                Assert.Equal(0L, Count(target, "MESMaterials"));
                Assert.Equal(0L, Count(target, "EDMMachine"));
                // Batch mode writes only to the given target; the configured database stays empty.
                Assert.Equal(0L, Count(env.DbPath, "TurnMachine"));
                Assert.Equal("sTargetAndSourceFilesAreSame", same.Message);
            }
        }

        [Fact]
        public void IsValidDBVersionToImportAcceptsOlderAndSameVersionsButRefusesANewerOne()
        {
            using (var env = new TechDbEnvironment())
            {
                // Runs the version check for one file, passed as a sqlite import.
                Status Check(string path) => Run(new Startup().Invoke_IsValidDBVersionToImport(TechDbEnvironment.Args(new { ImportDatabaseType = "sqlite", FilePath = path })));

                Status older = Check(env.MakeDatabase("older.db", "2024/0626"));
                Status same = Check(env.MakeDatabase("same.db"));
                Status newer = Check(env.MakeDatabase("newer.db", "2026/0101"));

                Assert.Equal(StatusCode.SUCCESS, older.Code);
                // A stamp equal to the configured database's gives SIMILAR_VERSION rather than
                // SUCCESS.
                Assert.Equal(StatusCode.SIMILAR_VERSION, same.Code);
                Assert.Equal(StatusCode.FAILED, newer.Code);
                Assert.Equal("sInvalidDatabaseVersion", newer.Message);
                // Info.Value is the newer source stamp and the configured stamp, joined by a pipe.
                Assert.Equal("2026/0101|2025/0701", newer.Info.Value);
            }
        }
    }
}
