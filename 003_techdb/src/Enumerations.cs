/*
 * Declares the enum types the program shares: connection and database kinds, SQLite column storage
 * classes, import phases, status codes, table groupings, and machine, tool and unit kinds. Members
 * take implicit values from zero upward in declaration order unless set explicitly, so reordering
 * members changes their numbers. The StringValue attribute attaches a lowercase text key to each
 * member of MachineType, ToolType and Unit.
 */
namespace techdb
{
    public enum ConnectionType
    {
        OleDBType,
        SQLiteType,
        Undefined
    }

    /// <summary>
    /// Adds SQL Server to the two kinds ConnectionType covers; both enums end in Undefined, which
    /// is 3 here and 2 there.
    /// </summary>
    public enum DatabaseType
    {
        SQLite,
        MSAccess,
        SQLServer,
        Undefined
    }

    public enum SQLiteType
    {
        NONE,       // NONE not used by SQLite3 but used later to determine column datatype relative to C#
        /// <summary>
        /// These four match SQLite's storage class names and take values 1 to 4 after NONE.
        /// </summary>
        INTEGER,
        TEXT,
        REAL,
        BLOB
    }

    public enum ImportType
    {
        PREPROCESSING,
        CLEANING,
        COPYING,
        POSTPROCESSING
    }

    public enum StatusCode
    {
        SUCCESS,
        FAILED,
        NO_FILEEXIST,
        WARNING,
        SIMILAR_VERSION,
        /// <summary>
        /// COMMON_ERROR is set to 50, leaving a gap after SIMILAR_VERSION at 4; SUCCESS is 0, so a
        /// default StatusCode reads as success.
        /// </summary>
        COMMON_ERROR = 50
    }

    public enum TableCategory
    {
        /// <summary>
        /// EDM sits at 3 while MachineType has WIRE_EDM at the same position, so the two enums'
        /// numbers line up member by member even though the last names differ.
        /// </summary>
        MILL,
        TURN,
        MILL_TURN,
        EDM
    }

    public enum TableType
    {
        StaticTables,
        DynamicTables
    }

    
    public enum MachineType
    {
        [StringValue("mill")]
        MILL,
        [StringValue("turn")]
        TURN,
        [StringValue("millturn")]
        MILL_TURN,
        [StringValue("wireedm")]
        WIRE_EDM,
    }

    public enum ToolType
    {
        [StringValue("none")]
        NONE,
        [StringValue("bore")]
        BORE,
        [StringValue("drill")]
        DRILL,
        [StringValue("flatmill")]
        FLAT_MILL,
        [StringValue("ballmill")]
        BALL_MILL,
        [StringValue("hognosemill")]
        HOG_NOSE_MILL,
        [StringValue("ream")]
        REAM,
        [StringValue("tapcutting")]
        TAP_CUTTING,
        [StringValue("taprolling")]
        TAP_ROLLING,
        [StringValue("cornerrounding")]
        CORNER_ROUNDING,
        [StringValue("centerdrill")]
        CENTER_DRILL,
        [StringValue("taperflat")]
        TAPER_FLAT,
        [StringValue("taperball")]
        TAPER_BALL,
        [StringValue("taperhog")]
        TAPER_HOG,
        [StringValue("countersink")]
        COUNTER_SINK,
        [StringValue("threadmillsinglepoint")]
        THREADMILL_SINGLEPOINT,
        [StringValue("threadmillmultipoint")]
        THREADMILL_MULTIPOINT,
        [StringValue("dovetail")]
        DOVETAIL,
        [StringValue("keyway")]
        KEYWAY,
        [StringValue("milludtool")]
        MILL_UD_TOOL,
        [StringValue("insertholder")]
        INSERT_HOLDER,
        [StringValue("lollipop")]
        LOLLIPOP,
        [StringValue("facemill")]
        FACEMILL,

        /// <summary>
        /// MAX_TOOL_TYPES takes the value 23, which equals the count of the tool kinds above it,
        /// from NONE at 0 to FACEMILL at 22.
        /// </summary>
        [StringValue("maxtooltypes")]
        MAX_TOOL_TYPES,

        /// <summary>
        /// ASSEMBLY follows at 24, so it falls outside any range bounded by MAX_TOOL_TYPES.
        /// </summary>
        [StringValue("assembly")]
        ASSEMBLY,
    }
    public enum Unit
    {
        [StringValue("metric")]
        METRIC,
        [StringValue("inches")]
        INCHES,
    }
}
