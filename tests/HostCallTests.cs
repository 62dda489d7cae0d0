/*
 * Calls Startup's host-facing methods directly, with no host process. Each test builds the
 * arguments with TechDbEnvironment.Args, waits on the returned task through TechDbEnvironment.Call
 * and checks the Status or value that comes back. Registry-backed tests wrap a current-user key in
 * SavedRegistryKey, so any values set here are removed or put back afterwards. TechDbEnvironment
 * supplies a throwaway database linked into the config that Startup reads. Files the calls scan
 * are made with Touch, and tests that write beside the library or change environment variables
 * undo that in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using techdb;
using Xunit;

namespace Tests
{
    public class HostCallTests
    {
        /// <summary>
        /// Current-user key path that holds SimulationMachinePath. Both the tool block test and the
        /// virtual machine test use it.
        /// </summary>
        private const string MachineKey = @"Software\SolidWorks\SOLIDWORKS CAM\2026";
        /// <summary>
        /// Current-user key path that holds ControllerPath for the post controller test.
        /// </summary>
        private const string PostKey = @"SOFTWARE\SOLIDWORKS\SOLIDWORKS CAM\PostData";

        [Fact]
        public void UpdateToolBlockFileDataFillsTurnToolBlockAndLinksTheToolTables()
        {
            using (var env = new TechDbEnvironment())
            using (var key = new SavedRegistryKey(MachineKey))
            {
                // The folder name is the segment that oldB swaps out below, so oldB names the same
                // relative file under another folder.
                string vm = Path.Combine(env.Folder, "CAMWorks2026x64");
                // Two block files, one of them in a subfolder, so the scan has to reach nested
                // folders to find B.
                string a = Touch(vm, "blocks", "A.tbdinf"), b = Touch(vm, "blocks", "sub", "B.tbdinf");
                // A file with another extension; the row counts below expect it to give no block.
                Touch(vm, "blocks", "readme.txt");
                // The crib row is seeded on this old-folder path and is later expected to carry
                // B's path, so the call moves stored paths onto the current folder.
                string oldB = b.Replace("CAMWorks2026x64", "CAMWorks2024x64");
                // Seeds a stale block with ID 7, which must survive only in the backup table. Also
                // seeds a crib row on the old path and a turret row on A, both with the stale id
                // 99, plus a turret row on a path no block matches.
                TechDbEnvironment.Execute(env.DbPath,
                    "INSERT INTO TurnToolBlock VALUES (7, 'old', 'old', '');" +
                    "INSERT INTO MTToolCrib (ID, ToolBlock_FilePath, toolblockid) VALUES (1, '" + oldB + "', 99);" +
                    "INSERT INTO TurnToolTurretTools (ID, ToolBlock_FilePath, toolblockid) VALUES (1, '" + a + "', 99), (2, '/nowhere', 5);");
                // The stored path ends in a backslash, matching the value SetVirtualMachinePath
                // writes in the virtual machine test.
                key.Set("SimulationMachinePath", vm + "\\");

                // Args of an empty object gives an ExpandoObject with no members; this call reads
                // no arguments.
                var status = TechDbEnvironment.Call<Status>(new Startup().UpdateToolBlockFileData(TechDbEnvironment.Args(new { })));

                Assert.Equal(StatusCode.SUCCESS, status.Code);
                // Both found files became rows, under their full paths.
                Assert.Equal(2L, TechDbEnvironment.Scalar(env.DbPath, "SELECT COUNT(*) FROM TurnToolBlock WHERE ToolBlock_FilePath IN ('" + a + "', '" + b + "')"));
                // Only two rows in total, so readme.txt was skipped and row 7 is gone.
                Assert.Equal(2L, TechDbEnvironment.Scalar(env.DbPath, "SELECT COUNT(*) FROM TurnToolBlock"));
                // The earlier table contents, row 7 included, are copied to TurnToolBlock_bkup
                // before the table is refilled.
                Assert.Equal("old", TechDbEnvironment.Scalar(env.DbPath, "SELECT ToolBlock_FileName FROM TurnToolBlock_bkup"));
                // The stored name ends in A, so the .tbdinf extension is dropped from
                // ToolBlock_FileName.
                Assert.EndsWith("A", (string)TechDbEnvironment.Scalar(env.DbPath, "SELECT ToolBlock_FileName FROM TurnToolBlock WHERE ToolBlock_FilePath = '" + a + "'"));
                // Link rows are re-pointed at the new ID of the block whose file they name,
                // replacing the stale 99.
                Assert.Equal(TechDbEnvironment.Scalar(env.DbPath, "SELECT ID FROM TurnToolBlock WHERE ToolBlock_FilePath = '" + b + "'"),
                    TechDbEnvironment.Scalar(env.DbPath, "SELECT toolblockid FROM MTToolCrib WHERE ID = 1 AND ToolBlock_FilePath = '" + b + "'"));
                Assert.Equal(TechDbEnvironment.Scalar(env.DbPath, "SELECT ID FROM TurnToolBlock WHERE ToolBlock_FilePath = '" + a + "'"),
                    TechDbEnvironment.Scalar(env.DbPath, "SELECT toolblockid FROM TurnToolTurretTools WHERE ID = 1"));
                // A link row whose path matches no block gets NULL rather than keeping its old id
                // of 5.
                Assert.Equal(DBNull.Value, TechDbEnvironment.Scalar(env.DbPath, "SELECT toolblockid FROM TurnToolTurretTools WHERE ID = 2"));

                // Points the key at a folder that does not exist.
                key.Set("SimulationMachinePath", Path.Combine(env.Folder, "missing") + "\\");
                status = TechDbEnvironment.Call<Status>(new Startup().UpdateToolBlockFileData(TechDbEnvironment.Args(new { })));

                // The missing folder makes the call fail, and the two rows from the first run are
                // still there.
                Assert.Equal(StatusCode.FAILED, status.Code);
                Assert.Equal(2L, TechDbEnvironment.Scalar(env.DbPath, "SELECT COUNT(*) FROM TurnToolBlock"));
            }
        }

        [Fact]
        public void PostControllerPathIsSetOnAnExistingKeyAndItsCtlFilesAreListed()
        {
            using (var env = new TechDbEnvironment())
            using (var key = new SavedRegistryKey(PostKey))
            {
                string ctl = Path.Combine(env.Folder, "ctl");
                Touch(ctl, "a.ctl");
                Touch(ctl, "sub", "B.ctl");
                Touch(ctl, "x.txt");
                var startup = new Startup();

                // With the key deleted, setting returns null and writes no value, and the detail
                // getter returns null too.
                key.Remove();
                Assert.Null(TechDbEnvironment.Call<object>(startup.SetPostControllerPath(TechDbEnvironment.Args(new { folderName = ctl }))));
                Assert.Null(key.Get("ControllerPath"));
                Assert.Null(TechDbEnvironment.Call<object>(startup.GetPostControllerPathdetail(TechDbEnvironment.Args(new { }))));

                // An empty value makes the key exist, and the setter then stores the folder.
                key.Set("ControllerPath", "");
                Assert.Null(TechDbEnvironment.Call<object>(startup.SetPostControllerPath(TechDbEnvironment.Args(new { folderName = ctl }))));

                // The detail getter returns the stored value with a trailing backslash, while
                // GetPostControllerPath returns it without one.
                Assert.Equal(ctl + "\\", TechDbEnvironment.Call<string>(startup.GetPostControllerPathdetail(TechDbEnvironment.Args(new { }))));
                Assert.Equal(ctl, TechDbEnvironment.Call<string>(startup.GetPostControllerPath(TechDbEnvironment.Args(new { }))));
                var controllers = TechDbEnvironment.Call<IEnumerable<string>>(startup.GetPostController(TechDbEnvironment.Args(new { })));
                // Only .ctl files are listed, nested ones included. They come back upper-cased and
                // relative, with forward slashes. They are sorted here so the check does not rest
                // on listing order.
                Assert.Equal(new[] { "A.CTL", "SUB/B.CTL" }, controllers.OrderBy(c => c));
            }
        }

        [Fact]
        public void VirtualMachinePathIsSetAndTheFoldersOfOneKindAreListed()
        {
            using (var env = new TechDbEnvironment())
            using (var key = new SavedRegistryKey(MachineKey))
            {
                string vm = Path.Combine(env.Folder, "vm");
                // One machine folder under Mill and one under Turn.
                Directory.CreateDirectory(Path.Combine(vm, "Mill", "HaasVF2"));
                Directory.CreateDirectory(Path.Combine(vm, "Turn", "Okuma"));
                // Gives the key an existing empty value before the setter runs.
                key.Set("SimulationMachinePath", "");
                var startup = new Startup();

                Assert.Null(TechDbEnvironment.Call<object>(startup.SetVirtualMachinePath(TechDbEnvironment.Args(new { folderName = vm }))));

                // As with the controller path, the detail form keeps a trailing backslash and the
                // plain getter drops it.
                Assert.Equal(vm + "\\", TechDbEnvironment.Call<string>(startup.GetVirtualMachinePathDetail(TechDbEnvironment.Args(new { }))));
                Assert.Equal(vm, TechDbEnvironment.Call<string>(startup.getVirturalMachinePath(TechDbEnvironment.Args(new { }))));
                // The kind MillMachine lists the subfolders of Mill, here just the one.
                var machines = TechDbEnvironment.Call<IEnumerable<string>>(startup.getVirturalMachine(TechDbEnvironment.Args(new { machineName = "MillMachine" }))).ToList();
                Assert.Single(machines);
                Assert.EndsWith("HaasVF2", machines[0]);
                // The kind LatheMachine answers null, even though a Turn folder with a machine
                // exists.
                Assert.Null(TechDbEnvironment.Call<object>(startup.getVirturalMachine(TechDbEnvironment.Args(new { machineName = "LatheMachine" }))));
            }
        }

        [Fact]
        public void GetVirtualMachinelistReadsTheUidataOfOneKind()
        {
            // The samples folder beside the library may already exist, so existed decides how much
            // finally deletes.
            string samples = Path.Combine(TechDbEnvironment.DllFolder, "HOW-TO_Samples");
            bool existed = Directory.Exists(samples);
            try
            {
                // Sample data for one kind lives in a uidata.json inside a file subfolder.
                Directory.CreateDirectory(Path.Combine(samples, "Mill", "file"));
                File.WriteAllText(Path.Combine(samples, "Mill", "file", "uidata.json"),
                    "{\"virtualmachines\": [{\"name\": \"HaasVF2\", \"doc\": \"haas.pdf\"}]}");

                // Unlike the other calls, this one takes the kind as a plain string rather than an
                // args object.
                var list = TechDbEnvironment.Call<List<object>>(new Startup().GetVirtualMachinelist("Mill"));

                // Each JSON array element comes back as an ExpandoObject whose keys are the JSON
                // property names.
                var entry = (IDictionary<string, object>)Assert.IsType<ExpandoObject>(Assert.Single(list));
                Assert.Equal("HaasVF2", entry["name"]);
                Assert.Equal("haas.pdf", entry["doc"]);
                // A kind with no uidata file gives an empty list, not null.
                Assert.Empty(TechDbEnvironment.Call<List<object>>(new Startup().GetVirtualMachinelist("Turn")));
            }
            finally
            {
                // If the samples folder was there before, only Mill is removed; otherwise the
                // whole folder goes.
                Directory.Delete(existed ? Path.Combine(samples, "Mill") : samples, true);
            }
        }

        [Fact]
        public void OpenHelpOpensTheEnglishFileForAMissingLanguageAndReportsNoFile()
        {
            // With no English help file present, an unknown language fails with this message.
            var missing = TechDbEnvironment.Call<Status>(new Startup().OpenHelp(TechDbEnvironment.Args(new { id = "12", folderName = "nosuchlanguage" })));
            Assert.Equal(StatusCode.FAILED, missing.Code);
            Assert.Equal("help file is not available", missing.Message);

            // The English fallback folder sits under lang, beside the folder that holds the
            // library.
            string english = Path.Combine(Path.GetDirectoryName(TechDbEnvironment.DllFolder), "lang", "english");
            // The fake viewer writes the path it was given into this temp file.
            string viewed = Path.GetTempFileName();
            string viewer = viewed + ".sh";
            try
            {
                Directory.CreateDirectory(english);
                File.WriteAllText(Path.Combine(english, "CAM_Help.chm"), "help");
                // A shell script that echoes its first argument into viewed.
                File.WriteAllText(viewer, "#!/bin/sh\necho \"$1\" > " + viewed + "\n");
                System.Diagnostics.Process.Start("chmod", "+x " + viewer).WaitForExit();
                // Makes help open through the script, so the test can read which file was opened.
                Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);

                // With a null id and the same unknown language, the English file is now found and
                // opened.
                var opened = TechDbEnvironment.Call<Status>(new Startup().OpenHelp(TechDbEnvironment.Args(new { id = (string)null, folderName = "nosuchlanguage" })));

                Assert.Equal("file opened", opened.Message);
                // The viewer runs on its own, so this polls up to 50 times at 100 ms, about 5
                // seconds, until the file has content.
                for (int i = 0; i < 50 && new FileInfo(viewed).Length == 0; i++) System.Threading.Thread.Sleep(100);
                Assert.Equal(Path.Combine(english, "CAM_Help.chm"), File.ReadAllText(viewed).Trim());
            }
            finally
            {
                // Clears the variable and deletes the whole lang folder, not only english.
                Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", null);
                Directory.Delete(Path.GetDirectoryName(english), true);
                File.Delete(viewer);
                File.Delete(viewed);
            }
        }

        [Fact]
        public void AddinChecksAnswerForNoRunningHost()
        {
            var startup = new Startup();

            var check = TechDbEnvironment.Call<Status>(startup.checkCamworksAddin(TechDbEnvironment.Args(new { })));
            var loaded = TechDbEnvironment.Call<Status>(startup.Invoke_IsAddinLoaded(TechDbEnvironment.Args(new { title = "Technology Database 2026" })));
            // A two-character title gives FAILED, while the full title gives SUCCESS with the
            // message "addin is not loaded".
            var shortTitle = TechDbEnvironment.Call<Status>(startup.Invoke_IsAddinLoaded(TechDbEnvironment.Args(new { title = "ab" })));

            Assert.Equal(StatusCode.SUCCESS, check.Code);
            Assert.Equal(StatusCode.SUCCESS, loaded.Code);
            Assert.Equal("addin is not loaded", loaded.Message);
            Assert.Equal(StatusCode.FAILED, shortTitle.Code);
        }

        [Fact]
        public void MaterialLibraryCallsAnswerNotInstalledWithoutItsComServer()
        {
            var startup = new Startup();
            // metricMode is passed as the string "True", not a bool. The same args object is
            // shared by all four calls.
            var args = TechDbEnvironment.Args(new { metricMode = "True" });

            // GetMachineDuty answers null rather than a Status.
            Assert.Null(TechDbEnvironment.Call<object>(startup.GetMachineDuty(args)));
            // All three tasks are started when the array is built, before any of them is awaited.
            foreach (var call in new[] { startup.UpdateToolMaterial(args), startup.CallUpdateStockMaterialAsync(args), startup.OpenMatlibEditor(args) })
            {
                var status = TechDbEnvironment.Call<Status>(call);
                Assert.Equal(StatusCode.FAILED, status.Code);
                Assert.Equal("sMatlibIsNotInstalled", status.Message);
            }
        }

        /// <summary>
        /// Creates an empty file at folder plus the joined parts, making any missing parent
        /// folders, and returns its full path.
        /// </summary>
        private static string Touch(string folder, params string[] parts)
        {
            string path = Path.Combine(folder, Path.Combine(parts));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
            return path;
        }
    }
}
