/*
 * Returns data for three async entry points that take dynamic arguments. One lists the class names
 * reported by the object from GetMatlibObject as zero-based OutParam entries. The other two
 * resolve the post controller folder through getPostControllerPath and either list the .ctl files
 * beneath it or return the folder itself. Each one logs a caught exception to the console and
 * returns null.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data.SQLite;
using Newtonsoft.Json.Linq;
using Microsoft.CSharp.RuntimeBinder;
using System.Windows.Forms;
namespace techdb
{
    public partial class Startup
    {
        public async Task<object> GetMachineDuty(dynamic args)
        {
            try
            {
                bool blnStatus = false;
                dynamic matlib = GetMatlibObject(ref blnStatus);
                int classCount = matlib.ClassCount();
                Console.WriteLine("Class Count : " + classCount);
                List<OutParam> classList = new List<OutParam>();
                // The class source is read with 1-based indices from 1 through classCount.
                // OutParam receives i - 1, so the name from ClassName(1) is stored with index 0.
                for (int i = 1; i <= classCount; i++)
                {
                    string className = matlib.ClassName(i);
                    Console.WriteLine("Class Name : " + className);
                    OutParam par = new OutParam(i - 1, className);
                    classList.Add(par);
                }
                return classList;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (GetMachineDuty) : " + ex.Message);
            }
            return null;
        }
        public async Task<object> GetPostController(dynamic args)
        {
            try
            {
                List<string> dc = new List<string>();
                string  LayoutFile = getPostControllerPath();
                if (LayoutFile.EndsWith("\\"))
                {
                    // For a path like "C:\ctl\", GetDirectoryName gives "C:\ctl". Only the
                    // trailing separator is dropped, so each file path below still starts with a
                    // backslash once this prefix is removed.
                    LayoutFile = Path.GetDirectoryName(LayoutFile);
                }
                Console.WriteLine("Controller Path :" + LayoutFile);
                //ctl
                var files = Directory.GetFiles(LayoutFile, "*.ctl", SearchOption.AllDirectories);
                string  controller;
                foreach (string file in files)
                {
                    controller = file.Replace(LayoutFile, "");
                    // For "C:\ctl\sub\a.ctl" this gives "SUB\A.CTL". Upper-casing lets Distinct
                    // merge names that differ only in case.
                    dc.Add(controller.Substring(1).ToUpper());
                }
                return dc.Distinct();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (GetPostController): " + ex.Message);
            }
            return null;
        }
        public async Task<object> GetPostControllerPath(dynamic args)
        {
            try
            {
                string LayoutFile = getPostControllerPath();
                if (LayoutFile.EndsWith("\\"))
                {
                    LayoutFile = Path.GetDirectoryName(LayoutFile);
                }
                Console.WriteLine("Controller Path :" + LayoutFile);

                return LayoutFile.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error (GetPostController): " + ex.Message);
            }
            return null;
        }
    }
}
