/*
 * Exposes a feed and speed material library and uses it to keep database tool tables current. The
 * library object is built first as a 64-bit wrapper when the registry reports one, and otherwise
 * as a 32-bit COM instance found through its registered ProgID. Materials are read from that
 * object one by one by index, and table existence is checked through the connection's schema. The
 * async update opens a connection, detects SQLite versus OleDB once, and runs two table refreshes
 * in a fixed order, reporting the outcome as a Status.
 */
using System;
using System.Linq;
using System.Data;



using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace techdb
{
    public partial class Startup
    {
        /// <summary>
        /// Returns the library object or null. The ref flag becomes true only when the wrapper is
        /// built and false when the COM path runs. Any exception is logged and gives null, and the
        /// flag keeps whatever value it had by then.
        /// </summary>
        private dynamic GetMatlibObject(ref bool bIs64BitInstalled)
        {
            try
            {
                bool bIsMatLib_x64_installed = Utils.is64BitMatlibInstalled(SWCAM_REG_ROOT_PATH);
                Object MatlibObj = null;
                if (bIsMatLib_x64_installed == false)
                {
                    Type myType;
                    Guid myguid = new Guid();
                    myType = Type.GetTypeFromProgID("PelraLia.SWCAM.2026");
                    myguid = myType.GUID;

                    // The instance is created from the class GUID registered for the ProgID, not
                    // from the ProgID string itself.
                    MatlibObj = ComExt.CreateInstance(myguid, true);

                  
                    bIs64BitInstalled = false;
                }
                else
                {
                    // This inner catch keeps a wrapper failure from reaching the outer catch, so
                    // MatlibObj stays null and the 32-bit fallback below can run.
                    try
                    {
                        
                        MatlibObj = new MatlibWrapper();
                        bIs64BitInstalled = true;
                        
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }

                // This runs only when the x64 path was chosen but produced no object, giving the
                // 32-bit COM path a second chance.
                if(bIsMatLib_x64_installed == true && MatlibObj == null)
                {
                    Console.WriteLine("Matlib x64 registry is enabled but unable to create instance of it. so Matlib 32bit library will be used");
                    Type myType;
                    Guid myguid = new Guid();
                    myType = Type.GetTypeFromProgID("PelraLia.SWCAM.2026");
                    myguid = myType.GUID;

                    MatlibObj = ComExt.CreateInstance(myguid, true);

                    bIs64BitInstalled = false;
                }

                if (MatlibObj != null)
                {
                    Console.WriteLine("Feed Speed Library registered");
                    return MatlibObj;
                }
                else
                {
                    Console.WriteLine("Feed Speed Library not registered");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (GetMatlibObject): {0}", ex.Message);
            }
            return null;
        }
        private int GetMaxOpCount()
        {
            return 35;
        }
        private bool IsTablePresentInDB(ref object _Connection, string tableName)
        {
            List<string> lstAllTablesName = new List<string>();

            // The four restrictions are catalog, schema, table name and table type, so only base
            // tables are listed.
            string[] restrictions = new string[] { null, null, null, "TABLE" };
            DataTable result = ((dynamic)_Connection).GetSchema("Tables", restrictions);
            for (int itd = 0; itd < result.Rows.Count; itd++)
            {
                // Column 2 of each schema row is taken as the table name.
                lstAllTablesName.Add(result.Rows[itd][2].ToString());
            }
            // Matching ignores case, so "tools" matches a table named "TOOLS". An empty schema
            // gives false.
            if (lstAllTablesName.Any(s => s.Equals(tableName, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            else
                return false;
        }
        private List<string> GetMaterialList(ref object matlibObj)
        {
            // The library is indexed from 1, so the loop runs from 1 through the count inclusive.
            // A count of 0 gives an empty list.
            int indexCount = ((dynamic)matlibObj).MaterialCount();
            Console.WriteLine("Material Count : " + indexCount.ToString());
            List<string> lstMat = new List<string>();
            for (var itr = 1; itr <= indexCount; itr++)
            {
                string materialName = ((dynamic)matlibObj).MaterialName(itr);
                lstMat.Add(materialName);
            }
            return lstMat;
        }
        /// <summary>
        /// The Task.Run lambda returns a Status, so this Task is really a Task&lt;Status&gt;.
        /// Failures come back as a FAILED status rather than as a faulted task.
        /// </summary>
        public Task UpdateToolMaterialAsync(dynamic args)
        {
            return Task.Run(() =>
            {
                Status status;

                string _sConnStr = GetConnectionString();
                ConnectionFactory connFactory = new ConnectionFactory();
                dynamic _Connection = null;

                try
                {
                    // The schema data is loaded before any connection opens, so a failure here
                    // skips the database entirely.
                    List<MatlibSchema> result_Matlibschema = GetMatlibSchemaData();

                    Console.WriteLine("created result_Matlibschema");

                    // The using block disposes the connection even when a refresh throws.
                    using (_Connection = connFactory.GetConnection(_sConnStr))
                    {
                        _Connection.Open();

                        // The connection type is decided once and shared by both refreshes.
                        var connectionType = Utils.IsSQLiteDatabase(ref _Connection) ? ConnectionType.SQLiteType : ConnectionType.OleDBType;
                        RefreshAllTMCTable(connectionType, ref _Connection, result_Matlibschema);
                        Console.WriteLine("completed RefreshAllTMCTable");
                        RefreshAllWPMatTMCTable(connectionType, ref _Connection, result_Matlibschema);
                        Console.WriteLine("completed tool updation");
                    }

                    status = new Status(StatusCode.SUCCESS, "sUpdated");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error (UpdateToolMaterialAsync): " + ex.Message);
                    status = new Status(StatusCode.FAILED, ex.Message);
                }

                return status;
            });
        }


    }
}
