/*
 * Async handlers take a dynamic argument object and pass it to matching async workers, but the
 * tool-material update first requires a non-null object from GetMatlibObject.
 */
using System;
using System.IO.Compression;
using System.Dynamic;
using System.Data.SQLite;
using System.Timers;
using System.Windows.Forms;
using System.Data.SqlTypes;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RuntimeBinder = Microsoft.CSharp.RuntimeBinder;

namespace techdb
{
    public partial class Startup
    {
        public async Task<object> UpdateToolMaterial(dynamic args)
        {
            bool is64BitInstalled = false;
            var matlibObject = GetMatlibObject(ref is64BitInstalled);
            // A null result returns a FAILED status and skips the update entirely.
            if (matlibObject == null) return new Status(StatusCode.FAILED, "sMatlibIsNotInstalled");
            return await UpdateToolMaterialAsync(args);
        }

        public async Task<object> UpdateToolBlockFileData(dynamic args)
        {
            return await UpdateToolBlockFileDataAsync(args);
        }
    }
}
