namespace techdb.Database
{
    /// <summary>
    /// A query's result as JSON text, or the error that stopped it. Public fields, so that edge
    /// hands both to the interface.
    /// </summary>
    public struct RunQueryStruct
    {
        public string result;
        public string error;
    }
}
