/*
 * Opens a SQLite connection as soon as it is constructed, through the shared driver base.
 */
namespace techdb.Database
{
    public class SQLiteDB : DatabaseDriver
    {
        public SQLiteDB(string connectionString)
        {
            OpenConnection(connectionString);
        }

        public void DisposeSQLiteConnection()
        {
            Dispose();
        }
    }
}
