/*
 * Finds a compiled HTML help file in a language folder under the parent of the running assembly's
 * directory and opens it, falling back to the english folder and optionally jumping to a topic id.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace techdb
{
    public partial class Startup
    { 
        public async System.Threading.Tasks.Task<object> OpenHelp(dynamic args)
        {
            try
            {
                Console.WriteLine("Help Context ID : "+args.id );
                Console.WriteLine("Help - Folder Name : "+args.folderName);
                // fullPath is the assembly's directory, and its parent is the root for "lang": an
                // assembly in C:\app\bin gives C:\app\lang\<folder>\CAM_Help.chm.
                string fullPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string helpPath = string.Empty;
                if(args.folderName != null)
                {
                    helpPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fullPath), "lang", args.folderName.ToString());
                }
                string helpFilePath = Path.Combine(helpPath, "CAM_Help.chm");
                // If folderName is null, helpPath stays empty, so the first check looks for the
                // bare file name relative to the working directory.
                if (!File.Exists(helpFilePath))
                {
                    helpPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fullPath), "lang", "english");
                    helpFilePath = Path.Combine(helpPath, "CAM_Help.chm");
                }
                Console.WriteLine("Help file path : "+helpFilePath);
                if (File.Exists(helpFilePath))
                {
                    // With no id, help opens at its default page; otherwise the id's text is
                    // passed as the topic id.
                    if (args.id == null)
                    {
                        Help.ShowHelp(null, helpFilePath);
                    }
                    else
                    {
                        string contextId = args.id.ToString();
                        Help.ShowHelp(null, helpFilePath, HelpNavigator.TopicId, contextId);
                    }                                      
                    return new Status(StatusCode.SUCCESS, "file opened");
                }
                else
                {
                    return new Status(StatusCode.FAILED, "help file is not available");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (OpenHelp): " + ex.Message);
                // Exceptions return false rather than a Status, so callers must handle both result
                // types.
                return false;
            }

        }

    }
}
