/*
 * Reads the command line and runs one backup. The first argument is the config folder. A second
 * argument of 1 turns logging on. A third argument of 1 selects the MES64 backup. No arguments
 * exits at once.
 */
using System;

namespace DatabasebackupApp
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                return;
            }

            bool bLog = false;
            if (args.Length >= 2)
            {
                int iOption = 0;
                if (!Int32.TryParse(args[1], out iOption))
                {
                    bLog = false;
                }

                if (1 == iOption)
                {
                    bLog = true;
                }
            }

            eBackupOption eBackupOptionVar = eBackupOption.TECHDB_BACKUP;
            if (args.Length >= 3)
            {
                int iOption = 0;
                // A failed parse leaves iOption at 0, which keeps the TechDB default.
                Int32.TryParse(args[2], out iOption);
                if (1 == iOption)
                {
                    eBackupOptionVar = eBackupOption.MES64_BACKUP;
                }
            }

            MWDatabaseBackup mwBackup = new MWDatabaseBackup(args[0], bLog, eBackupOptionVar);
            mwBackup.CreateBackup();
        }
    }
}
