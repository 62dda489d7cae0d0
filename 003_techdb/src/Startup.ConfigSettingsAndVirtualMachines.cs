/*
 * Gives a caller configuration values, virtual machine folder data and database import entry
 * points, each as an async method that takes an untyped args object. The config method builds a
 * string dictionary from configured parameters, helper lookups, registry reads and fixed flag
 * strings, then returns it as JSON, or a Status on failure. The two virtual machine methods both
 * take the path from getVirtualMachinePath and drop a trailing backslash. The listing method then
 * reads the subfolder names under one machine folder. The import methods pass args on to the async
 * import helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace techdb
{
    public partial class Startup
    {
        /// <summary>
        /// Returns a JSON string on success but a Status object on failure, so callers must check
        /// which one they got. Nothing is awaited, so the work runs synchronously.
        /// </summary>
        public async Task<object> Invoke_GetConfigSettings(object args)
        {
            try
            {
                Dictionary<string, string> configSettings = new Dictionary<string, string>();

                // The configured parameters go in first. Dictionary.Add throws on a duplicate key,
                // so if that method adds any key that is also added below, the whole call ends in
                // the FAILED Status.
                ReadConfiguredParamaters(ref configSettings);
                configSettings.Add("interfacialValue", getInterfacialValue());
                configSettings.Add("turnBAxisContinuousSupport", getturnBAxisContinuousSupportValue());
                // Fixed values, not read from any setting. Each is the string "0" or "1" rather
                // than a bool.
                configSettings.Add("turnEnablePinchFaceValue", "0");
                configSettings.Add("turnEnablePinchIDValue", "0");
                configSettings.Add("turnEnablePinchGrooveValue", "0");
                configSettings.Add("turnEnablePinchCutoffValue", "0");
                // Registry-backed entries take whatever string getRegistryValue returns for that
                // key path and value name.
                configSettings.Add("spindleDirectionAsPerHandOfCut", getRegistryValue("Software\\SolidWorks\\SOLIDWORKS CAM\\2026\\Debug", "SpindleDirectionAsPerHandOfCut"));

                configSettings.Add("toolingPath", getRegistryValue("Software\\SolidWorks\\SOLIDWORKS CAM\\2026", "CWDataPath"));
                configSettings.Add("turnPrimeTurnSupport", "0");
                configSettings.Add("PrimeTurningSupportForFaceFinish", "0");
                configSettings.Add("ManageSettingSupport", "1");
                configSettings.Add("BarrelToolSupport", "1");
                configSettings.Add("EnableProbeAngleCycles", "1");
                configSettings.Add("EnableProbeAdditionalParamCRF", "1");
                configSettings.Add("EnableProbeTypeOnMch", "1");
                configSettings.Add("EnableProbeAngleParamCRF", "1");
                configSettings.Add("Enable_TiltTool_byContactPointOption", "0");
                configSettings.Add("turnVoluTurnSupport", "0");
                configSettings.Add("Enable_Optimizedpecking", "1");
                configSettings.Add("Enable_BottomToTopCutting", "1");
                configSettings.Add("Enable_ShowMachine", "0");
                configSettings.Add("turnToolBlockSupport", "0");
                configSettings.Add("EnableCollets", "1");
                configSettings.Add("EnableBarBreakChamfer", "1");
                configSettings.Add("EnableCuttingParamsForInserts", "1");
                configSettings.Add("EnableWorkArea", "0");
                configSettings.Add("EnableSwissToolOffset", "0");
                configSettings.Add("EmptyStationView", "1");
                configSettings.Add("EnableChipBreak", getRegistryValue("Software\\SolidWorks\\SOLIDWORKS CAM\\2026\\Debug", "EnableChipBreak"));
                configSettings.Add("EnableFixturesInZPositiveSpace", getRegistryValue("Software\\SolidWorks\\SOLIDWORKS CAM\\2026\\Debug", "FixturesInZPositiveSpace"));
                configSettings.Add("EnableMillHolderOrientationStage2", "0");
                configSettings.Add("EnableSlidingHead", "0");
                configSettings.Add("EnableGuidebushings", "0");
                configSettings.Add("SupportSwissTurnLathes", "0");
                configSettings.Add("EnableFolderSupport", "0");
                configSettings.Add("EnableTurretMovementInZAxis", "0");
                configSettings.Add("Automation", getRegistryValue("Software\\SolidWorks\\SOLIDWORKS CAM\\2026\\Debug", "Automation"));
                configSettings.Add("EnableDuplicateStationNum", getRegistryValue("Software\\SolidWorks\\SOLIDWORKS CAM\\2026\\Debug", "EnableDuplicateStationNum"));
                // Each dictionary entry becomes one string property of a single JSON object.
                return JsonConvert.SerializeObject(configSettings);

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return new Status(StatusCode.FAILED, e.Message);
            }
         
        }
        public async Task<object> getVirturalMachinePath(object args)
        {
           
            try
            {
                 var path = getVirtualMachinePath();
                // Path.GetDirectoryName strips the last separator, so "C:\VM\" becomes "C:\VM".
                // This keeps later concatenation consistent.
                if (path.EndsWith(@"\"))
                {
                    path = Path.GetDirectoryName(path);
                }

                Console.WriteLine("Virtural Machine Path :" + path);
                return path.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (GetVirturalMachinePath): " + ex.Message);
            }
            // Reached only after an exception has been logged, so the caller gets null rather than
            // an error object.
            return null;
        }
         public async Task<object> getVirturalMachine(dynamic args)
        {
            
            try
            {
                List<string> VirtualMachinenames = new List<string>();
                
                var path = getVirtualMachinePath();
                Console.WriteLine("path 1", path);
                if (path.EndsWith(@"\"))
                {
                    path = Path.GetDirectoryName(path);

                }
                
                Console.WriteLine("path 2",path);

                // Every "Machine" substring is removed, so "MillMachine" becomes "Mill". The
                // result is joined to the base path with a backslash to name the folder to list.
                var machineName = ((string)args.machineName).Replace("Machine","");
                Console.WriteLine("Path  3",path+machineName);
                    var directoryCollection = Directory.EnumerateDirectories(path + "\\" + machineName);
                    for (int count = 0; count < directoryCollection.Count(); count++)
                    {
                        var directory = directoryCollection.ElementAt(count);
                        // Keeps only the text after the last backslash, so "C:\VM\Mill\Haas"
                        // yields "Haas".
                        VirtualMachinenames.Add(directory.Substring(directory.LastIndexOf(@"\") + 1, (directory.Length) - (directory.LastIndexOf(@"\") + 1)));
                    }
                // Distinct returns a deferred sequence over the collected names, not a list.
                return VirtualMachinenames.Distinct();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (GetVirtualMachine): " + ex.Message);
            }
            return null;
        }
        public async Task<object> importDatabaseIntoMachine(dynamic args)
        {
            // Clears the flag before a single import. The batch entry point below leaves it as it
            // is.
            isInAnotherProcess = false;
            return await ImportDatabaseAsync(args);  // Make Async Call
        }
        public async Task<object> importDatabaseBatchMode(dynamic args)
        {
            return await ImportDatabaseBatchModeAsync(args); // Make Async Call
        }
    }
}
