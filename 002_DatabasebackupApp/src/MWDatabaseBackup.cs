/*
 * Copies one database file into a "Backup" subfolder next to it. Which file is copied depends on
 * the backup option. One option reads a path from an XML config file in the given folder. The
 * other uses a fixed file name inside that folder. The constructor stores the folder, logging flag
 * and option, and when logging is on it names a timestamped log file in the temp folder.
 * CreateBackup then runs one of the two copy routines, which share CreateBackupFolder and Log.
 * Missing files, network directories and copy errors end a run with at most a log line.
 */
using System;
using System.Xml;
using System.IO;

/// <summary>
/// The numeric values matter, since Program maps an argument of 1 to MES64_BACKUP and everything
/// else to TECHDB_BACKUP.
/// </summary>
enum eBackupOption : int { TECHDB_BACKUP = 0, MES64_BACKUP = 1}

namespace DatabasebackupApp
{
    class MWDatabaseBackup
    {
        string m_strConfigFolderPath = "";
        bool m_bLoging = false;

        /// <summary>
        /// Static, so it is shared by all instances and replaced on each GetDatabasePath call.
        /// </summary>
        static XmlDocument m_xDoc = null;

        const string CONFIG_FILE_NAME = "database.config";
        const string TECHDB_FILEPATH_NODE_NAME = "//configuration/applicationSettings/setting/filePath";
        const string BACKUP_STRING = "Backup";

        /// <summary>
        /// Stays empty when logging is off, and Log never writes in that case.
        /// </summary>
        string m_sLogFileName = "";

        eBackupOption m_eBackupOption;

        const string MES64_FILE_NAME = "MicroEstimatingMaterials.meb";

        public MWDatabaseBackup(string strConfigFolderPath, bool bLoging, eBackupOption eBackupOptionVar)
        {
            m_strConfigFolderPath = strConfigFolderPath;
            m_bLoging = bLoging;
            m_eBackupOption = eBackupOptionVar;

            if (m_bLoging)
            {
                // Day, month, year and time are joined with underscores, so each run gets its own
                // log file name.
                string strNow = String.Format("{0:d_M_yyyy_HH_mm_ss}", DateTime.Now);
                m_sLogFileName = Path.GetTempPath() + "MWDatabaseBackup_" + strNow + "_log.txt";
            }

            Log("m_strConfigFilePath: " + m_strConfigFolderPath);

            if (eBackupOption.TECHDB_BACKUP == eBackupOptionVar)
            {
                Log("BackupOption: TechDB");
            }
            else if (eBackupOption.MES64_BACKUP == eBackupOptionVar)
            {
                Log("BackupOption: MES64");
            }
            return;
        }

        internal void CreateBackup()
        {
            if (eBackupOption.TECHDB_BACKUP == m_eBackupOption)
            {
                CreateTechDBBackup();
            }
            else if (eBackupOption.MES64_BACKUP == m_eBackupOption)
            {
                CreateMes64Backup();
            }

            return;
        }

        internal void CreateTechDBBackup()
        {
            string sDatabasePath = GetDatabasePath();
            // Empty means the config folder was empty, the XML could not be loaded, or it had no
            // filePath node.
            if ("" == sDatabasePath)
            {
                return;
            }

            Log("strDatabasePath: " + sDatabasePath);

            FileInfo databaseFileInfo = new FileInfo(sDatabasePath);
            if (false == databaseFileInfo.Exists)
            {
                Log("FI.Exists: false - " + sDatabasePath);

                //check using config file path directory
                Log("Check file in Config File Path directory ");
                // A relative path from the config is resolved against the config folder by plain
                // concatenation. For example, "C:\App" and "data\tech.db" give
                // "C:\App\data\tech.db".
                string strConfigFolderDatabasePath = m_strConfigFolderPath + "\\" + sDatabasePath;
                Log("strConfigFilePathDatabase - " + strConfigFolderDatabasePath);
                FileInfo configFolderDatabaseFI = new FileInfo(strConfigFolderDatabasePath);
                if (false == configFolderDatabaseFI.Exists)
                {
                    Log("configFilePathDatabaseFI.Exists: false - " + strConfigFolderDatabasePath);             
                    return;
                }

                sDatabasePath = strConfigFolderDatabasePath;
                databaseFileInfo = new FileInfo(sDatabasePath);
            }

            string sDatabaseDir = databaseFileInfo.DirectoryName;
            // Databases on UNC shares are never backed up.
            if (IsNetworkPath(sDatabaseDir))
            {
                Log("IsNetworkPath: true - " + sDatabaseDir);
                return;
            }

            string sBackupDirPath = CreateBackupFolder(sDatabaseDir);
            Log("strBackupDirPath: " + sBackupDirPath);
            try
            {
                // Overwrite is true, so each run replaces the previous backup of the same name,
                // and only one copy is kept.
                File.Copy(sDatabasePath, Path.Combine(sBackupDirPath, databaseFileInfo.Name), true);
                Log("Copy: Sucessful");
            }
            catch (Exception)
            {
                Log("Copy: Fail");
            }

            return;
        }

