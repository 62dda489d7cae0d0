/*
 * Sets every tool's primary and secondary offsets to its station number and clears CompID in two
 * tool tables of the target database. Both updates run on the caller's connection and transaction,
 * and any exception is logged with the SQL that failed rather than rethrown.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlClient;

namespace techdb
{
    public partial class DatabaseImport
    {

        public void UpdateToolcriboffset(ref object _targetConnection, ref object _targetTransaction)
        {
            // Declared outside the try so the catch can log the statement that was running.
            string sqlQuery = string.Empty;
            try
            {
                // Any database that is not SQLite gets OleDB-type commands.
                ConnectionType dbType = Utils.IsSQLiteDatabase(ref _targetConnection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;
                // With no WHERE clause, every row is updated.
                sqlQuery = $"update TurnToolTurretTools set PrimaryOffset = StnNo, SecondaryOffset = StnNo, CompID = 0";
                using (dynamic TurnToolDbCommand = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, dbType, sqlQuery))
                {
                    TurnToolDbCommand.ExecuteNonQuery();
                }
                sqlQuery = $"update MTToolCrib set PrimaryOffset = StnNo, SecondaryOffset = StnNo, CompID = 0";
                using (dynamic MTToolDbCommand = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, dbType, sqlQuery))
                {
                    MTToolDbCommand.ExecuteNonQuery();
                }
               
            }
            catch (Exception ex)
            {
                AddLogs($"Error : {sqlQuery} @ {ex.Message}");
            }
        }
    }
}
