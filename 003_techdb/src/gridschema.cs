/*
 * Carries eleven values, nine strings plus a status flag and an integer ID, all copied unchanged
 * by the constructor into public fields.
 */
namespace techdb
{
    public class gridschema
    {
        public string databasetype;
        public string filepath;
        public string servername;
        public string dbname;
        public string auth;
        public string userid;
        public string passwoard;
        public bool status;
        public int ID;
        public string finalcolumn;
        public string finalsettingdescription;

        /// <summary>
        /// The constructor takes finalcolumn before ID, unlike the field order, so positional
        /// callers must pass the string ahead of the integer.
        /// </summary>
        public gridschema(string databasetype, string filepath,string servername,string dbname,string auth,string userid, string passwoard,bool status, string finalcolumn,int ID,string finalsettingdescription) 
        {
            this.databasetype = databasetype;
            this.filepath = filepath;
            this.servername = servername;
            this.dbname = dbname;
            this.auth = auth;
            this.userid = userid;
            this.passwoard = passwoard;
            this.status = status;
            this.ID = ID;
            this.finalcolumn = finalcolumn;
            this.finalsettingdescription = finalsettingdescription;

        }
    }
}
