/*
 * Imports a source database (a SQLite file, an Access file or a SQL Server database) into the
 * configured target database on a background task, and reports the outcome as a Status instead of
 * throwing. Connection settings come either from the call's arguments, for a stand-alone app, or
 * from the stored configuration. The pair of configured and import types is then checked, and the
 * source is checked against the target. An optional backup is taken before any data moves; its
 * path is reported on success, and the file is deleted when the import fails. The copy runs
 * through DatabaseMigration, except for Access files without a 64-bit provider, which go to a COM
 * object with the same property set.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using System.Data.Odbc;
using System.Resources;

namespace techdb
{
    public partial class Startup
    {
        /// <summary>
        /// args is dynamic, so each member it reads (ImportDatabaseType, FilePath, MillData and so
        /// on) is bound at run time. A missing member throws inside the task and ends in the outer
        /// catch as a FAILED status that carries the exception message.
        /// </summary>
        public Task ImportDatabaseAsync(dynamic args)
        {            
            return Task.Run(() =>
            {
                // Declared outside the try so that both the COM path and the migration path can
                // report or delete the same backup file.
                string backupFilePath = string.Empty;
                try
                {
                    Dictionary<string, string> paramsVals = new Dictionary<string, string>();                    
                    
                    // The presence of a StandAloneApp property, not its value, decides where
                    // settings are read from and whether the app version is passed on.
                    bool isStandAloneApp = IsPropertyExist(args, "StandAloneApp");
                    if (isStandAloneApp)
                    {
                        ReadConfiguredParamasFromArgs(args, ref paramsVals);                        
                    }
                    else
                    {
                        ReadConfiguredParamaters(ref paramsVals);
                    }

                    // paramsVals must hold connectionString and databaseType. A missing key throws
                    // KeyNotFoundException, which the outer catch turns into a FAILED status.
                    string targetDBConnectionString = paramsVals["connectionString"];

                    // Only sqlite or sql are accepted as configured targets, and for either one
                    // the import type may be sqlite, ms-access or sql. For example, a configured
                    // ms-access target is rejected here whatever is being imported.
                    if (!((paramsVals["databaseType"] == "sqlite" && (args.ImportDatabaseType == "sqlite" || args.ImportDatabaseType == "ms-access" || args.ImportDatabaseType == "sql"))
                        || (paramsVals["databaseType"] == "sql" && (args.ImportDatabaseType == "sql" || args.ImportDatabaseType == "sqlite" || args.ImportDatabaseType == "ms-access"))))
                    {
                        return new Status(StatusCode.FAILED, "sNotSupportedConfiguredAndImportDatabaseCombination");
                    }

                    string sourceDBConnectionString = string.Empty;
                    if (args.ImportDatabaseType == "sqlite")
                    {
                        // Paths are compared after ToLower, so C:\Data\a.db and c:\data\A.DB count
                        // as the same file and are refused.
                        if(paramsVals["databaseType"] == "sqlite" && args.FilePath.ToLower() == paramsVals["filePath"].ToLower())
                        {
                            return new Status(StatusCode.FAILED, "sTargetAndSourceFilesAreSame");
                        }                           

                        sourceDBConnectionString = Utils.GetSQLiteConnectionString(args.FilePath);   
                        Console.WriteLine("sourceDBConnString: " + sourceDBConnectionString);
                    }
                    else if(args.ImportDatabaseType == "ms-access")
                    {
                        if (paramsVals["databaseType"] == "ms-access" && args.FilePath.ToLower() == paramsVals["filePath"].ToLower())
                        {
                            return new Status(StatusCode.FAILED, "sTargetAndSourceFilesAreSame");
                        }

                        sourceDBConnectionString = Utils.GetMSAccessConnectionString(args.FilePath);
                        Console.WriteLine("sourceDBConnString: " + sourceDBConnectionString);
                    }
                    else if (args.ImportDatabaseType == "sql")
                    {
                        // A SQL Server source matches the target only when both the server and the
                        // database name are equal, ignoring case.
                        if (paramsVals["databaseType"] == "sql" && args.serverID.ToLower() == paramsVals["serverID"].ToLower() && args.databaseName.ToLower() == paramsVals["databaseName"].ToLower())
                        {
                            return new Status(StatusCode.FAILED, "sTargetAndSourceFilesAreSame");
                        }

                        sourceDBConnectionString = Utils.GetSQLServerConnectionString(args);
                    }
                    else
                    {
                        return new Status(StatusCode.FAILED, "sInvalidDatabaseType");
                    }

                    // Any value whose text is "true" in any case, such as True or TRUE, asks for a
                    // backup; null or any other text skips it.
                    if (args.CreateBackupCopy != null && args.CreateBackupCopy.ToString().Equals("true", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // DoDatabaseBackup fills backupFilePath through the ref argument, and the
                        // import stops before any data moves if it reports failure.
                        if (!DoDatabaseBackup(ref backupFilePath))
                        {
                            return new Status(StatusCode.FAILED, "sBackupFailed");
                        }
                    }
                    else
                    {
                        Console.WriteLine("Backup required ? : " + args.CreateBackupCopy);
                    }
                    
                    // These string properties are the whole input to the copy step and are shared
                    // by the DatabaseMigration path and the COM path.
                    Dictionary<string, string> migrationProps = new Dictionary<string, string>();
                    if (isStandAloneApp)
                    {
                        migrationProps.Add("isStandAloneApp", "true");
                        migrationProps.Add("TechDBAppVersion", args.TechDBAppVersion.ToString());
                    }
                    else
                    {
                        migrationProps.Add("isStandAloneApp", "false");
                    }

                    migrationProps.Add("targetDBConnString", targetDBConnectionString);
                    migrationProps.Add("MillData", args.MillData.ToString());
                    migrationProps.Add("TurnData", args.TurnData.ToString());
                    migrationProps.Add("Mill_TurnData", args.Mill_TurnData.ToString());
                    migrationProps.Add("EDMData", args.EDMData.ToString());

                    // forceToImport comes from the configured parameters, not from args, and
                    // defaults to "false" when the key is absent or holds any other text.
                    if(paramsVals.ContainsKey("forceToImport") && paramsVals["forceToImport"].ToLower() == "true")
                    {
                        migrationProps.Add("forceToImport", "true");
                    }
                    else
                    {
                        migrationProps.Add("forceToImport", "false");
                    }                    

                    if (args.ImportDatabaseType == "ms-access")
                    {
                        string msAccessDriverName = string.Empty;

                        // When a 64-bit provider is found, its name replaces the provider in the
                        // source connection string, and the import continues in-process below.
                        if (is64BitAceOLEDBInstalled(ref msAccessDriverName))
                        {
                            Console.WriteLine("Access Driver Name x64 : " + msAccessDriverName);
                            sourceDBConnectionString = "Provider=" + msAccessDriverName + ";Data Source=" + args.FilePath;
                        }
                        else
                        {
                            try
                            {
                                Console.WriteLine("Using Access Driver x86");
                                // The class's isInAnotherProcess flag is set before the COM object
                                // is created.
                                isInAnotherProcess = true;

                                // The COM class is resolved from its ProgID and receives the file
                                // path as sourceDBFilePath instead of a connection string. Its
                                // result is returned here, so the migration below is skipped on
                                // this path.
                                dynamic comWrapper = ComExt.CreateInstance(Type.GetTypeFromProgID("PelraLia.SWCAM.2026").GUID, true);

                                string sImportError = string.Empty;
                                migrationProps.Add("sourceDBFilePath", args.FilePath);
                                if (comWrapper.ImportDatabase(migrationProps, ref sImportError))
                                {
                                    return new Status(StatusCode.SUCCESS, "sDatabaseImportedSuccessfully") { Info = new KeyValuePair<string, string>("sBackupFilePathMessage", backupFilePath) };
                                }
                                else
                                {
                                    DeleteBackupFile(backupFilePath);
                                    Console.WriteLine("Error : " + sImportError);
                                    return new Status(StatusCode.FAILED, sImportError);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure while resolving, creating or calling the COM object
                                // is reported to the caller as the missing Access driver message.
                                Console.WriteLine("Error @ " + ex.Message);
                                return new Status(StatusCode.FAILED, "sNeedMSAccessDriver");
                            }                            
                        }                        
                    }                   

                    migrationProps.Add("sourceDBConnString", sourceDBConnectionString);
                    DatabaseMigration databaseMigration = new DatabaseMigration();
                    Status importStatus = databaseMigration.Run(migrationProps);
                    // On success the backup path is attached to the status so the caller can
                    // report where the copy is kept.
                    if (importStatus.Code == StatusCode.SUCCESS)
                    {                        
                        importStatus.Info = new KeyValuePair<string, string>("sBackupFilePathMessage", backupFilePath);
                    }
                    else
                    {
                        DeleteBackupFile(backupFilePath);                        
                    }

                    return importStatus;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return new Status(StatusCode.FAILED, ex.Message);
                }
            });
        }
    }
}
