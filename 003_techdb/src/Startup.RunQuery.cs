/*
 * Runs the SQL text in args.query against a SQLite connection kept in _connection and returns the
 * result rows as a JSON string. The connection is shared across calls and is reopened only when it
 * is missing, closed or broken. On failure it logs the error, returns null for some known
 * messages, and for two specific error codes returns a message carrying the configured
 * linkedDatabase value.
 */
using System.Runtime.CompilerServices;
using System.Data;
using System.Data.SQLite;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Xml.Serialization;


namespace techdb
{
	public partial class Startup
	{
		/// <summary>
		///  Query results for topic
		/// </summary>
		public async Task<object> RunQuery(dynamic args)
		{
			ConnectionFactory connfactory = new ConnectionFactory();

			try
			{
				var connstr = GetConnectionString();
				
				if (_connection == null || _connection.State == ConnectionState.Closed || _connection.State == ConnectionState.Broken)
				{
					_connection = connfactory.GetConnection(connstr);
					await _connection.OpenAsync();
				}

				// _connection is passed by ref, so the factory may replace the shared connection.
				using (var adapter = ConnectionFactory.GetDataAdapter(ref _connection, args.query))
				{
					var dt = new DataTable();

					adapter.Fill(dt);

					return JsonConvert.SerializeObject(dt);
				}
			}
            catch (System.Exception e)
			{
				System.Console.WriteLine($"Error (RunQuery): {e.Message}");

				System.Console.WriteLine($"Error (RunQuery): {e.Message} , Error Code:{e.HResult}, Inner Exception :{e.InnerException?.ToString()}");
				// The message checks run first, so these errors return null even if their HResult
				// matches below.
				if (e.Message.Contains("unable to open database file") || e.Message.Contains("Could not find file") || e.Message.Contains("SQL logic error or missing database") || e.Message.Contains("constraint failed") )
				{
					return null;
				}
				if (e.HResult == -2147467259 || e.HResult == -2147217911)
				{
					Dictionary<string, string> ConfigurableParamDict = new Dictionary<string, string>();
					ReadConfiguredParamaters(ref ConfigurableParamDict);
					string message = ConfigurableParamDict["linkedDatabase"];

					// The configured linkedDatabase value is embedded in square brackets in the
					// returned text.
					return $"Error (RunQuery):sReadOnlyDBMessage:, [{message.ToString()}]";
				}

				return null;
			}
		}
	}
}
