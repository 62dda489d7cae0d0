/*
 * Holds one column's name, type text, default, nullability, constraint text and primary-key flag,
 * copied from the constructor.
 */
namespace techdb
{
    public class TableSchema
    {
        public string name;//column name
        public string type;
        public string defaultValue;
        public bool  isNullable;
        public string constraints;
        public bool primaryKey;

        /// <summary>
        /// primaryKey defaults to false, so callers that omit it describe a non-key column; the
        /// Value-suffixed parameters fill isNullable and constraints.
        /// </summary>
        public TableSchema(string name, string type, string defaultValue, bool isNullableValue, string constraintsValue,bool primaryKey=false)
        {    
            this.name = name;
            this.type = type;
            this.defaultValue = defaultValue;
            this.isNullable = isNullableValue;
            this.constraints = constraintsValue;
            this.primaryKey = primaryKey;
        }
    }
}
