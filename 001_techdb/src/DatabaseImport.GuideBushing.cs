/*
 * Points the guide bushing of MTMachine and TurnMachine rows to the lowest configuration ID. Rows
 * with units 1 get the minimum ID of GuidebushingConfigurations, and rows with units 2 get that of
 * in_GuidebushingConfigurations. Two MIN queries run first, then four UPDATE statements, all on
 * the caller's connection and transaction, which this method neither commits nor rolls back. Any
 * exception is logged and swallowed, so the steps after it are skipped without notice.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Data.OleDb;
using System.Data.SQLite;


namespace techdb
{
    public partial class DatabaseImport
    {
        /// <summary>
        /// Both parameters are passed by ref and handed to each command, so every statement runs
        /// inside the caller's transaction.
        /// </summary>
        public void UpdateGuidebushing(ref dynamic _targetConnection, ref dynamic _targetTransaction)
        {
            string strSQL = String.Empty;
            string strSQLSelect = String.Empty;
            // Both minimums fall back to 1 when their table is empty or the reader returns no
            // rows.
            int MinGuidebushingSMD = 1;
            int MinGuidebushingHMD = 1;
            try
            {
                // SQLite is checked first, and any other connection is treated as OleDb for
                // command creation.
                ConnectionType _ConnType = (Utils.IsSQLiteDatabase(ref _targetConnection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType);
                strSQLSelect = "SELECT MIN(ID) as MINID from in_GuidebushingConfigurations";
                dynamic _dbCommand1 = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, _ConnType, strSQLSelect);
                using (_dbCommand1)
                using (dynamic _dbdataReader = _dbCommand1.ExecuteReader())
                {
                    if (_dbdataReader.HasRows)
                    {
                        // The aggregate gives back a single row, so the loop assigns once; an
                        // empty table gives NULL and keeps the default 1. Convert.ToInt16 limits
                        // IDs to the Int16 range; a larger ID throws and lands in the catch below.
                        while (_dbdataReader.Read())
                            if (!_dbdataReader.IsDBNull(0))
                                MinGuidebushingSMD = Convert.ToInt16(_dbdataReader.GetValue(0));
                    }
                }

                // This query gets the same handling as the first: NULL keeps the default, and an
                // ID outside the Int16 range throws.
                strSQLSelect = "SELECT MIN(ID) as MINID from GuidebushingConfigurations";
                dynamic _dbCommand2 = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, _ConnType, strSQLSelect);
                using (_dbCommand2)
                using (dynamic _dbdataReader = _dbCommand2.ExecuteReader())
                {
                    if (_dbdataReader.HasRows)
                    {
                        while (_dbdataReader.Read())
                            if (!_dbdataReader.IsDBNull(0))
                                MinGuidebushingHMD = Convert.ToInt16(_dbdataReader.GetValue(0));
                    }
                }

                // The values spliced into the SQL are ints, so only digits reach the statement
                // text.
                strSQL ="update MTMachine set GuideBushingNameID = " + MinGuidebushingHMD.ToString() + " where units =1";
                using (dynamic _dbCommand3 = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, _ConnType, strSQL))
                    _dbCommand3.ExecuteNonQuery();

                strSQL = "update MTMachine set GuideBushingNameID = " + MinGuidebushingSMD.ToString() + " where units =2";
                using (dynamic _dbCommand4 = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, _ConnType, strSQL))
                    _dbCommand4.ExecuteNonQuery();

                strSQL = "update TurnMachine set GuideBushingNameID = " + MinGuidebushingHMD.ToString() + " where units =1";
                using (dynamic _dbCommand5 = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, _ConnType, strSQL))
                    _dbCommand5.ExecuteNonQuery();

                strSQL = "update TurnMachine set GuideBushingNameID = " + MinGuidebushingSMD.ToString() + " where units =2";
                using (dynamic _dbCommand6 = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, _ConnType, strSQL))
                    _dbCommand6.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                // strSQL stays empty until the first UPDATE is built, so a failure in either MIN
                // query logs "Error :  @ " followed by the message, without the query.
                AddLogs("Error : " + strSQL + " @ " + ex.Message);
            }
     }
      

    }
}
