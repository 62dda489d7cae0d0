/*
 * Clears target tables ahead of an import and lists the tables in a database. DeleteTableRecords
 * fills the shared sourceDatabaseTables and targetDatabaseTables lists through GetTablesInDatabase
 * when they are empty. Then, for each requested table, it counts the source rows and deletes every
 * target row only when the source has data. Connections and transactions arrive as untyped
 * objects; their kind is detected once and passed to ConnectionFactory, which builds each command.
 * Per-table failures are logged and skipped, so false is returned only when an exception escapes
 * the per-table handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Data;
using System.Data.SqlClient;

namespace techdb
{
    public partial class DatabaseImport
    {
        /// <summary>
        /// Returns true even when single tables fail. A table missing from the source is logged and
        /// its target rows are kept, and so is the target of a source table with no rows.
        /// </summary>
        public bool DeleteTableRecords(ref object _sourceConnection, ref object _targetConnection, ref object _sourceTransaction, ref object _targetTransaction, ref List<TDBTables> tables)
        {
            string sqlCommand = string.Empty;
            // Any connection that Utils does not recognise as SQLite is handled as OLE DB.
            ConnectionType _sourceType = Utils.IsSQLiteDatabase(ref _sourceConnection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;
            ConnectionType _targetType = Utils.IsSQLiteDatabase(ref _targetConnection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;

            try
            {
                // The lists are cached on the instance. An empty list is fetched again on each
                // call, while a filled one is never refreshed, so tables created after the first
                // call are not seen.
                if (sourceDatabaseTables.Count == 0)
                {
                    sourceDatabaseTables = GetTablesInDatabase(ref _sourceConnection);
                }

                if (targetDatabaseTables.Count == 0)
                {
                    targetDatabaseTables = GetTablesInDatabase(ref _targetConnection);
                }

                foreach (var table in tables)
                {
                    try
                    {
                        // Names match without regard to case, so a requested "Tools" matches a
                        // schema entry "TOOLS".
                        if (sourceDatabaseTables.Any(s => s.Equals(table._TableName, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Doubling each closing bracket keeps the name inside the bracket
                            // quoting: a table named a]b becomes [a]]b].
                            sqlCommand = "SELECT COUNT(*) FROM [" + table._TableName.Replace("]", "]]") + "]";

                            using (dynamic dbCommand = ConnectionFactory.GetDbCommand(ref _sourceConnection, ref _sourceTransaction, _sourceType, sqlCommand))
                            {
                                int recordCount = (int)dbCommand.ExecuteScalar();

                                // An empty source table leaves its target table as it is, so the
                                // existing target rows survive.
                                if (recordCount > 0)
                                {
                                    if (targetDatabaseTables.Any(s => s.Equals(table._TableName, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        // With no WHERE clause every row goes. The delete runs in
                                        // the target transaction, so a rollback by the caller
                                        // would bring the rows back.
                                        sqlCommand = "DELETE FROM [" + table._TableName.Replace("]", "]]") + "]";

                                        using (dynamic targetDBCommand = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, _targetType, sqlCommand))
                                        {
                                            // recordCount is reused to hold the number of deleted
                                            // rows for the log entry below.
                                            recordCount = targetDBCommand.ExecuteNonQuery();
                                        }
                                    }
                                    else
                                    {
                                        // This case goes to the console rather than the log, and
                                        // the log entry that follows still reports 0 deleted.
                                        Console.WriteLine(table._TableName + " table is not available in target database");
                                        recordCount = 0;
                                    }

                                    AddLogs(recordCount.ToString() + " record(s) deleted from " + table._TableName);
                                }
                            }
                        }
                        else
                        {
                            AddLogs(table._TableName + " table is not available in source database");
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here affects only this table; the loop carries on with the
                        // next one.
                        AddLogs("Unable to delete table - " + table._TableName + " : " + ex.Message);
                        continue;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                AddLogs(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Appends right and left labels for each language code, with 1 for right and 2 for left,
        /// and ids running from 1 to 28. The list is not cleared first, so a second call adds every
        /// entry twice.
        /// </summary>
        private void initializehandofcuts()
        {
            HandofcutsEnumresults.Add(new HandofcutsEnum(1, "cs", 1, "Pravostranné"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(2, "cs", 2, "Levostranné"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(3, "de", 1, "Rechtsschneidend"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(4, "de", 2, "Linksschneidend"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(5, "en", 1, "Right hand"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(6, "en", 2, "Left hand"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(7, "es", 1, "Mano dcha."));
            HandofcutsEnumresults.Add(new HandofcutsEnum(8, "es", 2, "Mano izda."));
            HandofcutsEnumresults.Add(new HandofcutsEnum(9, "fr", 1, "Droite"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(10, "fr", 2, "Gauche"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(11, "it", 1, "A destra"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(12, "it", 2, "A sinistra"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(13, "pl", 1, "Prawostronny"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(14, "pl", 2, "Lewostronny"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(15, "pt-br", 1, "Direito"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(16, "pt-br", 2, "Esquerdo"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(17, "ru", 1, "Правое"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(18, "ru", 2, "Левое"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(19, "tr", 1, "Sağ taraf"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(20, "tr", 2, "Sol taraf"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(21, "ja", 1, "右ねじれ"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(22, "ja", 2, "左ねじれ"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(23, "ko", 1, "맨 오른쪽"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(24, "ko", 2, "맨 왼쪽"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(25, "zh-cn", 1, "右手"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(26, "zh-cn", 2, "左手"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(27, "zh-tw", 1, "右手"));
            HandofcutsEnumresults.Add(new HandofcutsEnum(28, "zh-tw", 2, "左手"));
        }

        internal List<string> GetTablesInDatabase(ref object _sourceConnection)
        {
            List<string> tables = new List<string>();

            // The fourth restriction keeps only entries whose type is "TABLE", so views are not
            // listed. SQLite matches it in any letter case; OLE DB providers give "TABLE".
            string[] restrictions = new string[4] { null, null, null, "TABLE" };

            // The call is dynamic because the connection arrives as object.
            DataTable schemaTable = ((dynamic)_sourceConnection).GetSchema("Tables", restrictions);

            for (int i = 0; i < schemaTable.Rows.Count; i++)
            {
                // Column 2 holds the table name, after the catalog and schema columns.
                tables.Add(schemaTable.Rows[i][2].ToString());
            }

            return tables;
        }
    }
}
