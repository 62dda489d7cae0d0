/*
 * Reads one table's column layout and returns it as a list of TableSchema entries. It reuses the
 * shared _connection, opening a new one only when needed. DatabaseImport supplies the fields,
 * which are then sorted. Each field's numeric DATA_TYPE is turned into one of INTEGER, REAL, BOOL
 * or TEXT, read as a SQLite or an OLE DB type code depending on the connection. Errors are only
 * printed, so the caller always gets a list back, which may be empty.
 */
#pragma warning disable CS8981

using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace techdb
{
    public partial class Startup
    {
        /// <summary>
        /// If args.tableName is null the try block does nothing and an empty list is returned. If
        /// an exception is thrown part-way through the loop, the entries added so far are still
        /// returned.
        /// </summary>
        public async Task<object> GetTableSchema(dynamic args)
        {
            List<TableSchema> listTableSchema = new List<TableSchema>();
            try
            {
                if (args.tableName != null)
                {
                    Console.WriteLine("GetTableSchema @ Table Name : " + args.tableName);

                    string tableName = (string)args.tableName;

                    ConnectionFactory connFactory = new ConnectionFactory();
                    string connectionString = GetConnectionString();
                    // _connection is shared by the whole Startup instance. It is replaced and
                    // opened only when it is null, Closed or Broken; any other state, such as Open
                    // or Connecting, is reused as it is.
                    if (_connection == null || _connection.State == ConnectionState.Closed || _connection.State == ConnectionState.Broken)
                    {
                        _connection = connFactory.GetConnection(connectionString);
                        await _connection.OpenAsync();
                    }

                    List<TableField> listFields = new List<TableField>();
                    DatabaseImport import = new DatabaseImport();
                    // Settles how every DATA_TYPE below is read: as a SQLiteType value, or else
                    // cast to OleDbType.
                    ConnectionType connType = Utils.IsSQLiteDatabase(ref _connection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;

                    // These flags are passed to GetTableFields, whose fields then feed the primary
                    // key, nullability and constraints arguments of TableSchema.
                    ExtraFields extraFields = new ExtraFields();
                    extraFields.PRIMARY_KEY = true;
                    extraFields.IS_NULLABLE = true;
                    extraFields.CONSTRAINTS = true;
                    import.GetTableFields(tableName, connType, ref _connection, ref listFields, extraFields);

                    Utils.CWStringComparison comparerCW = new Utils.CWStringComparison();
                    // Sorting before the loop makes the returned list follow the order set by
                    // CWStringComparison.
                    listFields.Sort(comparerCW);
                    for (int i = 0; i < listFields.Count; i++)
                    {
                        TableField field = listFields[i];
                        // TEXT is the fallback, so a SQLite code other than INTEGER, REAL or TEXT
                        // still yields "TEXT".
                        string fielType = "TEXT";
                        if (connType == ConnectionType.SQLiteType)
                        {
                            if ((int)SQLiteType.INTEGER == field.DATA_TYPE)
                            {
                                fielType = "INTEGER";
                            }
                            else if ((int)SQLiteType.REAL == field.DATA_TYPE)
                            {
                                fielType = "REAL";
                            }
                            else if ((int)SQLiteType.TEXT == field.DATA_TYPE)
                            {
                                fielType = "TEXT";
                            }
                        }
                        else
                        {
                            switch ((OleDbType)field.DATA_TYPE)
                            {
                                case OleDbType.SmallInt:
                                case OleDbType.Integer:
                                case OleDbType.TinyInt:
                                case OleDbType.UnsignedTinyInt:
                                case OleDbType.UnsignedSmallInt:
                                case OleDbType.UnsignedInt:
                                case OleDbType.BigInt:
                                case OleDbType.UnsignedBigInt:
                                case OleDbType.Binary:
                                    fielType = "INTEGER"; break;
                                case OleDbType.Single:
                                case OleDbType.Double:
                                case OleDbType.Decimal:
                                case OleDbType.Numeric:
                                case OleDbType.VarNumeric:
                                    fielType = "REAL"; break;
                                case OleDbType.Boolean:
                                    fielType = "BOOL"; break;
                                // Every OLE DB type not listed above, such as OleDbType.Date or
                                // the string types, becomes TEXT.
                                default:
                                    fielType = "TEXT"; break;
                            }
                        }
                        // Only the type is translated; name, default value, nullability,
                        // constraints and primary key are passed through as GetTableFields set
                        // them.
                        listTableSchema.Add(new TableSchema(field.COLUMN_NAME, fielType, field.DEFAULT_VALUE, field.IS_NULLABLE, field.CONSTRAINTS, field.PRIMARY_KEY));
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the list is returned holding whatever was added
                // before the failure.
                Console.WriteLine("Error (GetTableSchema): " + ex.Message);
            }
            return listTableSchema;
        }
    }
}
