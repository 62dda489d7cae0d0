/*
 * Renumbers the SequenceID column of the given table so that, within each crib, rows count up from
 * 1 in StnNo, Sub_Station_Number, ID order. It reads the distinct crib IDs first, then builds one
 * UPDATE per row, and runs those statements only after all reading is done. Every command uses the
 * caller's connection and transaction, and both errors and the statements themselves go to the
 * log.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace techdb;

public partial class DatabaseImport
{
    public void ToolcribUpdateSequenceID(string tablename, ref dynamic _targetConnection, ref dynamic _targetTransaction)
    {
        try
        {
            var totalRows = 0;
            string cmdText = string.Empty;
            // The ConnectionType is picked once from the connection, and every command below
            // reuses it.
            ConnectionType conType = Utils.IsSQLiteDatabase(ref _targetConnection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;
            var lstCribIDs = new List<int>();
            cmdText = "SELECT distinct CRIBID FROM " + tablename + " order by CRIBID";
            using (dynamic cmd = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, conType, cmdText))
            using (dynamic rdr = cmd.ExecuteReader())
                if (rdr.HasRows)
                    while (rdr.Read())
                        lstCribIDs.Add(Convert.ToInt16(rdr.GetValue(0)));

            totalRows = 0;
            var sql = new List<string>();
            var retval = "";
            foreach (var CribID in lstCribIDs)
            {
                cmdText = "SELECT  ID, Cribid, StnNo, Sub_Station_Number, SequenceID FROM " + tablename + "  where Cribid =" + CribID.ToString() + " order by  StnNo ,Sub_Station_Number, ID";
                using (dynamic cmd = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, conType, cmdText))
                using (dynamic rdr = cmd.ExecuteReader())
                    if (rdr.HasRows)
                    {
                        // The counter restarts for each crib. For example, three rows with StnNo
                        // 1, 1, 2 get SequenceID 1, 2, 3, and the ID breaks the tie between the
                        // two StnNo 1 rows.
                        totalRows = 0;
                        retval = "";
                        while (rdr.Read())
                        {
                            totalRows += 1;
                            retval = " UPDATE " + tablename + " set SequenceID = " + totalRows.ToString() + " where ID = " +
                            rdr.GetValue(0) + " and Cribid = " + rdr.GetValue(1);
                            if (retval != "")
                                sql.Add(retval);
                        }
                    }
            }


            foreach (var q in sql)
            {
                // add to log
                AddLogs(q);
                try
                {
                    // Every update runs on its own, so a failing row is logged and skipped while
                    // the rest still apply.
                    using (dynamic cmd = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, conType, q)) cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    AddLogs("Error : " + q + " @ " + ex.Message);
                }
            }
        }
        catch (Exception e)
        {
            // Only failures while reading end up here, so the table is left unchanged.
            AddLogs(e.Message);
        }
    }
}
