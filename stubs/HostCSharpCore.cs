// Stand-in for HostCSharpCore, the SDK of the host application that techdb calls back for its
// message boxes. Nothing is shown: a message box's text is written to the console.
using System;
using System.Threading.Tasks;

namespace HostCSharpCore
{
    public static class Host
    {
        public static Task InvokeAsync(string target, string action, object payload)
        {
            object text = payload?.GetType().GetProperty("text")?.GetValue(payload);
            Console.WriteLine("[" + target + " " + action + "] " + text);
            return Task.CompletedTask;
        }
    }

    public static class Utils
    {
        public static string Getuischeme(string scheme)
        {
            return scheme;
        }
    }

    public static class Constants
    {
        public enum messageboxicon { information }

        public enum messageboxbutton { ok }
    }
}
