/*
 * Reads table and column descriptions from a database connection and sorts the target's tool
 * tables by tool type. Connections arrive as object and are used through dynamic, so SQLite and
 * OLE DB connections go through the same GetSchema calls, and the connection type only decides how
 * each schema row is read. FillMillToolingTables and GetAllMillOperationTables both work from
 * targetDatabaseTables, so the second one sees tables only after that list has been filled.
 * GetTableFields is the column reader shared by FillMillToolingTables and the migration's row
 * copy. The small classes at the end carry table names, column descriptions and the tool type
 * paired with each table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace techdb
{
    public partial class DatabaseImport
    {
        List<string> sourceDatabaseTables = new List<string>();
        /// <summary>
        /// Target table names. FillMillToolingTables reads them from the connection only while this
        /// list is empty, so a list that is already filled is reused without reading the schema
        /// again.
        /// </summary>
        List<string> targetDatabaseTables = new List<string>();

        /// <summary>
        /// Both lists are created before initializehandofcuts runs, so neither is null when it or
        /// any later call reaches them.
        /// </summary>
        public DatabaseImport()
        {
            HandofcutsEnumresults = new List<HandofcutsEnum>();
            _MillToolingTables = new List<MillToolingTables>();
            initializehandofcuts();
        }

        private void AddLogs(string text)
        {
            Console.WriteLine(text);
        }

        /// <summary>
        /// Each target table with a HandOfCut column belongs to the tool type whose StringValue
        /// text its name holds, ignoring case; where several do, the longest text wins. Tables
        /// that hold none are left out.
        /// </summary>
        public void FillMillToolingTables(ref object _targetConnection)
        {
            // The type is worked out once per call and passed to every GetTableFields call below,
            // because it decides how DATA_TYPE and the flags are read.
            ConnectionType connectionType = Utils.IsSQLiteDatabase(ref _targetConnection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;

            if (targetDatabaseTables.Count == 0)
            {
                targetDatabaseTables = GetTablesInDatabase(ref _targetConnection);
            }

            // The list is rebuilt from scratch on each call, so calling this twice does not add
            // duplicate entries.
            _MillToolingTables = new List<MillToolingTables>();
            foreach (string table in targetDatabaseTables)
            {
                List<TableField> fields = new List<TableField>();
                GetTableFields(table, connectionType, ref _targetConnection, ref fields);
                // The column name match ignores case, so a column named handofcut also counts.
                if (!fields.Any(f => f.COLUMN_NAME.Equals("HandOfCut", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // The longest text found in the name wins. Example: if one member's text were Mill
                // and another's EndMill, a table named EndMillData holds both, and EndMill
                // replaces Mill because it is longer.
                string matchedText = string.Empty;
                ToolType matchedType = ToolType.NONE;
                foreach (ToolType toolType in Enum.GetValues(typeof(ToolType)))
                {
                    // Looks up the enum field by the member's name to read its StringValue.
                    // Members without the attribute give null and are passed over.
                    StringValueAttribute attribute = (StringValueAttribute)Attribute.GetCustomAttribute(typeof(ToolType).GetField(toolType.ToString()), typeof(StringValueAttribute));
                    // Because the comparison is strictly greater, of two equally long texts the
                    // first in enum order is kept, and an empty text can never match, since
                    // matchedText starts empty.
                    if (attribute != null && attribute.Value.Length > matchedText.Length && table.IndexOf(attribute.Value, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matchedText = attribute.Value;
                        matchedType = toolType;
                    }
                }

                // A match that is still empty means no member's text occurs in the name, so the
                // table is left out.
                if (matchedText.Length > 0)
                {
                    // The tool type is stored as its integer value.
                    _MillToolingTables.Add(new MillToolingTables((int)matchedType, table));
                }
            }
        }

        /// <summary>
        /// Adds the table's columns to fields. DATA_TYPE is the SQLiteType number for SQLite (from
        /// the declared type, by SQLite's affinity rules) and the OleDbType number otherwise.
        /// IS_NULLABLE, PRIMARY_KEY and CONSTRAINTS are read only where extra asks for them. A
        /// table that does not exist adds nothing.
        /// </summary>
        public void GetTableFields(string tableName, ConnectionType connectionType, ref object connection, ref List<TableField> fields, ExtraFields extra = null)
        {
            // Only the third restriction, the table name, is set, so the rows returned are that
            // table's columns.
            DataTable columns = ((dynamic)connection).GetSchema("Columns", new string[] { null, null, tableName, null });

            // OLE DB keeps key and uniqueness in the index schema, not in the column schema.
            List<string> primaryKeyColumns = new List<string>();
            List<string> uniqueColumns = new List<string>();
            // The index schema is read only when a key or constraint flag is asked for, and never
            // for SQLite, whose column rows carry these flags themselves.
            if (connectionType != ConnectionType.SQLiteType && extra != null && (extra.PRIMARY_KEY || extra.CONSTRAINTS))
            {
                // The table name goes in the fifth restriction, which is the table slot of the OLE
                // DB Indexes schema.
                DataTable indexes = ((dynamic)connection).GetSchema("Indexes", new string[] { null, null, null, null, tableName });
                // Each index row names one column, so a key over two columns adds both of its
                // column names.
                foreach (DataRow index in indexes.Rows)
                {
                    if (Convert.ToBoolean(index["PRIMARY_KEY"]))
                        primaryKeyColumns.Add(index["COLUMN_NAME"].ToString());
                    if (Convert.ToBoolean(index["UNIQUE"]))
                        uniqueColumns.Add(index["COLUMN_NAME"].ToString());
                }
            }

            foreach (DataRow column in columns.Rows)
            {
                TableField field = new TableField();
                field.COLUMN_NAME = column["COLUMN_NAME"].ToString();
                // On SQLite the declared type text, such as VARCHAR(40), is mapped to
                // SQLiteType.TEXT. On OLE DB the schema already gives the type as a number.
                field.DATA_TYPE = connectionType == ConnectionType.SQLiteType ? (int)GetSQLiteType(column["DATA_TYPE"].ToString()) : Convert.ToInt32(column["DATA_TYPE"]);
                // A column without a default reads as DBNull, whose ToString is an empty string.
                field.DEFAULT_VALUE = column["COLUMN_DEFAULT"].ToString();

                // Any property that extra does not ask for keeps its default: false for the flags
                // and null for CONSTRAINTS.
                if (extra != null)
                {
                    if (extra.IS_NULLABLE)
                        field.IS_NULLABLE = Convert.ToBoolean(column["IS_NULLABLE"]);

                    // On OLE DB the name is checked against the index names with List.Contains,
                    // which compares case-sensitively.
                    if (extra.PRIMARY_KEY)
                        field.PRIMARY_KEY = connectionType == ConnectionType.SQLiteType ? Convert.ToBoolean(column["PRIMARY_KEY"]) : primaryKeyColumns.Contains(field.COLUMN_NAME);

                    if (extra.CONSTRAINTS)
                    {
                        // Example: a SQLite column that is both autoincrement and unique gives
                        // "AUTOINCREMENT UNIQUE". OLE DB never adds AUTOINCREMENT here, and a
                        // column with neither flag gives an empty string.
                        List<string> constraints = new List<string>();
                        if (connectionType == ConnectionType.SQLiteType && Convert.ToBoolean(column["AUTOINCREMENT"]))
                            constraints.Add("AUTOINCREMENT");
                        if (connectionType == ConnectionType.SQLiteType ? Convert.ToBoolean(column["UNIQUE"]) : uniqueColumns.Contains(field.COLUMN_NAME))
                            constraints.Add("UNIQUE");
                        field.CONSTRAINTS = string.Join(" ", constraints);
                    }
                }

                fields.Add(field);
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first hit wins. FLOATING POINT contains INT, so
        /// it is INTEGER; BLOB TEXT is TEXT; an empty type is BLOB; DECIMAL(10,2) matches none and
        /// falls to NONE.
        /// </summary>
        private static SQLiteType GetSQLiteType(string declaredType)
        {
            // Upper-casing first makes every Contains check below ignore case.
            string type = declaredType.ToUpperInvariant();
            if (type.Contains("INT"))
                return SQLiteType.INTEGER;
            if (type.Contains("CHAR") || type.Contains("CLOB") || type.Contains("TEXT"))
                return SQLiteType.TEXT;
            if (type.Length == 0 || type.Contains("BLOB"))
                return SQLiteType.BLOB;
            if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB"))
                return SQLiteType.REAL;
            return SQLiteType.NONE;
        }

        /// <summary>
        /// The target's mill operation parameter tables, from the target's table list that
        /// DeleteTableRecords or FillMillToolingTables loaded. Every operation shares them, so
        /// operationKey does not narrow the list.
        /// </summary>
        public List<string> GetAllMillOperationTables(int operationKey)
        {
            // The prefix match ignores case, so a table named tapData matches Tap, while a name
            // that only holds Tap in the middle does not. An unfilled table list gives an empty
            // result.
            string[] prefixes = new string[] { "DefPrm", "Tap", "MSHole", "FeaOper" };
            return targetDatabaseTables.Where(t => prefixes.Any(p => t.StartsWith(p, StringComparison.OrdinalIgnoreCase))).ToList();
        }
    }

    /// <summary>
    /// Carries one table name through the migration's list of tables to import.
    /// </summary>
    public class TDBTables
    {
        public string _TableName;

        public TDBTables(string tableName)
        {
            _TableName = tableName;
        }
    }

    public class HandofcutsEnum
    {
        public int id;
        public string language;
        public int idindex;
        public string value;

        public HandofcutsEnum(int id, string language, int idindex, string value)
        {
            this.id = id;
            this.language = language;
            this.idindex = idindex;
            this.value = value;
        }
    }

    /// <summary>
    /// _ToolID holds the ToolType number that FillMillToolingTables matched for the table named in
    /// _ToolingTable.
    /// </summary>
    public class MillToolingTables
    {
        public int _ToolID;
        public string _ToolingTable;

        public MillToolingTables(int toolID, string toolingTable)
        {
            _ToolID = toolID;
            _ToolingTable = toolingTable;
        }
    }

    public class TableField
    {
        public string COLUMN_NAME;
        public int DATA_TYPE;
        public string DEFAULT_VALUE;
        public bool IS_NULLABLE;
        /// <summary>
        /// Space-separated keywords: empty when none apply, and null when they were not asked for.
        /// </summary>
        public string CONSTRAINTS;
        public bool PRIMARY_KEY;
    }

    /// <summary>
    /// A null ExtraFields and one with every flag false read the same properties. The index schema
    /// is read only when PRIMARY_KEY or CONSTRAINTS is set.
    /// </summary>
    public class ExtraFields
    {
        public bool PRIMARY_KEY;
        public bool IS_NULLABLE;
        public bool CONSTRAINTS;
    }
}
