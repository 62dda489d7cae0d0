/*
 * Writes the app's database choice into its XML config file and reads or writes folder paths kept
 * in the Windows registry. The link update loads the config and replaces the connection-string
 * setting's value. It then rebuilds the setting chosen as default for the given database type,
 * saves, caches the new string and releases the held connection. The public async methods take a
 * loosely typed args object from the host, and the path getters ask the host for a message box
 * when their lookup returns null. The stock-material update refreshes the materials table in a
 * transaction, then a second table on the same connection.
 */
using HostCSharpCore;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace techdb
{
    public partial class Startup
    {
        /// <summary>
        /// Returns SUCCESS only when a setting named connectionstring was rewritten and a default
        /// databaseType setting was settled, or the caller's "Default" value is "True"; otherwise
        /// it returns FAILED. Values are taken from _params by key as the chosen type needs them
        /// ("filePath", "finalsettingdescription", the sql fields, "Default"). A missing key throws
        /// KeyNotFoundException, which the catch turns into FAILED with its message, as it does for
        /// a missing config file or bad XML.
        /// </summary>
        private Status UpdateDatabaseLink(string connectionString, string databaseType, System.Collections.Generic.Dictionary<string, string> _params)
        {
            try
            {
                var config_XmlDoc = new XmlDocument();
                bool connectionStringUpdated = false;
                bool defaultSettingStatus = false;
                string configFilePath = getConfigFilePath();
                config_XmlDoc.Load(configFilePath);
                XmlNode rootNode = config_XmlDoc.DocumentElement;
                if (rootNode != null)
                {
                    XmlNode root_applicationSettings = rootNode.SelectSingleNode("applicationSettings");
                    if (root_applicationSettings != null)
                    {
                        XmlNodeList settingsFields = root_applicationSettings.SelectNodes("setting");
                        // The count includes every setting element, so with one connectionstring
                        // and two databaseType settings it is 2. settingsCount counts only
                        // databaseType settings as they are met, so the fallback below fires on
                        // the second of them when no default has been settled by then.
                        int settingsMaxCount = settingsFields.Count - 1;
                        int settingsCount = 0;
                        foreach (XmlNode childnode in settingsFields)
                        {
                            XmlAttributeCollection attrlist = childnode.Attributes;
                            foreach (XmlAttribute attr in attrlist)
                            {
                                // Only the name attribute with the value "connectionstring"
                                // (compared case-insensitively) is rewritten here. All of its
                                // children are replaced by a single value element that holds the
                                // new connection string, encrypted for sql, whose string holds the
                                // password.
                                if (attr.Name.ToLower().Equals("name") == true && attr.Value.ToLower().Equals("connectionstring") == true)
                                {
                                    // Removing the first child until none is left empties the
                                    // setting, so the new value element below becomes its only
                                    // child.
                                    XmlNode child = childnode.FirstChild;
                                    while (child != null)
                                    {
                                        childnode.RemoveChild(childnode.FirstChild);
                                        child = childnode.FirstChild;
                                    }
                                    var value = config_XmlDoc.CreateElement("value");
                                    value.InnerText = databaseType == "sql" ? Utils.ProtectSecret(connectionString) : connectionString;
                                    childnode.AppendChild(value);
                                    // The file is saved here at once, so the new connection string
                                    // stays on disk even if the default handling later ends in
                                    // FAILED.
                                    config_XmlDoc.Save(configFilePath);
                                    connectionStringUpdated = true;
                                }
                                else if (attr.Name.ToLower().Equals("databasetype") == true)
                                {
                                    bool isdefaultSetting = false;
                                    settingsCount++;
                                    // With two or more attributes, the flag is read from the
                                    // second attribute if it is named default, else from the
                                    // first; so Default may stand before or after databaseType. An
                                    // empty value leaves the flag false, and any text
                                    // Convert.ToBoolean cannot read as true or false throws and
                                    // fails the whole update.
                                    if (attrlist.Count > 1)
                                    {
                                        if (attrlist[1].Name.ToLower().Equals("default") == true && attrlist[1].Value.ToLower().Trim().Length > 0)
                                        {
                                            isdefaultSetting = Convert.ToBoolean(attrlist[1].Value.ToLower().Trim());
                                        }
                                        else if (attrlist[0].Name.ToLower().Equals("default") == true && attrlist[0].Value.ToLower().Trim().Length > 0)
                                        {
                                            isdefaultSetting = Convert.ToBoolean(attrlist[0].Value.ToLower().Trim());
                                        }
                                    }
                                    else
                                    {
                                        // A setting with only its databaseType attribute takes the
                                        // flag from the caller; when true, a Default="True"
                                        // attribute is added so the saved file carries it.
                                        isdefaultSetting = Convert.ToBoolean(_params["Default"]);
                                        if (isdefaultSetting == true)
                                        {
                                            XmlAttribute default_attr = config_XmlDoc.CreateAttribute("Default");
                                            default_attr.Value = "True";
                                            attrlist.Append(default_attr);
                                        }
                                    }
                                    // Only the first setting found to be default is rebuilt: its
                                    // children are cleared and the databaseType attribute takes
                                    // the new type. For ms-access and sqlite it gets filePath then
                                    // description; for sql it gets description, then serverID,
                                    // authenticationMode, userId, password and databaseName. Any
                                    // other type leaves the setting without children and the
                                    // status unsettled.
                                    if (isdefaultSetting == true && defaultSettingStatus == false)
                                    {
                                        XmlNode child = childnode.FirstChild;

                                        while (child != null)
                                        {
                                            childnode.RemoveChild(childnode.FirstChild);
                                            child = childnode.FirstChild;
                                        }

                                        attr.Value = databaseType;
                                        if (databaseType == "ms-access")
                                        {
                                            var filePath = config_XmlDoc.CreateElement("filePath");
                                            filePath.InnerText = _params["filePath"];
                                            childnode.AppendChild(filePath);

                                            var description = config_XmlDoc.CreateElement("description");
                                            description.InnerText = _params["finalsettingdescription"];
                                            childnode.AppendChild(description);
                                            defaultSettingStatus = true;
                                        }
                                        else if (databaseType == "sql")
                                        {
                                            var serverID = config_XmlDoc.CreateElement("serverID");
                                            var authenticationMode = config_XmlDoc.CreateElement("authenticationMode");
                                            var userId = config_XmlDoc.CreateElement("userId");
                                            var password = config_XmlDoc.CreateElement("password");
                                            var databaseName = config_XmlDoc.CreateElement("databaseName");

                                            var description = config_XmlDoc.CreateElement("description");
                                            description.InnerText = _params["finalsettingdescription"];
                                            childnode.AppendChild(description);

                                            serverID.InnerText = _params["serverID"];
                                            authenticationMode.InnerText = _params["authenticationMode"];
                                            userId.InnerText = _params["userId"];
                                            // The password element holds the ProtectSecret result
                                            // of the caller's password; the other sql fields are
                                            // stored as given.
                                            password.InnerText = Utils.ProtectSecret(_params["password"]);
                                            databaseName.InnerText = _params["databaseName"];

                                            childnode.AppendChild(serverID);
                                            childnode.AppendChild(authenticationMode);
                                            childnode.AppendChild(userId);
                                            childnode.AppendChild(password);
                                            childnode.AppendChild(databaseName);
                                            defaultSettingStatus = true;
                                        }
                                        else if (databaseType == "sqlite")
                                        {
                                            var filePath = config_XmlDoc.CreateElement("filePath");
                                            filePath.InnerText = _params["filePath"];
                                            childnode.AppendChild(filePath);

                                            var description = config_XmlDoc.CreateElement("description");
                                            description.InnerText = _params["finalsettingdescription"];
                                            childnode.AppendChild(description);
                                            defaultSettingStatus = true;
                                        }
                                        // The break leaves this setting's attribute loop before
                                        // the save below, so the rebuild reaches disk through a
                                        // later setting's save or the final save on success.
                                        break;
                                    }
                                    else if (isdefaultSetting == true)
                                    {
                                        // A later setting that is also flagged default, once one
                                        // has been rebuilt, gets a Default attribute with the
                                        // value False.
                                        if (defaultSettingStatus == true)
                                        {
                                            var attrnode = config_XmlDoc.CreateAttribute("Default");
                                            attrnode.Value = "False";
                                            attrlist.Append(attrnode);
                                            defaultSettingStatus = true;
                                        }
                                    }
                                    // When the last counted databaseType setting is reached with
                                    // no default settled, the second setting element in the whole
                                    // document gets Default="True". In the three-setting example
                                    // above, with the connectionstring setting first, that is the
                                    // first databaseType setting.
                                    if (defaultSettingStatus == false && settingsCount == settingsMaxCount)
                                    {
                                        var defaultAttr = config_XmlDoc.GetElementsByTagName("setting")[1].Attributes;
                                        var default_attr = config_XmlDoc.CreateAttribute("Default");
                                        default_attr.Value = "True";
                                        defaultAttr.Append(default_attr);
                                        defaultSettingStatus = true;
                                    }
                                    config_XmlDoc.Save(configFilePath);
                                }
                            }
                        }
                    }
                }
                // "Default" is read here only when nothing was settled, because && stops at the
                // first false test; a caller asking for "True" then still counts as settled.
                if (defaultSettingStatus == false && _params["Default"] == "True")
                {  
                    defaultSettingStatus = true;
                }
                // On success the file is saved again, the string as the caller passed it (not the
                // protected form) is cached, and _connection is handed to ReleaseDBConnection by
                // reference.
                if (connectionStringUpdated && defaultSettingStatus)
                {
                    config_XmlDoc.Save(configFilePath);
                    cachedConnectionString = connectionString;
                    ReleaseDBConnection(ref _connection);
                    return new Status(StatusCode.SUCCESS, "Connection updated");
                }
                else
                {
                    return new Status(StatusCode.FAILED, "Connection failed");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return new Status(StatusCode.FAILED, ex.Message);
            }
        }
        /// <summary>
        /// Reads virtual machine entries from a sample folder next to the running assembly, named
        /// by args.ToString(). The method has no await, so it completes synchronously, and a
        /// missing uidata.json gives an empty list, not null.
        /// </summary>
        public async Task<object> GetVirtualMachinelist(object args)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string uischeme = "file";
            string jsonPath = Path.Combine(Path.GetDirectoryName(asm.Location), "HOW-TO_Samples", args.ToString(), HostCSharpCore.Utils.Getuischeme(uischeme), "uidata.json");
            var virtualMachines = new List<dynamic>();
            if (System.IO.File.Exists(jsonPath))
            {
                string jsonstring = System.IO.File.ReadAllText(jsonPath);
                dynamic uiData = JsonConvert.DeserializeObject(jsonstring);
                // Every entry of "virtualmachines" is copied as an object the host can hand on. This
                // has the same layout and missing-key behaviour as the machines list.
                foreach (var item in uiData["virtualmachines"])
                {
                    virtualMachines.Add(item.ToObject<ExpandoObject>());
                }
            }
            return virtualMachines;
        }
        /// <summary>
        /// Returns the path string from getVirtualMachinePath, or null. When the lookup gives null,
        /// the host is asked to show an information message box; that call is not awaited, so null
        /// comes back without waiting for it. Any exception is swallowed and also gives null.
        /// </summary>
        public async Task<object> GetVirtualMachinePathDetail(object args)
        {
            try
            {
                var data = getVirtualMachinePath();
                if (data != null)
                {
                    return getVirtualMachinePath(); 
                }
                else
                {
                    Host.InvokeAsync("call", "messagebox", new { text = "Failed to get virtual machine CIM directory. please provide valid path manually.", icon = HostCSharpCore.Constants.messageboxicon.information, buttom = HostCSharpCore.Constants.messageboxbutton.ok });
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }
        /// <summary>
        /// The product key is looked up under CurrentUser first, and under LocalMachine only if
        /// that key is missing. If the value is then still null or empty, LocalMachine is read
        /// again, so a CurrentUser key with no SimulationMachinePath value falls through to
        /// LocalMachine. A value stored as a non-string type fails the cast and ends in null.
        /// </summary>
        private string getVirtualMachinePath()
        {
            string pstrInstallPath = null;
            try
            {
                using (RegistryKey localKey = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\SOLIDWORKS CAM\2026", false))
                {
                    if (localKey != null)
                    {
                        pstrInstallPath = (string)localKey.GetValue("SimulationMachinePath");
                    }
                    else
                    {
                        using (RegistryKey localKey_LM2 = Registry.LocalMachine.OpenSubKey(@"Software\SolidWorks\SOLIDWORKS CAM\2026", false))
                        {
                            if (localKey_LM2 != null)
                            {
                                pstrInstallPath = (string)localKey_LM2.GetValue("SimulationMachinePath");
                            }
                        }
                    }
                    if ((pstrInstallPath == "") || (pstrInstallPath == null))
                    {
                        using (RegistryKey localKey_LM = Registry.LocalMachine.OpenSubKey(@"Software\SolidWorks\SOLIDWORKS CAM\2026", false))
                        {
                            if (localKey_LM != null)
                            {
                                pstrInstallPath = (string)localKey_LM.GetValue("SimulationMachinePath");
                            }
                        }
                    }
                }
                return pstrInstallPath;
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return null;
        }
        /// <summary>
        /// args must carry a folderName member, read through dynamic binding. A missing member or a
        /// null folderName throws before the try and faults the returned task. The result is always
        /// null, and write failures are only printed.
        /// </summary>
        public async Task<object> SetVirtualMachinePath(object args)
        {
            string folderPath = (string)(((dynamic)args).folderName);
            string strPath;
            strPath = "SimulationMachinePath";
            // A trailing backslash is added when missing: "C:\VM" becomes "C:\VM\", while "C:\VM\"
            // is kept. Trim is used only for the test, so "C:\VM " becomes "C:\VM \".
            if (!folderPath.Trim().EndsWith("\\")) folderPath = folderPath + "\\";
            try
            {
                // The key is opened for writing under CurrentUser, or under LocalMachine only when
                // the CurrentUser key is missing. Keys are not created, so when neither exists
                // nothing is written and no error is reported. A denied LocalMachine open throws
                // and is only printed.
                using (RegistryKey localKey_CU = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\SOLIDWORKS CAM\2026", true))
                {
                    if (localKey_CU != null)
                    {
                        localKey_CU.SetValue(strPath, folderPath);
                        localKey_CU.Close();
                    }
                    else
                    {
                        using (RegistryKey localKey_LM = Registry.LocalMachine.OpenSubKey(@"Software\SolidWorks\SOLIDWORKS CAM\2026", true))
                        {
                            if (localKey_LM != null)
                            {
                                localKey_LM.SetValue(strPath, folderPath);
                                localKey_LM.Close();
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return null;
        }
        private string getInterfacialValue()
        {
            try
            {
                return 1.ToString();
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return null;
        }
        /// <summary>
        /// Follows the same steps as SetVirtualMachinePath, writing ControllerPath under the
        /// PostData key with the same trailing-backslash rule, fallback order and null result.
        /// </summary>
        public async Task<object> SetPostControllerPath(object args)
        {
            string folderPath = (string)(((dynamic)args).folderName);
            string strPath;
            strPath = "ControllerPath";
            if (!folderPath.Trim().EndsWith("\\")) folderPath = folderPath + "\\";
            try
            {
                using (RegistryKey localKey_CU = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SOLIDWORKS\SOLIDWORKS CAM\PostData", true))
                {
                    if (localKey_CU != null)
                    {
                        localKey_CU.SetValue(strPath, folderPath);
                        localKey_CU.Close();
                    }
                    else
                    {
                        using (RegistryKey localKey_LM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SOLIDWORKS\SOLIDWORKS CAM\PostData", true))
                        {
                            if (localKey_LM != null)
                            {
                                localKey_LM.SetValue(strPath, folderPath);
                                localKey_LM.Close();
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return null;
        }
        /// <summary>
        /// Returns getPostControllerPath's result when it is not null. Otherwise it asks the host,
        /// without waiting, for an information message box and returns null. Exceptions are
        /// swallowed and give null.
        /// </summary>
        public async Task<object> GetPostControllerPathdetail(object args)
        {
            try
            {
                var data = getPostControllerPath();
                if (data != null)
                {
                    return getPostControllerPath(); 
                }
                else
                {
                    Host.InvokeAsync("call", "messagebox", new { text = "Failed to get Post Controller directory. please provide valid path manually.", icon = HostCSharpCore.Constants.messageboxicon.information, buttom = HostCSharpCore.Constants.messageboxbutton.ok });
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }
        private string getturnBAxisContinuousSupportValue()
        {
            object InstallPath = null;
            try
            {
                InstallPath = 0;
                // Values 1 to 4 map to "1", while zero, negatives and 5 or more map to "0"; with
                // the value set to 0 just above, the result is "0".
                if ((InstallPath == null) || (Convert.ToInt16(InstallPath) == 0) || Convert.ToInt16(InstallPath) >= 5 || Convert.ToInt16(InstallPath) <= 0)
                {
                    InstallPath = 0;
                }
                else
                {
                    InstallPath = 1;
                }
                return InstallPath.ToString();
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return null;
        }

        /// <summary>
        /// Runs on the thread pool and hands back a Task whose result is a Status, so a caller must
        /// cast to Task&lt;Status&gt; to read it. Errors after the connection string and factory
        /// are obtained are printed and returned as FAILED with the message.
        /// </summary>
        public Task UpdateStockMaterialAsync(object args)
        {
            return Task<Status>.Run(() =>
            {
                string connection_string = GetConnectionString();

                var connectionFactory = new ConnectionFactory();
                dynamic connection = null;
                dynamic transaction = null;
                try
                {
                    // Schema data is loaded before the connection opens and is passed only to the
                    // second refresh.
                    var result_Matlibschema = GetMatlibSchemaData();
                    Console.WriteLine("created result_Matlibschema");
                    using (connection = connectionFactory.GetConnection(connection_string))
                    {
                        connection.Open();
                        // The connection is treated as SQLite when Utils.IsSQLiteDatabase says so,
                        // otherwise as OleDB, and both refresh steps get this type.
                        var connectionType = Utils.IsSQLiteDatabase(ref connection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;
                        using (transaction = connection.BeginTransaction())
                        {
                            RefreshMaterialsTable(connectionType, ref connection, ref transaction);
                            // Only the materials refresh runs inside the transaction; if it
                            // throws, the transaction is disposed without commit and the second
                            // refresh never runs.
                            transaction.Commit();
                        }
                        Console.WriteLine("completed material updation");
                        // This refresh runs after the commit and outside that transaction, so if
                        // it fails the materials changes stay committed while the method returns
                        // FAILED.
                        RefreshAllWPMatTMCTable(connectionType, ref connection, result_Matlibschema);
                        Console.WriteLine("completed RefreshAllWPMatTMCTable updation");
                    }

                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error (UpdateStockMaterialAsync): " + ex.Message);
                    return new Status(StatusCode.FAILED, ex.Message);
                }
                return new Status(StatusCode.SUCCESS, "sUpdated");
            });
        }
    }
}
