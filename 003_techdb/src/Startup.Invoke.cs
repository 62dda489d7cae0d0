/*
 * Registers a database connection from loosely typed arguments. Invoke copies the arguments into a
 * string dictionary whose keys depend on the database type, then builds a connection string for
 * SQLite, Access or SQL Server. That connection string goes through the same three steps each
 * time: ValidateDatabaseVersion, then SetDatabaseLink, then UpdateDatabaseLink, which runs only
 * when the Default flag is true. Every outcome is returned as a Status, and any exception is
 * turned into a COMMON_ERROR status instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;

namespace techdb
{
    public partial class Startup
    {
        /// <summary>
        /// Contains no await, so the whole body runs before the task is returned, and the result is
        /// always a Status boxed as object.
        /// </summary>
        public async Task<object> Invoke(dynamic args)
        {
            try
            {
                Status objStatus = null;
                // Holds every value the later helpers read; the set of keys depends on the type,
                // so only SQL Server gets server, authentication and credential entries.
                var dictParameters = new Dictionary<string, string>();

                // The type is trimmed and lower-cased before comparing, so " SQLite " selects the
                // file-based branch, though the dictionary keeps the raw value.
                if (args.databasetype.Trim().ToLower() == "sqlite" || args.databasetype.Trim().ToLower() == "ms-access")
                {
                    dictParameters.Add("filePath", args.filepath);
                    // The flag is stored as the text "True" or "False" and parsed back with
                    // Convert.ToBoolean before UpdateDatabaseLink is called, so it round-trips
                    // through the dictionary.
                    dictParameters.Add("Default", Convert.ToBoolean(args.status).ToString());
                    dictParameters.Add("databaseType", args.databasetype);
                    dictParameters.Add("finalsettingdescription", args.finalsettingdescription);
                }
                else if (args.databasetype.Trim().ToLower() == "sql")
                {
                    dictParameters.Add("serverID", args.servername);
                    dictParameters.Add("authenticationMode", args.auth);
                    dictParameters.Add("userId", args.userid);
                    dictParameters.Add("password", args.passwoard);
                    dictParameters.Add("databaseName", args.dbname);
                    dictParameters.Add("Default", Convert.ToBoolean(args.status).ToString());
                    dictParameters.Add("databaseType", args.databasetype);
                    dictParameters.Add("finalsettingdescription", args.finalsettingdescription);
                }
                else
                {
                    // An unknown type returns here, before any file check or connection attempt.
                    return new Status(StatusCode.FAILED, "sInvalidDatabaseType");
                }

                // Normalised again because the dictionary holds the untrimmed argument; this
                // value, not the raw one, picks the branch below.
                string sDatabaseType = dictParameters["databaseType"].Trim().ToLower();

                // A null path is reported as a missing file.
                if (sDatabaseType == "sqlite")
                {
                    if (System.IO.File.Exists(dictParameters["filePath"]))
                    {

                        string sConnectionString = Utils.GetSQLiteConnectionString(dictParameters["filePath"]);

                        // The version check runs before anything is written, so a database that
                        // fails it is never linked.
                        objStatus = this.ValidateDatabaseVersion(sConnectionString);

                        if (objStatus.Code == StatusCode.SUCCESS)
                        {
                            // The dictionary is passed by ref, and the Default check right after
                            // reads it only once this call has returned.
                            objStatus = SetDatabaseLink(sConnectionString, "sqlite", ref dictParameters);
                            if (objStatus.Code == StatusCode.SUCCESS && Convert.ToBoolean(dictParameters["Default"]))
                            {
                                // Runs only for the default connection, and its status replaces
                                // the SetDatabaseLink result for the final decision.
                                objStatus = this.UpdateDatabaseLink(sConnectionString, "sqlite", dictParameters);
                            }


                            if (objStatus.Code == StatusCode.SUCCESS)
                            {
                                return new Status(StatusCode.SUCCESS, "sDefaultMessage");
                            }
                            else
                            {
                                return new Status(StatusCode.FAILED, objStatus.Message);
                            }
                        }
                        else if (objStatus.Code == StatusCode.FAILED)
                        {
                            // A version check that reports FAILED is passed on unchanged. Any
                            // other non-success code falls to the next branch and is reported as
                            // FAILED with its message kept.
                            return objStatus;
                        }
                        else
                        {
                            return new Status(StatusCode.FAILED, objStatus.Message);
                        }
                    }
                    else
                    {
                        return new Status(StatusCode.FAILED, "sDatabaseFileDoesNotExist");
                    }
                }
                else if (sDatabaseType == "ms-access")
                {
                    if (System.IO.File.Exists(dictParameters["filePath"]))
                    {
                        string sConnectionString = string.Empty;
                        string sAccessDriverName = string.Empty;

                        // The driver name is filled in through the ref argument and used as the
                        // OLE DB provider; without a 64-bit ACE provider the Access file is never
                        // opened.
                        if (this.is64BitAceOLEDBInstalled(ref sAccessDriverName))
                        {
                            Console.WriteLine("Access Driver Name x64 : " + sAccessDriverName);
                            // For a provider name P and path C:\d.accdb this yields
                            // "Provider=P;Data Source=C:\d.accdb".
                            sConnectionString = "Provider=" + sAccessDriverName + ";Data Source=" + dictParameters["filePath"];


                            objStatus = this.ValidateDatabaseVersion(sConnectionString);

                            if (objStatus.Code == StatusCode.SUCCESS)
                            {
                                objStatus = SetDatabaseLink(sConnectionString, "ms-access", ref dictParameters);
                                if (objStatus.Code == StatusCode.SUCCESS && Convert.ToBoolean(dictParameters["Default"]))
                                {
                                    objStatus = this.UpdateDatabaseLink(sConnectionString, "ms-access", dictParameters);
                                }


                                if (objStatus.Code == StatusCode.SUCCESS)
                                {
                                    return new Status(StatusCode.SUCCESS, "sDefaultMessage");
                                }
                                else
                                {
                                    return new Status(StatusCode.FAILED, objStatus.Message);
                                }
                            }
                            else if (objStatus.Code == StatusCode.FAILED)
                            {
                                return objStatus;
                            }
                            else
                            {
                                return new Status(StatusCode.FAILED, objStatus.Message);
                            }
                        }
                        else
                        {
                            // Unlike the other failures, this message is plain text rather than a
                            // resource key.
                            return new Status(StatusCode.FAILED, "No ms-access driver found.");
                        }
                    }
                    else
                    {
                        return new Status(StatusCode.FAILED, "sDatabaseFileDoesNotExist");
                    }

                }
                else if (sDatabaseType == "sql")
                {
                    // No file check applies here; whether the server can be reached is only found
                    // out through ValidateDatabaseVersion.
                    string sConnectionString = Utils.GetSQLServerConnectionString(dictParameters);

                    objStatus = this.ValidateDatabaseVersion(sConnectionString);

                    if (objStatus.Code == StatusCode.SUCCESS)
                    {
                        objStatus = SetDatabaseLink(sConnectionString, "sql", ref dictParameters);
                        if (objStatus.Code == StatusCode.SUCCESS && Convert.ToBoolean(dictParameters["Default"]))
                        {
                            objStatus = this.UpdateDatabaseLink(sConnectionString, "sql", dictParameters);
                        }


                        if (objStatus.Code == StatusCode.SUCCESS)
                        {
                            return new Status(StatusCode.SUCCESS, "sDefaultMessage");
                        }
                        else
                        {
                            return new Status(StatusCode.FAILED, objStatus.Message);
                        }
                    }
                    else if (objStatus.Code == StatusCode.FAILED)
                    {
                        return objStatus;
                    }
                    else
                    {
                        return new Status(StatusCode.FAILED, objStatus.Message);
                    }
                }
                else
                {
                    return new Status(StatusCode.FAILED, "sInvalidDatabaseType");
                }
            }
            catch (Exception e)
            {
                // Catches anything thrown above, such as a null or non-boolean status argument,
                // and reports its message as COMMON_ERROR rather than FAILED.
                return new Status(StatusCode.COMMON_ERROR, e.Message);
            }
        }
    }
}
