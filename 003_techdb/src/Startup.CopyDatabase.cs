/*
 * Copies a database file from a source path to a target path, both passed in dynamic arguments. It
 * then registers the copy as a new non-default database entry, unless that path is already in the
 * configured schema list. Results come back as Status objects holding a code and either a message
 * key or exception text. Any exception is caught and returned as a failed status instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data.SQLite;

namespace techdb
{
    public partial class Startup
    {
        #region public methods

        public async Task<object> Invoke_CopyDatabase(dynamic args)
        {
            try
            {
                // Both paths must be set; otherwise nothing is copied and the cancel status at the
                // end is returned.
                if (args.srcpath != null && args.trgpath != null)
                {

                    Status status;

                    
                    List<gridschema> schema = new List<gridschema>();
                    Dictionary<string, string> databaseparam = new Dictionary<string, string>();

                    // Fills databaseparam with the configured settings and returns the known
                    // databases; a missing "databaseType" or "filePath" key makes the indexers
                    // below throw, which ends in the catch.
                    schema = SettingConfiguredParamaters(ref databaseparam);

                    // For non-SQL configurations, a target equal to the configured file is refused
                    // so it is not overwritten; all path checks ignore case.
                    if (databaseparam["databaseType"].ToLower() != "sql")
                    {
                        if (args.trgpath.ToLower() == databaseparam["filePath"].ToLower())
                        {
                            status = new Status(StatusCode.FAILED, "sFileCopyVD1");
                            return status;
                        }
                        
                    }
                    


                    if (args.trgpath.ToLower() == args.srcpath.ToLower())
                    {
                        status = new Status(StatusCode.FAILED, "sCopywarning1");
                        return status;
                    }
                    string id = "sFilecopy";

                    // Overwrite is true, so an existing target file is replaced.
                    System.IO.File.Copy(args.srcpath, args.trgpath, true);



                    // A target already listed in the schema is reported as success without adding
                    // a second link.
                    foreach (gridschema schemaobj in schema)
                    {
                        if (args.trgpath.ToLower() == schemaobj.filepath.ToLower())
                        {
                            status = new Status(StatusCode.SUCCESS, id);
                            return status;
                        }
                    }

                    Dictionary<string, string> newconfiguration = new Dictionary<string, string>();
                    newconfiguration.Add("filePath", args.trgpath);
                    newconfiguration.Add("Default", "False");
                    newconfiguration.Add("databaseType", args.databaseType);
                    newconfiguration.Add("finalsettingdescription", args.finalsettingdescription);

                    // Database types other than "sqlite" or "ms-access" get no link but still
                    // return success.
                    if (args.databaseType == "sqlite" && args.trgpath != null)
                    {
                        string connectionString = Utils.GetSQLiteConnectionString(args.trgpath);
                        AddDatabaseLink(connectionString, "sqlite", newconfiguration);
                    }
                    else if (args.databaseType == "ms-access" && args.trgpath != null)
                    {
                        string connectionString = "";
                        AddDatabaseLink(connectionString, "ms-access", newconfiguration);
                    }
                    status = new Status(StatusCode.SUCCESS, id);
                    return status;
                }

                return new Status(StatusCode.FAILED, "sFileCopyCancle");
            }
            catch (Exception ex)
            {
                Status status = new Status(StatusCode.FAILED, ex.Message);
                return status;
            }
        }


        #endregion
    }
}
