/*
 * Sets the HandOfCutID column in mill tooling tables and in ThreadMillCondition by matching each
 * row's HandOfCut text against the entries in HandofcutsEnumresults. It first reads the applicable
 * tool type IDs from MchToolTypeDesc. For each hand-of-cut entry and tool type, it finds the
 * tool's tables in _MillToolingTables and runs one UPDATE per table, with the text comparison
 * written for the target database. Both lists must be filled before the call, and every statement
 * runs on the caller's connection and transaction.
 */
namespace techdb
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Windows.Forms;

    public partial class DatabaseImport
    {
        /// <summary>
        /// Each entry supplies idindex, written to HandOfCutID, and value, matched against
        /// HandOfCut; if this list is null, the first foreach throws and the outer catch logs it.
        /// </summary>
        List<HandofcutsEnum> HandofcutsEnumresults;  //contains all results
        /// <summary>
        /// Links tool IDs (_ToolID) to table names (_ToolingTable); one tool ID may map to several
        /// tables.
        /// </summary>
        List<MillToolingTables> _MillToolingTables;

        public void UpdateMillHandofcut(ref object  _targetConnection, ref object  _targetTransaction)
        {
            try
            {

                string Query = string.Empty;
        

                // The connection kind picks how commands are built, while the database type picks
                // the SQL dialect used below.
                ConnectionType _targetconnectiontype = (Utils.IsSQLiteDatabase(ref _targetConnection)) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;
                DatabaseType targetDatabaseType = Utils.GetDatabaseType(((dynamic)_targetConnection).ConnectionString);

                List<int> applicableToolTypes = new List<int>();
                Query = "SELECT* FROM MchToolTypeDesc WHERE(MillApplicableTool not in (0)) AND ID NOT IN(22,23)";

                using (var readerCommand = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, _targetconnectiontype, Query))
                {
                    using (var toolTypeReader = readerCommand.ExecuteReader())
                    {
                        if (toolTypeReader.HasRows)
                        {
                            while (toolTypeReader.Read())
                            {
                                // The first selected column is taken as the tool type ID, so
                                // column order matters; a value outside the Int16 range throws and
                                // ends the whole method through the outer catch.
                                applicableToolTypes.Add(Convert.ToInt16(toolTypeReader.GetValue(0)));
                            }
                        }
                    }
                }

                // The number of statements is entries × tables: 3 entries and 2 tool types with 2
                // tables each give 12 UPDATEs.
                foreach (HandofcutsEnum handOfCut in HandofcutsEnumresults)
                {
                    foreach (int toolType in applicableToolTypes)
                    {
                        // Every item kept shares the same _ToolID, and OrderBy is stable, so
                        // tables stay in list order.
                        List<MillToolingTables> toolingTables = _MillToolingTables.Where(g => g._ToolID == toolType).OrderBy(g => g._ToolID).ToList();
                        // Multiple ToolID linked with multiple TableID
                        for (int i=0; i< toolingTables.Count; i++)
                        {
                            string strTableName = toolingTables[i]._ToolingTable;

                            // A failure on one table is logged here and the loops go on with the
                            // next table.
                            try
                            {
                                if (targetDatabaseType == DatabaseType.SQLServer)
                                {

                                   
                                        // The N prefix makes a Unicode literal, and case
                                        // sensitivity follows the column's collation; quotes are
                                        // doubled, so Right's becomes 'Right''s'.
                                        Query = "UPDATE " + strTableName + " SET HandOfCutID  = " + handOfCut.idindex + " where  HandOfCut=N'" + handOfCut.value.Replace("'", "''") + "'";


                                  
                                }
                                else if (targetDatabaseType == DatabaseType.SQLite)
                                {
                                    // Upper on both sides makes the match case-insensitive, so
                                    // right matches RIGHT.
                                    Query = "Update " + strTableName + " SET HandOfCutID  = " + handOfCut.idindex + " where  Upper(HandOfCut)=Upper('" + handOfCut.value.Replace("'", "''") + "')";
                                }
                                else
                                {
                                    // Access, and any database that is neither SQL Server nor SQLite,
                                    // falls into this UCASE form; SQLite has no UCASE.
                                    Query = "Update " + strTableName + " SET HandOfCutID  = " + handOfCut.idindex + " where  UCASE(HandOfCut)=UCASE('" + handOfCut.value.Replace("'", "''") + "')";
                                }

                                using (var dbCommand = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, _targetconnectiontype, Query))
                                {
                                    dbCommand.ExecuteNonQuery();
                                }
                               
                            }
                            catch (Exception ex)
                            {
                                // Query still holds the statement that failed, so the log shows
                                // the exact SQL.
                                AddLogs("Error : " + Query + " @ " + ex.Message);
                            }
                        }
                    }


                }

                // This pass does not depend on tool types, so ThreadMillCondition is updated even
                // when no applicable tool types were found.
                foreach (HandofcutsEnum handOfCut in HandofcutsEnumresults)
                {
                    string strTableName = "ThreadMillCondition";
                    string ThreadQuery = string.Empty;
                    try
                    {
                        if (targetDatabaseType == DatabaseType.SQLServer)
                        {
                            ThreadQuery = "UPDATE " + strTableName + " SET HandOfCutID  = " + handOfCut.idindex + " where  HandOfCut=N'" + handOfCut.value.Replace("'", "''") + "'";
                        }
                        else if (targetDatabaseType == DatabaseType.SQLite)
                        {
                            ThreadQuery = "Update " + strTableName + " SET HandOfCutID  = " + handOfCut.idindex + " where  Upper(HandOfCut)=Upper('" + handOfCut.value.Replace("'", "''") + "')";
                        }
                        else
                        {
                            ThreadQuery = "Update " + strTableName + " SET HandOfCutID  = " + handOfCut.idindex + " where  UCASE(HandOfCut)=UCASE('" + handOfCut.value.Replace("'", "''") + "')";
                        }

                        using (var dbCommand = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, _targetconnectiontype, ThreadQuery))
                        {
                            dbCommand.ExecuteNonQuery();
                        }

                    }
                    catch (Exception ex)
                    {
                        AddLogs("Error : " + ThreadQuery + " @ " + ex.Message);
                    }
                }
				
            }
            catch (Exception ex)
            {
                // Nothing is rethrown or rolled back here, so the caller sees no exception and
                // must check the logs.
                AddLogs(ex.Message);
            }
        }

    }
}
