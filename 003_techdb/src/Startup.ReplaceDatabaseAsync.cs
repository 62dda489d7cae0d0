/*
 * Replaces the configured file-based database with an imported file and offers helpers for
 * building target settings from arguments, deleting files and finding an installed ACE OLE DB
 * provider. ReplaceDatabaseAsync reads the configured parameters, checks that both the configured
 * and the imported database types are file-based, takes a backup, and then overwrites the target
 * file with the source. ReadConfiguredParamasFromArgs fills a dictionary with type, path and
 * connection string, and uses the provider lookup for ms-access.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Threading.Tasks;

namespace techdb
{
    public partial class Startup
    {
        #region Public Methods
        public Task<Status> ReplaceDatabaseAsync(dynamic args)
        {
            // The body runs on a thread-pool task, and exceptions are caught inside it and
            // returned as a FAILED status rather than faulting the task.
            return Task.Run(() =>
            {
                try
                {
                    Dictionary<string, string> configParams = new Dictionary<string, string>();
                    ReadConfiguredParamaters(ref configParams);
                    // Each side only has to be sqlite or ms-access, so a mixed pair such as
                    // configured sqlite with imported ms-access also passes.
                    if (((configParams["databaseType"] == "sqlite") || (configParams["databaseType"] == "ms-access")) && ((args.ImportDatabaseType == "sqlite") || (args.ImportDatabaseType == "ms-access")))
                    {
                        string targetFilePath = configParams["filePath"];
                        string sourceFilePath = args.FilePath;
                        string backupFilePath = string.Empty;
                        // The backup is taken before the copy below overwrites the target file.
                        DoDatabaseBackup(ref backupFilePath);
                        Console.WriteLine("Backup file created for old database at :" + backupFilePath);
                        // Overwrite is enabled, so an existing target is replaced. A missing
                        // source throws and ends in the catch block.
                        System.IO.File.Copy(sourceFilePath, targetFilePath, true);
                        Console.WriteLine("Copied to " + targetFilePath);
                        return new Status(StatusCode.SUCCESS, "Copied to " + targetFilePath);
                    }
                    return new Status(StatusCode.FAILED, "sNotSupportedConfiguredAndImportDatabaseCombination");
                }
                catch (Exception exc)
                {
                    Console.WriteLine(exc.Message);
                    return new Status(StatusCode.FAILED, exc.Message);
                }
            });
        }

        private void ReadConfiguredParamasFromArgs(dynamic args, ref Dictionary<string, string> configParams)
        {
            // Both properties must exist, or the dictionary is left untouched.
            if (IsPropertyExist(args, "TargetDatabaseType") && IsPropertyExist(args, "TargetFilePath"))
            {
                string databaseType = args.TargetDatabaseType;
                string databaseFilePath = args.TargetFilePath;
                string connectionString = string.Empty;
                // Dictionary.Add throws on duplicate keys, so the dictionary must not already hold
                // these keys.
                configParams.Add("databaseType", databaseType);
                configParams.Add("filePath", databaseFilePath);
                if (databaseType == "sqlite")
                {
                    connectionString = Utils.GetSQLiteConnectionString(args.TargetFilePath);
                }
                else if (databaseType == "ms-access")
                {
                    string driverName = string.Empty;
                    // If no ACE provider is found, the connection string stays empty but is still
                    // added.
                    if (is64BitAceOLEDBInstalled(ref driverName))
                    {
                        connectionString = "Provider=" + driverName + ";Data Source=" + args.TargetFilePath;
                    }
                }
                configParams.Add("connectionString", connectionString);
            }
        }
        #endregion


        private void DeleteBackupFile(string backupFilePath)
        {
            try
            {
                // A missing file is skipped silently, and delete errors are only logged.
                if (System.IO.File.Exists(backupFilePath))
                {
                    System.IO.File.Delete(backupFilePath);
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
            }
        }

        /// <summary>
        /// Unlike DeleteBackupFile, there is no existence check here, and failures are logged
        /// rather than rethrown.
        /// </summary>
        private void RemoveFile(string backupFilePath)
        {
            try
            {
                Console.WriteLine("Deleting backup file..." + backupFilePath);
                System.IO.File.Delete(backupFilePath);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Unable to delete backup file : " + exc.Message);
            }
        }

        private bool is64BitAceOLEDBInstalled(ref string driverName)
        {
            driverName = "";
            OleDbDataReader providerReader = OleDbEnumerator.GetRootEnumerator();
            while (providerReader.Read())
            {
                // Column 0 holds the provider name. The first name containing the ACE prefix wins,
                // and the loop stops there.
                if (providerReader.GetValue(0).ToString().Contains("Microsoft.ACE.OLEDB."))
                {
                    driverName = providerReader.GetValue(0).ToString();
                    break;
                }
            }
            providerReader.Close();
            // The result is true only when a matching provider name was captured.
            return driverName.Length > 0;
        }
    }
}
