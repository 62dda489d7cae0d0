/*
 * Rebuilds the TurnToolBlock table from a list of tool block file records, then sets the tool
 * block ids in two other tables by matching file paths. The refresh method deletes every row,
 * inserts one row per record that has a file path, and then runs two update statements. Those
 * updates are built by the helper in the SQL form that fits the detected database type. Each step
 * runs and commits in its own transaction on the shared connection, so if a later step fails, the
 * earlier steps stay committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using System.Data.SqlClient;


using System.Data.SQLite;
using System.Windows.Forms;

namespace techdb
{
    /// <summary>
    /// Parameter Related for startup of this API 
    /// </summary>
    public partial class Startup
    {


        /// <summary>
        /// Expects _connection to be open already. IDs start at 1 and count only inserted rows, so
        /// three records where the second has an empty path get IDs 1 and 2.
        /// </summary>
        private void RefreshAllToolBlockFile_new(ConnectionType connectionType, ref dynamic _connection, List<tbdinffileSchema> result_tbdinffileSchema)
        {

            Console.WriteLine("Adding materials to the table ToolBlockFileTableName_bkup");

            string sql;

            sql = string.Empty; dynamic transaction = null;
            int cntfiles = 1;
            // The delete is committed before any insert, so if an insert fails, the table is left
            // empty or only partly filled.
            using (transaction = _connection.BeginTransaction())
            {
                sql = "Delete from TurnToolBlock";

                var command = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType, sql);

                using (command)
                {
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }


            foreach (tbdinffileSchema item in result_tbdinffileSchema)
            {
                // Records with an empty path are skipped and use up no ID.
                if (item.filepath.Length > 0)
                {


                    using (transaction = _connection.BeginTransaction())
                    {
                        // The ID goes into the SQL text straight from the counter, while the path
                        // and name are bound as parameters and Comment is stored as an empty
                        // string.
                        sql = "INSERT INTO TurnToolBlock ([ID],[ToolBlock_FilePath],[ToolBlock_FileName],[Comment]) VALUES " +
                            "(" + cntfiles.ToString() + ",@filepath,@filename,'')";


                        var command = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType, sql);

                        using (command)
                        {
                            var filePathParameter = command.CreateParameter();
                            filePathParameter.ParameterName = "@filepath";
                            filePathParameter.Value = item.filepath;
                            command.Parameters.Add(filePathParameter);

                            var fileNameParameter = command.CreateParameter();
                            fileNameParameter.ParameterName = "@filename";
                            fileNameParameter.Value = item.filename;
                            command.Parameters.Add(fileNameParameter);

                            if (cntfiles == 95 || cntfiles == 96 || cntfiles == 97 || cntfiles == 98)
                            {
                                Console.WriteLine(sql);
                            }
                            command.ExecuteNonQuery();
                            // The counter moves on only after ExecuteNonQuery returns, so IDs stay
                            // consecutive.
                            cntfiles = cntfiles + 1;
                        }
                        transaction.Commit();
                    }





                }
            }


            DatabaseType databaseType;

            // The SQL form is chosen from the connection string, not from connectionType.
            databaseType = Utils.GetDatabaseType(GetConnectionString());
            // Sets TurnToolTurretTools.toolblockid to the ID of the TurnToolBlock row whose
            // ToolBlock_FilePath equals the tool's own path.
            using (transaction = _connection.BeginTransaction())
            {
                // Update the turning files
                var query = updatetableusingjoinquery(databaseType, "turntoolblock", "TurnToolTurretTools", "ID", "toolblockid", "ToolBlock_FilePath", "ToolBlock_FilePath");
                Console.WriteLine(query);
                var command = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType, query);

                using (command)
                {
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }






            // Same mapping for MTToolCrib rows.
            using (transaction = _connection.BeginTransaction())
            {
                var query = updatetableusingjoinquery(databaseType, "turntoolblock", "MTToolCrib", "ID", "toolblockid", "ToolBlock_FilePath", "ToolBlock_FilePath");
                Console.WriteLine(query);
                var command = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType, query);

                using (command)
                {
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }



        }


        //Update a table using Another Table in the Database depending on database type, 
        //sqllite does not have update join support...
        private string updatetableusingjoinquery(DatabaseType databaseType, string sourcetable, string targettable, string sourcefield, string targetfield,
            string sourcemapfield , string targetmapfield)
        {

            // If the type matches none of the three branches, an empty string is returned.
            string query = "";

            Console.WriteLine(databaseType);
            if (databaseType == DatabaseType.SQLServer)
            {
                // Table and column names are joined straight into the text, so only fixed
                // identifiers belong here. For the turret call this gives "update a set
                // toolblockid = b.ID from TurnToolTurretTools a inner join turntoolblock b on
                // a.ToolBlock_FilePath = b.ToolBlock_FilePath"; target rows with no match are left
                // unchanged.
                query = " update a set " + targetfield + " = b." + sourcefield + " from " + targettable + " a "
                    + "inner join " + sourcetable + " b on a." + targetmapfield + " =  b." + sourcemapfield;

            }
            else if (databaseType == DatabaseType.SQLite)
            {
                // This correlated subquery updates every target row, and a row whose path has no
                // match gets NULL, unlike the join forms. If several source rows match, one of
                // them is used.
                query = "update " + targettable + " set " + targetfield + " = (select  " + sourcefield + " from  " + sourcetable
                    + " where " + sourcetable + "." + sourcemapfield + " = " + targettable + "." + targetmapfield + ")";
            }
            else if (databaseType == DatabaseType.MSAccess)
            {
                // In Access syntax the join comes before SET.
                query = "UPDATE " + targettable + "  A INNER JOIN " + sourcetable +
      " B ON A." + targetmapfield + " = B." + sourcemapfield + " SET A." + targetfield + " = B." + sourcefield;
            }


            return query;

        }



    }
}
