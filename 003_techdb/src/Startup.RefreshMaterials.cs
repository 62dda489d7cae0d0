/*
 * Rebuilds the MESMaterials table from the list that GetMaterialList returns, while keeping each
 * material's Default and StockGroupId values from the table's old contents. The table is first
 * copied into MESMaterials_bkup and then emptied. Each listed material is then looked up in the
 * backup by its description, and a new row is inserted with a sequential ID. The backup table is
 * dropped at the end. Every command comes from ConnectionFactory.GetDbCommand, using the caller's
 * connection and transaction references.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace techdb
{
    public partial class Startup
    {
        private void RefreshMaterialsTable(ConnectionType connectionType, ref dynamic _connection, ref dynamic _transaction)
        {
            // backup materials data and delete data from table
            var tableName = $"MESMaterials";
            string query = string.Empty;
            using (dynamic command = ConnectionFactory.GetDbCommand(ref _connection,ref _transaction, connectionType))
            {
                command.Connection = _connection;
                //Backup table
                if (IsTablePresentInDB(ref _connection, tableName + "_bkup"))
                {
                    // A backup left over from an earlier run is dropped first, because both create
                    // statements below fail if the target table already exists.
                    Console.WriteLine($"Deleting {tableName}_bkup table...");
                    query = $"DROP TABLE [{tableName}_bkup] ";
                    command.CommandText = query;
                    command.ExecuteNonQuery();
                    Console.WriteLine($"{tableName}_bkup table deleted");
                }

                Console.WriteLine($"Creating {tableName}_bkup table...");
                // SQLite has no SELECT ... INTO, so it uses CREATE TABLE ... AS SELECT. Other
                // connection types use SELECT INTO, which creates the backup table itself.
                query = (connectionType == ConnectionType.SQLiteType)
                    ? $"CREATE TABLE {tableName}_bkup as SELECT * FROM {tableName}"
                    : $"SELECT {tableName}.*INTO {tableName}_bkup FROM {tableName}";

                command.Connection = _connection;
                command.CommandText = query;
                command.ExecuteNonQuery();
                Console.WriteLine($"{tableName}_bkup table created");
                // Delete data from mes materials
                Console.WriteLine($"Deleting {tableName} table records...");
                // Rows are deleted only after the backup exists, because the loop below reads the
                // old Default and StockGroupId values from the backup.
                query = $"DELETE FROM [{tableName}] ";
                command.CommandText = query;
                command.ExecuteNonQuery();
                Console.WriteLine($"{tableName} table records deleted");
                // insert default materials
                Console.WriteLine("Adding materials to the table");
                var isMatlib64Bit = false;
                var matlibObject = GetMatlibObject(ref isMatlib64Bit);
                List<string> matList = GetMaterialList(ref matlibObject);
                    int materialId = 0;
                string materialNamefromTable = string.Empty;
                    for (int i = 0; i < matList.Count; i++)
                    {
                        // These are the values used when a material has no row in the backup: not
                        // default, and stock group 2.
                        int isDefault = 0;
                        int stockGroupId = 2;
                    // IDs are assigned as 1..n in list order, so the old IDs are not kept; for
                    // example, the third material in the list gets ID 3.
                    materialId = i + 1;
                        materialNamefromTable = matList[i];
                        // Single quotes are doubled because the name is spliced into SQL text, so
                        // a'b becomes a''b. A null name becomes an empty string.
                        string sqlMaterialName = (materialNamefromTable ?? string.Empty).Replace("'", "''");
                        query = $"SELECT [Default], [StockGroupId] FROM {tableName}_bkup WHERE [Desc]='{sqlMaterialName}'";

                        using (dynamic serachCommand = ConnectionFactory.GetDbCommand(ref _connection, ref _transaction, connectionType))
                        {
                            serachCommand.Connection = _connection;
                            serachCommand.CommandText = query;
                            using (dynamic serachDataAdap = serachCommand.ExecuteReader())
                            {
                                if (serachDataAdap.HasRows)
                                {
                                    // If several backup rows share the same description, the
                                    // values from the last row read are the ones kept.
                                    while (serachDataAdap.Read())
                                    {
                                        if (serachDataAdap.GetValue(0).ToString() != "")
                                        {
                                            // Default may come back as boolean text or as a
                                            // number. "True" gives 1 and "False" gives 0. Any
                                            // other value goes through Convert.ToInt16, so 1 stays
                                            // 1. An empty value leaves isDefault at 0.
                                            isDefault = ((serachDataAdap.GetValue(0).ToString().ToLower().Contains("true")) || (serachDataAdap.GetValue(0).ToString().ToLower().Contains("false"))) ? ((serachDataAdap.GetValue(0).ToString().ToLower() == "true") ? 1 : 0) : Convert.ToInt16(serachDataAdap.GetValue(0));
                                        }
                                        if (serachDataAdap.GetValue(1).ToString() != "")
                                        {
                                            // A non-empty StockGroupId is converted to a number,
                                            // and an empty one falls back to 2.
                                            stockGroupId = Convert.ToInt16(serachDataAdap.GetValue(1));
                                        }
                                        else
                                        {
                                            stockGroupId = 2;
                                        }
                                    }
                                }
                            }
                        }

                        query = $"INSERT INTO [MESMaterials] ([ID],[Desc],[Default],[StockGroupId]) VALUES ({materialId.ToString()},'{sqlMaterialName}',{isDefault.ToString()},{stockGroupId.ToString()})";
                        // This overload takes the query directly, so CommandText is not set
                        // separately here.
                        using (dynamic insertCommand = ConnectionFactory.GetDbCommand(ref _connection, ref _transaction, connectionType, query))
                        {
                            insertCommand.ExecuteNonQuery();
                        }
                    }
            }
            // Remove backup table
            if (IsTablePresentInDB(ref _connection, "MESMaterials_bkup"))
            {
                // This point is reached only after every insert has run. If an insert throws, the
                // backup table is left in place.
                Console.WriteLine("Deleting backup[MESMaterials_bkup] table...");
                query = $"DROP TABLE [{tableName}_bkup] ";
                using (dynamic bkcommand = ConnectionFactory.GetDbCommand(ref _connection, ref _transaction, connectionType, query))
                {
                    bkcommand.ExecuteNonQuery();
                }
                Console.WriteLine("backup[MESMaterials_bkup] table deleted");
            }
        }
    }
}
