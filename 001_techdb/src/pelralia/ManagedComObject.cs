/*
 * Lets COM callers run database imports and query the material library, passing each call on to
 * DatabaseMigration or to a MatlibWrapper. The two database methods turn an Access file path into
 * a connection string, write it into the caller's dictionary, and reduce the resulting Status to a
 * bool plus an error message. Every material-library method shares one MatlibWrapper, created by
 * the first call that needs it and kept for the object's lifetime. Progress is read from
 * DatabaseMigration's static state, so it reflects whichever import ran last in this process.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using techdb;

namespace pelralia
{
    /// <summary>
    /// The 32-bit helper that techdb creates by ProgID where it has no 64-bit Access driver or
    /// material library: imports of Access files and the material library's lookups.
    /// </summary>
    [ComVisible(true)]
    [Guid("29EEF820-0A41-43FC-9CF9-B000DF2C141E")]
    [ProgId("PelraLia.SWCAM.2026")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ManagedComObject : IManagedComObject
    {
        /// <summary>
        /// Stays null until the Matlib getter first runs.
        /// </summary>
        private MatlibWrapper matlibWrapper = null;

        /// <summary>
        /// The material library's wrapper, made on first use.
        /// </summary>
        private MatlibWrapper Matlib
        {
            get
            {
                if (matlibWrapper == null)
                {
                    matlibWrapper = new MatlibWrapper();
                }
                return matlibWrapper;
            }
        }

        /// <summary>
        /// Returns its argument unchanged: a round trip through COM with no other effect.
        /// </summary>
        public string ComMethod(string message)
        {
            return message;
        }

        /// <summary>
        /// Imports the Access file named by sourceDBFilePath into the target that the parameters
        /// name.
        /// </summary>
        public bool ImportDatabase(Dictionary<string, string> keyValueDict, ref string errorMessage)
        {
            try
            {
                // This overwrites any sourceDBConnString the caller passed, and the caller's
                // dictionary keeps the new value afterwards. A missing sourceDBFilePath throws,
                // and the catch reports it.
                keyValueDict["sourceDBConnString"] = Utils.GetMSAccessConnectionString(keyValueDict["sourceDBFilePath"]);
                Status status = new DatabaseMigration().Run(keyValueDict);
                // Only SUCCESS gives true. On any other code, errorMessage receives the status's
                // message key.
                if (status.Code == StatusCode.SUCCESS)
                {
                    return true;
                }
                errorMessage = status.Message;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (ImportDatabase): " + ex.Message);
                errorMessage = ex.Message;
            }
            return false;
        }

        public bool IsValidDBVersionToImport(Dictionary<string, string> inputParams, ref string errorMessage)
        {
            try
            {
                // SIMILAR_VERSION also gives false here, with errorMessage set to the status
                // message, which is success.
                inputParams["sourceDBConnString"] = Utils.GetMSAccessConnectionString(inputParams["sourceDBFilePath"]);
                Status status = new DatabaseMigration().IsValidDBVersionToImport(inputParams);
                if (status.Code == StatusCode.SUCCESS)
                {
                    return true;
                }
                errorMessage = status.Message;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (IsValidDBVersionToImport): " + ex.Message);
                errorMessage = ex.Message;
            }
            return false;
        }

        public void GetProgressStatus(ref int value, ref string message)
        {
            DatabaseMigration.GetProgressStatus(ref value, ref message);
        }

        /// <summary>
        /// Asks the material library again whether it accepts the developer id.
        /// </summary>
        public bool isValidDeveloperID(ref Type objType)
        {
            return Matlib.SetDeveloperID();
        }

        public string ProgramPath()
        {
            return Matlib.ProgramPath();
        }

        public int ClassCount()
        {
            return Matlib.ClassCount();
        }

        public string ClassName(int clsID)
        {
            return Matlib.ClassName(clsID);
        }

        public int MaterialCount()
        {
            return Matlib.MaterialCount();
        }

        public string MaterialName(int matID)
        {
            return Matlib.MaterialName(matID);
        }

        /// <summary>
        /// The ids and operation type go to the wrapper unchanged, and its answer comes back
        /// unchanged.
        /// </summary>
        public int ToolCount(int matIDnew, int clsID, int opType)
        {
            return Matlib.ToolCount(matIDnew, clsID, opType);
        }

        public string ToolName(int matIDnew, int clsID, int opType, int toolCount)
        {
            return Matlib.ToolName(matIDnew, clsID, opType, toolCount);
        }

        public int ClassIndex(string sclassName)
        {
            return Matlib.ClassIndex(sclassName);
        }

        public int MaterialIndex(string smaterialName)
        {
            return Matlib.MaterialIndex(smaterialName);
        }
    }
}
