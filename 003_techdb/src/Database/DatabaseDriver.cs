using System;

namespace techdb.Database
{
    /// <summary>
    /// A database driver holds one open connection until its dispose member closes it.
    /// </summary>
    public abstract class DatabaseDriver : IDisposable
    {
        protected dynamic connection = null;

        /// <summary>
        /// Opens the connection that ConnectionFactory picks for the string; a connection that
        /// fails to open is disposed before the error goes to the caller.
        /// </summary>
        protected void OpenConnection(string connectionString)
        {
            connection = new ConnectionFactory().GetConnection(connectionString);
            try
            {
                connection.Open();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (connection != null)
            {
                connection.Close();
                connection.Dispose();
                connection = null;
            }
        }
    }

    public class NpgreSQL : DatabaseDriver
    {
        public void DisposeNpgreSQLConnection()
        {
            Dispose();
        }
    }

    public class SharePointDB : DatabaseDriver
    {
        public void DisposeSharePointDBConnection()
        {
            Dispose();
        }
    }

    public class SSRIDB : DatabaseDriver
    {
        public void DisposeSSRIDBConnection()
        {
            Dispose();
        }
    }
}
