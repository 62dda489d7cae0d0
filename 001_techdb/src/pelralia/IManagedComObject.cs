/*
 * COM-visible interface with a fixed GUID, declared dual so clients can bind through its vtable or
 * through IDispatch late binding. Results other than the return value come back through ref
 * parameters such as errorMessage.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace pelralia
{
    [ComVisible(true)]
    [Guid("6835CF89-1282-2026-AAC5-F2608AF1E2F1")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IManagedComObject
    {
        string ComMethod(string message);

        bool ImportDatabase(
            Dictionary<string, string> keyValueDict,
            ref string errorMessage);

        bool IsValidDBVersionToImport(Dictionary<string, string> inputParams, ref string errorMessage);

        void GetProgressStatus(ref int value, ref string message);

        bool isValidDeveloperID(ref System.Type objType);

        string ProgramPath();

        int ClassCount();

        string ClassName(int clsID);

        int MaterialCount();

        string MaterialName(int matID);

        /// <summary>
        /// ToolName takes the same three leading arguments as this method plus a further int.
        /// </summary>
        int ToolCount(int matIDnew, int clsID, int opType);

        string ToolName(int matIDnew, int clsID, int opType, int toolCount);

        int ClassIndex(string sclassName);

        int MaterialIndex(string smaterialName);


    }
}
