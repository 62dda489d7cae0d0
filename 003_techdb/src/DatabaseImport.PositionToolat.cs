/*
 * Sets the PositionToolat column in mill-operation tables of the target database: 50 for rows tied
 * to unit 1 and 2 for rows tied to unit 2, logged as Metric and Inch. It first reads the first
 * column of each Operation row, except keys 118 and 119. For each of those IDs it walks the tables
 * from GetAllMillOperationTables and builds a pair of UPDATE statements whose subquery depends on
 * the table name's prefix. The updates run only when GetTableFields reports a PositionToolat
 * column. Reads and updates share the caller's connection and transaction, passed by ref.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;


namespace techdb
{
    public partial class DatabaseImport
    {
        #region UpdateMilloperationPositionToolat
        public void UpdateMilloperationPositionToolat(ref object _targetConnection, ref object _targetTransaction)
        {
            // Any connection that Utils.IsSQLiteDatabase does not report as SQLite is treated as
            // OLE DB.
            ConnectionType _targetConntype = Utils.IsSQLiteDatabase(ref _targetConnection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;
         // Holds the affected-row count of the most recent update, used only for the log lines.
         int count = 0;
            List<int> opIds = new List<int>();
            // Only column 0 of the result is read below, taken as the operation ID.
            string query = "select * from Operation where [Key] not in (118,119)";
          
                using (dynamic command = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, _targetConntype,query))
                {
                using (dynamic reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                        // A value outside the Int16 range throws here, outside the try below, so
                        // it ends the whole method instead of being logged.
                        opIds.Add( Convert.ToInt16(reader.GetValue(0)));
                        }
                    }
                }
                }
           
            // If the query returned no rows, opIds is empty and nothing is updated.
            for (int i = 0; i < opIds.Count; i++)
            {
                int operationId = opIds[i];
                List<string> tableList = GetAllMillOperationTables(operationId);

                string table = string.Empty;
                string unit1Query = string.Empty;
                string unit2Query = string.Empty;

                // One try covers all tables of an operation, so an exception skips that
                // operation's remaining tables and processing continues with the next operation;
                // table keeps the failing name for the log.
                try
                {
                    for (int k = 0; k < tableList.Count; k++)
                    {
                        table = tableList[k];

                        #region Defprm
                        // Prefixes are matched case-insensitively and checked in order, and the
                        // first match wins; any name without a known prefix falls through to the
                        // FeaOper1 subquery.
                        if (table.ToLower().StartsWith("defprm"))
                        {
                            unit1Query = "UPDATE " + table + " SET PositionToolat= 50 WHERE ID IN (SELECT FeaOperID from DefPrmOpPrms WHERE Unit = 1 AND [OperationID] = "
                                   + operationId.ToString() + ")";
                            unit2Query = "UPDATE " + table + " SET PositionToolat = 2 WHERE ID IN (SELECT FeaOperID from DefPrmOpPrms WHERE Unit = 2 AND [OperationID] = "
                                + operationId.ToString() + ")";
                        }
                        else if (table.ToLower().StartsWith("tap"))
                        {
                            // Tap tables use the Units column and the bracketed [Operation ID]
                            // name, unlike the other branches.
                            unit1Query = "UPDATE " + table + " SET PositionToolat= 50 WHERE ID IN (SELECT ID from [Taps Feature Operation] WHERE Units = 1 AND [Operation ID] = "
                                  + operationId.ToString() + ")";
                            unit2Query = "UPDATE " + table + " SET PositionToolat = 2 WHERE " +
                                " ID IN (SELECT ID from [Taps Feature Operation] WHERE Units = 2 AND [Operation ID] = "
                                + operationId.ToString() + ")";
                        }
                       
                        else if (table.ToLower().StartsWith("mshole"))
                        {
                            // Units lives on mshole, so the subquery joins MSHoleOper to it
                            // through MSHoleID to find the operation rows.
                            unit1Query = "UPDATE " + table + " SET PositionToolat= 50 WHERE ID IN (SELECT a.ID from MSHoleOper a inner join mshole b on a.MSHoleID= b.ID WHERE b.Units = 1 AND [OperationID] = "
                                  + operationId.ToString() + ")";
                            unit2Query = "UPDATE " + table + " SET PositionToolat = 2 WHERE " +
                                " ID IN (SELECT a.ID from MSHoleOper a inner join mshole b on a.MSHoleID= b.ID WHERE b.Units = 2 AND [OperationID] = "
                                + operationId.ToString() + ")";
                        }
                        else
                        {
                            unit1Query = "UPDATE " + table + " SET PositionToolat= 50  WHERE ID IN (SELECT FeaOperID from FeaOper1  WHERE Units = 1 AND [OperationID] = "
                                  + operationId.ToString() + ")";
                            unit2Query = "UPDATE " + table + " SET  PositionToolat = 2 WHERE ID IN (SELECT FeaOperID from FeaOper1  WHERE Units = 2 AND [OperationID] = "
                                  + operationId.ToString() + ")";
                        }
#endregion
                        List<TableField> tableFields = new List<TableField>();
                        // Fills tableFields with the column list of the current table.
                        GetTableFields(table, _targetConntype, ref _targetConnection, ref tableFields);

                        using (dynamic updateCommand = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, _targetConntype))
                        {
                                updateCommand.Connection = (dynamic)_targetConnection;

                            // Tables without a PositionToolat column, compared case-insensitively,
                            // are skipped without a log entry.
                            if (tableFields.Any((TableField s) => { return s.COLUMN_NAME.Equals("PositionToolat", StringComparison.OrdinalIgnoreCase); }))
                            {
                                updateCommand.CommandText = unit1Query;
                                // The same command object is reused: the unit 1 statement runs
                                // first, then its text is replaced by the unit 2 statement.
                                count = updateCommand.ExecuteNonQuery();
                                AddLogs(count.ToString() + " row(s) updated for Metric PositionToolat parameter in " + table);

                                updateCommand.CommandText = unit2Query;
                                count = updateCommand.ExecuteNonQuery();
                                AddLogs(count.ToString() + " row(s) updated for Inch PositionToolat parameter in " + table);

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, together with the table being
                    // processed when it failed.
                    AddLogs("Error : PositionToolat " + table + " : " + ex.Message);
                }
            }

         
        }
        #endregion
    }
}
