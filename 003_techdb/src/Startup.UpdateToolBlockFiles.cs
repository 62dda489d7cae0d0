/*
 * Updates a tool database after a release change. It first rewrites stored tool block file paths
 * in two tables, so that paths naming either of two older release folders point at the newer one.
 * Each table gets its own committed transaction. It then scans the machine folder tree for block
 * description files and copies the TurnToolBlock table to a backup table. Finally it hands the
 * scanned file list to the refresh routine. A Status reports the outcome of the scan, backup and
 * refresh.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace techdb
{
    public partial class Startup
    {
        /// <summary>
        /// The lambda returns a Status, so the task handed back is a Task&lt;Status&gt; typed as
        /// Task; callers must cast to read the result.
        /// </summary>
        public Task UpdateToolBlockFileDataAsync(dynamic args)
        {
            return Task.Run(() =>
            {
                string connstring = GetConnectionString();
                ConnectionFactory connectionFactory = new ConnectionFactory();
                dynamic _connection = null;
                dynamic _transaction = null;
                dynamic mConnection = null;
                Utils.GetDatabaseType(connstring);

                // This connection is used only to test whether the database is SQLite, which
                // decides how commands are built for both path updates.
                mConnection = connectionFactory.GetConnection(connstring);
                ConnectionType connectionType = Utils.IsSQLiteDatabase(ref mConnection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;
                
                using (mConnection = connectionFactory.GetConnection(connstring))
                {
                    mConnection.Open();
                    using (_transaction = mConnection.BeginTransaction())
                    {
                        // The inner replace runs first and the outer one then rewrites the other
                        // older folder name, so a path holding either name ends up pointing at the
                        // newer folder.
                        string updatequery = "update MTToolCrib  set ToolBlock_FilePath = replace (replace(ToolBlock_FilePath,'CAMWorks2024x64','CAMWorks2026x64'),'CAMWorks2025x64','CAMWorks2026x64')";
						Console.WriteLine(updatequery);
                        var command = ConnectionFactory.GetDbCommand(ref mConnection, ref _transaction, connectionType, updatequery);

                        using (command)
                        {
                            command.ExecuteNonQuery();
                        }
                        // Committing here keeps the first table's path changes even if the second
                        // update fails.
                        _transaction.Commit();
                    }

                    // Exceptions from either path update are outside the try below, so they fault
                    // the task instead of producing a FAILED status.
                    using (_transaction = mConnection.BeginTransaction())
                    {
                        string updatequery = "update TurnToolTurretTools  set ToolBlock_FilePath = replace (replace(ToolBlock_FilePath,'CAMWorks2024x64','CAMWorks2026x64'),'CAMWorks2025x64','CAMWorks2026x64')";
						Console.WriteLine(updatequery);
                        var command = ConnectionFactory.GetDbCommand(ref mConnection, ref _transaction, connectionType, updatequery);

                        using (command)
                        {
                            command.ExecuteNonQuery();
                        }
                        _transaction.Commit();
                    }

                }

                // Only the scan, the backup and the refresh below are reported through the
                // returned Status.
                try
                {
                    List<tbdinffileSchema> result_tbdinffileSchema = GetToolBlockFiles();
                    Console.WriteLine("created result_tbdinffileSchema");
                    using (_connection = connectionFactory.GetConnection(connstring))
                    {
                        _connection.Open();
                        // The type is tested again on the connection that will actually run the
                        // backup and refresh.
                        connectionType = Utils.IsSQLiteDatabase(ref _connection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;

                        using (_transaction = _connection.BeginTransaction())
                        {
                            RefreshToolBlockFileTable(connectionType, ref _connection, ref _transaction);
                            // The backup is committed before the refresh runs, so the copy is kept
                            // even if the refresh throws.
                            _transaction.Commit();
                        }
                        // The refresh gets the connection and the scanned file list but no
                        // transaction.
                        RefreshAllToolBlockFile_new(connectionType, ref _connection, result_tbdinffileSchema);

                        Console.WriteLine("completed Tool Block file updation");

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error (UpdateToolBlockAsync): " + ex.Message);
                    return new Status(StatusCode.FAILED, ex.Message);
                }

                return new Status(StatusCode.SUCCESS, "sUpdated");

            });
        }

        /// <summary>
        /// Collects every block description file under the machine folder, recursively, as rows
        /// numbered from 1 in the order the file system returns them.
        /// </summary>
        private List<tbdinffileSchema> GetToolBlockFiles() 
            {
                List<tbdinffileSchema> result = new List<tbdinffileSchema>();
                string path = getVirtualMachinePath();

                if (path.EndsWith("\\"))
                {
                    // GetDirectoryName drops a trailing separator, so "C:\vm\" becomes "C:\vm"
                    // before the search.
                    path = Path.GetDirectoryName(path);
                }
                int i;
                string blockpath;
                string blockname = "";
                string fileExtension;

                string[] files = Directory.GetFiles(path, "*.tbdinf", SearchOption.AllDirectories);

                for (var index = 0; index < files.Length; index++)
                {
                    i = index + 1;
                    blockpath = files[index].Trim();
                    if (blockpath.Contains(".tbdinf"))
                    {
                        // The start is just past the last backslash, and the count is everything
                        // after it. For "C:\a\b.tbdinf" (length 13, last backslash at 4) the
                        // substring starts at 5 and takes 8 characters, giving "b.tbdinf", which
                        // becomes "b" once the extension is removed.
                        blockname = (blockpath.Substring((blockpath.LastIndexOf('\\') + 1), ((blockpath.Length - 1) - blockpath.LastIndexOf('\\'))
                         ).Replace(".tbdinf", "")).Trim();
                    }
                    else if (blockpath.Contains(".TBDINF"))
                    {
                        blockname = (blockpath.Substring((blockpath.LastIndexOf('\\') + 1), ((blockpath.Length - 1) - blockpath.LastIndexOf('\\'))
                        ).Replace(".TBDINF", "")).Trim();
                    }
                    else
                    {
                        // The extension in any other letter case, which the file search matches too.
                        blockname = Path.GetFileNameWithoutExtension(blockpath.Substring(blockpath.LastIndexOf('\\') + 1)).Trim();
                    }

                    // Every row gets the same upper-case extension, whatever case the file name
                    // uses.
                    fileExtension = "TBDINF";
                    result.Add(new tbdinffileSchema(i, blockpath, blockname, fileExtension));
                }
                return result;
            }

        /// <summary>
        /// Keeps one backup copy of the TurnToolBlock table. Any earlier backup is dropped, and the
        /// current contents are then copied into a fresh TurnToolBlock_bkup table.
        /// </summary>
        private void RefreshToolBlockFileTable(ConnectionType connectionType, ref object _connection, ref object _transaction)
        {
            string ToolBlockTableName = "TurnToolBlock";
            string selectquery = string.Empty;

            var command = ConnectionFactory.GetDbCommand(ref _connection, ref _transaction, connectionType);

                using (command)
                {
                    command.Connection = (dynamic)_connection;
                    // Dropping first is needed because both copy statements create the backup
                    // table and would fail if it already existed.
                    if (IsTablePresentInDB(ref _connection, ToolBlockTableName + "_bkup"))
                    {
                        Console.WriteLine("Deleting ToolBlockFileTableName_bkup table...");
                        selectquery = "DROP TABLE [" + ToolBlockTableName + "_bkup] " + "";
                        command.CommandText = selectquery;
                        command.ExecuteNonQuery();
                        Console.WriteLine("ToolBlockFileTableName_bkup table deleted");
                    }
                    Console.WriteLine("Creating ToolBlockFileTableName_bkup table...");
                    // SQLite copies a table with CREATE TABLE ... AS SELECT. The OLE DB path uses
                    // SELECT ... INTO, which creates the target table from the query.
                    if (ConnectionType.SQLiteType == connectionType)
                    {
                        selectquery = "CREATE TABLE " + ToolBlockTableName + "_bkup" + " as SELECT * FROM " + ToolBlockTableName + "";
                    }
                    else
                    {
                        selectquery = "SELECT " + ToolBlockTableName + ".* INTO " + ToolBlockTableName + "_bkup" + " FROM " + ToolBlockTableName + "";
                    }
                    command.Connection = (dynamic)_connection;
                    command.CommandText = selectquery;
                    command.ExecuteNonQuery();
                    Console.WriteLine("ToolBlockFileTableName_bkup table created");
                }
                               
        }
    }
}
