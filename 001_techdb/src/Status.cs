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
        public StatusInfo Info { get; set; }
        public StatusInfo DBInfo { get; set; }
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

    /// <summary>
    /// A KeyValuePair held as a class: edge-js under Mono crashes handing a struct to the
    /// interface, which gets the same Key and Value either way.
    /// </summary>
    public class StatusInfo
    {
        public string Key { get; }
        public string Value { get; }

        public StatusInfo(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public static implicit operator StatusInfo(KeyValuePair<string, string> pair)
        {
            return new StatusInfo(pair.Key, pair.Value);
        }
    }
}
