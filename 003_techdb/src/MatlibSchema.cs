/*
 * Bundles nine values, seven integers and two strings, which the constructor copies unchanged into
 * same-named public fields. Nothing is validated or derived, and the fields stay writable
 * afterwards.
 */
namespace techdb
{
    public class MatlibSchema
    {       
        public int opType_matlib;
        public int clsIDnew_matlib;
        public int matIDnew_matlib;
        public string sMaterialname_matlib;
        public int lTMCPriorityCnt_matlib;
        public int nToolCount_matlib;
        public string sToolName_matlib;

        public int opMapCount_matlib;
        public int opturnMapCount_matlib;

        /// <summary>
        /// Each parameter has the same name as its field, so the this. qualifier is what makes each
        /// assignment write the field rather than the parameter; the argument order matches the
        /// field order.
        /// </summary>
        public MatlibSchema(int opType_matlib, int clsIDnew_matlib, int matIDnew_matlib, string sMaterialname_matlib, int lTMCPriorityCnt_matlib, int nToolCount_matlib, string sToolName_matlib, int opMapCount_matlib, int opturnMapCount_matlib)
        {
            this.opType_matlib = opType_matlib;
            this.clsIDnew_matlib = clsIDnew_matlib;
            this.matIDnew_matlib = matIDnew_matlib;
            this.sMaterialname_matlib = sMaterialname_matlib;
            this.lTMCPriorityCnt_matlib = lTMCPriorityCnt_matlib;
            this.nToolCount_matlib = nToolCount_matlib;
            this.sToolName_matlib = sToolName_matlib;

            this.opMapCount_matlib = opMapCount_matlib;
            this.opturnMapCount_matlib = opturnMapCount_matlib;
        }   
    }
}
