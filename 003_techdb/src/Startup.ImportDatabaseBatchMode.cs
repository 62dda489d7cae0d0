/*
 * Validates a source and target database type pair from a dynamic argument object and builds a
 * connection string for each side. It then gathers those strings, data-set options and a force
 * flag into one dictionary and passes it to DatabaseMigration.Run. An Access source without a
 * 64-bit ACE OLE DB provider takes a different path: the same dictionary goes to a COM object's
 * ImportDatabase instead. The work runs inside Task.Run, and every outcome, including caught
 * exceptions, comes back as a Status whose message is a resource-style key or error text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
namespace techdb
{
public partial class Startup
{public Task ImportDatabaseBatchModeAsync (dynamic args ) {
return Task. Run<Status> (()=> {String response =String. Empty;
try {Console. WriteLine("Source DB Type : " +args. sourceDbType);
Console. WriteLine("Target DB Type : " +args. targetDbType);
// Allowed pairs: a sqlite target accepts sqlite, ms-access or sql sources; a sql target accepts
// sql, sqlite or ms-access sources; an ms-access target accepts only ms-access. For example,
// sqlite to ms-access is rejected here.
if (!((args. targetDbType. ToString ()=="sqlite" && (args. sourceDbType. ToString ()=="sqlite" || args. sourceDbType. ToString ()=="ms-access" || args. sourceDbType. ToString ()=="sql"))
|| (args. targetDbType. ToString ()=="sql" && (args. sourceDbType. ToString ()=="sql" || args. sourceDbType. ToString ()=="sqlite" || args. sourceDbType. ToString ()=="ms-access"))
|| (args. targetDbType. ToString ()=="ms-access" && args. sourceDbType. ToString ()=="ms-access")))
{Console. WriteLine("Unsupported database combination");
return new Status(StatusCode. FAILED, "sNotSupportedConfiguredAndImportDatabaseCombination");}
string targetDBConnString =String. Empty;
string sourceDBConnString =String. Empty;
if (args. sourceDbType. ToString ()=="sqlite")
{if (args. targetDbType. ToString ()=="sqlite")
{if (args. sourceFilepath. ToString (). ToLower ()==args. targetFilepath. ToString (). ToLower ())
{Console. WriteLine("Source and Target file paths are same");
return new Status(StatusCode. FAILED, "sTargetAndSourceFilesAreSame");}
}
sourceDBConnString =Utils. GetSQLiteConnectionString(args. sourceFilepath. ToString ());
}
else if (args. sourceDbType. ToString ()=="ms-access")
{if (args. targetDbType. ToString ()=="ms-access")
{if (args. sourceFilepath. ToString (). ToLower ()==args. targetFilepath. ToString (). ToLower ())
{Console. WriteLine("Source and Target file paths are same");
return new Status(StatusCode. FAILED, "sTargetAndSourceFilesAreSame");}
}
sourceDBConnString =Utils. GetMSAccessConnectionString(args. sourceFilepath. ToString ());
}
else if (args. sourceDbType=="sql")
{if (args. targetDbType. ToString ()=="sql")
{if (args. sourceServerId. ToString (). ToLower ()==args. targetServerId. ToString (). ToLower () && args. sourceDatabaseName. ToString (). ToLower ()==args. targetDatabaseName. ToString (). ToLower ())
{Console. WriteLine("Source and Target file paths are same");
return new Status(StatusCode. FAILED, "sTargetAndSourceFilesAreSame");}
}
Dictionary <string, string> src = new Dictionary <string, string>();
src.Add("serverID", args. sourceServerId. ToString ());
src.Add("databaseName", args. sourceDatabaseName. ToString ());
src.Add("authenticationMode", args. sourceAuthenticationMode. ToString ());
src.Add("userId", args. sourceUserId. ToString ());
src.Add("password", args. sourcePassword. ToString ());
sourceDBConnString =Utils. GetSQLServerConnectionString(src);
}
else {Console. WriteLine("Invalid source database type");
return new Status(StatusCode. FAILED, "sInvalidDatabaseType");}
if (args. targetDbType. ToString ()=="sqlite")
{targetDBConnString =Utils. GetSQLiteConnectionString(args. targetFilepath. ToString ());
}
else if (args. targetDbType. ToString ()=="ms-access")
{targetDBConnString =Utils. GetMSAccessConnectionString(args. targetFilepath. ToString ());
}
else if (args. targetDbType. ToString ()=="sql")
{Dictionary <string, string> tgt = new Dictionary <string, string>();
tgt.Add("serverID", args. targetServerId. ToString ());
tgt.Add("databaseName", args. targetDatabaseName. ToString ());
tgt.Add("authenticationMode", args. targetAuthenticationMode. ToString ());
tgt.Add("userId", args. targetUserId. ToString ());
tgt.Add("password", args. targetPassword. ToString ());
targetDBConnString =Utils. GetSQLServerConnectionString(tgt);
}
else {Console. WriteLine("Invalid target database type");
return new Status(StatusCode. FAILED, "sInvalidDatabaseType");}
// Connection strings are logged only after masking, so passwords in the SQL Server strings are not
// printed.
Console. WriteLine("Target DB Connection String : " +MaskConnectionStringSecrets(targetDBConnString));
Console. WriteLine("Source DB Connection String : " +MaskConnectionStringSecrets(sourceDBConnString));
// The source connection string is added later, because the Access branch below may replace it.
Dictionary <string, string> connStrObj = new Dictionary <string, string>();
connStrObj. Add ("targetDBConnString", targetDBConnString);
connStrObj.Add("MillData", args. millData. ToString ());
connStrObj.Add("TurnData", args. turnData. ToString ());
connStrObj.Add("Mill_TurnData", args. millTurnData. ToString ());
connStrObj.Add("EDMData", args. edmData. ToString ());
Dictionary <string, string> configParams = new Dictionary <string, string>();
ReadConfiguredParamaters (ref  configParams);
 // The value is "true" only when the config key exists and equals "true" ignoring case; a missing
 // key or any other value gives "false".
 if (configParams. ContainsKey("forceToImport")&&configParams["forceToImport"]. ToLower ()=="true")
 {connStrObj. Add ("forceToImport", "true");}
else {connStrObj.Add("forceToImport", "false");}
if (args. sourceDbType=="ms-access")
{string accessOLEDBDriverName =String. Empty;
// When a 64-bit provider is found, its name comes back through the ref argument. It replaces the
// Utils-built source string, and the import continues to DatabaseMigration below.
if (is64BitAceOLEDBInstalled (ref accessOLEDBDriverName))
{Console. WriteLine("Access Driver Name x64 : " +accessOLEDBDriverName);
sourceDBConnString ="Provider=" +accessOLEDBDriverName +";Data Source=" +args. sourceFilepath;
Console. WriteLine("sourceDBConnString####: " +sourceDBConnString);
}
else {try {Console. WriteLine("Using Access Driver x86");
isInAnotherProcess = true;
dynamic ImportWizardExtNet = ComExt. CreateInstance(Type. GetTypeFromProgID("PelraLia.SWCAM.2026"). GUID, true);
string importDBError =String. Empty;
connStrObj. Add ("sourceDBFilePath", args. sourceFilepath);
 if (ImportWizardExtNet. ImportDatabase(connStrObj, ref  importDBError))
 {Console. WriteLine("Database Imported Successfully!");
return new Status(StatusCode. SUCCESS, "sDatabaseImportedSuccessfully"){
Info = new KeyValuePair <string, string>("sBackupFilePathMessage", response)
};
}
else {DeleteBackupFile (response);
Console. WriteLine("Error : " +importDBError);
return new Status(StatusCode. FAILED, importDBError);}
}catch (Exception e) {Console. WriteLine("Error @ " +e. Message);
return new Status(StatusCode. FAILED, "sNeedMSAccessDriver");}
}
}
connStrObj. Add ("sourceDBConnString", sourceDBConnString);
DatabaseMigration dbMigTool = new DatabaseMigration();
Status result =dbMigTool. Run(connStrObj);
if (result. Code==StatusCode. SUCCESS)
{Console. WriteLine("Database Imported Successfully!");
result. Info = new KeyValuePair <string, string>("sBackupFilePathMessage", response);
}
else {Console. WriteLine("Import database failed!");
// On failure DeleteBackupFile is called with response, as in the COM failure branch.
DeleteBackupFile (response);
}
return result;
}
catch (Exception ex) {Console. WriteLine("Error (ImportDatabaseBatchMode) : " +ex. Message);
return new Status(StatusCode. FAILED, ex. Message);}
}
);}

/// <summary>
/// Parses the string with the generic DbConnectionStringBuilder, whose key lookup ignores case, so
/// "Password" and "PWD" are both replaced with *****. A string the builder cannot parse throws
/// ArgumentException, and an empty string is returned, so no raw text gets logged.
/// </summary>
private static string MaskConnectionStringSecrets (string connectionString) {
try {DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
builder. ConnectionString = connectionString;
foreach (string key in new[] {"password", "pwd"})
{if (builder. ContainsKey(key)) {builder[key] = "*****";}}
return builder. ConnectionString;
}
catch (ArgumentException) {return String. Empty;}
}
}
}
