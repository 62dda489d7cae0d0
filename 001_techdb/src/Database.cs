/*
 * Enumerations shared across the techdb namespace that classify database engines, connection
 * kinds, column storage types, units, machine and tool kinds, import stages, table groups and
 * result codes. Several carry StringValue attributes that attach a lowercase text label to each
 * member alongside its integer value.
 */
namespace techdb
{
    public enum DatabaseType
    {
        SQLite,
        MSAccess,
        SQLServer,
        Undefined
    }

    public enum ConnectionType
    {
        OleDBType,
        SQLiteType,
        Undefined
    }

    /// <summary>
    /// Member names mirror SQLite's storage classes, with NONE at 0 ahead of them, so INTEGER is 1
    /// and BLOB is 4.
    /// </summary>
    public enum SQLiteType
    {
        NONE,
        INTEGER,
        TEXT,
        REAL,
        BLOB
    }

    public enum Unit
    {
        [StringValue("metric")]
        METRIC,
        [StringValue("inches")]
        INCHES
    }

    public enum MachineType
    {
        /// <summary>
        /// MILL is pinned to 0 and the rest follow in order, so WIRE_EDM is 3, and reordering
        /// members changes their integer values.
        /// </summary>
        [StringValue("mill")]
        MILL = 0,
        [StringValue("turn")]
        TURN,
        [StringValue("millturn")]
        MILL_TURN,
        [StringValue("wireedm")]
        WIRE_EDM
    }

    public enum ToolType
    {
        /// <summary>
        /// Values count up from 0 as the trailing comments show; inserting a member mid-list shifts
        /// every later number, such as ASSEMBLY from 24.
        /// </summary>
        [StringValue("none")]
        NONE = 0,             // 0
        [StringValue("bore")]
        BORE,             // 1
        [StringValue("drill")]
        DRILL,            // 2
        [StringValue("flatmill")]
        FLAT_MILL,        // 3
        [StringValue("ballmill")]
        BALL_MILL,        // 4
        [StringValue("hognosemill")]
        HOG_NOSE_MILL,    // 5
        [StringValue("ream")]
        REAM,             // 6
        [StringValue("tapcutting")]
        TAP_CUTTING,      // 7
        [StringValue("taprolling")]
        TAP_ROLLING,      // 8
        [StringValue("cornerrounding")]
        CORNER_ROUNDING,  // 9
        [StringValue("centerdrill")]
        CENTER_DRILL,     // 10
        [StringValue("taperflat")]
        TAPER_FLAT,       // 11
        [StringValue("taperball")]
        TAPER_BALL,       // 12
        [StringValue("taperhog")]
        TAPER_HOG,        // 13
        [StringValue("countersink")]
        COUNTER_SINK,     // 14
        [StringValue("threadmillsinglepoint")]
        THREADMILL_SINGLEPOINT, // 15
        [StringValue("threadmillmultipoint")]
        THREADMILL_MULTIPOINT,  // 16
        [StringValue("dovetail")]
        DOVETAIL,         // 17
        [StringValue("keyway")]
        KEYWAY,           // 18
        [StringValue("milludtool")]
        MILL_UD_TOOL,     // 19
        [StringValue("insertholder")]
        INSERT_HOLDER,    // 20
        [StringValue("lollipop")]
        LOLLIPOP,         // 21
        [StringValue("facemill")]
        FACEMILL,         // 22
        [StringValue("maxtooltypes")]
        MAX_TOOL_TYPES,    // 23
        [StringValue("assembly")]
        ASSEMBLY          // 24
    };

    public enum ImportType
    {
        /// <summary>
        /// Default numbering makes PREPROCESSING 0 and POSTPROCESSING 3.
        /// </summary>
        PREPROCESSING,
        CLEANING,
        COPYING,
        POSTPROCESSING
    }

    // table category
    public enum TableCategory
    {
        MILL,
        TURN,
        MILL_TURN,
        EDM
    }

    // table type
    public enum TableType
    {
        StaticTables,
        DynamicTables
    }

    // status code
    public enum StatusCode
    {
        /// <summary>
        /// SUCCESS through SIMILAR_VERSION take 0 to 4 by default numbering, while COMMON_ERROR is
        /// set apart at 50, so no member here has a value from 5 to 49.
        /// </summary>
        SUCCESS,
        FAILED,
        NO_FILEEXIST,
        WARNING,
        SIMILAR_VERSION,
        COMMON_ERROR = 50
    }


}
