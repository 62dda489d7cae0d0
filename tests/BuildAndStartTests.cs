/*
 * Runs techdb end to end in a temporary environment. The tests read the database link list and run
 * the backup executable under mono against a written database.config.
 */
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using techdb;
using Xunit;

namespace Tests
{
    public class BuildAndStartTests
    {
        [Fact]
        public void GetConfigDBListListsTheDefaultLink()
        {
            using (var env = new TechDbEnvironment())
            {
                // A fresh environment has exactly one link: the default SQLite file, with status
                // true.
                var links = JArray.Parse(TechDbEnvironment.Call<string>(new Startup().GetConfigDBList(TechDbEnvironment.Args(new { }))));

                Assert.Single(links);
                Assert.Equal("sqlite", (string)links[0]["databasetype"]);
                Assert.Equal(env.DbPath, (string)links[0]["filepath"]);
                Assert.True((bool)links[0]["status"]);
            }
        }

        [Fact]
        public void BackupProgramCopiesTheConfiguredFileAndTheMes64File()
        {
            using (var env = new TechDbEnvironment())
            {
                // database.config gives the database by file name only, and the backup copy is
                // expected as Backup/TechDB.db.
                File.WriteAllText(Path.Combine(env.Folder, "database.config"),
                    "<configuration><applicationSettings><setting databaseType=\"sqlite\"><filePath>" + Path.GetFileName(env.DbPath) + "</filePath></setting></applicationSettings></configuration>");
                File.WriteAllText(Path.Combine(env.Folder, "MicroEstimatingMaterials.meb"), "mes");
                string exe = Path.Combine(TechDbEnvironment.DllFolder, "DatabasebackupApp.exe");

                RunBackup(exe, env.Folder);
                Assert.True(File.Exists(Path.Combine(env.Folder, "Backup", "TechDB.db")));
                Assert.False(File.Exists(Path.Combine(env.Folder, "Backup", "MicroEstimatingMaterials.meb")));

                // The extra arguments " 0 1" after the folder also copy the .meb file, which the
                // plain run above left out.
                RunBackup(exe, env.Folder + " 0 1");
                Assert.Equal("mes", File.ReadAllText(Path.Combine(env.Folder, "Backup", "MicroEstimatingMaterials.meb")));

                // A file named Backup stands where the folder would go: the failure is logged, not thrown.
                Directory.Delete(Path.Combine(env.Folder, "Backup"), true);
                File.WriteAllText(Path.Combine(env.Folder, "Backup"), "");
                // Exit code 0 means the blocked Backup folder does not stop the process with a
                // failure.
                Assert.Equal(0, RunBackup(exe, env.Folder));
            }
        }

        private static int RunBackup(string exe, string arguments)
        {
            // The executable path is quoted, but the arguments are appended raw, so " 0 1" splits
            // into separate arguments. MONO_IOMAP=all lets mono match paths regardless of case and
            // separators.
            using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, Environment = { ["MONO_IOMAP"] = "all" } }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
