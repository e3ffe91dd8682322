// Stand-in for the Jet Replication Objects COM library (JRO), which Mono cannot reach: the engine
// compacts the SQLite file behind a Jet connection string into a new file.
using System.Data.OleDb;
using System.IO;
using System.Runtime.InteropServices;
using Mono.Data.Sqlite;

namespace JRO
{
	[ProgId("JRO.JetEngine")]
	public class JetEngine
	{
		/// <summary>Writes a compacted copy; an existing destination is refused, as Jet does.</summary>
		public void CompactDatabase(string SourceConnection, string Destconnection)
		{
			string destination	= new OleDbConnection(Destconnection).LocalDataSource;
			if (File.Exists(destination))
				throw new IOException("Database already exists.");

			using (OleDbConnection source = new OleDbConnection(SourceConnection))
			{
				source.Open();
				using (SqliteCommand command = new SqliteCommand("VACUUM INTO @destination", source.Sqlite))
				{
					command.Parameters.AddWithValue("@destination", destination);
					command.ExecuteNonQuery();
				}
			}
		}
	}
}
