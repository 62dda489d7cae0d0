/*
 * Turns a loosely typed argument object into a string dictionary that describes a database, then
 * passes it with the normalized type to the two-argument RemoveDatabase overload. File-based types
 * (sqlite, ms-access) carry a file path. The "sql" type carries server, authentication, user,
 * password and database name. Both record a Default flag from args.status, and unknown types or
 * thrown exceptions come back as Status objects instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data.SQLite;
using Microsoft.CSharp;
using Newtonsoft.Json;


namespace techdb
{
    public partial class Startup
    {
        public async Task<object> RemoveDatabase(dynamic args)
        {
            object responseResult;
            try
            {
                Dictionary<string, string> databaseInfo = new Dictionary<string, string>();

                // The type is trimmed and lowercased before each comparison, so " SQLite " matches
                // "sqlite". A null databasetype throws here and is caught below as COMMON_ERROR.
                if (args.databasetype.Trim().ToLower() == "sqlite" || args.databasetype.Trim().ToLower() == "ms-access")
                {
                    databaseInfo.Add("filePath", args.filepath);
                    // Convert.ToBoolean then ToString stores "True" or "False". A status string
                    // such as "yes" throws FormatException, which the catch turns into a status.
                    databaseInfo.Add("Default", Convert.ToBoolean(args.status).ToString());
                    databaseInfo.Add("databaseType", args.databasetype.Trim().ToLower());
                }
                else if (args.databasetype.Trim().ToLower() == "sql")
                {
                    databaseInfo.Add("serverID", args.servername);
                    databaseInfo.Add("authenticationMode", args.auth);
                    databaseInfo.Add("userId", args.userid);
                    databaseInfo.Add("password", args.passwoard);
                    databaseInfo.Add("databaseName", args.dbname);
                    databaseInfo.Add("Default", Convert.ToBoolean(args.status).ToString());
                    databaseInfo.Add("databaseType", args.databasetype.Trim().ToLower());
                }
                else
                {
                    return new Status(StatusCode.FAILED, "sInvalidDatabaseType");
                }

                // This check reads the normalized type back from the dictionary, not from args.
                if (databaseInfo["databaseType"] == "sqlite" || databaseInfo["databaseType"] == "ms-access")
                {
                    if (databaseInfo["filePath"] != null)
                    {
                        responseResult = RemoveDatabase(databaseInfo["databaseType"], ref databaseInfo);
                    }
                    else
                    {
                        responseResult = new Status(StatusCode.FAILED, "sInvalidDatabaseType");
                    }
                }
                else if (databaseInfo["databaseType"] == "sql")
                {
                    responseResult = RemoveDatabase("sql", ref databaseInfo);
                }
                else
                {
                    responseResult = new Status(StatusCode.FAILED, "sInvalidDatabaseType");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including dynamic binding errors from a missing args member,
                // becomes a COMMON_ERROR status carrying the exception message.
                responseResult = new Status(StatusCode.COMMON_ERROR, ex.Message);
            }

            return responseResult;
        }
    }
}
