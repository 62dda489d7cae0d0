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
        public async Task<object> GetTableSchema(dynamic args)
        {                 
            List<MatlibSchema> result_Matlibschema = new List<MatlibSchema>();

                       
            string cleanerStatus = string.Empty, opcode_Status = string.Empty, matlibStatus = string.Empty, materialStatus = string.Empty;
            string RTPdstorage_Status = string.Empty, RTPweldprog_Status = string.Empty, RTPmarkprog_Status = string.Empty, toolsStatus = string.Empty;
            string toolgroupStatus = string.Empty, tools_matlibStatus = string.Empty, opMap_matlibStatus = string.Empty, opBMap_matlibStatus = string.Empty, matlib_newStatus = string.Empty;
            string materialcntrlStatus = string.Empty, material_InitialClothypeStatus = string.Empty, materialclothypeStatus = string.Empty, opBTMCMap_matlibStatus = string.Empty;
            string opMap_TMCStatus = string.Empty, operationlibStatus = string.Empty, TMCmatlibStatus = string.Empty,opTMC_52166Status=string.Empty;

            try
            {
                SQLiteManager.SetFullDatabasePath(args.dbFilePath.ToString());
                
                // Applies the schema changes before the temp copies are pulled in. The
                // UpdateDataFromTemp calls below rely on those tables being in place.
                await SQLiteManager.SQLiteDBChanges_matlib();
                                
                // Each call returns a status string that is passed through unchanged into the JSON
                // result. If an exception is thrown anywhere in the outer try, every later status
                // stays empty, but the message still reads "Success".
                toolsStatus = await (SQLiteManager.UpdateDataFromTemp("tools")).ConfigureAwait(false);
                toolgroupStatus = await (SQLiteManager.UpdateDataFromTemp("toolgroup")).ConfigureAwait(false);
                tools_matlibStatus = await (SQLiteManager.UpdateDataFromTemp("tools_matlib")).ConfigureAwait(false);
                opMap_matlibStatus = await (SQLiteManager.UpdateDataFromTemp("opMap_matlib")).ConfigureAwait(false);
                opBMap_matlibStatus = await (SQLiteManager.UpdateDataFromTemp("opBMap_matlib")).ConfigureAwait(false);
                matlib_newStatus = await (SQLiteManager.UpdateDataFromTemp("matlib_new")).ConfigureAwait(false);
                materialcntrlStatus = await (SQLiteManager.UpdateDataFromTemp("materialcntrl")).ConfigureAwait(false);
                material_InitialClothypeStatus = await (SQLiteManager.UpdateDataFromTemp("material_InitialClothype")).ConfigureAwait(false);
                materialclothypeStatus = await (SQLiteManager.UpdateDataFromTemp("materialclothype")).ConfigureAwait(false);
                opBTMCMap_matlibStatus = await (SQLiteManager.UpdateDataFromTemp("opBTMCMap_matlib")).ConfigureAwait(false);
                opMap_TMCStatus = await (SQLiteManager.UpdateDataFromTemp("opMap_TMC")).ConfigureAwait(false);
                operationlibStatus = await (SQLiteManager.UpdateDataFromTemp("operationlib")).ConfigureAwait(false);
                TMCmatlibStatus = await (SQLiteManager.UpdateDataFromTemp("TMCmatlib")).ConfigureAwait(false);
                opTMC_52166Status = await (SQLiteManager.UpdateDataFromTemp("opTMC_52166")).ConfigureAwait(false);

                await SQLiteManager.ExecuteScalar();

                string SQLScriptPath = Path.GetDirectoryName(args.dbFilePath.ToString());
                string DLLpath = Path.Combine(SQLScriptPath, Properties.Resources.DataBaseDLL);

                bool dll_status = false;
                if (File.Exists(DLLpath))
                {
                    // dll_status is set by DLLChecks through the ref parameter. The import only
                    // runs when that check passes.
                    DLLChecks(DLLpath, ref dll_status);
                    if (dll_status == true)
                    {
                        string[] str_DllColumns = { "Key", "Value" };
                        // The library's Key and Value columns are read and mapped onto the key1
                        // and value2 columns of tools.
                        string[] str_Sourcecolumns = { "key1", "value2" };
                        string[] str_TargetColumns = str_Sourcecolumns;
                        List<KeyValuePair<string, string>> KeyValuePairList = new List<KeyValuePair<string, string>>();
                        KeyValuePairList.Add(new KeyValuePair<string, string>("key1", "KeySubstitution"));
                        KeyValuePairList.Add(new KeyValuePair<string, string>("value2", "ValueSubstitution"));
                        ArrayList arrayList_DLL = new ArrayList();
                        GetTMCkeyvalues(DLLpath, str_DllColumns, str_Sourcecolumns, ref arrayList_DLL);
                        // Old rows for operations 31 and 103 are removed only when the library
                        // returned data. This way a library with no rows does not wipe the
                        // existing entries.
                        if (arrayList_DLL.Count > 0)
                        {
                            // The deletes must finish before the insert below. Otherwise the rows
                            // that were just imported would be removed with the old ones.
                            SQLiteManager.DeleteLines("tools", "key3 = 'MESOPER31'");//to delete MESOPER31 lines, previously populated during Tooldata table creation
                            SQLiteManager.DeleteLines("matlib_new", "opType_matlib in(31,103)");
                            SQLiteManager.DeleteLines("opMap_matlib", "MESOperID in(31,103)");
                            SQLiteManager.DeleteLines("opMap_TMC", "MESOperID in(31,103)");
                            SQLiteManager.DeleteLines("operationlib", "MESOperID in(31,103)");

                            Task update_task_DLL = SQLiteManager.SQLiteDBUpdateAsync(arrayList_DLL, str_TargetColumns, "tools");
                            await update_task_DLL;
                            // Runs after the import, so the key3 field of the imported rows gets
                            // the edit prompt.
                            SQLiteManager.UpdateEditField("tools", new List<string> { "key3" }, "Enter the MES Oper Number");
                        }
                    }
                }
                                
                // All lookup tables share one DataSet. Each view is loaded into ds and then copied
                // into a SQLite table of the same name.
                DataSet ds = new DataSet();
                        string dtEmptyCleanerr = "DelDryIceCL";

                DataTable dt = new DataTable();
                        string dtODest1 = "RTPdest";

                DataTable dtX = new DataTable();
                        string dtOpDest2 = "RTPMESOpdest";

                DataTable dtEmptyMet = new DataTable();
                        string dtOpMet = "RTPmetal";

                DataTable dtEmptyC = new DataTable();
                        string dtOpDepoC = "RTPdepocycl";

                DataTable dtEmptyRtpLaprm = new DataTable();
                        string RTPdstorage = "RTPdstorage";

                DataTable dtEmptyRtpWeldd = new DataTable();
                        string RTPweldprog = "RTPweldprog";

                        string dtcloTyp = "clothype";

                DataTable dtEmptyMarkprog = new DataTable();
                        string RTPmarkprog = "RTPmarkprog";

                        string indexp = "indexp";

                        string indexp_and_refs = "indexp_and_refs";

                // DomainRestrictionsCreation reads from ds. It therefore has to follow the load
                // and create steps for the same table.
                await SQLiteManager.GetSQLiteViewAsync(ds, dtOpMet, AppDao.GetTableQueryStr(dtOpMet));
                await SQLiteManager.CreateSQLiteTableWithDataSetAsync(dtOpMet, "RTPmetal", ds);
                SQLiteManager.DomainRestrictionsCreation("RTPmetal", "Colmetal", ds);

                await SQLiteManager.GetSQLiteViewAsync(ds, dtEmptyCleanerr, AppDao.GetTableQueryStr(dtEmptyCleanerr));
                await SQLiteManager.CreateSQLiteTableWithDataSetAsync(dtEmptyCleanerr, "DelDryIceCL", ds);
                SQLiteManager.DomainRestrictionsCreation("DelDryIceCL", "CL_type", ds);

                await SQLiteManager.GetSQLiteViewAsync(ds, dtODest1, AppDao.GetTableQueryStr(dtODest1));
                await SQLiteManager.CreateSQLiteTableWithDataSetAsync(dtODest1, "RTPdest", ds);
                SQLiteManager.DomainRestrictionsCreation("RTPdest", "ColLaModel", ds);

                await SQLiteManager.GetSQLiteViewAsync(ds, dtOpDest2, AppDao.GetTableQueryStr(dtOpDest2));
                await SQLiteManager.CreateSQLiteTableWithDataSetAsync(dtOpDest2, "RTPMESOpdest", ds);
            // The extra true argument sets this call apart from the other ColLaModel restrictions.
            SQLiteManager.DomainRestrictionsCreation("RTPMESOpdest", "ColLaModel", ds,true);

                await SQLiteManager.GetSQLiteViewAsync(ds, dtOpDepoC, AppDao.GetTableQueryStr(dtOpDepoC));
                await SQLiteManager.CreateSQLiteTableWithDataSetAsync(dtOpDepoC, "RTPdepocycl", ds);

                await SQLiteManager.GetSQLiteViewAsync(ds, RTPdstorage, AppDao.GetTableQueryStr(RTPdstorage));
                await SQLiteManager.CreateSQLiteTableWithDataSetAsync(RTPdstorage, "RTPdstorage", ds);

                await SQLiteManager.GetSQLiteViewAsync(ds, RTPweldprog, AppDao.GetTableQueryStr(RTPweldprog));
                await SQLiteManager.CreateSQLiteTableWithDataSetAsync(RTPweldprog, "RTPweldprog", ds);
                SQLiteManager.DomainRestrictionsCreation("RTPweldprog", "ColLaModel", ds);

                await SQLiteManager.GetSQLiteViewAsync(ds, dtcloTyp, AppDao.GetTableQueryStr(dtcloTyp));
                await SQLiteManager.CreateSQLiteTableWithDataSetAsync(dtcloTyp, "clothype", ds);

                await SQLiteManager.GetSQLiteViewAsync(ds, RTPmarkprog, AppDao.GetTableQueryStr(RTPmarkprog));
                await SQLiteManager.CreateSQLiteTableWithDataSetAsync(RTPmarkprog, "RTPmarkprog", ds);
                SQLiteManager.DomainRestrictionsCreation("RTPmarkprog", "ColLaModel", ds);

                await SQLiteManager.GetSQLiteViewAsync(ds, indexp, AppDao.GetTableQueryStr(indexp));
                await SQLiteManager.CreateSQLiteTableWithDataSetAsync(indexp, "indexp", ds);

                await SQLiteManager.GetSQLiteViewAsync(ds, indexp_and_refs, AppDao.GetTableQueryStr(indexp_and_refs));
                await SQLiteManager.CreateSQLiteTableWithDataSetAsync(indexp_and_refs, "indexp_and_refs", ds);

                // These status reads come after all the tables are created. The empty DataTables
                // passed here are separate from ds.
                cleanerStatus = await (SQLiteDao.GetTablebyListAsync(dtEmptyCleanerr,AppDao.GetTableQueryStr(dtEmptyCleanerr))).ConfigureAwait(false);               
                opcode_Status = await (SQLiteDao.GetTablebyListAsync(dt, AppDao.GetTableQueryStr(dtODest1))).ConfigureAwait(false);    
                matlibStatus= await (SQLiteDao.GetTablebyListAsync(dtX, AppDao.GetTableQueryStr(dtOpDest2), isMatlibStatus:true)).ConfigureAwait(false);    
                materialStatus = await (SQLiteDao.GetTablebyListAsync(dtEmptyMet, AppDao.GetTableQueryStr(dtOpMet))).ConfigureAwait(false);   
                RTPdstorage_Status = await (SQLiteDao.GetTablebyListAsync(dtEmptyRtpLaprm, AppDao.GetTableQueryStr(RTPdstorage))).ConfigureAwait(false);    
                RTPweldprog_Status = await (SQLiteDao.GetTablebyListAsync(dtEmptyRtpWeldd, AppDao.GetTableQueryStr(RTPweldprog))).ConfigureAwait(false);    
                RTPmarkprog_Status = await (SQLiteDao.GetTablebyListAsync(dtEmptyMarkprog, AppDao.GetTableQueryStr(RTPmarkprog))).ConfigureAwait(false);   
                
                QueryBuilder.MatlibKeyValues(ref _connection, "select * from matlib_keyvalues where Key ='BuildNumber'", out string bNumber);
                // The build number is read from matlib_keyvalues and the first run of digits in it
                // picks the query. From 1101 to 1472 the column compared with TMC and TurnTMC is
                // "application". From 1473 on it is TMCGroup. At 1100 or below neither branch runs
                // and result_Matlibschema stays empty, so RefreshAllTMCTable inserts nothing.
                if ((int.Parse(Regex.Match(bNumber, @"\d+(\.\d+)?").Value)) < 1473 && (int.Parse(Regex.Match(bNumber, @"\d+(\.\d+)?").Value)) > 1100)
                { result_Matlibschema = QueryBuilder.SQLite_Dataset_Qry(ref _connection, "SELECT DISTINCT matlib_new.opType_matlib,operationlib.operationDesc_matlib ,COUNT(case WHEN TMC=application THEN 1 END) opMapCount_matlib ,COUNT(case WHEN TurnTMC=application THEN 1 END) opturnMapCount_matlib FROM matlib_new  LEFT JOIN operationlib ON operationlib.operationValue_matlib = matlib_new.opType_matlib group by matlib_new.opType_matlib,operationlib.operationDesc_matlib"); }
                else if ((int.Parse(Regex.Match(bNumber, @"\d+(\.\d+)?").Value)) >= 1473 && (int.Parse(Regex.Match(bNumber, @"\d+(\.\d+)?").Value)) >= 1473) //In 1473 build, application col has been changed to TMCGroup, because of which need to query accordingly.
                { result_Matlibschema = QueryBuilder.SQLite_Dataset_Qry(ref _connection, "SELECT DISTINCT matlib_new.opType_matlib,operationlib.operationDesc_matlib ,COUNT(case WHEN TMC=TMCGroup THEN 1 END) opMapCount_matlib ,COUNT(case WHEN TurnTMC=TMCGroup THEN 1 END) opturnMapCount_matlib FROM matlib_new  LEFT JOIN operationlib ON operationlib.operationValue_matlib = matlib_new.opType_matlib group by matlib_new.opType_matlib,operationlib.operationDesc_matlib"); }

                // Runs against the temp database while tempDBPath is still set. It has to come
                // before the path is cleared further down.
                SQLiteManager.FillEmptyValues(SQLiteManager.tempDBPath);
                
                // Removes tools rows whose TMC is a single space. This happens before the TMC
                // tables are rebuilt, so those rows do not get mapped.
                SQLiteManager.DeleteLines("tools", "TMC = ' '");
                RefreshAllTMCTable(ConnectionType.SQLite, ref _connection, result_Matlibschema); //dynamic TMC table start up

                // Removing the temp file is the last step. Whether File.Delete succeeds or throws,
                // tempDBPath ends up null and both connection types are released. In the failure
                // path, _tableSchema is also cleared.
                try
                {
                    File.Delete(SQLiteManager.tempDBPath);
                    SQLiteManager.tempDBPath = null;
                    DataBaseDeletion(ApconnectionType.SQLite);
                    DataBaseDeletion(ApconnectionType.MicrosoftAccess);
                }
                catch (Exception ex)
                {
                    if (SQLiteManager.tempDBPath==null)
                    { DataBaseDeletion(ApconnectionType.SQLite);
                        DataBaseDeletion(ApconnectionType.MicrosoftAccess);
                        Startup._tableSchema = null;
                    }
                    else
                    {
                        SQLiteManager.tempDBPath = null;
                        DataBaseDeletion(ApconnectionType.SQLite);
                        DataBaseDeletion(ApconnectionType.MicrosoftAccess);
                        Startup._tableSchema = null;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteExceptionLogs(ex.ToString());
            }

            // The JSON result is built even after a caught exception. Callers have to check the
            // record fields rather than the message.
            return JsonConvert.SerializeObject(new
            {
                cleanerRecords = cleanerStatus,
                opcodeRecords = opcode_Status,
                matlibRecords = matlibStatus,
                materialRecords = materialStatus,
                RTPdstorageRecords = RTPdstorage_Status,
                RTPweldprogRecords = RTPweldprog_Status,
                RTPmarkprogRecords = RTPmarkprog_Status,
                toolsRecords=toolsStatus,
                toolgroupRecords=toolgroupStatus,
                tools_matlibRecords = tools_matlibStatus,
                opMap_matlibRecords = opMap_matlibStatus,
                opBMap_matlibRecords = opBMap_matlibStatus,
                matlib_newRecords = matlib_newStatus,
                materialcntrlRecords = materialcntrlStatus,
                material_InitialClothypeRecords = material_InitialClothypeStatus,
                materialclothypeRecords = materialclothypeStatus,
                opBTMCMap_matlibRecords = opBTMCMap_matlibStatus,
                opMap_TMCRecords = opMap_TMCStatus,
                operationlibRecords = operationlibStatus,
                TMCmatlibRecords = TMCmatlibStatus,
                opTMC_52166Records = opTMC_52166Status,
                message = "Success"
            });

        }

        /// <summary>
        /// Rebuilds MESOperTMC and TurnMESOperTMC from the grouped matlib rows. Both tables are
        /// emptied and committed first, then refilled in a second transaction. If the refill fails,
        /// the tables stay empty rather than keeping their old rows.
        /// </summary>
        private void RefreshAllTMCTable(ConnectionType connectionType, ref dynamic _connection, List<MatlibSchema> result_Matlibschema)
        {
            String TableName = "MESOperTMC";
            string sqlCmd = string.Empty;
            string sqlCmd2 = "TurnMESOperTMC";
            dynamic transaction = null;

            // The first transaction only clears the two tables before they are refilled.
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
                    Console.WriteLine("Deleting " + sqlCmd2 + " table records...");
                    sqlCmd = "DELETE FROM [" + sqlCmd2 + "] ";
                    command.CommandText = sqlCmd;
                    command.ExecuteNonQuery();
                    Console.WriteLine(sqlCmd2 + " table records deleted");
                }

                transaction.Commit();
            }


            //Update MES Oper and Turn Mes Oper
            bool skipTurnModz = false;
            // skipTurnModz is set by this call but is not read by anything in this method.
            GetMatlibObject(ref skipTurnModz);

            // IDs are assigned in the order of result_Matlibschema, starting at 1 in each table.
            // Each counter only advances after a successful insert, so IDs within a table stay
            // consecutive. For example, three mapped operations give IDs 1, 2 and 3.
            int MESOpid = 1;
            int MESTurnOpid = 1;
            using (transaction = _connection.BeginTransaction())
            {
                using (dynamic opCommand = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType))
                {
                    opCommand.Connection = _connection;

                    foreach (MatlibSchema matlibSchema in result_Matlibschema)
                    {
                        // Single quotes are doubled because the name is spliced into SQL text
                        // below. A null name stays null and is written as the literal text between
                        // quotes.
                        string toolName = matlibSchema.sToolName_matlib == null ? null : matlibSchema.sToolName_matlib.Replace("'", "''");

                        if (matlibSchema.opMapCount_matlib > 0)
                        {
                            sqlCmd = "SELECT * from " + TableName + " where  MESOperID=" + matlibSchema.opType_matlib + " AND TMCDesc='" + toolName + "'";

                            using (dynamic selCmd = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType, sqlCmd))
                            {
                                using (dynamic reader = selCmd.ExecuteReader())
                                {
                                    // Inserts only when no row with the same MESOperID and TMCDesc
                                    // exists, so duplicates within the list are skipped.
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

                        // Checked independently of the mill count above. One operation can land in
                        // both tables, either one, or neither.
                        if (matlibSchema.opturnMapCount_matlib > 0)
                        {
                            sqlCmd = "SELECT * from " + sqlCmd2 + " where  MESOperID=" + matlibSchema.opType_matlib + " AND TMCDesc='" + toolName + "'";

                            using (dynamic seloCmd = ConnectionFactory.GetDbCommand(ref _connection, ref transaction, connectionType, sqlCmd))
                            {
                                using (dynamic opReader = seloCmd.ExecuteReader())
                                {
                                    if (!opReader.HasRows)
                                    {
                                        sqlCmd = "INSERT INTO " + sqlCmd2 + " ([ID],[MESOperID],[TMCDesc]) VALUES (" + MESTurnOpid + "," + matlibSchema.opType_matlib + ",'" + toolName + "')";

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

                transaction.Commit();
            }
        }

    }
}
