/*
 * Starts the installed Matlib material editor in the unit mode the caller asks for, and hands
 * database replacement on to ReplaceDatabaseAsync. GetMatlibObject reports through isMatDb which
 * kind of install is present, and that choice sets both how the unit is stored and which
 * executable is started. Errors come back as a FAILED Status rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Threading.Tasks;

namespace techdb
{
    public partial class Startup
    {
        
        public async Task<object> OpenMatlibEditor(dynamic args)
        {
            try
            {
                bool isMatDb = false;
                // isMatDb is set by GetMatlibObject through ref, so it must be read only after
                // this call.
                var matlib = GetMatlibObject(ref isMatDb);
                if (matlib == null)
                    return new Status(StatusCode.FAILED, "sMatlibIsNotInstalled");

                string MatLibPath = matlib.ProgramPath();
                Console.WriteLine("Matlib Installation Path : " + MatLibPath);
                var exePath = "";
                var exeName = "";

                if (!isMatDb)
                {
                    string metricModeKey = "metric mode";
                    // For this install the unit is handed over by writing the requested mode into
                    // settings.ini in the install folder.
                    var iniFile = new IniFile(Path.Combine(MatLibPath, "settings.ini"));
                    iniFile.Write(metricModeKey, args.metricMode, "settings");

                    exeName = "Matlib";
                    exePath = Path.Combine(MatLibPath, "Matlib.exe");
                }
                else
                {
                    // Only the exact text "True" selects metric, so "true" or "False" both select
                    // non-metric.
                    var isMetric = (args.metricMode == "True") ? true : false;
                    matlib.SetMatlibUnit(isMetric); // Dynamically set Matlib database unit from the requested mode
                    exeName = "Material Library";
                    exePath = Path.Combine(MatLibPath, "Material Library.exe");
                }

                if (File.Exists(exePath))
                {
                    // Any running instances with this process name are ended first, so the editor
                    // that starts is a new process launched after the unit was set.
                    Process[] pname = Process.GetProcessesByName(exeName);
                    foreach (var item in pname)
                    {
                        item.Kill();
                    }
                    Process.Start(exePath);
                    return new Status(StatusCode.SUCCESS, "sMatlibFound");
                }
                else
                {
                    // The install path is attached so the caller can show where the editor was
                    // looked for.
                    return new Status(StatusCode.FAILED, "sMatLibEditorNotFound") { Info = new KeyValuePair<string, string>("sMatLibEditorNotFound", MatLibPath) };
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (OpenMatlibEditor): " + ex.Message);
                // Any exception, including one from killing a process, becomes a FAILED Status
                // carrying its message.
                return new Status(StatusCode.FAILED, ex.Message);
            }
        }

        public async Task<object> ReplaceDatabase(dynamic args)
        {
            return await ReplaceDatabaseAsync(args);
        }

    }
}
