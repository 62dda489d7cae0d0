/*
 * Builds a string dictionary of connection settings from a dynamic argument object, choosing the
 * keys by its database type, then passes it to the saveDBDescription overload that takes a type
 * name and the dictionary by ref, and returns that overload's result. An unknown type gives a
 * FAILED status, and any exception becomes a COMMON_ERROR status carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace techdb
{
    public partial class Startup
    {
        public async Task<object> saveDBDescription(dynamic args)
        {
            Status status = null;

            try
            {
                var dbProperties = new Dictionary<string, string>();

                // save configuration parameters for sqlite or ms-access
                if (((string) args.databasetype).Trim().ToLower() == "sqlite" || 
                    ((string) args.databasetype).Trim().ToLower() == "ms-access")
                {
                    dbProperties.Add("filePath", (string)args.filepath);
                    // Stored as "True" or "False"; a value such as "yes" makes Convert.ToBoolean
                    // throw, which ends in the catch below.
                    dbProperties.Add("Default", Convert.ToBoolean(args.status).ToString());
                    // Stored trimmed and lower-cased, so an input of " SQLite " is saved as
                    // "sqlite" and matches the checks further down.
                    dbProperties.Add("databaseType", ((string) args.databasetype).Trim().ToLower());
                    dbProperties.Add("finalsettingdescription", (string)args.finalsettingdescription);
                }
                else if (((string) args.databasetype).Trim().ToLower() == "sql")
                {
                    dbProperties.Add("serverID", (string) args.servername);
                    dbProperties.Add("authenticationMode", (string) args.auth);
                    dbProperties.Add("userId", (string) args.userid);
                    dbProperties.Add("password", (string) args.passwoard);
                    dbProperties.Add("databaseName", (string) args.dbname);
                    dbProperties.Add("Default", Convert.ToBoolean(args.status).ToString());
                    dbProperties.Add("databaseType", ((string) args.databasetype).Trim().ToLower());
                    dbProperties.Add("finalsettingdescription", (string)args.finalsettingdescription);
                } 
                else
                {
                    return status = new Status(StatusCode.FAILED, "sInvalidDatabaseType");
                }

                if (dbProperties["databaseType"] == "sqlite" || dbProperties["databaseType"] == "ms-access")
                {
                    // A null path skips the save and falls through the sql check to the FAILED
                    // return at the end.
                    if (dbProperties["filePath"] != null)
                    {
                        return saveDBDescription(dbProperties["databaseType"], ref dbProperties);
                    }
                }

                if (dbProperties["databaseType"] == "sql")
                {
                    return saveDBDescription("sql", ref dbProperties);
                }

                return status = new Status(StatusCode.FAILED, "sInvalidDatabaseType");
            }
            catch (Exception e)
            {
                // Also catches a member missing from the dynamic args, which throws at run time
                // when it is read.
                return status = new Status(StatusCode.COMMON_ERROR, e.Message);
            }
        }
    }
}
