/*
 * Wraps a COM material library, reached by ProgID and late-bound reflection calls, to give counts
 * and names for materials, machine duties and operation tools. The constructor points the library
 * at a config file in its program path and checks developer credentials once, and that result
 * gates most later calls. The count methods fill dictionaries keyed by 1-based position, and the
 * name methods read those dictionaries, loading them first when they are empty. Tool lists and
 * old-to-new operation ID mappings are cached per opType and shared by ToolCount and ToolName.
 * Errors are written to the console and turned into default return values instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace techdb
{
    internal class MatlibWrapper
    {
        /// <summary>
        /// Set once by the constructor; when false, the query methods skip the library and return
        /// their defaults (0, an empty string or 1).
        /// </summary>
        private bool isValidDeveloperID = false;
        /// <summary>
        /// Material common names keyed by 1-based position in the list from GetActiveMaterials;
        /// filled by MaterialCount.
        /// </summary>
        private Dictionary<int, string> activeMaterials;
        /// <summary>
        /// Machine duty names keyed by 1-based position in the list from GetMaterialDuties; filled
        /// by ClassCount.
        /// </summary>
        private Dictionary<int, string> activeMachineDuty;
        /// <summary>
        /// Caches GetOpIDFromOldOpID results: the key is the caller's opType, and the value is the
        /// ID passed to GetToolsForOperation.
        /// </summary>
        private Dictionary<int, int> mapOldNewOpIds;
        /// <summary>
        /// Tool lists keyed by the caller's opType, not the translated ID. Entries are added once
        /// and never replaced, so later changes in the library are not seen.
        /// </summary>
        private Dictionary<int, List<MaterialSpeedFeedOpTool>> mapOperationTools;
        public MatlibWrapper()
        {
            // The constructor has no try block, so an unregistered ProgID or a failed creation
            // throws to the caller.
            Type typeAPIUtils = Type.GetTypeFromProgID("MaterialLibraryCOM.APIUtils");
            object objAPIUtils = Activator.CreateInstance(typeAPIUtils);
            // ProgramPath ends in a backslash, or is empty if its lookup failed, and then the
            // config name is used as a relative path.
            string conFile = ProgramPath() + "MaterialLibrary.config";
            activeMaterials = new Dictionary<int, string>();
            activeMachineDuty = new Dictionary<int, string>();
            mapOldNewOpIds = new Dictionary<int, int>();
            mapOperationTools = new Dictionary<int, List<MaterialSpeedFeedOpTool>>();

            // The application path is set before SetDeveloperID runs, and SetDeveloperID creates
            // its own APIUtils instance.
            typeAPIUtils.InvokeMember("SetApplicationPath", System.Reflection.BindingFlags.InvokeMethod, null, objAPIUtils, new[] { conFile });
            isValidDeveloperID = SetDeveloperID();
        }

        /// <summary>
        /// Passes the name and password strings to the library's SetDeveloperID. Returns true only
        /// when the library returns true; a false result or any exception gives false.
        /// </summary>
        public bool SetDeveloperID()
        {
            try
            {
                string[] devIdArgs = new[] { "YOUR_DEVELOPER_NAME", "YOUR_DEVELOPER_PASSWORD" };

                Type typeAPIUtils = Type.GetTypeFromProgID("MaterialLibraryCOM.APIUtils");
                object objAPIUtils = Activator.CreateInstance(typeAPIUtils);
                // The result is unboxed as bool, so a non-bool return throws, and the catch turns
                // that into false.
                bool bVal = (bool)typeAPIUtils.InvokeMember("SetDeveloperID", System.Reflection.BindingFlags.InvokeMethod, null, objAPIUtils, devIdArgs);

                if (bVal == true)
                {
                    Console.WriteLine("Valid matlib user");
                    return true;
                }
                else
                {
                    Console.WriteLine("Invalid matlib user");
                }
            }
            catch (Exception ex) { Console.WriteLine("Error (isValidDeveloperID): {0}", ex.Message); }
            return false;
        }

        /// <summary>
        /// Asks APIUtils for its ProgramPath, keeps the directory part and appends a backslash so a
        /// file name can be joined directly. Returns an empty string if any step throws.
        /// </summary>
        public string ProgramPath()
        {
            string strPath = string.Empty;
            try
            {
                Type typeAPIUtils = Type.GetTypeFromProgID("MaterialLibraryCOM.APIUtils");
                object obAPIUtils = Activator.CreateInstance(typeAPIUtils);
                strPath = typeAPIUtils.InvokeMember("ProgramPath", System.Reflection.BindingFlags.InvokeMethod, null, obAPIUtils, null).ToString();
                strPath = Path.GetDirectoryName(strPath) + "\\";
                // Removes any file:\ prefix left after GetDirectoryName so the value works as a
                // plain path.
                strPath = strPath.Replace(@"file:\", "");
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return strPath;
        }

        /// <summary>
        /// Fetches the duty list from MaterialService, rebuilds activeMachineDuty and returns the
        /// list length. Returns 0 when credentials are invalid, when the list is null or when a
        /// call fails.
        /// </summary>
        public int ClassCount()
        {
            int iCount = 0;
            try
            {
                if (isValidDeveloperID)
                {
                    Type typeMaterials = Type.GetTypeFromProgID("MaterialLibraryCOM.MaterialService");
                    object objMaterial = Activator.CreateInstance(typeMaterials);
                    var classes = typeMaterials.InvokeMember("GetMaterialDuties", System.Reflection.BindingFlags.InvokeMethod, null, objMaterial, null);

                    if (classes != null)
                    {
                        var lstClasses = (System.Collections.IList)classes;
                        iCount = lstClasses.Count;
                        // Cleared first because Add would throw on keys that an earlier load
                        // already added.
                        activeMachineDuty.Clear();
                        int index = 1;
                        // dynamic reads DutyName at run time, and an item without it throws into
                        // the catch. Example: duties [A, B] give 1 → A and 2 → B.
                        foreach (dynamic item in lstClasses)
                        {
                            activeMachineDuty.Add(index, item.DutyName);
                            index++;
                        }
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return iCount;
        }

        /// <summary>
        /// Returns the duty name for a 1-based clsID, loading through ClassCount when nothing is
        /// loaded yet. An unknown ID gives an empty string.
        /// </summary>
        public string ClassName(int clsID)
        {
            string strClsName = string.Empty;
            try
            {
                if (isValidDeveloperID)
                {
                    // An empty dictionary is read as not loaded, so if the library has no duties
                    // the list is fetched again on every call.
                    if (activeMachineDuty.Count == 0)
                    {
                        ClassCount();
                    }

                    return activeMachineDuty.ContainsKey(clsID) ? activeMachineDuty[clsID] : "";
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return strClsName;
        }

        /// <summary>
        /// Follows the same pattern as ClassCount, for materials from GetActiveMaterials keyed by
        /// CommonName.
        /// </summary>
        public int MaterialCount()
        {
            int iCount = 0;
            try
            {
                if (isValidDeveloperID)
                {
                    Type typeMaterials = Type.GetTypeFromProgID("MaterialLibraryCOM.MaterialService");
                    object objMaterial = Activator.CreateInstance(typeMaterials);
                    var materials = typeMaterials.InvokeMember("GetActiveMaterials", System.Reflection.BindingFlags.InvokeMethod, null, objMaterial, null);

                    if (materials != null)
                    {
                        var lstMaterials = (System.Collections.IList)materials;
                        iCount = lstMaterials.Count;
                        activeMaterials.Clear();
                        int index = 1;
                        foreach (dynamic item in lstMaterials)
                        {
                            activeMaterials.Add(index, item.CommonName);
                            index++;
                        }
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return iCount;
        }

        /// <summary>
        /// Returns the name for a 1-based matID, loading through MaterialCount when the dictionary
        /// is empty. Example: matID 5 with three materials returns an empty string.
        /// </summary>
        public string MaterialName(int matID)
        {
            string strMaterialName = string.Empty;
            try
            {
                if (isValidDeveloperID)
                {
                    if (activeMaterials.Count == 0)
                    {
                        MaterialCount();
                    }

                    return activeMaterials.ContainsKey(matID) ? activeMaterials[matID] : "";
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return strMaterialName;
        }

        /// <summary>
        /// Translates opType to the library's operation ID, fetches and caches its tools, and
        /// returns how many there are. Both caches are keyed by opType alone.
        /// </summary>
        public int ToolCount(int matID, int clsID, int opType)
        {
            int iCount = 0;
            try
            {
                if (isValidDeveloperID)
                {
                    // One argument array serves both calls: first it holds the old ID, and later
                    // it is overwritten with the new ID.
                    object[] args = new object[1];
                    args[0] = opType;

                    Type typeFeedSpeedService = Type.GetTypeFromProgID("MaterialLibraryCOM.MaterialFeedSpeedService");
                    object objFeedSpeedService = Activator.CreateInstance(typeFeedSpeedService);

                    int iNewOpId = 0;

                    if (mapOldNewOpIds.ContainsKey(opType))
                    {
                        iNewOpId = mapOldNewOpIds[opType];
                    }
                    else
                    {
                        iNewOpId = Convert.ToInt32(typeFeedSpeedService.InvokeMember("GetOpIDFromOldOpID", System.Reflection.BindingFlags.InvokeMethod, null, objFeedSpeedService, args));
                        mapOldNewOpIds.Add(opType, iNewOpId);
                    }

                    // A cached list returns its count without a library call. ToolName fills the
                    // same cache, so either method can run first.
                    if (mapOperationTools.ContainsKey(opType))
                    {
                        iCount = mapOperationTools[opType].Count;
                    }
                    else
                    {
                        args[0] = iNewOpId;
                        // A null result makes col.Count throw, so the catch returns 0 and nothing
                        // is cached for this opType.
                        var col = (System.Collections.IList)typeFeedSpeedService.InvokeMember("GetToolsForOperation", System.Reflection.BindingFlags.InvokeMethod, null, objFeedSpeedService, args);
                        iCount = col.Count;

                        List<MaterialSpeedFeedOpTool> tools = new List<MaterialSpeedFeedOpTool>();
                        int index = 1;
                        // Tool IDs are 1-based positions in the returned order, and ToolName
                        // matches toolId against them. Example: three tools get IDs 1, 2 and 3.
                        foreach (dynamic tool in col)
                        {
                            MaterialSpeedFeedOpTool toolObj = new MaterialSpeedFeedOpTool();
                            toolObj.ID = index;
                            toolObj.ToolName = tool.ToolName;

                            tools.Add(toolObj);
                            index++;
                        }

                        // The list is added after the loop, so a failure while reading a tool
                        // leaves nothing cached and the next call fetches again.
                        mapOperationTools.Add(opType, tools);
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return iCount;
        }

        /// <summary>
        /// Resolves the tool list the same way as ToolCount, sharing its caches, then returns the
        /// name whose ID equals toolId, or an empty string when none matches.
        /// </summary>
        public string ToolName(int matID, int clsID, int opType, int toolId)
        {
            string strToolName = string.Empty;
            try
            {
                if (isValidDeveloperID)
                {
                    object[] args = new object[1];
                    args[0] = opType;

                    Type typeFeedSpeedService = Type.GetTypeFromProgID("MaterialLibraryCOM.MaterialFeedSpeedService");
                    object objFeedSpeedService = Activator.CreateInstance(typeFeedSpeedService);

                    int iNewOpId = 0;

                    if (mapOldNewOpIds.ContainsKey(opType))
                    {
                        iNewOpId = mapOldNewOpIds[opType];
                    }
                    else
                    {
                        iNewOpId = Convert.ToInt32(typeFeedSpeedService.InvokeMember("GetOpIDFromOldOpID", System.Reflection.BindingFlags.InvokeMethod, null, objFeedSpeedService, args));
                        mapOldNewOpIds.Add(opType, iNewOpId);
                    }

                    List<MaterialSpeedFeedOpTool> tools = new List<MaterialSpeedFeedOpTool>();

                    MaterialSpeedFeedOpTool item;
                    if (mapOperationTools.ContainsKey(opType))
                    {
                        tools = mapOperationTools[opType];
                    }
                    else
                    {
                        args[0] = iNewOpId;
                        var col = (System.Collections.IList)typeFeedSpeedService.InvokeMember("GetToolsForOperation", System.Reflection.BindingFlags.InvokeMethod, null, objFeedSpeedService, args);

                        int index = 1;
                        foreach (dynamic tool in col)
                        {
                            MaterialSpeedFeedOpTool toolObj = new MaterialSpeedFeedOpTool();
                            toolObj.ID = index;
                            toolObj.ToolName = tool.ToolName;

                            tools.Add(toolObj);

                            index++;
                        }

                        mapOperationTools.Add(opType, tools);
                    }

                    // Example: with tools [X, Y], toolId 2 returns Y, while toolId 0 or 3 finds
                    // nothing and returns an empty string.
                    item = tools.Find(toolObj => toolObj.ID == toolId);
                    return item != null ? item.ToolName : "";
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return strToolName;
        }

        /// <summary>
        /// Asks MaterialFeedSpeedService for the duty index of a name. The value starts at 1, so
        /// invalid credentials or a failed call or conversion still return 1.
        /// </summary>
        public int ClassIndex(string sclassName)
        {
            int iClassIndex = 1;
            try
            {
                if (isValidDeveloperID)
                {
                    object[] args = new object[1];
                    args[0] = sclassName;

                    Type typeFeedSpeedService = Type.GetTypeFromProgID("MaterialLibraryCOM.MaterialFeedSpeedService");
                    object objFeedSpeedService = Activator.CreateInstance(typeFeedSpeedService);

                    iClassIndex = Convert.ToInt32(typeFeedSpeedService.InvokeMember("GetMachineDutyIndex", System.Reflection.BindingFlags.InvokeMethod, null, objFeedSpeedService, args));
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return iClassIndex;
        }

        /// <summary>
        /// Looks up a material ID by common name through MaterialService. Like ClassIndex, it
        /// returns 1 when credentials are invalid or the lookup fails.
        /// </summary>
        public int MaterialIndex(string smaterialName)
        {
            int iMatIndex = 1;
            try
            {
                if (isValidDeveloperID)
                {
                    object[] args = new object[1];
                    args[0] = smaterialName;

                    Type typeMaterialsService = Type.GetTypeFromProgID("MaterialLibraryCOM.MaterialService");
                    object objMaterialsService = Activator.CreateInstance(typeMaterialsService);

                    iMatIndex = Convert.ToInt32(typeMaterialsService.InvokeMember("GetMaterialIDByCommonName", System.Reflection.BindingFlags.InvokeMethod, null, objMaterialsService, args));
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return iMatIndex;
        }

        /// <summary>
        /// Sets MetricMode on a new APIUtils instance without checking the developer ID. Returns
        /// true when the property set does not throw.
        /// </summary>
        public bool SetMatlibUnit(bool isMetricMode)
        {
            try {

                object[] args = new object[1];
                args[0] = isMetricMode;

                Type typeAPIUtils = Type.GetTypeFromProgID("MaterialLibraryCOM.APIUtils");
                object objAPIUtils = Activator.CreateInstance(typeAPIUtils);
                // SetProperty binding assigns args[0] as the property value instead of calling a
                // method.
                typeAPIUtils.InvokeMember("MetricMode", System.Reflection.BindingFlags.SetProperty, null, objAPIUtils, args);
                return true;
            } catch (Exception ex) { Console.WriteLine("Error (Matlib) SetMatlibUnit : " + ex.Message); }

            return false;

        }
    }
}
