using System;
using System.Collections.Generic;
using System.Linq;
#if SQL_SERVER
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using System.Data.SqlClient;
#else
using System.Data.SQLite;
#endif

namespace techdb
{
    public partial class DatabaseImport
    {
        #region Position Add PositionToolat Parameter in Operations
        public void UpdateMilloperationPositionToolat(ref object _targetConnection, ref object _targetTransaction)
        {
            ConnectionType connectionType = (Utils.IsSQLiteDatabase(ref _targetConnection)) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;

            int nRecordsUpdated = 0;
            List<int> listkeys = new List<int>();

            #region Getting all operation keys from operation table
            string _query = "select * from Operation where [Key] not in (118,119)";
            using (var command = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, connectionType, _query))
            {
                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            listkeys.Add(Convert.ToInt16(reader.GetValue(0)));
                        }
                    }
                }
            }
            #endregion
            for (int i = 0; i < listkeys.Count; i++)
            {
                int key = listkeys[i];
                List<string> _tables = GetAllMillOperationTables(key);
                string _tableUpdate = string.Empty;
                string _inchSql = string.Empty;
                string _metricSql = string.Empty;

                try
                {
                    for (int j = 0; j < _tables.Count; j++)
                    {
                        _tableUpdate = _tables[j];
                        #region Store query to execute in case of Metric and inch for all mill region tables type.

                        if (_tableUpdate.ToLower().StartsWith("defprm"))
                        {
                            _inchSql = "UPDATE " + _tableUpdate + " SET PositionToolat= 50 WHERE ID IN (SELECT FeaOperID from DefPrmOpPrms WHERE Unit = 1 AND [OperationID] = " + key + ")";
                            _metricSql = "UPDATE " + _tableUpdate + " SET PositionToolat = 2 WHERE ID IN (SELECT FeaOperID from DefPrmOpPrms WHERE Unit = 2 AND [OperationID] = " + key + ")";
                        }
                        else if (_tableUpdate.ToLower().StartsWith("tap"))
                        {
                            _inchSql = "UPDATE " + _tableUpdate + " SET PositionToolat= 50 WHERE ID IN (SELECT ID from [Taps Feature Operation] WHERE Units = 1 AND [Operation ID] = " + key + ")";
                            _metricSql = "UPDATE " + _tableUpdate + " SET PositionToolat = 2 WHERE  ID IN (SELECT ID from [Taps Feature Operation] WHERE Units = 2 AND [Operation ID] = " + key + ")";
                        }
                        else if (_tableUpdate.ToLower().StartsWith("mshole"))
                        {
                            _inchSql = "UPDATE " + _tableUpdate + " SET PositionToolat= 50 WHERE ID IN (SELECT a.ID from MSHoleOper a inner join mshole b on a.MSHoleID= b.ID WHERE b.Units = 1 AND [OperationID] = " + key + ")";
                            _metricSql = "UPDATE " + _tableUpdate + " SET PositionToolat = 2 WHERE  ID IN (SELECT a.ID from MSHoleOper a inner join mshole b on a.MSHoleID= b.ID WHERE b.Units = 2 AND [OperationID] = " + key + ")";
                        }
                        else
                        {
                            _inchSql = "UPDATE " + _tableUpdate + " SET PositionToolat= 50  WHERE ID IN (SELECT FeaOperID from FeaOper1  WHERE Units = 1 AND [OperationID] = " + key + ")";
                            _metricSql = "UPDATE " + _tableUpdate + " SET  PositionToolat = 2 WHERE ID IN (SELECT FeaOperID from FeaOper1  WHERE Units = 2 AND [OperationID] = " + key + ")";
                        }
                        #endregion

                        List<TableField> fieldList = new List<TableField>();
                        GetTableFields(_tableUpdate, connectionType, ref _targetConnection, ref fieldList);
                        using (var command = ConnectionFactory.GetDbCommand(ref _targetConnection, ref _targetTransaction, connectionType))
                        {
                            command.Connection = (dynamic)_targetConnection;
                            if (fieldList.Any(s => s.COLUMN_NAME.Equals("PositionToolat", StringComparison.OrdinalIgnoreCase)))
                            {
                                #region Execute Update Sql Query
                                command.CommandText = _inchSql;
                                nRecordsUpdated = command.ExecuteNonQuery();
                                AddLogs(nRecordsUpdated + " row(s) updated for Metric PositionToolat parameter in " + _tableUpdate);

                                command.CommandText = _metricSql;
                                nRecordsUpdated = command.ExecuteNonQuery();
                                AddLogs(nRecordsUpdated + " row(s) updated for Inch PositionToolat parameter in " + _tableUpdate);
                                #endregion
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    #region Log Update Error For Current Mill Region
                    AddLogs("Error : PositionToolat " + _tableUpdate + " : " + ex.Message);
                    #endregion
                }
            }
        }
        #endregion
    }
}
