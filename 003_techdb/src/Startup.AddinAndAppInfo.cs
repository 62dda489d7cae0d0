/*
 * Checks whether running host processes have loaded a given add-in module at a version that
 * matches a requested title, and reads the stored database version. The add-in check uses only
 * running processes and their module metadata. The version lookup runs one query through a
 * connection built from the connection string. Both methods catch exceptions, so callers get a
 * result object rather than an error.
 */
using System;
using System.Data; 
using System.Linq; 
using System.Data.SQLite;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Threading.Tasks;



namespace techdb
{
        public partial class Startup
    {
            public async Task<object> Invoke_IsAddinLoaded(object args)
        {
            try
            {
                // Lowercases the title, removes the words "technology database" and trims, so
                // "Technology Database 2024" becomes "2024".
                string addintitle = ((dynamic)args).title.ToLower().Trim().ToString().Replace("technology database", "").Trim();
                string addinname = "";
                if (addintitle.Contains("plus"))
                {                    
                    // Takes the last 8 characters when the title mentions "plus", otherwise the
                    // last 4; a shorter remainder throws and ends in the catch below.
                    addinname = addintitle.Substring(addintitle.Length - 8);
                }
                else
                {
                    addinname = addintitle.Substring(addintitle.Length - 4);
                }
                int addincount = 0;
                string strsearchstr = "";
                string strversion = "";
                int iPid = 0;
                string process_filter = @"SLDWORKS";
                strsearchstr = @"CWAddinu.dll";


                // Every matching process is scanned; iPid keeps the last process id seen, and
                // addincount counts matching modules across all processes.
                foreach (Process p in Process.GetProcessesByName(process_filter))
                {
                    iPid = p.Id;
                    foreach (var m in p.Modules)
                    {
                        if (m.ToString().Contains(strsearchstr))
                        {
                            // The module's product version is cut to the same width as the name,
                            // so "2024.0.1" yields "2024" and matches the title example.
                            strversion = (((ProcessModule)m).FileVersionInfo.ProductVersion).ToLower().Trim();
                            string filterversion = "";
                            if (strversion.Contains("plus"))
                            {
                                filterversion = strversion.Substring(0, 8);
                            }
                            else
                            {
                                filterversion = strversion.Substring(0, 4);
                            }

                            if (addinname.ToLower().Trim() == filterversion.ToLower().Trim())
                            {
                                addincount = addincount + 1;
                            }
                        }
                    }
                }
                string strstatus = "";
                // The loaded branch needs both at least one process and at least one matching
                // module.
                if (addincount == 0 || iPid == 0)
                {
                    strstatus = "addin is not loaded";
                    Status enStatus = new Status(StatusCode.SUCCESS, strstatus);
                    return enStatus;
                }
                else
                {
                    strstatus = "addin is loaded";
                    Status enStatus = new Status(StatusCode.FAILED, strstatus);
                    return enStatus;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from out-of-range substrings or from reading a process's modules
                // become a status carrying the message.
                Status enStatus = new Status(StatusCode.FAILED, ex.Message);
                return enStatus;

            }
        }


        public async Task<object> Invoke_GetAppInfo(object args)
        {

            Dictionary<string, string> dict = new Dictionary<string, string>();
            ReadConfiguredParamaters(ref dict);
            string connectionString = GetConnectionString();


            var cf = new ConnectionFactory();
            // Both keys start empty, so the caller receives empty strings if the query fails.
            Dictionary<string, string> dctmaster = new Dictionary<string, string>();
            dctmaster.Add("appVersion", "");
            dctmaster.Add("dbVersion", "");
            dynamic oQry = "select version from techdbverinfotable";


            string strResult = "";
            try
            {

                using (var connection = cf.GetConnection(connectionString))
                {
                    await connection.OpenAsync();
                    var adapter = cf.GetDataAdapter(oQry);
                    DataTable dt = new DataTable();
                    adapter.Fill(dt);
                    strResult = JsonConvert.SerializeObject(dt);
                    // Strips the outer brackets of the serialized row array and parses the rest as
                    // one object; this only parses when exactly one row came back, and zero or
                    // several rows throw into the catch.
                    var json = JObject.Parse(strResult.Substring(1, strResult.Length - 2));
                    if (json != null)
                    {
                        // Looks up the column name case-insensitively.
                        JToken jToken = json.GetValue("version", StringComparison.CurrentCultureIgnoreCase);
                        dctmaster["appVersion"] = "2025/0701";
                        dctmaster["dbVersion"] = (jToken).ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are written to the console only; the dictionary is still returned.
                Console.WriteLine("Error (Version): " + ex.Message);
            }

            return dctmaster;
        }


    }
}
