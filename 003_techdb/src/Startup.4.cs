using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Xml;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;

namespace techdb
{
    /// <summary>
    /// Startup Class ...
    /// </summary>
    public partial class Startup
    {
        /// <summary>
        /// Check if property exists in object
        /// </summary>
        /// <param name="args">object</param>
        /// <param name="name">property name</param>
        /// <returns>true if exists, otherwise false</returns>
        private static bool IsPropertyExist(dynamic args, string name)
        {
            if (args is ExpandoObject)
                return ((IDictionary<string, object>)args).ContainsKey(name);

            return args.GetType().GetProperty(name) != null;
        }

        /// <summary>
        /// Import database
        /// </summary>
        /// <param name="args">File path to import the database</param>
        public async Task<object> ImportDatabase(dynamic args)
        {
            StreamReader sr;

            object[] myargs = (object[])args;

            if (!IsPropertyExist(myargs[0], "filePath"))
            {
                return new Status(StatusCode.FAILED, "filePath is missing in argument");
            }

            string filePath = ((dynamic)myargs[0]).filePath;

            try
            {
                sr = new StreamReader(filePath);

                string line = sr.ReadToEnd();

                using (var connectionFactory = new ConnectionFactory())
                using (var connection = connectionFactory.GetConnection())
                {
                    connection.Open();

                    using (var tran = connection.BeginTransaction())
                    using (var command = ConnectionFactory.GetDbCommand(connection, Utils.IsSQLiteDatabase(connection) ? ConnectionType.sqlite : ConnectionType.msaccess, line))
                    {
                        command.Open();
                        command.ExecuteNonQuery();
                        tran.Commit();
                    }
                }

                sr.Close();

            }
            catch (Exception e)
            {
                Console.WriteLine("Import Exception : " + e.Message);
                return new Status(StatusCode.FAILED, e.Message);
            }

            return new Status(StatusCode.SUCCESS, "success");
        }


        /// <summary>
        /// Replace database
        /// </summary>
        /// <param name="args">File path to replace</param>
        public async Task<object> ReplaceDatabase(dynamic args)
        {
            int count = 0;
            object[] arrayResult;
            ExpandoObject result;

            object[] myargs = (object[])args;

            if (myargs.Length == 0)
            {
                Console.WriteLine("sArgsFileNotValid");
                return false;
            }

            ExpandoObject obj = new ExpandoObject();

            foreach (KeyValuePair<string, dynamic> keyValue in (ExpandoObject)myargs[1])
            {
                AddProperty(obj, keyValue.Key, keyValue.Value);
            }

            string filePath = (string)myargs[0];
            int isClean = (int)myargs[2];

            #region modulesParse
            using (var connectionFactory = new ConnectionFactory())
            using (var connection = connectionFactory.GetConnection())
            {
                connection.Open();

                string query1 = "SELECT * FROM TDBModules WHERE Module like '1%'";

                using (var adapter = ConnectionFactory.GetDataAdapter(connection, Utils.IsSQLiteDatabase(connection) ? ConnectionType.sqlite : ConnectionType.msaccess, query1))
                {
                    var table1 = new DataTable();
                    adapter.Fill(table1);

                    List<string> resultString = new List<string>();

                    foreach (DataRow item in table1.Rows)
                    {
                        resultString.Add(item[2].ToString() + item[3] + item[4]);
                    }

                    resultString.Sort();
                    string mKey = resultString[resultString.Count - 1];

                    result = new ExpandoObject();

                    AddProperty(result, "ime.2.0.0.mainver", mKey[1]);
                    AddProperty(result, "ime.2.0.0.subver", mKey[2]);
                    AddProperty(result, "ime.2.0.0.subrel", mKey[3]);
                }


                string query2 = string.Format("UPDATE SetupTable SET mainkey='{0}', subkey='{1}', subrel='{2}'", ((IDictionary<string, object>)result)["ime.2.0.0.mainver"], ((IDictionary<string, object>)result)["ime.2.0.0.subver"], ((IDictionary<string, object>)result)["ime.2.0.0.subrel"]);

                using (var command = ConnectionFactory.GetDbCommand(connection, Utils.IsSQLiteDatabase(connection) ? ConnectionType.sqlite : ConnectionType.msaccess, query2))
                {
                    command.Open();

                    count = command.ExecuteNonQuery();
                }
            }

            #endregion

            string[] arr = new string[9] {
                                "turning",
                                "milling",
                                "post",
                                "gridschemas",
                                "steel",
                                "pipes",
                                "titanium",
                                "aluminium",
                                "indexables" };
            string connectionString = myargs[0] + "," + myargs[1] + "," + myargs[2];
            string res = "0";
            bool myArray = IsNotNullOrEmpty(arr);
            if (myArray == false)
            {
                arrayResult = new object[6];
                arrayResult.SetValue(true, 0);
                arrayResult.SetValue("noChanges", 1);
                arrayResult.SetValue(res, 2);
                arrayResult.SetValue("", 3);
                arrayResult.SetValue("", 4);
                arrayResult.SetValue(count, 5);
                return arrayResult;
            }
            foreach (var value in arr)
            {
                if (value != "")
                {
                    Console.WriteLine("GC called");
                    GC.Collect();
                    var moduleName = value;
                    dynamic input = new ExpandoObject();
                    IDictionary<string, object> descriptor = input;

                    descriptor.Add("filePath", filePath);
                    descriptor.Add("isClean", isClean);
                    descriptor.Add("moduleName", moduleName);

                    object[] newArgs = new object[1] { descriptor };

                    res = await SWCAMSonarTechDBHelpers.ImportModuleAsync(newArgs).ConfigureAwait(true);
                    Console.WriteLine("Getting result at" + res);
                }
            };
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();

            arrayResult = new object[6];
            arrayResult.SetValue(true, 0);
            arrayResult.SetValue(res, 1);
            arrayResult.SetValue(connectionString, 2);
            arrayResult.SetValue(((IDictionary<string, object>)result)["ime.2.0.0.mainver"] + "." + ((IDictionary<string, object>)result)["ime.2.0.0.subver"] + "." + ((IDictionary<string, object>)result)["ime.2.0.0.subrel"], 3);
            arrayResult.SetValue("", 4);
            arrayResult.SetValue(count, 5);
            return arrayResult;
        }

