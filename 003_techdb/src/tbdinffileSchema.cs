/*
 * Holds a serial number with a file's path, name and extension, all set by the constructor.
 */
namespace techdb
{
    public class tbdinffileSchema
    {
        public int SerialNumber;
        public string filepath;
        public string filename;
        public string fileextn;
        /// <summary>
        /// The srno argument fills SerialNumber.
        /// </summary>
        public tbdinffileSchema(int srno, string filepath, string filename, string fileextn)
        {
            this.SerialNumber = srno;
            this.filepath = filepath;
            this.filename = filename;
            this.fileextn = fileextn;
        }
    }
}
