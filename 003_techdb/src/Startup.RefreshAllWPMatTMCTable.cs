/*
 * Rebuilds the MESWPMatTMC table from the supplied material library rows while keeping the
 * priorities it already stored. It copies the table into a _bkup table and empties it. It then
 * inserts one row per new material/tool pair, first for rows with mill operations and then for
 * rows with turn operations. Each new pair gets a priority one above the highest already stored
 * for its material. Finally it writes each backed-up row's TMCPriority back onto the matching pair
 * and drops the backup. Every stage commits its own transaction on the shared connection, so a
 * failure partway leaves the earlier stages committed.
 */
using System;
using System.Data.SQLite;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Windows.Forms;

namespace techdb
{
    public partial class Startup
    {
        /// <summary>
        /// _connection must already be open, because transactions are begun on it directly.
        /// connectionType picks the SQL dialect for copying the backup and is handed to
        /// ConnectionFactory for every command. Rows in result_Matlibschema with neither a mill nor
        /// a turn count add nothing.
        /// </summary>
        private void RefreshAllWPMatTMCTable(ConnectionType connectionType, ref dynamic _connection, List<MatlibSchema> result_Matlibschema)
        {
            #region "Refresh MESWPMatTMC Table with Original records"
            string srcTableName = "MESWPMatTMC";
            string ddl = string.Empty;
            // Both transaction variables are reused by every later using block, and each block
            // disposes its transaction after committing it.
            dynamic Transaction = null, PriorityTransaction = null;
            using (Transaction = _connection.BeginTransaction())
            {
                using (var DBCommand = ConnectionFactory.GetDbCommand(ref _connection, ref Transaction, connectionType))
                {
                    DBCommand.Connection = _connection;
                    //Delete and create backup Table
                    if (IsTablePresentInDB(ref _connection, srcTableName + "_bkup"))
                    {
                        Console.WriteLine("Deleting " + srcTableName + "_bkup table...");
                        // A backup left from an earlier run is dropped first, because both
                        // statements that create the backup fail if the target table already
                        // exists.
                        ddl = @"DROP TABLE [" + srcTableName + "_bkup] ";
                        DBCommand.CommandText = ddl;
                        DBCommand.ExecuteNonQuery();
                        Console.WriteLine(srcTableName + "_bkup table deleted");
                    }

                    Console.WriteLine("Creating " + srcTableName + "_bkup table...");
                    // SQLite builds the copy with CREATE TABLE ... AS SELECT. The other connection
                    // types use SELECT ... INTO, which creates the target table from the query
                    // result.
                    if (ConnectionType.SQLiteType == connectionType)
                    {
                        ddl = @"CREATE TABLE " + srcTableName + "_bkup as SELECT * FROM " + srcTableName;
                    }
                    else
                    {
                        ddl = @"SELECT " + srcTableName + ".* INTO " + srcTableName + "_bkup FROM " + srcTableName;
                    }
                    DBCommand.CommandText = ddl;
                    DBCommand.ExecuteNonQuery();

                    Console.WriteLine(srcTableName + "_bkup table created");

                    Console.WriteLine("Deleting " + srcTableName + " table records...");
                    // The rows are deleted but the table is kept, so its columns stay in place for
                    // the inserts below. The old rows now live only in the backup, which is used
                    // later to restore priorities.
                    ddl = @"DELETE FROM [" + srcTableName + "] ";
                    DBCommand.CommandText = ddl;
                    DBCommand.ExecuteNonQuery();
                    Console.WriteLine(srcTableName + " table records deleted");
                }
                // Committing here makes the backup and the empty table visible before the per-row
                // transactions start.
                Transaction.Commit();
            }
            bool isMatlib64Bit = false;
            //Getting matlib object
            GetMatlibObject(ref isMatlib64Bit);
            // index supplies the ID values. It starts at 1, grows only after a successful insert,
            // and is shared by both loops. For example, three mill inserts use IDs 1–3, so the
            // first turn insert gets ID 4.
            int index = 1;
            foreach (MatlibSchema row in result_Matlibschema)
            {
                // Only library rows with at least one mill operation mapping are inserted in this
                // pass.
                if (row.opMapCount_matlib > 0)
                {
                    int tmcPriority = 1;
                    // The descending sort puts the material's highest priority first, and the
                    // reader takes that one value and stops. If the stored priorities are 1 and 2,
                    // tmcPriority becomes 3. With no rows it stays 1. Convert.ToInt16 throws if
                    // the stored value is not numeric or falls outside the short range.
                    ddl = "SELECT [TMCPriority] FROM " + srcTableName + " WHERE WPMaterial='" + EscapeSqlLiteral(row.sMaterialname_matlib) + "' ORDER BY [TMCPriority] desc";
                    using (PriorityTransaction = _connection.BeginTransaction())
                    {
                        using (var DBCommand = ConnectionFactory.GetDbCommand(ref _connection, ref PriorityTransaction, connectionType, ddl))
                        {
                            using (var ObjectReader = DBCommand.ExecuteReader())
                            {
                                if (ObjectReader.HasRows)
                                {
                                    while (ObjectReader.Read())
                                    {
                                        tmcPriority = Convert.ToInt16(ObjectReader.GetValue(0).ToString()) + 1;
                                        break;
                                    }
                                }
                            }
                        }
                        PriorityTransaction.Commit();
                    }

                    using (Transaction = _connection.BeginTransaction())
                    {
                        // The insert runs only when this material/tool pair is absent. A pair
                        // repeated across library rows, or present in both loops, is therefore
                        // stored once, with the priority of its first occurrence.
                        ddl = @"SELECT * from " + srcTableName + " where  WPMaterial='" + EscapeSqlLiteral(row.sMaterialname_matlib) + "' AND TMCDesc='" + EscapeSqlLiteral(row.sToolName_matlib) + "'";
                        using (var DBCommand = ConnectionFactory.GetDbCommand(ref _connection, ref Transaction, connectionType, ddl))
                        {
                            using (var ObjectReader = DBCommand.ExecuteReader())
                            {
                                if (!ObjectReader.HasRows)
                                {
                                    // The insert uses the same transaction as the still-open
                                    // existence check. That transaction commits once for each
                                    // library row.
                                    ddl = "INSERT INTO " + srcTableName + " ([ID],[WPMaterial],[TMCPriority],[TMCDesc]) VALUES (" + index.ToString() + ",'" + EscapeSqlLiteral(row.sMaterialname_matlib) + "'," + tmcPriority.ToString() + ",'" + EscapeSqlLiteral(row.sToolName_matlib) + "')";
                                    using (var _execCommand = ConnectionFactory.GetDbCommand(ref _connection, ref Transaction, connectionType, ddl))
                                    {
                                        _execCommand.ExecuteNonQuery();
                                        index++;
                                    }
                                }
                            }
                        }
                        Transaction.Commit();
                    }
                }
            }
            Console.WriteLine("Completed Mill Loop Data insertion");
            // This turn pass matches the mill pass except for its gating count. Mill inserts are
            // already committed, so priorities computed here continue above them. Pairs inserted
            // by the mill pass are skipped.
            foreach (MatlibSchema row in result_Matlibschema)
            {
                if (row.opturnMapCount_matlib > 0)
                {
                    int tmcPriority = 1;
                    ddl = "SELECT [TMCPriority] FROM " + srcTableName + " WHERE WPMaterial='" + EscapeSqlLiteral(row.sMaterialname_matlib) + "' ORDER BY [TMCPriority] desc";
                    using (PriorityTransaction = _connection.BeginTransaction())
                    {
                        using (var DBCommand = ConnectionFactory.GetDbCommand(ref _connection, ref PriorityTransaction, connectionType, ddl))
                        {
                            using (var ObjectReader = DBCommand.ExecuteReader())
                            {
                                if (ObjectReader.HasRows)
                                {
                                    while (ObjectReader.Read())
                                    {
                                        tmcPriority = Convert.ToInt16(ObjectReader.GetValue(0).ToString()) + 1;
                                        break;
                                    }
                                }
                            }
                        }
                        PriorityTransaction.Commit();
                    }

                    using (Transaction = _connection.BeginTransaction())
                    {
                        ddl = @"SELECT * from " + srcTableName + " where  WPMaterial='" + EscapeSqlLiteral(row.sMaterialname_matlib) + "' AND TMCDesc='" + EscapeSqlLiteral(row.sToolName_matlib) + "'";
                        using (var DBCommand = ConnectionFactory.GetDbCommand(ref _connection, ref Transaction, connectionType, ddl))
                        {
                            using (var ObjectReader = DBCommand.ExecuteReader())
                            {
                                if (!ObjectReader.HasRows)
                                {
                                    ddl = "INSERT INTO " + srcTableName + " ([ID],[WPMaterial],[TMCPriority],[TMCDesc]) VALUES (" + index.ToString() + ",'" + EscapeSqlLiteral(row.sMaterialname_matlib) + "'," + tmcPriority.ToString() + ",'" + EscapeSqlLiteral(row.sToolName_matlib) + "')";
                                    using (var _execCommand = ConnectionFactory.GetDbCommand(ref _connection, ref Transaction, connectionType, ddl))
                                    {
                                        _execCommand.ExecuteNonQuery();
                                        index++;
                                    }
                                }
                            }
                        }
                        Transaction.Commit();
                    }
                }
            }
            Console.WriteLine("Completed Turn Loop Data insertion");
            // The backup can only be missing here if something outside this method removed it,
            // since it was created unconditionally above.
            if (IsTablePresentInDB(ref _connection, srcTableName + "_bkup"))
            {//if bkup table present

            List<string> updateTMCPriorityQuery = new List<string>();
                using (Transaction = _connection.BeginTransaction())
                {
                    // Columns are read by position. Positions 1, 2 and 3 of the backup rows are
                    // taken as material, priority and tool description, so this depends on the
                    // table's column order.
                    ddl = @"SELECT * FROM MESWPMatTMC_bkup";
                    using (var DBCommand = ConnectionFactory.GetDbCommand(ref _connection, ref Transaction, connectionType, ddl))
                    {
                        using (var ObjectReader = DBCommand.ExecuteReader())
                        {
                            if (ObjectReader.HasRows)
                            {
                                while (ObjectReader.Read())
                                {
                                    // The old priority is spliced in unquoted as a number and
                                    // overrides the one computed during the inserts. A backed-up
                                    // pair that no longer appears in the library rows matches
                                    // nothing, so its update changes no rows.
                                    ddl = "UPDATE MESWPMatTMC SET TMCPriority = " + ObjectReader.GetValue(2) + " WHERE  WPMaterial ='" + EscapeSqlLiteral(ObjectReader.GetValue(1).ToString()) + "' AND TMCDesc = '" + EscapeSqlLiteral(ObjectReader.GetValue(3).ToString()) + "'";
                                    // The updates are collected first and run in a separate
                                    // transaction after the reader is closed. No writes are issued
                                    // while the backup is still being read.
                                    updateTMCPriorityQuery.Add(ddl);
                                }
                            }
                        }
                    }
                    Transaction.Commit();
                }
                /*update TMCPriorities*/
                using (Transaction = _connection.BeginTransaction())
                {
                    // All restore updates commit together, so either every priority is written
                    // back or none is.
                    foreach (string updateDDL in updateTMCPriorityQuery)
                    {
                        ddl = updateDDL;
                        using (var DBCommand = ConnectionFactory.GetDbCommand(ref _connection, ref Transaction, connectionType, ddl))
                        {
                            DBCommand.ExecuteNonQuery();
                        }
                    }
                    Transaction.Commit();
                }
            }
            Console.WriteLine("Completed priority updation");
            /*Drop backup Table*/
            if (IsTablePresentInDB(ref _connection, srcTableName + "_bkup"))
            {
                // A failure to drop the backup is only printed. The leftover table is then removed
                // at the start of the next run.
                try
                {
                    using (Transaction = _connection.BeginTransaction())
                    {
                        /*Drop backup Table*/
                        {
                            Console.WriteLine("Deleting backup[" + srcTableName + "_bkup] table...");
                            ddl = @"DROP TABLE [" + srcTableName + "_bkup] ";
                            using (var DBCommand = ConnectionFactory.GetDbCommand(ref _connection, ref Transaction, connectionType, ddl))
                            {
                                DBCommand.ExecuteNonQuery();
                            }
                            Console.WriteLine("backup[" + srcTableName + "_bkup] table deleted");
                        }
                        Transaction.Commit();
                    }
                    Console.WriteLine("dropping priority backup table");
                }
                catch (Exception E)
                {
                    System.Console.WriteLine(E.Message);
                }
            }
            #endregion
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal; for example
        /// a'b becomes a''b. No other character is changed.
        /// </summary>
        private static string EscapeSqlLiteral(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
