/*
 * Switches the application's database link to an MS Access, SQL Server or SQLite source described
 * by a dynamic argument object. For each type it checks that type's inputs, builds a connection
 * string and gathers the settings to store in a string dictionary. It then calls
 * ValidateDatabaseVersion before UpdateDatabaseLink, so a link is only written for a database that
 * passes validation. Every outcome, including a thrown exception, comes back as a Status whose
 * message is a resource key or an error text.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data.SQLite;
using Newtonsoft.Json;
using Microsoft.Win32;


namespace techdb
{
    public partial class Startup
    {
        /// <summary>
        /// Returns a Status boxed as object; the body has no await, so it runs synchronously and
        /// the returned task is already complete.
        /// </summary>
        public async Task<object> changeDatabaseType(dynamic args) {
            Console.WriteLine(args.databaseType);
            // Filled through the ref argument of is64BitAceOLEDBInstalled and used as the OLE DB
            // Provider value.
            string accessDriverName = string.Empty;
            // Holds the validation result first and then the link update result, and is checked
            // after each step.
            Status status = null;
            // Any exception, such as one raised while binding a member of the dynamic args, ends
            // in the catch below as a FAILED status.
            try {
                // UpdateDatabaseLink writes this description into the default link.
                string description = IsPropertyExist(args, "finalsettingdescription") ? args.finalsettingdescription : string.Empty;
                // When databaseType is a string, these are exact, case-sensitive matches, so
                // "MS-Access" falls through to sInvalidDatabaseType.
                if (args.databaseType == "ms-access") {
                    if (args.filePath != null) {
                        // Only a 64-bit ACE OLE DB provider is accepted; without one the call
                        // fails with sUnableToFindMSAccessDriver before any validation.
                        if (is64BitAceOLEDBInstalled(ref accessDriverName)) {
                            Console.WriteLine("Access Driver Name x64 : " + accessDriverName);

                            // For example, provider P and path C:\db\a.accdb give "Provider=P;Data
                            // Source=C:\db\a.accdb", with the path inserted unquoted.
                            string databaseSettings = "Provider=" + accessDriverName + ";Data Source=" + args.filePath;
                            var db = new Dictionary<string, string>();
                            //Set required database configuration settings
                            db.Add("filePath", args.filePath);
                            db.Add("finalsettingdescription", description);
                            status = ValidateDatabaseVersion(databaseSettings);
                            // A failed validation is returned unchanged, while a failed link
                            // update is rewrapped as FAILED carrying only its message.
                            if (status.Code == StatusCode.SUCCESS) {
                                status = UpdateDatabaseLink(databaseSettings, "ms-access", db);
                                if (status.Code == StatusCode.SUCCESS)
                                    return new Status(StatusCode.SUCCESS, "sDatabaseConnectionUpdated");
                                else
                                    return new Status(StatusCode.FAILED, status.Message);
                            }
                            else
                                return status;
                        }
                        else
                            return new Status(StatusCode.FAILED, "sUnableToFindMSAccessDriver");
                    }
                    else
                        return new Status(StatusCode.FAILED, "sInvalidFilepath");
                }
                else if (args.databaseType == "sql") {
                    // Both authentication modes build their connection string with the same helper
                    // from args; only the stored settings differ.
                    if (args.authenticationMode == "windows") {
                        var db = new Dictionary<string, string>();
                        string databaseSettings = Utils.GetSQLServerConnectionString(args);
                        //Set required database configuration settings
                        db.Add("serverID", args.serverID);
                        // Empty userId and password keep the stored settings under the same keys
                        // as in sql mode.
                        db.Add("authenticationMode", "windows");
                        db.Add("userId", "");
                        db.Add("password", "");
                        db.Add("databaseName", args.databaseName);
                        db.Add("finalsettingdescription", description);
                        // Validation uses the connection string only; the dictionary is passed to
                        // UpdateDatabaseLink alone.
                        status = ValidateDatabaseVersion(databaseSettings);
                        if (status.Code == StatusCode.SUCCESS) {
                            status = UpdateDatabaseLink(databaseSettings, "sql", db);
                            if (status.Code == StatusCode.SUCCESS)
                                return new Status(StatusCode.SUCCESS, "sDatabaseConnectionUpdated");
                            else
                                return new Status(StatusCode.FAILED, status.Message);
                        }
                        else
                            return status;
                    }
                    else if (args.authenticationMode == "sql") {
                        var db = new Dictionary<string, string>();
                        string databaseSettings = Utils.GetSQLServerConnectionString(args);
                        //Set required database configuration settings
                        db.Add("serverID", args.serverID);
                        db.Add("authenticationMode", "sql");
                        // UpdateDatabaseLink stores the password encrypted.
                        db.Add("userId", args.userId);
                        db.Add("password", args.password);
                        db.Add("databaseName", args.databaseName);
                        db.Add("finalsettingdescription", description);
                        status = ValidateDatabaseVersion(databaseSettings);
                        if (status.Code == StatusCode.SUCCESS) {
                            status = UpdateDatabaseLink(databaseSettings, "sql", db);
                            if (status.Code == StatusCode.SUCCESS)
                                return new Status(StatusCode.SUCCESS, "sDatabaseConnectionUpdated");
                            else
                                return new Status(StatusCode.FAILED, status.Message);
                        }
                        else
                            return status;
                    }
                    else
                        return new Status(StatusCode.FAILED, "sInvalidAuthenticationMode");
                }
                else if (args.databaseType == "sqlite") {
                    // Only null is rejected here; an empty path goes on to validation.
                    if (args.filePath != null) {
                        var db = new Dictionary<string, string>();
                        // A path starting with a backslash gets two more backslashes in front, and
                        // the changed value is used for both the connection string and the stored
                        // filePath.
                        if (args.filePath.ToString().StartsWith(@"\")) {
                            args.filePath = @"\\" + args.filePath;
                        }
                        string databaseSettings = Utils.GetSQLiteConnectionString(args.filePath);
                        //Set required database configuration settings
                        db.Add("filePath", args.filePath);
                        db.Add("finalsettingdescription", description);
                        status = ValidateDatabaseVersion(databaseSettings);
                        if (status.Code == StatusCode.SUCCESS) {
                            status = UpdateDatabaseLink(databaseSettings, "sqlite", db);
                            if (status.Code == StatusCode.SUCCESS)
                                return new Status(StatusCode.SUCCESS, "sDatabaseConnectionUpdated");
                            else
                                return new Status(StatusCode.FAILED, status.Message);
                        }
                        else
                            return status;
                    }
                    else
                        return new Status(StatusCode.FAILED, "sInvalidFilepath");
                }
                else
                    return new Status(StatusCode.FAILED, "sInvalidDatabaseType");
            }
            catch (Exception ex) {
                Console.WriteLine(ex.Message);
                // The raw exception message is returned instead of a resource key.
                return new Status(StatusCode.FAILED, ex.Message);
            }
        }
    }
}
