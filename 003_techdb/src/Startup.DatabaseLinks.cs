/*
 * Keeps a list of database connections as setting elements under applicationSettings in the XML
 * config file that getConfigFilePath names, and reads them back. The public async entry points
 * accept either a dictionary or an object array whose first item is a dictionary. They copy its
 * values into a string dictionary and hand it to a private helper. Each helper loads the file
 * afresh, edits the DOM and saves it, so no state passes between calls except through the file.
 * SettingConfiguredParamaters turns entries into gridschema rows and chooses the active
 * connection. Outcomes come back as Status objects, and caught exceptions become COMMON_ERROR with
 * the exception message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace techdb
{
    public partial class Startup
    {
        public static bool isInAnotherProcess = false;

        public static string cachedConnectionString = string.Empty;

        /// <summary>
        /// Despite the async signature the body has no await, so it runs synchronously and hands
        /// back an already completed task whose result is a JSON string of all listed rows.
        /// </summary>
        public async Task<object> GetConfigDBList(object args)
        {
            List<gridschema> dbConnectionsObj = new List<gridschema>();
            // A fresh dictionary is needed because the helper fills it with Add, which throws on a
            // key that is already present; the chosen-connection values it collects are dropped
            // here.
            Dictionary<string, string> _params = new Dictionary<string, string>();
            // Listing is not read-only: the helper rewrites relative file paths as absolute ones,
            // drops ms-access entries and saves the file before returning.
            dbConnectionsObj = SettingConfiguredParamaters(ref _params);
            
            return JsonConvert.SerializeObject(dbConnectionsObj);
        }

        /// <summary>
        /// Builds one gridschema row per setting that has a databasetype attribute and fills
        /// outParams with the keys of the active connection. It returns the list in every case,
        /// because any exception is caught and yields the rows gathered up to that point.
        /// </summary>
        private List<gridschema> SettingConfiguredParamaters(ref Dictionary<string, string> outParams)
        {
            List<gridschema> finalconnoptions = new List<gridschema>();
            // Any failure here, such as a missing file, malformed XML or a Default value that is
            // not a boolean, ends in the catch. The partial list is returned, and outParams may be
            // partly filled.
            try
            {
                
                XmlDocument doc = new XmlDocument();
                string configFilePath = getConfigFilePath();
                // XmlDocument.Load throws if the file is missing or not well-formed, so the method
                // returns an empty list and outParams stays empty.
                doc.Load(configFilePath);
                XmlNode root = doc.DocumentElement;

                if (root != null)
                {
                    XmlNode node = root.SelectSingleNode("applicationSettings");

                    // Gives each recognised setting its 1-based position. The count rises before
                    // the type is checked, so ms-access and unknown types also use up a number:
                    // for [sqlite, ms-access, sql] the sql row gets 3.
                    int mycount = 0;

                    if (node != null)
                    {
                        XmlNodeList settings = node.SelectNodes("setting");
                        if (settings != null)
                        {
                            for (int i = 0; i < settings.Count; i++)
                            {
                                XmlAttributeCollection attribs = settings[i].Attributes;

                                // Every attribute of the setting is scanned, and the setting
                                // counts only when one of them is named databasetype in any letter
                                // case. The branches below run once for that attribute.
                                foreach (XmlAttribute attrib in attribs)
                                {
                                    if (attrib.Name.ToLower().Equals("databasetype"))
                                    {
                                        mycount++;
                                        bool checkdefault = false;
                                        // Default is looked for only at attribute positions 1 and
                                        // 0, in that order. For <setting databaseType="sql"
                                        // Default="True"> it is found at position 1, but a Default
                                        // in third place or later is ignored.
                                        if (attribs.Count > 1)
                                        {
                                            if (attribs[1].Name.ToLower().Equals("default") && attribs[1].Value.ToLower().Trim().Length > 0)
                                            {
                                                // Convert.ToBoolean accepts only "true" or "false"
                                                // after the lower-casing and trimming. Any other
                                                // text throws FormatException, which stops the whole
                                                // listing in the catch.
                                                checkdefault = Convert.ToBoolean(attribs[1].Value.ToLower().Trim());
                                            }
                                            else if (attribs[0].Name.ToLower().Equals("default") && attribs[0].Value.ToLower().Trim().Length > 0)
                                            {
                                                checkdefault = Convert.ToBoolean(attribs[0].Value.ToLower().Trim());
                                            }
                                        }
                                        else
                                        {
                                            checkdefault = false;
                                        }
                                        // The stored type is compared after lower-casing and
                                        // trimming, so " SQLite " is treated as "sqlite".
                                        if (attrib.Value.ToLower().Trim() == "sqlite")
                                        {
                                            string settingdes = string.Empty;
                                            XmlNode path = settings[i].SelectSingleNode("filePath");

                                            // A filePath with no backslash is taken as relative to
                                            // the config file's folder. With the config at
                                            // C:\app\cfg.xml, "tech.db" becomes C:\app\tech.db in
                                            // the DOM, and that value is saved at the end.
                                            if (path != null && path.InnerText.LastIndexOf('\\') < 0)
                                            {
                                                path.InnerText = Path.Combine(Path.GetDirectoryName(configFilePath), path.InnerText);
                                                // This branch runs only when the file holds exactly
                                                // two setting elements of any type. The relative
                                                // sqlite entry is then made the default, the file is
                                                // saved, and the path goes to UpdateDatabaseLink
                                                // with the fixed description "Description".
                                                if(settings.Count == 2)
                                                {
                                                    string connectionString = Utils.GetSQLiteConnectionString(path.InnerText);
                                                    // A single attribute means only databaseType is
                                                    // present, so the appended Default lands at position
                                                    // 1, where the readers look. checkdefault was read
                                                    // above, though, so this row is still listed as not
                                                    // default in this pass.
                                                    if (attribs.Count == 1)
                                                    {
                                                        var def = doc.CreateAttribute("Default");
                                                        def.Value = "True";
                                                        attribs.Append(def);
                                                    }
                                                    // The file is saved before UpdateDatabaseLink is
                                                    // called, so the absolute path and the new Default
                                                    // attribute are already on disk by then.
                                                    doc.Save(configFilePath);
                                                    
                                                    Dictionary<string, string> dic = new Dictionary<string, string>();
                                                    dic.Add("filePath", path.InnerText);
                                                    dic.Add("finalsettingdescription", "Description");
                                                    dic.Add("Default", "True");
                                                    UpdateDatabaseLink(connectionString, "sqlite", dic);

                                                }
                                            }
                                            // description is optional; when it is absent the row
                                            // gets an empty string.
                                            XmlNode settingDes = settings[i].SelectSingleNode("description");
                                            if(settingDes!= null)
                                            {
                                                settingdes = settingDes.InnerText;
                                            }
                                            
                                            // In a sqlite row the path serves as both the file
                                            // path and the display text, and the server, database,
                                            // auth, user and password slots stay empty.
                                            finalconnoptions.Add(new gridschema(attrib.Value.ToLower().Trim(), path.InnerText, "", "", "", "", "", checkdefault, path.InnerText, mycount, settingdes));
                                        }
                                        else if (attrib.Value.ToLower().Trim() == "ms-access")
                                        {
                                            // An ms-access setting is taken out of the DOM and
                                            // produces no row. The save after the loop then
                                            // removes it from the file for good.
                                            node.RemoveChild(settings[i]);
                                        }
                                        else if (attrib.Value.ToLower().Trim() == "sql")
                                        {
                                            // Every child element of a sql setting is optional,
                                            // and a missing one leaves its value as an empty
                                            // string.
                                            XmlNode serverID = settings[i].SelectSingleNode("serverID");
                                            XmlNode authenticationMode = settings[i].SelectSingleNode("authenticationMode");
                                            XmlNode userId = settings[i].SelectSingleNode("userId");
                                            XmlNode password = settings[i].SelectSingleNode("password");
                                            XmlNode databaseName = settings[i].SelectSingleNode("databaseName");

                                            XmlNode settingDes = settings[i].SelectSingleNode("description");

                                            string servername = string.Empty;
                                            string auth = string.Empty;
                                            string dbname = string.Empty;
                                            string userid = string.Empty;
                                            string passwoard = string.Empty;
                                            string finalselectedvalues = string.Empty;
                                            string SettingDess = string.Empty;

                                            if (serverID != null)
                                            {
                                                servername = serverID.InnerText;
                                            }

                                            if (authenticationMode != null)
                                            {
                                                auth = authenticationMode.InnerText;
                                            }

                                            if (userId != null)
                                            {
                                                userid = userId.InnerText;
                                            }

                                            if (password != null)
                                            {
                                                passwoard = password.InnerText;
                                            }

                                            if (databaseName != null)
                                            {
                                                dbname = databaseName.InnerText;
                                            }

                                            // This builds the display text. serverID "SRV01",
                                            // databaseName "Tech" and userId "u1" give
                                            // "SRV01\Tech(u1)"; with an empty userId the text is
                                            // just "SRV01\Tech".
                                            finalselectedvalues = servername + "\\" + dbname;

                                            if (userid.Length > 0)
                                            {
                                                finalselectedvalues += "(" + userid + ")";
                                            }

                                            if(settingDes != null)
                                            {
                                                SettingDess = settingDes.InnerText;
                                            }
                                            
                                            // The password is passed on exactly as its text
                                            // appears in the file.
                                            finalconnoptions.Add(new gridschema(attrib.Value.ToLower().Trim(), "", servername, dbname, auth, userid, passwoard, checkdefault, finalselectedvalues, mycount, SettingDess));

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // This save writes the path rewrites and ms-access removals back to the file, even
                // when no row was built.
                doc.Save(configFilePath);

                // defcount counts the default-flagged rows seen. A single row is always used and
                // forced to Default True. With several rows the first flagged one is used, and
                // when none is flagged the first row is used.
                int defcount = 0;
                if (finalconnoptions.Count == 1)
                {
                    defcount++;
                    if (finalconnoptions[0].databasetype.ToLower().Trim() == "sqlite" || finalconnoptions[0].databasetype.ToLower().Trim() == "ms-access")
                    {
                        // For file-based rows, filePath and linkedDatabase both carry the same
                        // path.
                        outParams.Add("filePath", finalconnoptions[0].filepath);
                        outParams.Add("linkedDatabase", finalconnoptions[0].filepath);
                        outParams.Add("Default", "True");
                        outParams.Add("databaseType", finalconnoptions[0].databasetype);
                        outParams.Add("finalsettingdescription", finalconnoptions[0].finalsettingdescription);
                    }
                    else if (finalconnoptions[0].databasetype.ToLower().Trim() == "sql")
                    {
                        outParams.Add("serverID", finalconnoptions[0].servername);
                        outParams.Add("authenticationMode", finalconnoptions[0].auth);
                        outParams.Add("userId", finalconnoptions[0].userid);
                        outParams.Add("password", finalconnoptions[0].passwoard);
                        outParams.Add("databaseName", finalconnoptions[0].dbname);
                        outParams.Add("Default", "True");
                        outParams.Add("databaseType", finalconnoptions[0].databasetype);
                        // For sql rows, linkedDatabase is the database name with a prefix: a
                        // database "Tech" gives "Database:Tech".
                        outParams.Add("linkedDatabase", "Database:" + finalconnoptions[0].dbname);
                        outParams.Add("finalsettingdescription", finalconnoptions[0].finalsettingdescription);
                    }
                }
                else
                {
                    
                    // Only the first row whose status is true fills outParams, and the break stops
                    // the scan. For rows [A false, B true, C true], B is chosen and C is never
                    // looked at.
                    foreach (gridschema dbConnectionsObj in finalconnoptions)
                    {
                        if (dbConnectionsObj.status)
                        {
                            defcount++;
                            if (defcount == 1)
                            {
                                if (dbConnectionsObj.databasetype.ToLower().Trim() == "sqlite" || dbConnectionsObj.databasetype.ToLower().Trim() == "ms-access")
                                {
                                    outParams.Add("filePath", dbConnectionsObj.filepath);
                                    outParams.Add("linkedDatabase", dbConnectionsObj.filepath);
                                    // bool.ToString yields "True", which matches the literal used
                                    // in the other branches.
                                    outParams.Add("Default", dbConnectionsObj.status.ToString());
                                    outParams.Add("databaseType", dbConnectionsObj.databasetype);
                                    outParams.Add("finalsettingdescription", dbConnectionsObj.finalsettingdescription);
                                    break;
                                }
                                else if (dbConnectionsObj.databasetype.ToLower().Trim() == "sql")
                                {
                                    outParams.Add("serverID", dbConnectionsObj.servername);
                                    outParams.Add("authenticationMode", dbConnectionsObj.auth);
                                    outParams.Add("userId", dbConnectionsObj.userid);
                                    outParams.Add("password", dbConnectionsObj.passwoard);
                                    outParams.Add("databaseName", dbConnectionsObj.dbname);
                                    outParams.Add("Default", dbConnectionsObj.status.ToString());
                                    outParams.Add("databaseType", dbConnectionsObj.databasetype);
                                    outParams.Add("linkedDatabase", "Database:" + dbConnectionsObj.dbname);
                                    outParams.Add("finalsettingdescription", dbConnectionsObj.finalsettingdescription);
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }

                        }
                    }
                }
                // This is reached when several rows exist but none is flagged, or when the list is
                // empty. For an empty list, indexing element 0 throws ArgumentOutOfRangeException,
                // and the catch returns the empty list.
                if( defcount == 0)
                {

                    if( finalconnoptions[0].databasetype.ToLower().Trim() == "sqlite" || finalconnoptions[0].databasetype.ToLower().Trim() == "ms-access")
                    {
                        outParams.Add("filePath", finalconnoptions[0].filepath);
                        outParams.Add("linkedDatabase", finalconnoptions[0].filepath);
                        outParams.Add("Default", "True");
                        outParams.Add("databaseType", finalconnoptions[0].databasetype);
                        outParams.Add("finalsettingdescription", finalconnoptions[0].finalsettingdescription);
                    }
                    else if(finalconnoptions[0].databasetype.ToLower().Trim() == "sql")
                    {
                        outParams.Add("serverID", finalconnoptions[0].servername);
                        outParams.Add("authenticationMode", finalconnoptions[0].auth);
                        outParams.Add("userId", finalconnoptions[0].userid);
                        outParams.Add("password", finalconnoptions[0].passwoard);
                        outParams.Add("databaseName", finalconnoptions[0].dbname);
                        outParams.Add("Default", "True");
                        outParams.Add("databaseType", finalconnoptions[0].databasetype);
                        outParams.Add("linkedDatabase", "Database:" + finalconnoptions[0].dbname);
                        outParams.Add("finalsettingdescription", finalconnoptions[0].finalsettingdescription);
                    }
                }

                return finalconnoptions;
            }
            catch (Exception e)
            {
                // The partial list is returned here, and the caller cannot tell it apart from a
                // full read.
                return finalconnoptions;
            }
        }

        /// <summary>
        /// Accepts a dictionary, or an object array with the dictionary first and a string second.
        /// It copies the values into a string dictionary and adds a link through AddDatabaseLink. A
        /// file-backed kind is handled separately and must point to an existing file.
        /// </summary>
        public async Task<object> ValidateAddDBConnection(object args)
        {
            try
            {
                dynamic obj = new ExpandoObject() as IDictionary<string, Object>;
                Dictionary<string, string> _params = new Dictionary<string, string>();
                string json = null;
                // When args is an array, it must be an object[] with at least two items. Otherwise
                // the cast or argsArray[1] throws, and the catch turns that into COMMON_ERROR.
                if (args is Array)
                {
                    object[] argsArray = (object[])args;
                    // When the first item is not a dictionary, obj stays an empty ExpandoObject.
                    // The copy below then adds nothing, and the first key lookup throws
                    // KeyNotFoundException.
                    if (argsArray[0] is IDictionary<string, object>)
                    {
                        obj = (dynamic)argsArray[0];
                    }

                    if (argsArray[1] is string)
                    {
                        json = (string)argsArray[1];
                    }
                }
                else
                {
                    if (args is IDictionary<string, object>)
                    {
                        obj = (dynamic)args;
                    }
                }
                if (_params.Count > 0)
                {
                    _params.Clear();
                }
                // Values are added through dynamic binding, so each must be a string at run time.
                // A number or any other type makes the binder throw RuntimeBinderException, which
                // ends in COMMON_ERROR.
                foreach (var item in obj)
                {
                    _params.Add(item.Key, item.Value);
                }
                // Reading a required key that is absent, such as DataAccessKind, throws
                // KeyNotFoundException. Its message is returned as COMMON_ERROR.
                Status status = new Status(StatusCode.FAILED, "sConnectionKeysMissing");
                // Only "drarezodb" is checked for an existing file before the link is added.
                // Every other kind is passed on with its databaseType, and AddDatabaseLink
                // appends an element only for "ms-access", "sql" or "sqlite".
                if (_params["DataAccessKind"] == "drarezodb")
                {
                    string connectionString;
                    string pathToDB = _params["filePath"];
                    // Nothing is written to the config when the file is missing.
                    if (!File.Exists(pathToDB))
                    {
                        status = new Status(StatusCode.FAILED, "sDatabaseFileDoesNotExist");
                        return status;
                    }
                    connectionString = Utils.GetSQLiteConnectionString(pathToDB);
                    // The child elements are written in the sqlite layout, but the databaseType
                    // attribute still comes from _params["databaseType"], so that key must be
                    // present.
                    status = AddDatabaseLink(connectionString, "sqlite", _params);
                    return status;
                }
                else
                {
                    // No connection string is built here, and _params["databaseType"] decides
                    // which element layout AddDatabaseLink writes.
                    status = AddDatabaseLink("", _params["databaseType"], _params);
                }
               
                return status;
            }
            catch (Exception e)
            {
                // Every failure in the unpacking or the add becomes COMMON_ERROR with the
                // exception message.
                return new Status(StatusCode.COMMON_ERROR, e.Message);
            }
        }

        /// <summary>
        /// Adds a setting element under applicationSettings. When the new entry is the default,
        /// every existing entry is first set to Default="False". The databaseType parameter chooses
        /// which child elements are written, while the attribute value comes from
        /// _params["databaseType"]; a type other than "ms-access", "sql" or "sqlite" changes
        /// nothing and fails.
        /// </summary>
        private Status AddDatabaseLink(string connectionString, string databaseType, Dictionary<string, string> _params)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                string configFilePath = getConfigFilePath();

                // The Default key is read before the file is loaded, so a dictionary without it
                // fails with KeyNotFoundException and the file is left untouched.
                Console.WriteLine(_params["Default"]);

                doc.Load(configFilePath);
                XmlNode root = doc.DocumentElement;
                if (root != null)
                {
                    XmlNode node = root.SelectSingleNode("applicationSettings");
                    if (node != null)
                    {
                        // Convert.ToBoolean accepts "True" or "false" in any case. Other text
                        // throws FormatException, and the method returns COMMON_ERROR without
                        // saving.
                        if (Convert.ToBoolean(_params["Default"]))
                        {
                            XmlNodeList settings = node.SelectNodes("setting");
                            if (settings != null)
                            {
                                for (int i = 0; i < settings.Count; i++)
                                {
                                    XmlAttributeCollection attribs = settings[i].Attributes;
                                    // Only the first attribute of each setting is examined. When
                                    // it is not databasetype the setting keeps its Default:
                                    // <setting Default="True" databaseType="sql"> is not demoted.
                                    foreach (XmlAttribute attrib in attribs)
                                    {
                                        if (!attrib.Name.ToLower().Equals("databasetype"))
                                        {
                                            break;
                                        }
                                        XmlAttribute Def = doc.CreateAttribute("Default");
                                        Def.Value = "False";
                                       
                                        // A non-empty Default at position 1 or 0 is removed.
                                        // Append below would also replace any attribute of the
                                        // same name, since XmlAttributeCollection.Append removes a
                                        // same-named attribute and adds the new one at the end.
                                        if (attribs.Count > 1)
                                        {
                                            if(attribs[1].Name.ToLower().Equals("default") && attribs[1].Value.ToLower().Trim().Length > 0)
                                            {
                                                settings[i].Attributes.Remove(attribs[1]);
                                            }else if (attribs[0].Name.ToLower().Equals("default") && attribs[0].Value.ToLower().Trim().Length > 0)
                                            {
                                                settings[i].Attributes.Remove(attribs[0]);
                                            }
                                        }
                                        settings[i].Attributes.Append(Def);
                                        break;
                                    }
                                }
                            }
                            
                        }


                        // databaseType is appended before Default, which puts Default at position
                        // 1, the place SettingConfiguredParamaters and SetDatabaseLink read it
                        // from.
                        XmlElement setting = doc.CreateElement("setting");

                        XmlAttribute dbtyp = doc.CreateAttribute("databaseType");

                        dbtyp.Value = _params["databaseType"];
                        setting.Attributes.Append(dbtyp);
                        XmlAttribute defaultAttribute = doc.CreateAttribute("Default");
                        // The Default text is written as given. SettingConfiguredParamaters
                        // lower-cases it before parsing, so "true" and "True" both read as default
                        // there.
                        defaultAttribute.Value = _params["Default"];
                        setting.Attributes.Append(defaultAttribute);

                        if (databaseType == "ms-access")
                        {
                            XmlElement finalFilePath = doc.CreateElement("filePath");
                            finalFilePath.InnerText = _params["filePath"];
                            setting.AppendChild(finalFilePath);
                            XmlElement finalDescription = doc.CreateElement("description");
                            finalDescription.InnerText = _params["finalsettingdescription"];
                            setting.AppendChild(finalDescription);

                            node.AppendChild(setting);
                        }
                        else if (databaseType == "sql")
                        {
                            XmlElement serverID = doc.CreateElement("serverID");
                            XmlElement authenticationMode = doc.CreateElement("authenticationMode");
                            XmlElement userId = doc.CreateElement("userId");
                            XmlElement password = doc.CreateElement("password");
                            XmlElement databaseName = doc.CreateElement("databaseName");
                            XmlElement description = doc.CreateElement("description");

                            authenticationMode.InnerText = _params["authenticationMode"];
                            userId.InnerText = _params["userId"];
                            // The password goes through Utils.ProtectSecret before it is stored.
                            // The readers in this file pass the stored text on without changing
                            // it.
                            password.InnerText = Utils.ProtectSecret(_params["password"]);
                            databaseName.InnerText = _params["databaseName"];

                            setting.AppendChild(serverID);
                            setting.AppendChild(authenticationMode);
                            setting.AppendChild(userId);
                            setting.AppendChild(password);
                            setting.AppendChild(databaseName);

                            description.InnerText = _params["finalsettingdescription"];
                            setting.AppendChild(description);

                            // The element was appended earlier, and setting its text now still
                            // reaches the document, because the appended node and this variable
                            // are the same object.
                            serverID.InnerText = _params["serverID"];

                            node.AppendChild(setting);
                        }
                        else if(databaseType == "sqlite")
                        {
                            XmlElement finalFilePath = doc.CreateElement("filePath");
                            finalFilePath.InnerText = _params["filePath"];
                            setting.AppendChild(finalFilePath);
                            XmlElement finalDescription = doc.CreateElement("description");
                            finalDescription.InnerText = _params["finalsettingdescription"];
                            setting.AppendChild(finalDescription);

                            node.AppendChild(setting);
                        }
                        else
                        {
                            // Returning here skips the save, so the demotions made above exist
                            // only in memory and the file stays as it was.
                            return new Status(StatusCode.FAILED, "sInvalidDatabaseType");
                        }
                    }

                    // The save also runs when applicationSettings is missing, which rewrites the
                    // loaded document unchanged.
                    doc.Save(configFilePath);
                    return new Status(StatusCode.SUCCESS, "success");
                }
                else
                {
                    // A document with no root element is never written, yet the method still
                    // reports success.
                    return new Status(StatusCode.SUCCESS, "success");
                }
            }
            catch (Exception e)
            {
                return new Status(StatusCode.COMMON_ERROR, e.Message);
            }
        }
        
        /// <summary>
        /// Removes a setting that matches on type and identity. File-based entries match on their
        /// resolved filePath, and sql entries match on serverID, databaseName and userId. The
        /// method reports success whether or not anything matched.
        /// </summary>
        private Status RemoveDatabase(string databaseType, ref Dictionary<string, string> _params)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                string configFilePath = getConfigFilePath();
                doc.Load(configFilePath);
               
                XmlNode root = doc.DocumentElement;
                if (root != null)
                {
                    XmlNode node = root.SelectSingleNode("applicationSettings");
                    if (node != null)
                    {
                        XmlNodeList settings = node.SelectNodes("setting");
                        if (settings != null)
                        {
                            for (int i = 0; i < settings.Count; i++)
                            {
                                XmlAttributeCollection attribs = settings[i].Attributes;

                                foreach (XmlAttribute attrib in attribs)
                                {
                                    if (attrib.Name.ToLower().Equals("databasetype"))
                                    {
                                        // The stored type is compared case-insensitively, but the
                                        // parameter must be exactly "sqlite", "ms-access" or "sql"
                                        // in lower case.
                                        if((attrib.Value.ToLower().Trim() == "sqlite" && databaseType == "sqlite") || (attrib.Value.ToLower().Trim() == "ms-access" && databaseType == "ms-access"))
                                        {
                                            XmlNode path = settings[i].SelectSingleNode("filePath");
                                            if(path == null)
                                            {
                                                // continue moves on to the next attribute of the
                                                // same setting, not to the next setting.
                                                continue;
                                            }
                                            // A relative path is resolved the same way as in the
                                            // listing, so the caller must pass the absolute form.
                                            // With the config in C:\app, stored "tech.db" matches
                                            // only "C:\app\tech.db", compared with exact case.
                                            if(path.InnerText.LastIndexOf('\\') < 0)
                                            {
                                                path.InnerText = Path.Combine(Path.GetDirectoryName(configFilePath), path.InnerText);
                                            }
                                            if (path.InnerText == _params["filePath"])
                                            {
                                                // The match is removed and saved at once. break
                                                // leaves only the attribute loop, so the outer loop
                                                // goes on to the remaining settings.
                                                node.RemoveChild(settings[i]);
                                                doc.Save(configFilePath);
                                                break;
                                            }
                                        }
                                        else if(attrib.Value.ToLower().Trim() == "sql" && databaseType == "sql")
                                        {
                                            XmlNode serverID = settings[i].SelectSingleNode("serverID");
                                            XmlNode authenticationMode = settings[i].SelectSingleNode("authenticationMode");
                                            XmlNode userId = settings[i].SelectSingleNode("userId");
                                            XmlNode password = settings[i].SelectSingleNode("password");
                                            XmlNode databaseName = settings[i].SelectSingleNode("databaseName");

                                            string servername = string.Empty;
                                            string auth = string.Empty;
                                            string dbname = string.Empty;
                                            string userid = string.Empty;
                                            string passwoard = string.Empty;

                                            if (serverID != null)
                                            {
                                                servername = serverID.InnerText;
                                            }

                                            if (authenticationMode != null)
                                            {
                                                auth = authenticationMode.InnerText;
                                            }

                                            if (userId != null)
                                            {
                                                userid = userId.InnerText;
                                            }

                                            if (password != null)
                                            {
                                                passwoard = password.InnerText;
                                            }

                                            if (databaseName != null)
                                            {
                                                dbname = databaseName.InnerText;
                                            }
                                            // Authentication mode and password play no part in
                                            // identifying a sql entry; only server, database name
                                            // and user have to match.
                                            if (servername == _params["serverID"] && dbname == _params["databaseName"] && userid == _params["userId"] )
                                            {
                                                node.RemoveChild(settings[i]);
                                                doc.Save(configFilePath);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // This save keeps the relative-to-absolute path rewrites even when no entry
                    // was removed.
                    doc.Save(configFilePath);
                    
                    return new Status(StatusCode.SUCCESS, "success");
                }
                else
                {
                    return new Status(StatusCode.SUCCESS, "success");
                }
            }
            catch (Exception e)
            {
                return new Status(StatusCode.COMMON_ERROR, e.Message);
            }
        }

        /// <summary>
        /// Demotes every setting whose first attribute is databasetype to Default="False" and
        /// saves. It then promotes the entries that match _params to True, and on a match sets
        /// _params["Default"] to "True" in the caller's dictionary.
        /// </summary>
        private Status SetDatabaseLink(string connectionString, string databaseType, ref Dictionary<string, string> _params)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                string configFilePath = getConfigFilePath();

                Console.WriteLine(_params["Default"]);

                doc.Load(configFilePath);
                XmlNode root = doc.DocumentElement;
                if (root != null)
                {
                    XmlNode node = root.SelectSingleNode("applicationSettings");
                    if (node != null)
                    {
                        XmlNodeList settings = node.SelectNodes("setting");
                        if (settings != null)
                        {
                            for (int i = 0; i < settings.Count; i++)
                            {
                                XmlAttributeCollection attribs = settings[i].Attributes;
                                foreach (XmlAttribute attrib in attribs)
                                {
                                    if (!attrib.Name.ToLower().Equals("databasetype"))
                                    {
                                        // This follows the same first-attribute rule as
                                        // AddDatabaseLink: a setting that starts with any other
                                        // attribute keeps its Default.
                                        break;
                                    }
                                    XmlAttribute Def = doc.CreateAttribute("Default");
                                    Def.Value = "False";
                                    if (attribs.Count > 1)
                                    {
                                        if (attribs[1].Name.ToLower().Equals("default") && attribs[1].Value.ToLower().Trim().Length > 0)
                                        {
                                            settings[i].Attributes.Remove(attribs[1]);
                                        }
                                        else if (attribs[0].Name.ToLower().Equals("default") && attribs[0].Value.ToLower().Trim().Length > 0)
                                        {
                                            settings[i].Attributes.Remove(attribs[0]);
                                        }
                                    }
                                    // After the remove and append, a setting with only
                                    // databaseType and Default has Default at index 1, which the
                                    // promotion checks below require.
                                    settings[i].Attributes.Append(Def);
                                    break;
                                }
                            }
                        }
                        
                        // The demotions are saved before any promotion. If a promotion step
                        // throws, the file is left with no default entry and COMMON_ERROR is
                        // returned.
                        doc.Save(configFilePath);
                        if (root != null)
                        {
                            if(databaseType == "sqlite" || databaseType == "ms-access")
                            {
                                // This compares the stored filePath text exactly, without the
                                // relative-path resolution used elsewhere. It searches sqlite and
                                // ms-access entries alike, and matches the absolute paths a
                                // listing pass has already written.
                                XmlNodeList filePathNodes = root.SelectNodes("applicationSettings/setting/filePath");
                                if (filePathNodes != null)
                                {
                                    for (int i = 0; i < filePathNodes.Count; i++)
                                    {
                                        // The attribute at index 1 must be named "Default" with
                                        // exactly that letter case. A setting whose second
                                        // attribute has any other name is never promoted.
                                        if (filePathNodes[i].InnerText == _params["filePath"] && filePathNodes[i].ParentNode.Attributes[1].Name == "Default")
                                        {
                                            filePathNodes[i].ParentNode.Attributes[1].Value = "True";
                                            _params["Default"] = "True";
                                        }
                                    }
                                }
                            }
                            else if(databaseType =="sql")
                            {
                                XmlNodeList settingNodes = root.SelectNodes("applicationSettings/setting");
                                if (settingNodes != null)
                                {
                                    for (int i = 0; i < settingNodes.Count; i++)
                                    {
                                        // The && chain is evaluated left to right, so child
                                        // elements are indexed only for entries whose first
                                        // attribute is exactly databaseType="sql". A sql entry
                                        // without a serverID, databaseName or userId child throws
                                        // NullReferenceException here.
                                        if (settingNodes[i].Attributes[0].Name == "databaseType" && settingNodes[i].Attributes[0].Value == "sql" && settingNodes[i]["serverID"].InnerText == _params["serverID"] && settingNodes[i]["databaseName"].InnerText == _params["databaseName"] && settingNodes[i]["userId"].InnerText == _params["userId"] && settingNodes[i].Attributes[1].Name == "Default")
                                        {
                                            settingNodes[i].Attributes[1].Value = "True";
                                            _params["Default"] = "True";
                                        }
                                    }
                                }
                            }
                        }
                        
                        doc.Save(configFilePath);
                    }

                    doc.Save(configFilePath);
                    return new Status(StatusCode.SUCCESS, "success");
                }
                else
                {
                    return new Status(StatusCode.SUCCESS, "success");
                }
            }
            catch (Exception e)
            {
                return new Status(StatusCode.COMMON_ERROR, e.Message);
            }
        }

        /// <summary>
        /// Removes the entry described by the dictionary argument. On success it lists the config
        /// again and returns the new active connection keys in Data.
        /// </summary>
        public async Task<object> removeDB(object args)
        {
            try
            {
                dynamic obj = new ExpandoObject() as IDictionary<string, Object>;

                Dictionary<string, string> _params = new Dictionary<string, string>();
                if (args is Array)
                {
                    object[] argsArray = (object[])args;
                    if (argsArray[0] is IDictionary<string, object>)
                    {
                        obj = (dynamic)argsArray[0];
                    }
                }
                else
                {
                    if (args is IDictionary<string, object>)
                    {
                        obj = (dynamic)args;
                    }
                }
                foreach (var item in obj)
                {
                    _params.Add(item.Key, item.Value);
                }
                Status status = new Status(StatusCode.FAILED, "sConnectionKeysMissing");

                // _params["databaseType"] must be present, and it selects how RemoveDatabase
                // matches entries.
                status = RemoveDatabase(_params["databaseType"], ref _params);
                if(status.Code == StatusCode.FAILED)
                {
                    return status;
                }
                // A COMMON_ERROR from the removal skips this block and is returned as is, with no
                // Data.
                if(status.Code == StatusCode.SUCCESS)
                {
                    Dictionary<string, string> outParams = new Dictionary<string, string>();
                    // The listing picks a fallback when the removed entry was the default. The
                    // first remaining entry then shows up in Data as Default True, although the
                    // file itself is not changed to say so.
                    List<gridschema> dbConnectionsObj = SettingConfiguredParamaters(ref outParams);
                    status.Data = outParams;
                }
                return status;
            }
            catch (Exception e)
            {
                return new Status(StatusCode.COMMON_ERROR, e.Message);
            }
        }

        /// <summary>
        /// Unpacks the same argument shapes as removeDB and has saveDBDescription write the
        /// description of the matching entry.
        /// </summary>
        public async Task<object> saveSettingDBDesc(object args)
        {
            try
            {
                dynamic obj = new ExpandoObject() as IDictionary<string, Object>;

                Dictionary<string, string> _params = new Dictionary<string, string>();
                if (args is Array)
                {
                    object[] argsArray = (object[])args;
                    if (argsArray[0] is IDictionary<string, object>)
                    {
                        obj = (dynamic)argsArray[0];
                    }
                    
                }
                else
                {
                    if (args is IDictionary<string, object>)
                    {
                        obj = (dynamic)args;
                    }
                }
                foreach (var item in obj)
                {
                    _params.Add(item.Key, item.Value);
                }
                Status status = new Status(StatusCode.FAILED, "sConnectionKeysMissing");

                status = saveDBDescription(_params["databaseType"], ref _params);
                return status;

            }
            catch (Exception e)
            {
                return new Status(StatusCode.COMMON_ERROR, e.Message);
            }
        }

        /// <summary>
        /// Finds entries with the same matching rules as RemoveDatabase and sets their description
        /// text from _params["finalsettingdescription"]. It creates the description element when it
        /// is missing, and reports success even when no entry matched.
        /// </summary>
        private Status saveDBDescription(string databaseType, ref Dictionary<string, string> _params)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                string configFilePath = getConfigFilePath();
                doc.Load(configFilePath);

                XmlNode root = doc.DocumentElement;
                if (root != null)
                {
                    XmlNode node = root.SelectSingleNode("applicationSettings");
                    if (node != null)
                    {
                        int mycount = 0;
                        XmlNodeList settings = node.SelectNodes("setting");
                        if (settings != null)
                        {
                            for (int i = 0; i < settings.Count; i++)
                            {
                                mycount++;
                                XmlAttributeCollection attribs = settings[i].Attributes;

                                foreach (XmlAttribute attrib in attribs)
                                {
                                    if (attrib.Name.ToLower().Equals("databasetype"))
                                    {
                                        if ((attrib.Value.ToLower().Trim() == "sqlite" && databaseType == "sqlite") || (attrib.Value.ToLower().Trim() == "ms-access" && databaseType == "ms-access"))
                                        {
                                            XmlNode path = settings[i].SelectSingleNode("filePath");
                                            if (path == null)
                                            {
                                                continue;
                                            }
                                            // The path is resolved to its absolute form before
                                            // comparison, exactly as in RemoveDatabase, so the
                                            // caller passes the path the listing shows.
                                            if (path.InnerText.LastIndexOf('\\') < 0)
                                            {
                                                path.InnerText = Path.Combine(Path.GetDirectoryName(configFilePath), path.InnerText);
                                            }
                                            if (path.InnerText == _params["filePath"])
                                            {
                                                XmlNode desc = settings[i].SelectSingleNode("description");
                                                if (desc != null)
                                                {
                                                    // finalsettingdescription is read only once a match
                                                    // is found, so a dictionary without that key fails
                                                    // only when some entry matches.
                                                    desc.InnerText = _params["finalsettingdescription"];
                                                }
                                                else
                                                {
                                                    XmlElement finalDescription = doc.CreateElement("description");
                                                    finalDescription.InnerText = _params["finalsettingdescription"];
                                                    settings[i].AppendChild(finalDescription);
                                                }
                                                // The change is saved at once, and break leaves only
                                                // the attribute loop; the outer loop still visits
                                                // the remaining settings.
                                                doc.Save(configFilePath);
                                                break;
                                            }
                                        }
                                        else if (attrib.Value.ToLower().Trim() == "sql" && databaseType == "sql")
                                        {
                                            XmlNode serverID = settings[i].SelectSingleNode("serverID");
                                            XmlNode authenticationMode = settings[i].SelectSingleNode("authenticationMode");
                                            XmlNode userId = settings[i].SelectSingleNode("userId");
                                            XmlNode password = settings[i].SelectSingleNode("password");
                                            XmlNode databaseName = settings[i].SelectSingleNode("databaseName");

                                            string servername = string.Empty;
                                            string auth = string.Empty;
                                            string dbname = string.Empty;
                                            string userid = string.Empty;
                                            string passwoard = string.Empty;

                                            if (serverID != null)
                                            {
                                                servername = serverID.InnerText;
                                            }

                                            if (authenticationMode != null)
                                            {
                                                auth = authenticationMode.InnerText;
                                            }

                                            if (userId != null)
                                            {
                                                userid = userId.InnerText;
                                            }

                                            if (password != null)
                                            {
                                                passwoard = password.InnerText;
                                            }

                                            if (databaseName != null)
                                            {
                                                dbname = databaseName.InnerText;
                                            }
                                            // A sql entry is identified by server, database name
                                            // and user alone, the same three keys RemoveDatabase
                                            // uses.
                                            if (servername == _params["serverID"] && dbname == _params["databaseName"] && userid == _params["userId"])
                                            {
                                                XmlNode desc = settings[i].SelectSingleNode("description");
                                                if (desc != null)
                                                {
                                                    desc.InnerText = _params["finalsettingdescription"];
                                                }
                                                else
                                                {
                                                    XmlElement finalDescription = doc.CreateElement("description");
                                                    finalDescription.InnerText = _params["finalsettingdescription"];
                                                    settings[i].AppendChild(finalDescription);
                                                }

                                                doc.Save(configFilePath);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // This save also keeps any relative-path rewrites made while searching.
                    doc.Save(configFilePath);

                    return new Status(StatusCode.SUCCESS, "success");
                }
                else
                {
                    return new Status(StatusCode.SUCCESS, "success");
                }
            }
            catch (Exception e)
            {
                return new Status(StatusCode.COMMON_ERROR, e.Message);
            }
        }

        public static dynamic _connection = null;

        /// <summary>
        /// Reads the configured connection, checks that a sqlite file exists, builds a connection
        /// string and runs ValidateDatabaseVersion. On a successful check it passes the result to
        /// UpdateDatabaseLink, and only a FAILED status is handed back to the caller.
        /// </summary>
        public async Task<object> validateSetDefaultDBConnection(object args)
        {
            try
            {
                Status status = null;
                Dictionary<string, string> _params = new Dictionary<string, string>();
                // Every key read below must be in the dictionary this call fills. A missing key
                // throws KeyNotFoundException, which becomes COMMON_ERROR.
                Status readStatus = ReadConfiguredParamaters(ref _params);
                // The && stops at a non-success read, so connectionString is looked up only after
                // ReadConfiguredParamaters has succeeded.
                if (readStatus.Code == StatusCode.SUCCESS && _params["connectionString"] != null)
                {
                    if (_params["databaseType"] == "sqlite" && _params["filePath"] != null)
                    {
                        // linkedDatabase takes the connection string as it was read from the
                        // config, before the next lines replace that value.
                        _params["linkedDatabase"] = _params["connectionString"];
                        if (!File.Exists(_params["filePath"]))
                        {
                            status = new Status(StatusCode.FAILED, "sDatabaseFileDoesNotExist");
                            return status;
                        }
                        string connectionString = Utils.GetSQLiteConnectionString(_params["filePath"]);
                        _params["connectionString"] = connectionString;
                        status = ValidateDatabaseVersion(connectionString);
                        // DBInfo joins the type and the path with a bar: a path C:\app\tech.db
                        // gives "sqlite|C:\app\tech.db".
                        status.DBInfo = new KeyValuePair<string, string>("ConfigDB", _params["databaseType"] + "|" + _params["filePath"]);
                        if (status.Code == StatusCode.SUCCESS)
                        {
                            status = UpdateDatabaseLink(connectionString, "sqlite", _params);
                        }
                        // Only FAILED is returned as is. Any other code, including COMMON_ERROR,
                        // ends in a new success status that does not carry the DBInfo set above.
                        if (status.Code == StatusCode.FAILED)
                        {
                            return status;
                        }
                        return new Status(StatusCode.SUCCESS, "success");
                    }
                    if (_params["databaseType"] == "sql")
                    {
                        // The SQL Server connection string is built by
                        // Utils.GetSQLServerConnectionString from the whole dictionary, and it
                        // replaces the one read from the config.
                        string connectionString = Utils.GetSQLServerConnectionString(_params);
                        _params["connectionString"] = connectionString;
                        status = ValidateDatabaseVersion(connectionString);
                        // For sql, DBInfo uses the database name instead of a path: "Tech" gives
                        // "sql|Tech".
                        status.DBInfo = new KeyValuePair<string, string>("ConfigDB", _params["databaseType"] + "|" + _params["databaseName"]);
                        if (status.Code == StatusCode.SUCCESS)
                        {
                            status = UpdateDatabaseLink(connectionString, "sql", _params);
                        }
                        if (status.Code == StatusCode.FAILED)
                        {
                            return status;
                        }
                        return new Status(StatusCode.SUCCESS, "success");
                    }
                    // A type other than "sqlite" or "sql" is rejected without any validation, and
                    // the match is case-sensitive.
                    return new Status(StatusCode.FAILED, "sInvalidDatabaseType");
                }
                else
                {
                    // A failed read is turned into FAILED with the read's message, whatever its
                    // original code was.
                    return new Status(StatusCode.FAILED, readStatus.Message);
                }
            }
            catch (Exception e)
            {
                return new Status(StatusCode.COMMON_ERROR, e.Message);
            }
        }
        /// <summary>
        /// For each running SLDWORKS process, finds in the Startup.swstartup JSON beside its
        /// executable every add-in whose AddInName contains "drarezo". It sets that add-in's
        /// Cookie to -1 and Status to 0 and writes the file back. On failure it returns the bare
        /// exception message, not a Status.
        /// </summary>
        public async Task<object> checkCamworksAddin(object args)
        {
            try
            {
                // With no such process running, the loop body never runs and the method reports
                // success without touching any file.
                foreach (var process in Process.GetProcessesByName("SLDWORKS"))
                {
                    // Reading MainModule can throw for a process that cannot be inspected. The
                    // catch then ends the whole call, while files already written for earlier
                    // processes stay changed.
                    string processFileName = process.MainModule.FileName;
                    System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(processFileName);

                    // The startup file is looked up in the executable's own folder, with the path
                    // joined using "/".
                    string subPath = Path.GetDirectoryName(processFileName);
                    processFileName = Path.GetFileName(processFileName).Replace(".exe", "");
                    // This first parse serves only to find the matching keys, and the loop walks
                    // this snapshot.
                    JObject startupFile = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(File.ReadAllText(subPath + "/Startup.swstartup"));
                    foreach (JProperty startupData in (JToken)startupFile)
                    {
                        // Property names must contain ".AddInName", and the marker is found in the
                        // value in any letter case.
                        if (startupData.Name.Contains(".AddInName") && startupData.Value.ToString().ToLower().Contains("drarezo"))
                        {
                            // The entry prefix is the text before the first dot:
                            // "AddIn3.AddInName" gives "AddIn3".
                            string sldworksEntryName = startupData.Name.Split('.')[0];

                            // The file is read again for each match, so changes already written
                            // for an earlier match in the same file are kept.
                            JObject startupFile2 = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(File.ReadAllText(subPath + "/Startup.swstartup"));
                            // The JObject indexer sets the property or adds it when absent, giving
                            // for example "AddIn3.Cookie": -1 and "AddIn3.Status": 0.
                            startupFile2[sldworksEntryName + ".Cookie"] = -1;
                            startupFile2[sldworksEntryName + ".Status"] = 0;
                            // JObject.ToString writes indented JSON, so the rewritten file may
                            // differ in layout from the one read.
                            File.WriteAllText(subPath + "/Startup.swstartup", startupFile2.ToString());

                        }
                    }
                }
                // Success is returned whether or not any add-in entry matched.
                return new Status(StatusCode.SUCCESS, "Success");
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

        }
    }
}
