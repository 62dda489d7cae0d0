using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace techdb
{
    /// <summary>
    /// Represents a startup class responsible for managing the initialization of the application, including
    /// database connections and settings.
    /// </summary>
    /// <remarks>This class handles the configuration and validation of database connections based on the
    /// provided startup settings. It ensures that the application can connect to the appropriate database types, such
    /// as SQLite, Microsoft Access, or SQL Server, by validating file paths and connection strings. If the specified
    /// database type is unsupported or if validation fails, appropriate status messages are returned to indicate the
    /// issue.</remarks>
    public partial class Startup
    {
        /// <summary>
        /// Starts the asynchronous operation using the specified startup arguments.
        /// </summary>
        /// <remarks>This method validates the database described by the arguments and adds a link to it,
        /// optionally making it the default link.</remarks>
        /// <param name="args">A dynamic object containing startup configuration. Keys include: <list type="bullet"> <item><term>databaseType</term>
        /// <description>Specifies the type of database to connect to (e.g., "sqlite", "ms-access", "sql").</description>
        /// </item> <item><term>filePath</term> <description>The file path to the database file, required for SQLite and
        /// Microsoft Access database types.</description> </item> <item><term>serverID</term> <description>The server
        /// identifier, required for SQL Server connections.</description> </item> <item><term>authenticationMode</term>
        /// <description>The authentication mode, required for SQL Server connections.</description>
        /// </item> <item><term>userId</term> <description>The user ID for database authentication, required for SQL
        /// Server connections.</description> </item> <item><term>password</term> <description>The password
        /// for database authentication, required for SQL Server connections.</description> </item>
        /// <item><term>databaseName</term> <description>The name of the database, required for SQL Server
        /// connections.</description> </item> <item><term>defaultValue</term> <description>Whether the link becomes the
        /// default link.</description> </item> <item><term>finalsettingdescription</term> <description>The description
        /// stored with the link.</description> </item> </list></param>
        /// <returns>A <see cref="Status"/> object indicating the result of the operation. Possible outcomes include: <list
        /// type="bullet"> <item> <description><see cref="StatusCode.SUCCESS"/>: The database connection was successfully
        /// added.</description> </item> <item> <description><see cref="StatusCode.FAILED"/>: The operation failed due to
        /// invalid input or database validation issues.</description> </item> <item>
        /// <description><see cref="StatusCode.COMMON_ERROR"/>: An unexpected error occurred during the
        /// operation.</description> </item> </list></returns>
        public async Task<object> Start(dynamic args)
        {
            try
            {
                Status protocolStatus = null;
                // Each key is added once per call. Null values are allowed in the dictionary and
                // are passed on unchanged to the helpers.
                Dictionary<string, string> list = new Dictionary<string, string>();

                // The type is matched after trimming and lowercasing, so " SQLite " is accepted. A
                // null databaseType throws at run time and is returned as COMMON_ERROR.
                if (args.databaseType.Trim().ToLower() == "sqlite" || args.databaseType.Trim().ToLower() == "ms-access")
                {
                    list.Add("filePath", args.filePath);
                    // Convert.ToBoolean treats a null value as false, but text other than "True"
                    // or "False" throws. The exception ends up as COMMON_ERROR.
                    list.Add("Default", Convert.ToBoolean(args.defaultValue).ToString());
                    list.Add("databaseType", args.databaseType);
                    list.Add("finalsettingdescription", args.finalsettingdescription);
                }
                else if (args.databaseType.Trim().ToLower() == "sql")
                {
                    list.Add("serverID", args.serverID);
                    list.Add("authenticationMode", args.authenticationMode);
                    list.Add("userId", args.userId);
                    list.Add("password", args.password);
                    list.Add("databaseName", args.databaseName);
                    list.Add("Default", Convert.ToBoolean(args.defaultValue).ToString());
                    list.Add("databaseType", args.databaseType);
                    list.Add("finalsettingdescription", args.finalsettingdescription);
                }
                else
                {
                    return new Status(StatusCode.FAILED, "sInvalidDatabaseType");
                }

                // The dictionary holds the caller's untrimmed text, so it is normalised again
                // before the branches below compare it.
                string databaseType = list["databaseType"].Trim().ToLower();

                //SQLite
                if (databaseType == "sqlite")
                {
                    // Only the file's existence is checked here. Whether it opens as a database is
                    // left to the version check.
                    if (!System.IO.File.Exists(list["filePath"]))
                    {
                        return new Status(StatusCode.FAILED, "sDatabaseFileDoesNotExist");
                    }

                    string sqliteConnectionString = Utils.GetSQLiteConnectionString(list["filePath"]);
                    protocolStatus = ValidateDatabaseVersion(sqliteConnectionString);

                    // A permission failure from the version check is not final here: a non-default
                    // link is still added, while a link requested as default gets this permission
                    // failure back and nothing is added.
                    if (protocolStatus.Code == StatusCode.FAILED && protocolStatus.Message == "sDatabasePermissionMessage")
                    {
                        if (!Convert.ToBoolean(list["Default"]))
                        {
                            protocolStatus = AddDatabaseLink(sqliteConnectionString, "sqlite", list);
                        }

                        if (protocolStatus.Code == StatusCode.SUCCESS)
                            return new Status(StatusCode.SUCCESS, "sAddMessage");

                        return protocolStatus;
                    }

                    if (protocolStatus.Code == StatusCode.SUCCESS)
                    {
                        protocolStatus = AddDatabaseLink(sqliteConnectionString, "sqlite", list);

                        // The default flag is applied only after the add succeeds, so a failed add
                        // never leaves a default change behind.
                        if (protocolStatus.Code == StatusCode.SUCCESS && Convert.ToBoolean(list["Default"]))
                            protocolStatus = UpdateDatabaseLink(sqliteConnectionString, "sqlite", list);

                        if (protocolStatus.Code == StatusCode.SUCCESS)
                            return new Status(StatusCode.SUCCESS, "sAddMessage");

                        // Any non-success code from adding or updating, COMMON_ERROR included, is
                        // reported as FAILED with the original message kept.
                        return new Status(StatusCode.FAILED, protocolStatus.Message);
                    }

                    if (protocolStatus.Code == StatusCode.FAILED)
                    {
                        return protocolStatus;
                    }

                    // Any other code from the version check adds nothing and is reported as FAILED
                    // with its message kept.
                    return new Status(StatusCode.FAILED, protocolStatus.Message);
                }

                //Microsoft Access
                if (databaseType == "ms-access")
                {
                    if (!System.IO.File.Exists(list["filePath"]))
                    {
                        return new Status(StatusCode.FAILED, "sDatabaseFileDoesNotExist");
                    }
                    string provider = string.Empty;
                    string msAccessConnectionString = string.Empty;
                    // The provider name is filled in through the ref parameter and is used to
                    // build the OLE DB connection string. The version check never runs when no
                    // 64-bit provider is found.
                    if (is64BitAceOLEDBInstalled(ref provider))
                    {
                        System.Console.WriteLine("Access Driver Name x64 : " + provider);

                        // Example: provider "X" with file "C:\db.accdb" gives "Provider=X;Data
                        // Source=C:\db.accdb".
                        msAccessConnectionString = "Provider=" + provider + ";Data Source=" + list["filePath"];

                        protocolStatus = ValidateDatabaseVersion(msAccessConnectionString);

                        if (protocolStatus.Code == StatusCode.SUCCESS)
                        {
                            protocolStatus = AddDatabaseLink(msAccessConnectionString, "ms-access", list);

                            if (protocolStatus.Code == StatusCode.SUCCESS && Convert.ToBoolean(list["Default"]))
                                protocolStatus = UpdateDatabaseLink(msAccessConnectionString, "ms-access", list);

                            if (protocolStatus.Code == StatusCode.SUCCESS)
                                return new Status(StatusCode.SUCCESS, "sAddMessage");

                            return new Status(StatusCode.FAILED, protocolStatus.Message);
                        }

                        if (protocolStatus.Code == StatusCode.FAILED)
                        {
                            return protocolStatus;
                        }

                        return new Status(StatusCode.FAILED, protocolStatus.Message);
                    }

                    return new Status(StatusCode.FAILED, "No ms-access driver found.");
                }

                //SQL
                if (databaseType == "sql")
                {
                    // The server connection string is built from the whole dictionary, including
                    // the credentials and authentication mode added above.
                    string sqlServerConnectionString = Utils.GetSQLServerConnectionString(list);
                    protocolStatus = ValidateDatabaseVersion(sqlServerConnectionString);

                    if (protocolStatus.Code == StatusCode.SUCCESS)
                    {
                        protocolStatus = AddDatabaseLink(sqlServerConnectionString, "sql", list);

                        if (protocolStatus.Code == StatusCode.SUCCESS && Convert.ToBoolean(list["Default"]))
                            protocolStatus = UpdateDatabaseLink(sqlServerConnectionString, "sql", list);

                        if (protocolStatus.Code == StatusCode.SUCCESS)
                            return new Status(StatusCode.SUCCESS, "sAddMessage");

                        return new Status(StatusCode.FAILED, protocolStatus.Message);
                    }

                    if (protocolStatus.Code == StatusCode.FAILED)
                    {
                        return protocolStatus;
                    }

                    return new Status(StatusCode.FAILED, protocolStatus.Message);
                }

                return new Status(StatusCode.FAILED, "sInvalidDatabaseType");
            }

            catch (Exception x)
            {
                // Any exception becomes COMMON_ERROR carrying only the exception message, so the
                // method returns a Status instead of throwing.
                return new Status(StatusCode.COMMON_ERROR, x.Message);
            }

        }
    }
}
