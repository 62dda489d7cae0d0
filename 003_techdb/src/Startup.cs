/*
 * Exposes a set of public async entry points that each take a dynamic argument object, read named
 * members from it, and return a plain object such as a string, dictionary, list or query result.
 * Every method does its work synchronously before the returned task completes, and most of them
 * catch exceptions, write them to the console and return null, true, an empty value or an error
 * string instead of throwing. The entry points cover progress reporting, culture listing, database
 * connection checks and disposal through the static DatabaseConnectionChecker.currentDBDriver,
 * reading and writing settings in the XML file at getConfigFilePath(), and registry lookups.
 * Callers must be ready for result types that differ between success and failure.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Newtonsoft.Json;
using techdb.Database;

namespace techdb
{
    public partial class Startup
    {
        /// <summary>
        /// Folder and file names kept as constants so every config lookup in the class uses the
        /// same spelling.
        /// </summary>
        private const string TECHDB_FOLDER = "TechDB";
        private const string CONFIG_FILE_NAME = "database.config";

        /// <summary>
        /// Registry subkey paths per product, relative to the CurrentUser or LocalMachine hive; the
        /// helpers below open whatever path they are given with OpenSubKey.
        /// </summary>
        private const string CWSW_REG_ROOT_PATH = @"Software\RalbeTo\CAMWorks\";
        private const string CWSE_REG_ROOT_PATH = @"Software\RalbeTo\CAMWorksSE\";
        private const string SWCAM_REG_ROOT_PATH = @"Software\SolidWorks\SOLIDWORKS CAM\";

        /// <summary>
        /// Version key names that sit under the matching root path constants above.
        /// </summary>
        private const string CWSW_REG_KEY_VERSION = "CAMWorks 2026x64";
        private const string CWSE_REG_KEY_VERSION = "CAMWorksSE 2026x64";
        private const string SWCAM_REG_KEY_VERSION = "2026";

        /// <summary>
        /// Reports migration progress as a dictionary whose "Value" and "Message" entries are both
        /// strings; on failure the method returns a plain error string instead, so callers must
        /// check the result type.
        /// </summary>
        public async Task<object> GetProgressStatus(dynamic args)
        {
            Dictionary<string, string> resultProgress = new Dictionary<string, string>();
            resultProgress.Add("Value", "");
            resultProgress.Add("Message", "");
            try
            {
                int value = 0;
                string message = "";
                // When isInAnotherProcess is set, progress is read through a COM object created
                // from its ProgID; otherwise it is read from DatabaseMigration in this process.
                // Both fill value and message through ref parameters.
                if (isInAnotherProcess)
                {
                    Type activator = Type.GetTypeFromProgID("PelraLia.SWCAM.2026");
                    dynamic SWCAMWrapper = ComExt.CreateInstance(activator.GUID, true);
                    SWCAMWrapper.GetProgressStatus(ref value, ref message);
                }
                else
                {
                    DatabaseMigration.GetProgressStatus(ref value, ref message);
                }
                // Clamps the percentage so callers never see more than 100; for example a reported
                // 130 becomes "100". Negative values pass through unchanged.
                if (value > 100)
                    value = 100;
                resultProgress["Value"] = value.ToString();
                resultProgress["Message"] = message;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error @ GetProgressStatus : " + exception.Message);
                return "Error @ GetProgressStatus : " + exception.Message;
            }
            return resultProgress;
        }

        /// <summary>
        /// Returns a list with one entry when args.CultureInfoType is "current" and one entry per
        /// specific or user-custom culture when it is "all"; any other value gives an empty list.
        /// If an exception occurs partway through "all", the entries read so far are still
        /// returned.
        /// </summary>
        public async Task<object> GetCultureInfo(dynamic args)
        {
            List<SystemCultureInfo> result = new List<SystemCultureInfo>();
            try
            {
                if (args.CultureInfoType == "current")
                {
                    SystemCultureInfo systemCultureInfo = readCultureInfo(CultureInfo.CurrentCulture);
                    result.Add(systemCultureInfo);
                }
                else if (args.CultureInfoType == "all")
                {
                    foreach (CultureInfo cultureInfo in CultureInfo.GetCultures(CultureTypes.SpecificCultures | CultureTypes.UserCustomCulture))
                    {
                        SystemCultureInfo systemCultureInfo = readCultureInfo(cultureInfo);
                        result.Add(systemCultureInfo);
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error (GetCultureInfo): " + exception.Message);
            }
            return result;
        }

        /// <summary>
        /// Copies the culture's names and identifiers into a SystemCultureInfo, turning the numeric
        /// LCID into a string so every field is text.
        /// </summary>
        private SystemCultureInfo readCultureInfo(CultureInfo cultureInfo)
        {
            SystemCultureInfo systemCultureInfo = new SystemCultureInfo()
            {
                DisplayName = cultureInfo.DisplayName,
                EnglishName = cultureInfo.EnglishName,
                LCID = cultureInfo.LCID.ToString(),
                Name = cultureInfo.Name,
                NativeName = cultureInfo.NativeName,
                TwoLetterISOLanguageName = cultureInfo.TwoLetterISOLanguageName,
                ThreeLetterISOLanguageName = cultureInfo.ThreeLetterISOLanguageName
            };
            return systemCultureInfo;
        }

        /// <summary>
        /// Returns the checker's result for the given connection string, or null if anything
        /// throws, including a missing args.connectionString member.
        /// </summary>
        public async Task<object> DatabaseConnectionCheck(dynamic args)
        {
			try
			{
                Console.WriteLine("Inside DatabaseConnectionCheck");

                new GoogleAnalytics("DB Service Check : DatabaseConnectionCheck");

                    if (args.connectionString.Contains("net.tcp://") && args.connectionString.Contains("127.0.0.1:8719"))
                    {
                        args.connectionString = args.connectionString.Replace("8719", "8730");
                    }
                return DatabaseConnectionChecker.CheckConnection(args.connectionString);
            }
			catch(Exception exception)
			{
                Console.WriteLine("Error (DatabaseConnectionCheck): " + exception.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns the WinForms Application.ProductVersion string, or null if reading it throws.
        /// </summary>
        public async Task<object> Version(dynamic args)
        {
            try
            {
                return Application.ProductVersion;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Version: " + exception.Message);
            }
            return null;
        }

        /// <summary>
        /// Releases whichever driver DatabaseConnectionChecker.currentDBDriver holds and then
        /// clears it, so a later check starts without a driver. It returns true whether or not a
        /// driver was present.
        /// </summary>
        public async Task<object> DisposeDatabaseConnection(dynamic args)
        {
            if (DatabaseConnectionChecker.currentDBDriver != null)
            {
                // GetType() == typeof(...) matches the exact type only, so a subclass of one of
                // these drivers falls through every branch; it is still logged and set to null,
                // but its own dispose method is not called.
                if (DatabaseConnectionChecker.currentDBDriver.GetType() == typeof(NpgreSQL))
                {
                    (DatabaseConnectionChecker.currentDBDriver as NpgreSQL).DisposeNpgreSQLConnection();
                }
                else if (DatabaseConnectionChecker.currentDBDriver.GetType() == typeof(SharePointDB))
                {
                    (DatabaseConnectionChecker.currentDBDriver as SharePointDB).DisposeSharePointDBConnection();
                }
                else if (DatabaseConnectionChecker.currentDBDriver.GetType() == typeof(SQLServer))
                {
                    (DatabaseConnectionChecker.currentDBDriver as SQLServer).DisposeSQLConnection();
                }
                else if (DatabaseConnectionChecker.currentDBDriver.GetType() == typeof(SQLiteDB))
                {
                    (DatabaseConnectionChecker.currentDBDriver as SQLiteDB).DisposeSQLiteConnection();
                }
                else if (DatabaseConnectionChecker.currentDBDriver.GetType() == typeof(SSRIDB))
                {
                    (DatabaseConnectionChecker.currentDBDriver as SSRIDB).DisposeSSRIDBConnection();
                }

                Console.WriteLine(DatabaseConnectionChecker.currentDBDriver.GetType().ToString() + " is Disposed");
                DatabaseConnectionChecker.currentDBDriver = null;
            }
            return true;
        }

        /// <summary>
        /// Returns the cached connection string when the cachedConnectionString field is non-empty;
        /// otherwise it parses the config file and returns the decoded value. On any failure it
        /// returns an empty string.
        /// </summary>
        private String GetConnectionString()
        {

            // Length is read directly, so cachedConnectionString has to be non-null for this check
            // to pass.
            if (cachedConnectionString.Length > 0) 
            { 
                return cachedConnectionString;
            }

            string connectionString = String.Empty;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                string DBConfigFilePath = getConfigFilePath();

                xmlDoc.Load(DBConfigFilePath);
                XmlNode rootNode = xmlDoc.DocumentElement;
                if (rootNode != null)
                {
                    XmlNode applicationSetting = rootNode.SelectSingleNode("applicationSettings");
                    if (applicationSetting != null)
                    {
                        XmlNodeList setNodeList = applicationSetting.SelectNodes("setting");
                        if (setNodeList != null)
                        {
                            // Scans every setting without stopping at the first match, so if
                            // several settings are named "connectionstring" in any letter case,
                            // the last one with a value child wins.
                            foreach (XmlNode node in setNodeList)
                            {
                                foreach (XmlAttribute attr in node.Attributes)
                                {
                                    if (attr.Name.ToLower().Equals("name") && attr.Value.ToLower().Equals("connectionstring"))
                                    {
                                        XmlNode connectionStringNode = node.SelectSingleNode("value");
                                        if (connectionStringNode != null)
                                        {
                                            // The stored text is passed through
                                            // Utils.UnprotectSecret before use; the file itself
                                            // holds the protected form.
                                            connectionString = Utils.UnprotectSecret(connectionStringNode.InnerText);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("GetConnectionString :" + exception.Message);
            }

            return connectionString;
        }

        /// <summary>
        /// Writes args.value into every setting whose name attribute matches args.location,
        /// ignoring case. It always returns true, even when the file cannot be loaded or saved.
        /// </summary>
        public async Task<object> UpdateTechDBSettings(dynamic args)
        {
            try
            {
                string settingsLocation = args.location;
                XmlDocument xmlDoc = new XmlDocument();
                string DBConfigFilePath = getConfigFilePath();
                xmlDoc.Load(DBConfigFilePath);
                XmlNode rootNode = xmlDoc.DocumentElement;
                if (rootNode != null)
                {
                    XmlNode applicationSetting = rootNode.SelectSingleNode("applicationSettings");
                    if (applicationSetting != null)
                    {
                        XmlNodeList setNodeList = applicationSetting.SelectNodes("setting");
                        if (setNodeList != null)
                        {
                            foreach (XmlNode node in setNodeList)
                            {
                                foreach (XmlAttribute attr in node.Attributes)
                                {
                                    if (attr.Name.ToLower().Equals("name") && attr.Value.ToLower().Equals(settingsLocation.ToLower()))
                                    {
                                        XmlNode processNode = node.SelectSingleNode("value");
                                        if (processNode != null)
                                        {
                                            // Every matching setting is updated, not only the
                                            // first, so duplicate names stay in step.
                                            processNode.InnerText = args.value;
                                        }

                                    }

                                }
                            }
                        }
                    }
                }
                // The file is saved even when no setting matched, which rewrites it unchanged
                // apart from any formatting XmlDocument normalises.
                xmlDoc.Save(DBConfigFilePath);
            }
            catch (Exception exception)
            {
                Console.WriteLine("UpdateTechDBSettings :" + exception.Message);
            }

            return true;
        }

        /// <summary>
        /// Returns the value of the setting named args.location, ignoring case. It returns an empty
        /// string when no setting matches or the match has no value child, and null when loading or
        /// reading fails, so callers can tell "not found" from "error".
        /// </summary>
        public async Task<object> GetTechDBSettings(dynamic args)
        {
            try
            {
                string settingsLocation = args.location;
                string settingsValue = String.Empty;

                XmlDocument xmlDoc = new XmlDocument();
                string DBConfigFilePath = getConfigFilePath();

                xmlDoc.Load(DBConfigFilePath);
                XmlNode rootNode = xmlDoc.DocumentElement;
                if (rootNode != null)
                {
                    XmlNode applicationSetting = rootNode.SelectSingleNode("applicationSettings");
                    if (applicationSetting != null)
                    {
                        XmlNodeList setNodeList = applicationSetting.SelectNodes("setting");
                        if (setNodeList != null)
                        {
                            foreach (XmlNode node in setNodeList)
                            {
                                foreach (XmlAttribute attr in node.Attributes)
                                {
                                    // As in the other lookups, the loop keeps going after a match,
                                    // so the last matching setting decides the result.
                                    if (attr.Name.ToLower().Equals("name") && attr.Value.ToLower().Equals(settingsLocation.ToLower()))
                                    {
                                        XmlNode processNode = node.SelectSingleNode("value");
                                        if (processNode != null)
                                        {
                                            settingsValue = processNode.InnerText;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return settingsValue;
            }
            catch (Exception exception)
            {
                Console.WriteLine("GetTechDBSettings :" + exception.Message);
            }

            return null;
        }

        /// <summary>
        /// Looks up keyName under CurrentUser first and falls back to LocalMachine when the key or
        /// the value is absent there. It returns "0" if the LocalMachine key is missing. If the
        /// LocalMachine key exists but has no such value, keyValue stays null, ToString on the null
        /// dynamic throws, and the catch also yields "0".
        /// </summary>
        private string getRegistryValue(string HKCU_Path, string keyName)
        {
            dynamic keyValue = null;
            try
            {
                using (RegistryKey CWSW_RegKey = Registry.CurrentUser.OpenSubKey(HKCU_Path))
                {
                    if (CWSW_RegKey != null)
                        keyValue = CWSW_RegKey.GetValue(keyName);

                    if (keyValue == null || CWSW_RegKey == null)
                    {
                        using (RegistryKey LocalMachine_CWSW_RegKey = Registry.LocalMachine.OpenSubKey(HKCU_Path))
                        {
                            if (LocalMachine_CWSW_RegKey != null)
                                keyValue = LocalMachine_CWSW_RegKey.GetValue(keyName);
                            else
                                keyValue = 0;
                        }
                    }
                }
                return keyValue.ToString();
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }

            return "0";
        }
        /// <summary>
        /// Reads only from CurrentUser and defaults to "1" when the key or value is absent or
        /// reading fails. For example, a missing subkey returns "1".
        /// </summary>
        private string getRegistryValue_new(string HKCU_Path, string keyName)
        {

            dynamic keyValue = null;
            try
            {
                using (RegistryKey CWSW_RegKey = Registry.CurrentUser.OpenSubKey(HKCU_Path))
                {
                    if (CWSW_RegKey != null)
                    {
                        keyValue = CWSW_RegKey.GetValue(keyName);
                        if (keyValue == null)
                        {
                            keyValue = 1;
                        }
                        return keyValue.ToString();
                    }
                    else
                    {
                        keyValue = 1;
                        return keyValue.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }

            return "1";
        }

        /// <summary>
        /// Reads only from CurrentUser, defaults to "0" and logs whether the path or the value was
        /// missing, which separates the two cases in the console output. A stored DWORD such as 5
        /// is returned as "5".
        /// </summary>
        private string getRegistryValue_Productwise(string HKCU_Path, string keyName)
        {
            dynamic keyValue = null;
            try
            {
                using (RegistryKey CWSW_RegKey = Registry.CurrentUser.OpenSubKey(HKCU_Path))
                {
                    if (CWSW_RegKey != null)
                    {
                        keyValue = CWSW_RegKey.GetValue(keyName);
                        if (keyValue == null)
                        {
                            Console.WriteLine(keyName + " Key is not present");
                            keyValue = 0;
                        }
                    }
                    else
                    {
                        Console.WriteLine(HKCU_Path + " registry path is  not present");
                        keyValue = 0;
                    }
                }
                return keyValue.ToString();
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                keyValue = 0;
                return keyValue.ToString();
            }
        }
        /// <summary>
        /// Validates the server credentials first and lists databases only if the validator's
        /// message is exactly "Valid Connection". Any other message is returned in the error field
        /// of an otherwise empty RunQueryStruct, and null is returned if an exception occurs.
        /// </summary>
        public async Task<object> GetSQLDatabaseNames(dynamic args)
        {
            try
            {
                Dictionary<string, string> connOutput = SQLServer.ValidateSQLConnection(args.server, args.username, args.password);
                string msg = connOutput["message"];
                // The comparison is ordinal and case-sensitive, so any change to the validator's
                // wording would send every call down the error branch.
                if (msg == "Valid Connection")
                {
                    Database.RunQueryStruct result = DatabaseConnectionChecker.GetSQLDatabaseNames(args.server, args.username, args.password);
                    return result;
                }
                else
                {
                    RunQueryStruct result = new RunQueryStruct();
                    result.error = msg;
                    return result;
                }

            }
            catch (Exception exception)
            {
                Console.WriteLine("Error (Startup -> GetSQLDatabaseNames)" + exception.Message);
                return null;
            }
        }
        /// <summary>
        /// Forwards args.connString to DatabaseConnectionChecker and returns its dictionary
        /// unchanged, or null if the call or the member access throws.
        /// </summary>
        public async Task<Object> IsValidDBVersionToImport(dynamic args)
        {
            try
            {
                Dictionary<string, string> output = DatabaseConnectionChecker.IsValidDBVersionToImport(args.connString);
                return output;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error (Startup -> IsValidDBVersionToImport)" + exception.Message);
                return null;
            }
        }
    }
}
