/*
 * Gets the list of databases on a SQL Server by querying sys.databases and returns their names as
 * a JSON array inside a Status. The method opens a connection, begins a transaction on it, then
 * runs the query through a command bound to both; any exception along the way becomes a FAILED
 * Status.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
namespace techdb
{
    public partial class Startup
    {
		public async Task<object> Invoke_GetSQLDatabases(dynamic args)
		{
			Status status = new Status();
			List<string> records = new List<string>();
			ConnectionFactory csf = new ConnectionFactory();
			dynamic conn = null;
			dynamic transaction = null;
			try
			{
				String connectionString = Utils.GetSQLServerConnectionString(args);
				using (conn = csf.GetConnection(connectionString))
				{
					await conn.OpenAsync();
					using (transaction = conn.BeginTransaction())
					{
						bool isSQLite = Utils.IsSQLiteDatabase(ref conn);
						String sql = @"SELECT * FROM sys.databases";
						using (var cmd = ConnectionFactory.GetDbCommand(ref conn, ref transaction, isSQLite ? ConnectionType.SQLiteType : ConnectionType.OleDBType, sql))
						{
							using (var dr = cmd.ExecuteReader())
							{
								if (dr.HasRows)
								{
									while (dr.Read())
									{
										// Only the first column of each row is kept, turned into
										// text with ToString.
										records.Add(dr.GetValue(0).ToString());
									}
									// Returning here disposes the reader, command, transaction and
									// connection without reaching Commit.
									return new Status(StatusCode.SUCCESS, JsonConvert.SerializeObject(records));
								}
							}
						}
						// Reached only when the query returned no rows.
						transaction.Commit();
					}
				}
			}
			catch (Exception ep)
			{
				Console.WriteLine(ep.Message);
				status.Message = ep.Message;
				status.Code = StatusCode.FAILED;
				return status;
			}
			// Reached when no rows were returned; the code keeps the default from new Status().
			return new Status(status.Code, JsonConvert.SerializeObject(records));
		}
	}
}
