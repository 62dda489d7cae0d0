using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace techdb
{

    public partial class Startup
    {
        // validate database connection
        public async Task<object> sqlDatabaseConnection(dynamic args)
        {
            // Any failure returns FAILED with the exception message, such as a missing member on
            // the dynamic args, a null databasetype, or a status that is not a boolean.
            try
            {
                // Nothing is awaited, so the whole check runs synchronously on the caller's
                // thread.
                Dictionary<string, string> return_value = new Dictionary<string, string>();
                // Process the input
                if (((string)args.databasetype.Trim().ToLower()) == "sqlite")
                {
                    return_value.Add("filePath", args.filepath); // no password stored in this case
                    // Convert.ToBoolean accepts only "True"/"False" strings or convertible values.
                    // Input like "yes" throws and reaches the catch.
                    return_value.Add("Default", Convert.ToBoolean(args.status).ToString());
                    return_value.Add("databaseType", args.databasetype.Trim().ToLower());
                    return_value.Add("finalsettingdescription", args.finalsettingdescription);
                }
                else if (((string)args.databasetype.Trim().ToLower()) == "ms-access")
                {
                    return_value.Add("filePath", args.filepath); // no password stored in this case
                    return_value.Add("Default", Convert.ToBoolean(args.status).ToString());
                    return_value.Add("databaseType", args.databasetype.Trim().ToLower());
                    return_value.Add("finalsettingdescription", args.finalsettingdescription);
                }
                else if (((string)args.databasetype.Trim().ToLower()) == "sql")
                {
                    return_value.Add("serverID", args.servername);         // Identify the instances of the SQL server
                    return_value.Add("authenticationMode", args.auth);     // Define the type of authentication mode         
                    return_value.Add("userId", args.userid);               // Define the name of the user when performing the authetication (Windows Authetication or SQL server Authetication)
                    return_value.Add("password", args.passwoard);          // Provide the password when using SQL server Authetication
                    return_value.Add("databaseName", args.dbname);         // Identify the database name 
                    return_value.Add("Default", Convert.ToBoolean(args.status).ToString());
                    return_value.Add("databaseType", args.databasetype.Trim().ToLower());
                    return_value.Add("finalsettingdescription", args.finalsettingdescription);
                }
                else
                {
                    return new Status(StatusCode.FAILED, "sInvalidDatabaseType");
                }
                if ((return_value["databaseType"] == "sqlite" || return_value["databaseType"] == "ms-access") && (return_value["filePath"] != null))
                {
                    // File.Exists returns false instead of throwing for empty or malformed paths,
                    // so those report sDatabaseFileDoesNotExist. A relative path resolves against
                    // the process working directory.
                    return (File.Exists(return_value["filePath"])) ? new Status(StatusCode.SUCCESS, "sDatabaseFileDoesExist") : new Status(StatusCode.FAILED, "sDatabaseFileDoesNotExist");
                }
                else if (return_value["databaseType"] == "sql")
                {
                    // The server's database is opened with the given login; a failure to open it
                    // ends in the catch below with its message.
                    using (new Database.SQLServer(Utils.GetSQLServerConnectionString(return_value)))
                    {
                        return new Status(StatusCode.SUCCESS, "Valid Connection");
                    }
                }
                else
                {
                    return new Status(StatusCode.FAILED, "sInvalidDatabaseType");
                }
            }
            catch (Exception e)
            {
                return new Status(StatusCode.FAILED, e.Message);
            }
        }
    }
}
