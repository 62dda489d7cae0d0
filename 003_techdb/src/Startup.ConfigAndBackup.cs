/*
 * Reads database settings from an XML config file, found either next to the assembly or under a
 * folder named in the registry, and uses them to import into, back up and version-check the
 * configured database. ReadConfiguredParamaters fills a string dictionary that DoDatabaseBackup
 * keys on ("databaseType", "filePath", "databaseName"), and it also rewrites the config in place
 * before saving it. Single-file databases are backed up by copying the file beside itself under a
 * name that does not clash; server databases by running a BACKUP DATABASE command. Most failures
 * are caught, written to the console and returned as a failed Status or false.
 */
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
            // ExpandoObject keeps its dynamic members as dictionary keys rather than CLR
            // properties, so reflection would not see them and this branch checks the keys
            // instead.
            if (args is ExpandoObject)
                return ((IDictionary<string, object>)args).ContainsKey(name);

            // For other objects only a public property counts; a public field named the same is
            // not found by GetProperty and yields false.
            return args.GetType().GetProperty(name) != null;
        }

        /// <summary>
        /// Import database
        /// </summary>
        /// <param name="args">File path to import the database</param>
        public async Task<object> ImportDatabase(dynamic args)
        {
            StreamReader sr;

            // The caller passes an object array whose first element carries filePath; this cast
            // and the index below sit outside the try, so a non-array or empty array throws
            // instead of returning a failed Status.
            object[] myargs = (object[])args;

            if (!IsPropertyExist(myargs[0], "filePath"))
            {
                return new Status(StatusCode.FAILED, "filePath is missing in argument");
            }

            string filePath = ((dynamic)myargs[0]).filePath;

            try
            {
                string sqlScript;
                // The whole script is read into memory and sent to the database as one command
                // text.
                using (sr = new StreamReader(filePath))
                {
                    sqlScript = sr.ReadToEnd();
                }

                var connectionFactory = new ConnectionFactory();
                dynamic connection = connectionFactory.GetConnection(GetConnectionString());
                using (connection)
                {
                    connection.Open();

                    // The script runs inside one transaction, and Commit is only reached if
                    // ExecuteNonQuery returns without throwing.
                    dynamic tran = connection.BeginTransaction();
                    using (tran)
                    using (var command = ConnectionFactory.GetDbCommand(ref connection, ref tran, Utils.IsSQLiteDatabase(ref connection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType, sqlScript))
                    {
                        command.ExecuteNonQuery();
                        tran.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, from a missing file to a SQL error, is logged and its message is
                // returned in a failed Status.
                Console.WriteLine("Import Exception : " + e.Message);
                return new Status(StatusCode.FAILED, e.Message);
            }

            return new Status(StatusCode.SUCCESS, "success");
        }



        /// <summary>
        /// Returns the given path, or the first free variant with " 1", " 2", … inserted before the
        /// extension. For example, if "C:\db\Backup of tech.db" and "C:\db\Backup of tech 1.db"
        /// both exist, the result is "C:\db\Backup of tech 2.db". Each candidate is built from the
        /// original name, so suffixes never pile up; the result is made absolute with
        /// FileInfo.FullName.
        /// </summary>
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

            // The status returned by the config reader is not inspected; the keys read below come
            // from whatever entries it managed to add.
            ReadConfiguredParamaters(ref parameters);

            // Both of these types keep the whole database in one file, so a file copy is the
            // backup. The copy goes into the source file's folder with "Backup of " prefixed, e.g.
            // "D:\data\tech.mdb" gives "D:\data\Backup of tech.mdb".
            if (parameters["databaseType"] == "ms-access" || parameters["databaseType"] == "sqlite")
            {
                string strBackupFilePath = Path.Combine(Path.GetDirectoryName(parameters["filePath"]), "Backup of " + Path.GetFileName(parameters["filePath"]));

                backupFilePath = GenerateUniqueFileName(strBackupFilePath);

                // File.Copy does not overwrite, so the unique name keeps it from failing on an
                // earlier backup; exceptions in this branch are not caught here and reach the
                // caller.
                File.Copy(parameters["filePath"], backupFilePath);

                Console.WriteLine("Backup done successfully at " + backupFilePath);

                return true;
            }
            else if (parameters["databaseType"] == "sql")
            {
                string connectionString = GetConnectionString();

                // The server writes the file; the path is this machine's temporary folder, so a
                // server on this machine puts it where the caller reports and deletes it.
                string backUpFilePath = GenerateUniqueFileName(Path.Combine(Path.GetTempPath(), "CWTempSQL.bak"));

                var connectionFactory = new ConnectionFactory();

                try
                {
                    dynamic connection = null;
                    dynamic transaction = null;

                    using (connection = connectionFactory.GetConnection(connectionString))
                    {
                        // The database name is trimmed and each ']' is doubled so it stays inside
                        // the bracketed identifier, e.g. my]db becomes [my]]db]. Single quotes in
                        // the path are doubled the same way for the string literal.
                        connection.Open();

                        // SQL Server refuses BACKUP inside a transaction, so the command runs
                        // without one.
                        string sql = string.Format("BACKUP DATABASE [{0}] TO DISK='{1}'", parameters["databaseName"].Trim().Replace("]", "]]"), backUpFilePath.Replace("'", "''"));

                        // The same type check as the import is reused; for a server connection it
                        // selects the OleDB command type.
                        ConnectionType connectionType = Utils.IsSQLiteDatabase(ref connection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;
                        using (var cmd = ConnectionFactory.GetDbCommand(ref connection, ref transaction, connectionType, sql))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // The caller's path is only assigned after the command succeeds, so on failure
                    // it keeps its previous value.
                    backupFilePath = backUpFilePath;
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return false;
                }
            }

            // Any other databaseType value gives false and leaves backupFilePath unchanged.
            return false;
        }

        /// <summary>
        /// Release Database connection
        /// </summary>
        private void ReleaseDBConnection(ref dynamic connection)
        {
            // Closing and nulling through ref clears the caller's own variable, so a second call
            // with it does nothing.
            if (connection != null)
            {
                connection.Close();
                connection = null;
            }
        }

        /// <summary>
        /// Read Configured Paramaters
        /// <returns>Status object</returns>
        /// </summary>
        /// <param name="outParams">outParams Dictionary</para>
        private Status ReadConfiguredParamaters(ref Dictionary<string, string> outParams)
        {
            // Entries are added with Add, so a repeated key throws ArgumentException. This can
            // come from a second forceToImport attribute, or from a modules attribute whose name
            // matches an earlier key. The catch then returns a failed Status, with outParams
            // keeping whatever was added before the throw.
            try
            {
                XmlDocument doc = new XmlDocument();

                string configFilePath = getConfigFilePath();

                // The config path is the first entry, and it is added before
                // SettingConfiguredParamaters runs. If the path is empty, Load below throws and
                // the method fails.
                outParams.Add("configFilePath", configFilePath);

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
                                        // An appRuntimeType on a setting is moved to a modules
                                        // element, reused if present or created if not, and the
                                        // setting itself is removed. For example, <setting
                                        // appRuntimeType="x"/> ends up as <modules
                                        // appRuntimeType="x"/> after Save.
                                        XmlNode modulesNode = applicationNode.SelectSingleNode("modules");

                                        if (modulesNode == null)
                                        {
                                            modulesNode = doc.CreateNode(XmlNodeType.Element, "modules", "");
                                        }

                                        var appRuntimeTypeAttr = doc.CreateAttribute("appRuntimeType");

                                        appRuntimeTypeAttr.Value = attr.Value;

                                        // XmlAttributeCollection.Append replaces an attribute of
                                        // the same name, so an existing appRuntimeType on modules
                                        // is overwritten rather than duplicated.
                                        modulesNode.Attributes.Append(appRuntimeTypeAttr);

                                        applicationNode.AppendChild(modulesNode);

                                        applicationNode.RemoveChild(setting);
                                    }

                                    else if (attr.Name.ToLower().Equals("forcetoimport"))
                                    {
                                        outParams.Add("forceToImport", attr.Value);
                                    }

                                    else if (attr.Name.ToLower().Equals("name") && attr.Value.ToLower().Equals("connectionstring") && !outParams.ContainsKey("connectionString"))
                                    {
                                        // Only the first setting whose name is "connectionString",
                                        // compared case-insensitively, is used; the ContainsKey
                                        // guard skips later ones. The key is added empty first, so
                                        // it exists even when the setting has no value child.
                                        outParams.Add("connectionString", "");

                                        XmlNode valueNode = setting.SelectSingleNode("value");

                                        if (valueNode is object)
                                        {
                                            outParams["connectionString"] = Utils.UnprotectSecret(valueNode.InnerText);
                                        }
                                    }
                                }
                            }
                        }

                        // For all kind of modules node
                        // set appRuntimeType in database.config
                        XmlNode modules = applicationNode.SelectSingleNode("modules");

                        // Every modules attribute becomes an entry. appRuntimeType is stored under
                        // that exact casing however it is spelled in the file, while other
                        // attributes keep their own names.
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

                // The document is saved on every successful read, so the file on disk is rewritten
                // even when no setting was moved.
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
            // The current-user hive is tried first and the local-machine hive only when the user
            // value is absent. True is returned only when a value was found; a value that is not a
            // string fails the cast and ends up as false through the catch.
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
            // The lookup order is: a config file next to the assembly; then the registry folder
            // plus TECHDB_FOLDER. If the registry folder exists but the file does not, the
            // assembly path is returned even though it is missing. With no registry value at all,
            // the result is an empty string.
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
            // The current-user key is used when it exists, otherwise the local-machine key. If the
            // user key exists but its value is empty or missing, the local-machine value is read
            // as well. The method returns null when nothing is found or reading throws.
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

            // The status starts as a failure so that every path except an exact version match
            // reports failure.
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

                        // Only the first column of the first row is read; an empty table throws
                        // here and is handled by the catch.
                        techDBVersion = table.Rows[0].ItemArray[0].ToString(); ;
                    }
                }

                Console.WriteLine("Tech DB Version : " + techDBVersion);
                Console.WriteLine("Application DB Version : " + uiVersion);

                // The comparison is exact and case-sensitive, so any difference in spelling counts
                // as a mismatch.
                if (techDBVersion.Equals(uiVersion))
                {
                    return new Status(StatusCode.SUCCESS, "success");
                }

                // Info carries "found|expected" for the caller; for example, a database holding
                // "2024/0101" gives "2024/0101|2025/0701".
                validationStatus.Info = new KeyValuePair<string, string>("dbVersion", $"{techDBVersion}|{uiVersion}");
                return validationStatus;
            }

            catch (Exception e)
            {
                Console.WriteLine(e.Message);

                validationStatus.Code = StatusCode.FAILED;
                // If the failure happened before the version was read, the found part stays
                // "none", e.g. "none|2025/0701".
                validationStatus.Info = new KeyValuePair<string, string>("dbVersion", $"{techDBVersion}|{uiVersion}");

                // For this specific HResult, the message changes to the permission text and the
                // found part becomes "PermissionDenied".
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
