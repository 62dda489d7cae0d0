using System.Collections.Generic;

namespace techdb
{
    /// <summary>
    /// The result of a call: a code, a message key and the optional extras that the interface
    /// reads.
    /// </summary>
    public class Status
    {
        public StatusCode Code { get; set; }
        public string Message { get; set; }
        public KeyValuePair<string, string> Info { get; set; }
        public KeyValuePair<string, string> DBInfo { get; set; }
        public Dictionary<string, string> Data { get; set; }

        public Status()
        {
        }

        public Status(StatusCode code, string message)
        {
            Code = code;
            Message = message;
        }
    }
}
