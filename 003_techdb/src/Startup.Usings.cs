using System.Data.OleDb;
using System.Data.SQLite;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace techdb
{
    public partial class Startup
    {
    }
}
