/*
 * Passes the dynamic args to IsValidDBVersionToImportAsync and returns its awaited result as an
 * object.
 */
using System.Threading.Tasks;

namespace techdb
{
    public partial class Startup
    {
        public async Task<object> Invoke_IsValidDBVersionToImport(dynamic args)
        {
            return await IsValidDBVersionToImportAsync(args);
        }
    }
}