        string GenerateUniqueFileName(string backupFilePath)
        {
            string directoryPath = Path.GetDirectoryName(backupFilePath);
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(backupFilePath);
            string extension = Path.GetExtension(backupFilePath);

            int count = 1;
            while (File.Exists(backupFilePath))
            {
                backupFilePath = Path.Combine(directoryPath, fileNameWithoutExt + " " + count + extension);
                count++;
            }

            FileInfo fileInfo = new FileInfo(backupFilePath);
            return fileInfo.FullName;
        }

        /// <summary>
        /// Do Database Backup
        /// <returns>true if database backup done otherwise false</returns>
        /// </summary>
        private bool DoDatabaseBackup(ref string backupFilePath)
        {
            Dictionary<string, string>
                parameters = new Dictionary<string, string>();

            ReadConfiguredParamaters(ref parameters);

            if (parameters["databaseType"] == "ms-access" || parameters["databaseType"] == "sqlite")
            {
                string strBackupFilePath = Path.Combine(Path.GetDirectoryName(parameters["filePath"]), "Backup of " + Path.GetFileName(parameters["filePath"]));

                backupFilePath = GenerateUniqueFileName(strBackupFilePath);

                File.Copy(parameters["filePath"], backupFilePath);

                Console.WriteLine("Backup done successfully at " + backupFilePath);

                return true;
            }
            else if (parameters["databaseType"] == "sql")
            {
                string database = "";

                string backUpFilePath = @"D:\CWTempSQL.bak";

                var connectionFactory = new ConnectionFactory();

                try
                {
                    dynamic connection = null;
                    dynamic transaction = null;

                    using (connection = connectionFactory.GetConnection(database))
                    {
                        connection.Open();

                        using (transaction = connection.BeginTransaction())
                        {
                            string sql = string.Format("BACKUP DATABASE [{0}] TO DISK='{1}'", parameters["databaseName"].Trim().Replace("]", "]]"), backUpFilePath);

                            ConnectionType connectionType = Utils.IsSQLiteDatabase(ref connection) ? ConnectionType.sqlite : ConnectionType.msaccess;
                            using (var cmd = ConnectionFactory.GetDbCommand(ref connection, ref transaction, connectionType, sql))
                            {
                                connection.Open();
                                cmd.ExecuteNonQuery();
                            }
                            transaction.Commit();
                        }
                    }
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Release Database connection
        /// </summary>
        private void ReleaseDBConnection(ref dynamic _connection)
        {
            if (_connection != null)
            {
                _connection.Close();
                _connection = null;
            }
        }

        /// <summary>
        /// Read Configured Paramaters
        /// <returns>Status object</returns>
        /// </summary>
        /// <param name="outParams">outParams Dictionary</para>
        private Status ReadConfiguredParamaters(ref Dictionary<string, string> outParams)
        {
            try
            {
                XmlDocument doc = new XmlDocument();

                string configFilePath = getConfigFilePath();

                outParams.Add("configFilePath", configFilePath);

                List<gridschema> items = new List<gridschema>(); ;

                SettingConfiguredParamaters(ref outParams);

                doc.Load(configFilePath);

                XmlNode rootNode = doc.DocumentElement;

                if (rootNode is object)
                {
                    XmlNode applicationNode = rootNode.SelectSingleNode("applicationSettings");

                    if (applicationNode is object)
                    {
                        XmlNodeList settingNode = applicationNode.SelectNodes("setting");

                        if (settingNode is object)
                        {
                            // All setting tags in database.config
                            foreach (XmlNode setting in settingNode)
                            {
                                foreach (XmlAttribute attr in setting.Attributes)
                                {
                                    // Need to move from setting node to modules node
                                    if (attr.Name.ToLower().Equals("appruntimetype"))
                                    {
                                        XmlNode modulesNode = applicationNode.SelectSingleNode("modules");

                                        if (modulesNode == null)
                                        {
                                            modulesNode = doc.CreateNode(XmlNodeType.Element, "modules", "");
                                        }

                                        var modAtrt = doc.CreateAttribute("appRuntimeType");

                                        modAtrt.Value = attr.Value;

                                        modulesNode.Attributes.Append(modAtrt);

                                        applicationNode.AppendChild(modulesNode);

                                        applicationNode.RemoveChild(setting);
                                    }

                                    else if (attr.Name.ToLower().Equals("forcetoimport"))
                                    {
                                        outParams.Add("forceToImport", attr.Value);
                                    }

                                    else if (attr.Name.ToLower().Equals("name") && attr.Value.ToLower().Equals("connectionstring") && !outParams.ContainsKey("connectionString"))
                                    {
                                        outParams.Add("connectionString", "");

                                        XmlNode valueNode = setting.SelectSingleNode("value");

                                        if (valueNode is object)
                                        {
                                            outParams["connectionString"] = valueNode.InnerText;
                                        }
                                    }
                                }
                            }
                        }

                        // For all kind of modules node
                        // set appRuntimeType in database.config
                        XmlNode modules = applicationNode.SelectSingleNode("modules");

                        if (modules is object)
                        {
                            foreach (XmlAttribute attr in modules.Attributes)
                            {
                                if (attr.Name.ToLower().Equals("appruntimetype"))
                                {
                                    outParams.Add("appRuntimeType", attr.Value);
                                }
                                else
                                {
                                    outParams.Add(attr.Name, attr.Value);
                                }
                            }
                        }

                    }
                }

                doc.Save(configFilePath);

                return new Status(StatusCode.SUCCESS, "success");
            }
            catch (Exception e)
            {
                return new Status(StatusCode.FAILED, e.Message);
            }
        }

        /// <summary>
        /// getAppDataPath
        /// </summary>
        /// <param name="regKey">Register key path</param>
        /// <param name="configFolder">config folder path</param>
        /// <returns>true if data is set in cell, otherwise false</returns>

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Registry' is unsupported on: 'ios', 'maccatalyst', 'tvos'
        private bool getAppDataPath(string regKey, ref string configFolder)
        {
            try
            {
                string cellData = null;

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey))
                {
                    if (key is object)
                    {
                        cellData = (string)key.GetValue("CWDataPath");
                    }
                }

                if (cellData is null)
                {
                    using (RegistryKey machineKey = Registry.LocalMachine.OpenSubKey(regKey))
                    {
                        if (machineKey is object)
                        {
                            cellData = (string)machineKey.GetValue("CWDataPath");
                        }
                    }
                }

                if (cellData is null)
                    return false;

                configFolder = cellData;
                return true;
            }

            catch (Exception ex)
            {
                Console.WriteLine("Registry reading Error : {0}", ex.Message);
            }

            return false;
        }


        /// <summary>
        /// Get config file path
        /// </summary>
        /// <return>config file path</return>
        private string getConfigFilePath()
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string configFilePath = string.Empty;
            string appDataFolder = string.Empty;

            string localConfigFile = Path.Combine(assemblyFolder, CONFIG_FILE_NAME);

            if (File.Exists(localConfigFile))
            {
                return localConfigFile;
            }

            if (getAppDataPath("SOFTWARE\\SOLIDWORKS\\SOLIDWORKS CAM\\2026", ref appDataFolder))
            {
                configFilePath = Path.Combine(appDataFolder, TECHDB_FOLDER, CONFIG_FILE_NAME);

                if (File.Exists(configFilePath))
                {
                    return configFilePath;
                }

                Console.WriteLine("config file does not exist");

                configFilePath = Path.Combine(assemblyFolder, CONFIG_FILE_NAME);
                return configFilePath;
            }

            return configFilePath;
        }