        internal void CreateMes64Backup()
        {
            // With no folder there is nothing to resolve, and it returns before any log line.
            if ("" == m_strConfigFolderPath)
            {
                return;
            }
            string strMes64Path = Path.Combine(m_strConfigFolderPath, MES64_FILE_NAME);

            Log("sMES64Path: " + strMes64Path);

            FileInfo databaseFileInfo = new FileInfo(strMes64Path);
            if (false == databaseFileInfo.Exists)
            {
                Log("configFilePathDatabaseFI.Exists: false - " + strMes64Path);
                return;
            }

            string sDatabaseDir = databaseFileInfo.DirectoryName;
            // Unlike the TechDB path, this route has no network-path check.
            string sBackupDirPath = CreateBackupFolder(sDatabaseDir);
            Log("strBackupDirPath: " + sBackupDirPath);
            try
            {
                File.Copy(strMes64Path, Path.Combine(sBackupDirPath, databaseFileInfo.Name), true);
                Log("Copy: Sucessful");
            }
            catch (Exception)
            {
                Log("Copy: Fail");
            }

            return;
        }


        /// <summary>
        /// A folder that cannot be made is logged; the copy into it then fails and is logged too.
        /// </summary>
        private string CreateBackupFolder(string strDatabaseDir)
        {
            string strDirPath = Path.Combine(strDatabaseDir, BACKUP_STRING);
            if (!Directory.Exists(strDirPath))
            {
                try
                {
                    Directory.CreateDirectory(strDirPath);
                }
                catch (Exception)
                {
                    Log("CreateDirectory: Fail - " + strDirPath);
                }
            }
            return strDirPath;
        }

        private bool IsNetworkPath(string strDirectoryName)
        {
            bool bRetVal = false;

            // Only the empty string is checked here.
            if ("" == strDirectoryName)
            {
                return false;
            }

            // UNC path start with "\\"
            if ((strDirectoryName.Length > 2) && (strDirectoryName[0] == '\\') && (strDirectoryName[1] == '\\'))
            {
                bRetVal = true;
            }

            return bRetVal;
        }

        private string GetDatabasePath()
        {
            string strDatabasePath = "";
            try
            {
                if ("" == m_strConfigFolderPath)
                {
                    return "";
                }

                string sConfigPath = Path.Combine(m_strConfigFolderPath, CONFIG_FILE_NAME);

                Log("sConfigPath: " + sConfigPath);

                m_xDoc = new XmlDocument();
                m_xDoc.Load(sConfigPath);
                // The XPath returns the first filePath under any setting element. Other settings
                // are ignored.
                XmlNode filePathNode = m_xDoc.SelectSingleNode(TECHDB_FILEPATH_NODE_NAME);
                if (null == filePathNode)
                {
                    return "";
                }

                // InnerText is taken as is, including any surrounding whitespace.
                strDatabasePath = filePathNode.InnerText;
            }
            catch (Exception)
            {
                // A load or parse failure leaves strDatabasePath at "", so the caller stops.
                Log("Fail in xml: ");
            }

            return strDatabasePath;
        }

        private void Log(string strlog)
        {
            try
            {
                // The check sits inside the try, and any append failure only goes to the console,
                // so logging never stops a backup.
                if (false == m_bLoging)
                {
                    return;
                }

                File.AppendAllText(m_sLogFileName, DateTime.Now.ToString() + ":: " + strlog + "\n");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

    }
}
