/*
 * Decides on a background task whether a source database file or server may be imported into the
 * configured database, and returns a Status. The settings come from args when they carry
 * StandAloneApp, and otherwise from the stored configuration. Only some pairs of configured and
 * source database types go on. For those, a parameter dictionary is filled with the target and
 * source connection strings and the stand-alone and force flags, and DatabaseMigration judges it.
 * An Access source without a 64-bit ACE OLE DB provider is checked instead by a COM object, which
 * is given the file path. Any exception becomes a FAILED status carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace techdb
{
    public partial class Startup
    {
        public Task IsValidDBVersionToImportAsync(dynamic args)
        {
            return Task.Run(() =>
            {
                try
                {
                    Dictionary<string, string> paramConfiguration = new Dictionary<string, string>();
                    bool isStandAloneApp = IsPropertyExist(args, "StandAloneApp");
                    if (isStandAloneApp)
                    {
                        ReadConfiguredParamasFromArgs(args, ref paramConfiguration);
                    }
                    else
                    {
                        ReadConfiguredParamaters(ref paramConfiguration);
                    }
                    // The Dictionary indexer throws KeyNotFoundException when "connectionString"
                    // is absent, and the outer catch turns that into a FAILED status.
                    string targetDBConnectionString = paramConfiguration["connectionString"];
                    // Configured sqlite or sql accept sqlite, ms-access and sql sources, while
                    // configured ms-access accepts only ms-access. For example, configured
                    // ms-access with ImportDatabaseType "sqlite" falls through to
                    // sNotSupportedConfiguredAndImportDatabaseCombination.
                    if ((paramConfiguration["databaseType"] == "sqlite" && (args.ImportDatabaseType == "sqlite" || args.ImportDatabaseType == "ms-access" || args.ImportDatabaseType == "sql"))
                        || (paramConfiguration["databaseType"] == "sql" && (args.ImportDatabaseType == "sql" || args.ImportDatabaseType == "sqlite" || args.ImportDatabaseType == "ms-access"))
                        || (paramConfiguration["databaseType"] == "ms-access" && args.ImportDatabaseType == "ms-access"))
                    {
                        string sourceDBConnectionString = String.Empty;
                        if (args.ImportDatabaseType == "sqlite")
                        {
                            sourceDBConnectionString = Utils.GetSQLiteConnectionString(args.FilePath);
                        }
                        else if (args.ImportDatabaseType == "ms-access")
                        {
                            sourceDBConnectionString = Utils.GetMSAccessConnectionString(args.FilePath);
                        }
                        else if (args.ImportDatabaseType == "sql")
                        {
                            sourceDBConnectionString = Utils.GetSQLServerConnectionString(args);
                        }
                        else
                        {
                            return new Status(StatusCode.FAILED, "failed");
                        }

                        // The configured database's connection string is the import target, while
                        // sourceDBConnectionString holds the chosen source.
                        Dictionary<string, string> parameters = new Dictionary<string, string>();


                        if (isStandAloneApp)
                        {
                            parameters.Add("isStandAloneApp", "true");
                            // In stand-alone mode the key TechDBAppVersion is always present, and
                            // it is empty when args lack the property.
                            if (IsPropertyExist(args, "TechDBAppVersion"))
                            {
                                parameters.Add("TechDBAppVersion", args.TechDBAppVersion.ToString());
                            }
                            else
                            {
                                parameters.Add("TechDBAppVersion", string.Empty);
                            }
                        }
                        else
                        {
                            parameters.Add("isStandAloneApp", "false");
                        }

                        parameters.Add("targetDBConnString", targetDBConnectionString);
                        // The flag is compared after ToLower, so "TRUE" counts too. A missing key
                        // or any other value gives "false".
                        if (paramConfiguration.ContainsKey("forceToImport") && paramConfiguration["forceToImport"].ToLower() == "true")
                        {
                            parameters.Add("forceToImport", "true");
                        }
                        else
                        {
                            parameters.Add("forceToImport", "false");
                        }

                        if (args.ImportDatabaseType == "ms-access")
                        {
                            string msAccessDriverName = string.Empty;
                            // The provider name is filled through ref. When a provider is found,
                            // it replaces the Access connection string built above, with the same
                            // file path as its data source.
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
                                    isInAnotherProcess = true;
                                    // Type.GetTypeFromProgID returns null for an unregistered
                                    // ProgID. Reading GUID then throws, and the catch below
                                    // reports that as sNeedMSAccessDriver.
                                    dynamic comWrapper = ComExt.CreateInstance(Type.GetTypeFromProgID("PelraLia.SWCAM.2026").GUID, true);
                                    string errorMessage = string.Empty;
                                    // This path gets the file path instead of a connection string
                                    // and returns before sourceDBConnString is added.
                                    parameters.Add("sourceDBFilePath", args.FilePath);
                                    // errorMessage is filled through ref and becomes the FAILED
                                    // status message when the check says no.
                                    if (comWrapper.IsValidDBVersionToImport(parameters, ref errorMessage))
                                    {
                                        return new Status(StatusCode.SUCCESS, "Valid Database file");
                                    }
                                    else
                                    {
                                        Console.WriteLine("Error : " + errorMessage);
                                        return new Status(StatusCode.FAILED, errorMessage);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Error @ " + e.Message);
                                    return new Status(StatusCode.FAILED, "sNeedMSAccessDriver");
                                }

                            }
                        }

                        // The source string is added only now, so the 64-bit Access provider swap
                        // above is the one used.
                        parameters.Add("sourceDBConnString", sourceDBConnectionString);

                        DatabaseMigration DBMigration = new DatabaseMigration();
                        return DBMigration.IsValidDBVersionToImport(parameters);
                    }
                    else
                    {
                        return new Status(StatusCode.FAILED, "sNotSupportedConfiguredAndImportDatabaseCombination");
                    }

                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return new Status(StatusCode.FAILED, e.Message);
                }
            });
        }
    }
}