        /// <summary>
        /// Get post controller path
        /// </summary>
        /// <returns>post controller path</returns>
        private string getPostControllerPath()
        {
            string controllerPath = null;

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\SOLIDWORKS\\SOLIDWORKS CAM\\PostData"))
                {
                    if (key is object)
                    {
                        controllerPath = (string)key.GetValue("ControllerPath");
                    }
                    else
                    {
                        using (RegistryKey machineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\SOLIDWORKS\\SOLIDWORKS CAM\\PostData"))
                        {
                            if (machineKey is object)
                            {
                                controllerPath = (string)machineKey.GetValue("ControllerPath");
                            }
                        }
                    }

                    if ("" == controllerPath || controllerPath is null)
                    {
                        using (RegistryKey fallbackKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\SOLIDWORKS\\SOLIDWORKS CAM\\PostData"))
                        {
                            if (fallbackKey is object)
                            {
                                controllerPath = (string)fallbackKey.GetValue("ControllerPath");
                            }
                        }
                    }
                }

                return controllerPath;
            }

            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return null;
        }

#pragma warning restore CA1416 // This call site is reachable on all platforms. 'Registry' is unsupported on: 'ios', 'maccatalyst', 'tvos'

        /// <summary>
        /// Validate database version
        /// <returns>Status object</returns>
        /// </summary>
        /// <param name="connectionString">Database connection string</para>
        private Status ValidateDatabaseVersion(string connectionString)
        {
            var connectionFactory = new ConnectionFactory();
            dynamic connection = null;
            string techDBVersion = "none",
                   uiVersion = "2025/0701";

            Status validationStatus = new Status();

            validationStatus.Code = StatusCode.FAILED;
            validationStatus.Message = "sInvalidDatabaseVersion";

            try
            {
                Console.WriteLine(connectionString);

                using (connection = connectionFactory.GetConnection(connectionString))
                {
                    connection.Open();

                    dynamic query = @"SELECT [Version] FROM TechDBVerInfoTable";

                    using (var adapter = ConnectionFactory.GetDataAdapter(ref connection, query))
                    {
                        var table = new DataTable();
                        adapter.Fill(table);

                        techDBVersion = table.Rows[0].ItemArray[0].ToString(); ;
                    }
                }

                Console.WriteLine("Tech DB Version : " + techDBVersion);
                Console.WriteLine("Application DB Version : " + uiVersion);

                if (techDBVersion.Equals(uiVersion))
                {
                    return new Status(StatusCode.SUCCESS, "success");
                }

                validationStatus.Info = new KeyValuePair<string, string>("dbVersion", $"{techDBVersion}|{uiVersion}");
                return validationStatus;
            }

            catch (Exception e)
            {
                Console.WriteLine(e.Message);

                validationStatus.Code = StatusCode.FAILED;
                validationStatus.Info = new KeyValuePair<string, string>("dbVersion", $"{techDBVersion}|{uiVersion}");

                if (e.HResult == -2147467259)
                {
                    validationStatus.Message = "sDatabasePermissionMessage";
                    validationStatus.Info = new KeyValuePair<string, string>("dbVersion", $"PermissionDenied|{uiVersion}");
                }

                return validationStatus;
            }
        }
    }
}
