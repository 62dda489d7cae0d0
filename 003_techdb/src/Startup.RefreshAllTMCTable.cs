/*
 * Rebuilds two lookup tables that pair an operation type with a tool description, using a list of
 * material library records. A first transaction empties both tables and commits. GetMatlibObject
 * is then called. A second transaction walks the list and inserts rows only where a record's
 * mapping count is positive and no matching row already exists. Each table gets its own ID counter
 * that starts at 1 and advances only on insert.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace techdb
{
    public partial class Startup
    {

        /// <summary>
        /// The connection is passed by ref and reused by both transactions and every command built
        /// from it.
        /// </summary>
        private void RefreshAllTMCTable(ConnectionType connectionType, ref dynamic _connection, List<MatlibSchema> result_Matlibschema)
        {
            String TableName = "MESOperTMC";
            string sqlCmd = string.Empty;
            string turnTableName = "TurnMESOperTMC";
            dynamic transaction = null;

            // The deletes are committed on their own, so a failure during the insert phase leaves
            // both tables empty rather than holding their old rows.
            using (transaction = _connection.BeginTransaction())
            {
                using (dynamic command = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType))
                {

                    command.Connection = _connection;

                    //Delete MES TableRecords
                    Console.WriteLine("Deleting " + TableName + " table records...");
                    sqlCmd = "DELETE FROM [" + TableName + "] ";
                    command.CommandText = sqlCmd;
                    command.ExecuteNonQuery();
                    Console.WriteLine(TableName + " table records deleted");

                    //Delete Turn MES TableRecords
                    Console.WriteLine("Deleting " + turnTableName + " table records...");
                    sqlCmd = "DELETE FROM [" + turnTableName + "] ";
                    command.CommandText = sqlCmd;
                    command.ExecuteNonQuery();
                    Console.WriteLine(turnTableName + " table records deleted");
                }

                transaction.Commit();
            }


            //Update MES Oper and Turn Mes Oper
            bool skipTurnModz = false;
            GetMatlibObject(ref skipTurnModz);

            // Both tables were just emptied, so numbering restarts at 1. For example, three new
            // MESOperTMC rows get IDs 1, 2 and 3, whatever the turn table received.
            int MESOpid = 1;
            int MESTurnOpid = 1;
            using (transaction = _connection.BeginTransaction())
            {
                using (dynamic opCommand = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType))
                {
                    opCommand.Connection = _connection;

                    foreach (MatlibSchema matlibSchema in result_Matlibschema)
                    {
                        // Doubling single quotes keeps the name inside the SQL literal, so 3/4'
                        // becomes 3/4''. A null name concatenates as empty text, giving
                        // TMCDesc=''.
                        string toolName = matlibSchema.sToolName_matlib == null ? null : matlibSchema.sToolName_matlib.Replace("'", "''");

                        // Records whose count is zero or negative are skipped for this table.
                        if (matlibSchema.opMapCount_matlib > 0)
                        {
                            sqlCmd = "SELECT * from " + TableName + " where  MESOperID=" + matlibSchema.opType_matlib + " AND TMCDesc='" + toolName + "'";

                            using (dynamic selCmd = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType, sqlCmd))
                            {
                                using (dynamic reader = selCmd.ExecuteReader())
                                {
                                    // The select runs inside the same transaction, so rows
                                    // inserted earlier in this loop are visible. A repeated
                                    // operation type and tool pair in the list therefore inserts
                                    // only once and does not use up an ID.
                                    if (!reader.HasRows)
                                    {
                                        sqlCmd = "INSERT INTO " + TableName + " ([ID],[MESOperID],[TMCDesc]) VALUES (" + MESOpid + "," + matlibSchema.opType_matlib + ",'" + toolName + "')";

                                        using (dynamic OpInsert = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType, sqlCmd))
                                        {
                                            OpInsert.ExecuteNonQuery();
                                            MESOpid = MESOpid + 1;
                                        }
                                    }
                                }
                            }
                        }

                        // This check is independent of the one above, so one record can add a row
                        // to both tables, to one of them, or to neither.
                        if (matlibSchema.opturnMapCount_matlib > 0)
                        {
                            sqlCmd = "SELECT * from " + turnTableName + " where  MESOperID=" + matlibSchema.opType_matlib + " AND TMCDesc='" + toolName + "'";

                            using (dynamic seloCmd = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType, sqlCmd))
                            {
                                using (dynamic opReader = seloCmd.ExecuteReader())
                                {
                                    if (!opReader.HasRows)
                                    {
                                        sqlCmd = "INSERT INTO " + turnTableName + " ([ID],[MESOperID],[TMCDesc]) VALUES (" + MESTurnOpid + "," + matlibSchema.opType_matlib + ",'" + toolName + "')";

                                        using (dynamic TurnOpInsert = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType, sqlCmd))
                                        {
                                            TurnOpInsert.ExecuteNonQuery();
                                            MESTurnOpid = MESTurnOpid + 1;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // All inserts from the loop become visible together when this commit runs.
                transaction.Commit();
            }
        }

    }
}
