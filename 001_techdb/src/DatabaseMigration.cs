/*
 * Copies the tables of chosen categories from a source database into a target that already has
 * tables of the same names. Run first checks the source's version stamp, then opens both
 * connections, builds the list of tables both databases share, and calls DeleteTableRecords over
 * that list. It then copies the rows table by table, runs post-processing on the target for each
 * chosen category, and commits. An exception at any stage rolls back both databases and turns into
 * a FAILED status. Progress lives in static fields under one lock, so every instance shares it,
 * and GetProgressStatus can be polled while a run is in progress.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace techdb
{
    /// <summary>
    /// Imports the rows of another TechDB database into the target, through the stages of
    /// ImportType, inside one transaction on each database.
    /// </summary>
    public class DatabaseMigration
    {
        /// <summary>
        /// Read only for its version stamp; Run skips it when copying, so the target keeps its own
        /// stamp.
        /// </summary>
        private const string VERSION_TABLE = "TechDBVerInfoTable";

        /// <summary>
        /// One lock guards both progress fields, so the value and the message always change
        /// together.
        /// </summary>
        private static readonly object progressLock = new object();
        private static int progressValue = 0;
        private static string progressMessage = string.Empty;

        /// <summary>
        /// The percentage and the stage that the running import, or the last one, has reached.
        /// </summary>
        public static void GetProgressStatus(ref int value, ref string message)
        {
            // Reading both fields under the lock returns a pair written by one SetProgress call,
            // never a percentage from one stage with another stage's message.
            lock (progressLock)
            {
                value = progressValue;
                message = progressMessage;
            }
        }

        private static void SetProgress(ImportType stage, int value)
        {
            lock (progressLock)
            {
                progressValue = value;
                // The message is the stage's enum name, such as COPYING.
                progressMessage = stage.ToString();
            }
        }

        /// <summary>
        /// Stamps read "yyyy/mmdd", so ordinal order is date order: the same stamp is
        /// SIMILAR_VERSION, an older database SUCCESS and a newer one FAILED.
        /// </summary>
        public static StatusCode CompareVersion(string databaseVersion, string programVersion)
        {
            // CompareOrdinal compares character codes from left to right. Stamps are judged at
            // their first differing character, and a stamp that is a prefix of the other counts as
            // older.
            int result = string.CompareOrdinal(databaseVersion, programVersion);
            if (result == 0)
                return StatusCode.SIMILAR_VERSION;
            return result < 0 ? StatusCode.SUCCESS : StatusCode.FAILED;
        }

        /// <summary>
        /// TURN, MILL_TURN and EDM tables are told by their name's prefix; every other table is
        /// MILL.
        /// </summary>
        public static TableCategory GetTableCategory(string tableName)
        {
            // The prefixes ignore case and do not overlap. Example: MTToolCrib is MILL_TURN and
            // TurnToolTurretTools is TURN.
            if (tableName.StartsWith("Turn", StringComparison.OrdinalIgnoreCase))
                return TableCategory.TURN;
            if (tableName.StartsWith("MT", StringComparison.OrdinalIgnoreCase))
                return TableCategory.MILL_TURN;
            if (tableName.StartsWith("EDM", StringComparison.OrdinalIgnoreCase) || tableName.StartsWith("Wire", StringComparison.OrdinalIgnoreCase))
                return TableCategory.EDM;
            return TableCategory.MILL;
        }

        /// <summary>
        /// The caller may replace the program's version through TechDBAppVersion. forceToImport
        /// skips the comparison but not the read, so a stamp that cannot be read still fails.
        /// </summary>
        public Status IsValidDBVersionToImport(Dictionary<string, string> parameters)
        {
            string programVersion = Constants.CW_TECHDB_VERSION;
            if (parameters.TryGetValue("TechDBAppVersion", out string appVersion) && !string.IsNullOrEmpty(appVersion))
            {
                programVersion = appVersion;
            }

            string databaseVersion = string.Empty;
            try
            {
                // This is a connection of its own, closed before Run opens the connections it
                // imports with.
                using (dynamic connection = new ConnectionFactory().GetConnection(parameters["sourceDBConnString"]))
                {
                    connection.Open();
                    object sourceConnection = connection;
                    // The read uses no transaction. A null variable is passed because GetDbCommand
                    // takes the transaction by ref.
                    dynamic transaction = null;
                    ConnectionType connectionType = Utils.IsSQLiteDatabase(ref sourceConnection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;
                    using (dynamic command = ConnectionFactory.GetDbCommand(ref sourceConnection, ref transaction, connectionType, "SELECT [Version] FROM " + VERSION_TABLE))
                    using (dynamic reader = command.ExecuteReader())
                    {
                        DataTable table = new DataTable();
                        table.Load(reader);
                        // Only the first column of the first row is used. An empty version table
                        // throws here and returns FAILED through the catch.
                        databaseVersion = table.Rows[0][0].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (IsValidDBVersionToImport): " + ex.Message);
                return new Status(StatusCode.FAILED, ex.Message);
            }

            Console.WriteLine("Tech DB Version : " + databaseVersion);
            Console.WriteLine("Application DB Version : " + programVersion);

            if (IsTrue(parameters, "forceToImport"))
            {
                return new Status(StatusCode.SUCCESS, "success");
            }

            StatusCode code = CompareVersion(databaseVersion, programVersion);
            if (code == StatusCode.FAILED)
            {
                // Info holds the database stamp and the program stamp, joined by a vertical bar,
                // under the key dbVersion.
                return new Status(StatusCode.FAILED, "sInvalidDatabaseVersion") { Info = new KeyValuePair<string, string>("dbVersion", databaseVersion + "|" + programVersion) };
            }
            return new Status(code, "success");
        }

        public Status Run(Dictionary<string, string> parameters)
        {
            // Progress is reset before the version check, so a poller sees PREPROCESSING at 0 even
            // when the check fails and the run returns early.
            SetProgress(ImportType.PREPROCESSING, 0);

            Status versionStatus = IsValidDBVersionToImport(parameters);
            // SUCCESS and SIMILAR_VERSION both go on to the import; only FAILED stops it.
            if (versionStatus.Code == StatusCode.FAILED)
            {
                return versionStatus;
            }

            // These are declared outside the try so that catch and finally can reach them. Any
            // that was never created stays null, which Rollback and the as IDisposable casts pass
            // over.
            object sourceConnection = null;
            object targetConnection = null;
            object sourceTransaction = null;
            object targetTransaction = null;
            try
            {
                sourceConnection = new ConnectionFactory().GetConnection(parameters["sourceDBConnString"]);
                targetConnection = new ConnectionFactory().GetConnection(parameters["targetDBConnString"]);
                ((dynamic)sourceConnection).Open();
                ((dynamic)targetConnection).Open();
                // Both transactions open before the first stage and commit only after the last
                // one, so work done through them is undone together when any stage throws.
                sourceTransaction = ((dynamic)sourceConnection).BeginTransaction();
                targetTransaction = ((dynamic)targetConnection).BeginTransaction();

                // A flag is on only when its value reads true, ignoring case; a missing key turns
                // it off.
                bool millData = IsTrue(parameters, "MillData");
                bool turnData = IsTrue(parameters, "TurnData");
                bool millTurnData = IsTrue(parameters, "Mill_TurnData");
                bool edmData = IsTrue(parameters, "EDMData");

                DatabaseImport databaseImport = new DatabaseImport();
                List<TDBTables> tables = new List<TDBTables>();
                // The target's names are read first, so the source loop can keep only the tables
                // that both databases hold.
                List<string> targetTables = databaseImport.GetTablesInDatabase(ref targetConnection);
                foreach (string table in databaseImport.GetTablesInDatabase(ref sourceConnection))
                {
                    if (table.Equals(VERSION_TABLE, StringComparison.OrdinalIgnoreCase) || !targetTables.Any(t => t.Equals(table, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    // Only tables whose category was asked for are kept. A table found in both
                    // databases but in an unselected category is neither cleaned nor copied.
                    TableCategory category = GetTableCategory(table);
                    if ((category == TableCategory.MILL && millData) || (category == TableCategory.TURN && turnData)
                        || (category == TableCategory.MILL_TURN && millTurnData) || (category == TableCategory.EDM && edmData))
                    {
                        tables.Add(new TDBTables(table));
                    }
                }
                Console.WriteLine(tables.Count + " table(s) to import");

                SetProgress(ImportType.CLEANING, 10);
                // A false return is turned into an exception, so the catch rolls both databases
                // back.
                if (!databaseImport.DeleteTableRecords(ref sourceConnection, ref targetConnection, ref sourceTransaction, ref targetTransaction, ref tables))
                {
                    throw new Exception("Unable to read the tables of the databases");
                }

                SetProgress(ImportType.COPYING, 20);
                // Copying spreads 70 points over the tables using integer division. With 3 tables
                // the steps are 43, 66 and 90. With no tables the loop never runs, so there is no
                // division by zero.
                for (int i = 0; i < tables.Count; i++)
                {
                    int rows = CopyTableRows(tables[i]._TableName, databaseImport, ref sourceConnection, ref targetConnection, ref sourceTransaction, ref targetTransaction);
                    Console.WriteLine(rows + " record(s) copied into " + tables[i]._TableName);
                    SetProgress(ImportType.COPYING, 20 + 70 * (i + 1) / tables.Count);
                }

                SetProgress(ImportType.POSTPROCESSING, 90);
                if (millData)
                {
                    // FillMillToolingTables rebuilds _MillToolingTables on this same
                    // DatabaseImport instance before the two mill updates run.
                    databaseImport.FillMillToolingTables(ref targetConnection);
                    databaseImport.UpdateMillHandofcut(ref targetConnection, ref targetTransaction);
                    databaseImport.UpdateMilloperationPositionToolat(ref targetConnection, ref targetTransaction);
                }
                if (turnData)
                {
                    databaseImport.ToolcribUpdateSequenceID("TurnToolTurretTools", ref targetConnection, ref targetTransaction);
                }
                if (millTurnData)
                {
                    databaseImport.ToolcribUpdateSequenceID("MTToolCrib", ref targetConnection, ref targetTransaction);
                }
                // Both turning categories share this step, so it runs once even when both flags
                // are set.
                if (turnData || millTurnData)
                {
                    databaseImport.UpdateToolcriboffset(ref targetConnection, ref targetTransaction);
                    databaseImport.UpdateGuidebushing(ref targetConnection, ref targetTransaction);
                }

                ((dynamic)targetTransaction).Commit();
                ((dynamic)sourceTransaction).Commit();
                // 100 is set only after both commits have succeeded.
                SetProgress(ImportType.POSTPROCESSING, 100);
                return new Status(StatusCode.SUCCESS, "sDatabaseImportedSuccessfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (DatabaseMigration.Run): " + ex.Message);
                // The target is rolled back first. Rollback logs its own errors, so a failed
                // rollback neither stops the other one nor replaces the original message.
                Rollback(targetTransaction);
                Rollback(sourceTransaction);
                return new Status(StatusCode.FAILED, ex.Message);
            }
            finally
            {
                (targetTransaction as IDisposable)?.Dispose();
                (sourceTransaction as IDisposable)?.Dispose();
                (targetConnection as IDisposable)?.Dispose();
                (sourceConnection as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Copies every row of the source table into the target table of that name, over the
        /// columns that both have. Returns the number of rows copied.
        /// </summary>
        private int CopyTableRows(string tableName, DatabaseImport databaseImport, ref object sourceConnection, ref object targetConnection, ref object sourceTransaction, ref object targetTransaction)
        {
            // Each side's type is read separately, so a SQLite source can copy into an OLE DB
            // target and the reverse.
            ConnectionType sourceType = Utils.IsSQLiteDatabase(ref sourceConnection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;
            ConnectionType targetType = Utils.IsSQLiteDatabase(ref targetConnection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;

            List<TableField> sourceFields = new List<TableField>();
            List<TableField> targetFields = new List<TableField>();
            databaseImport.GetTableFields(tableName, sourceType, ref sourceConnection, ref sourceFields);
            databaseImport.GetTableFields(tableName, targetType, ref targetConnection, ref targetFields);
            // The columns keep the source's order and are kept only where the target has a column
            // of the same name, ignoring case. SELECT and INSERT use this one list, so reader
            // position i feeds parameter i.
            List<string> columns = sourceFields.Select(f => f.COLUMN_NAME)
                .Where(c => targetFields.Any(t => t.COLUMN_NAME.Equals(c, StringComparison.OrdinalIgnoreCase))).ToList();
            // With no shared columns nothing is copied. Returning here avoids building SQL with an
            // empty column list.
            if (columns.Count == 0)
                return 0;

            // Brackets quote names that hold spaces or reserved words, and a ] inside a name is
            // doubled: a]b becomes [a]]b].
            string quotedTable = "[" + tableName.Replace("]", "]]") + "]";
            string columnList = string.Join(", ", columns.Select(c => "[" + c.Replace("]", "]]") + "]"));
            string selectQuery = "SELECT " + columnList + " FROM " + quotedTable;
            // One positional ? placeholder per column, so three columns give VALUES (?, ?, ?).
            // Values are bound by order only, never by name.
            string insertQuery = "INSERT INTO " + quotedTable + " (" + columnList + ") VALUES (" + string.Join(", ", columns.Select(c => "?")) + ")";

            int rows = 0;
            using (dynamic selectCommand = ConnectionFactory.GetDbCommand(ref sourceConnection, ref sourceTransaction, sourceType, selectQuery))
            using (dynamic reader = selectCommand.ExecuteReader())
            using (dynamic insertCommand = ConnectionFactory.GetDbCommand(ref targetConnection, ref targetTransaction, targetType, insertQuery))
            {
                // The parameters are created once and reused for every row; only their values
                // change.
                for (int i = 0; i < columns.Count; i++)
                {
                    insertCommand.Parameters.Add(insertCommand.CreateParameter());
                }

                while (reader.Read())
                {
                    for (int i = 0; i < columns.Count; i++)
                    {
                        // GetValue returns DBNull for a null field, so a null in the source is
                        // written as null.
                        insertCommand.Parameters[i].Value = reader.GetValue(i);
                    }
                    // ExecuteNonQuery returns the number of rows affected, so the total counts the
                    // rows actually inserted.
                    rows += insertCommand.ExecuteNonQuery();
                }
            }
            return rows;
        }

        /// <summary>
        /// A null transaction is skipped by the null-conditional call. An error is logged and
        /// swallowed, so the caller can still roll back the other database.
        /// </summary>
        private static void Rollback(object transaction)
        {
            try
            {
                ((dynamic)transaction)?.Rollback();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (Rollback): " + ex.Message);
            }
        }

        /// <summary>
        /// Only the text true, in any case, counts. Values such as 1 or yes, and a missing key,
        /// give false.
        /// </summary>
        private static bool IsTrue(Dictionary<string, string> parameters, string key)
        {
            return parameters.TryGetValue(key, out string value) && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
