// Stand-in for System.Data.OleDb with the Jet 4.0 provider, which Mono lacks (its OleDb throws
// NotImplementedException). A Jet file is a SQLite file here, reached through Mono.Data.Sqlite:
// Jet SQL is rewritten where SQLite's syntax differs, and values come back typed as Jet gives
// them (integers as Int32). With Extended Properties "text;…", as with Jet's text driver, Data
// Source is a folder and each delimited file in it is a read-only table named by its file name,
// every column text, read as the file is when each statement or schema call runs.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public sealed class OleDbSchemaGuid
	{
		public static readonly Guid Tables	= new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
		public static readonly Guid Columns	= new Guid("c8b52214-5cf3-11ce-ade5-00aa0044773d");
	}

	public sealed class OleDbConnection : DbConnection
	{
		private static readonly string[] TextExtensions	= {".txt", ".csv", ".tab", ".asc"};

		public OleDbConnection(string connectionString)
		{
			ConnectionString	= connectionString;
		}

		public override string			ConnectionString	{get; set;}
		public string					Provider			{get {return Setting("Provider");}}
		public override string			DataSource			{get {return Setting("Data Source");}}
		public override string			Database			{get {return string.Empty;}}
		public override string			ServerVersion		{get {return "04.00.0000";}}
		public override ConnectionState	State				{get {return Sqlite == null ? ConnectionState.Closed : ConnectionState.Open;}}

		internal SqliteConnection		Sqlite				{get; private set;}

		/// <summary>Data Source as a path of this machine.</summary>
		internal string LocalDataSource
		{
			get {return DataSource.Replace('\\', Path.DirectorySeparatorChar);}
		}

		/// <summary>
		/// Opens the file that Data Source names, and fails as Jet does when it is missing; a text
		/// folder is read into memory, and read again at each statement or schema call.
		/// </summary>
		public override void Open()
		{
			string properties	= Setting("Extended Properties");

			if (properties.StartsWith("text", StringComparison.OrdinalIgnoreCase))
			{
				Sqlite	= Connect(":memory:");
				LoadTextFolder(LocalDataSource, properties);
				return;
			}

			if (!File.Exists(LocalDataSource))
				throw new FileNotFoundException("Could not find file '" + LocalDataSource + "'.", LocalDataSource);

			Sqlite	= Connect(LocalDataSource);
		}

		public override void Close()
		{
			if (Sqlite != null)
				Sqlite.Dispose();
			Sqlite	= null;
		}

		/// <summary>
		/// Tables: TABLE_NAME and TABLE_TYPE. Columns: TABLE_NAME, COLUMN_NAME, DATA_TYPE (the OLE DB
		/// type code, Int32), COLUMN_FLAGS (memo or text) and ORDINAL_POSITION (from 1). The third
		/// restriction, when given, is the table's name.
		/// </summary>
		public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
		{
			ReadTextFolder();
			string onlyTable	= restrictions != null && restrictions.Length > 2 ? restrictions[2] as string : null;
			DataTable result	= new DataTable();
			result.Columns.Add("TABLE_NAME");

			List<string> tables	= TableNames().Where(name => onlyTable == null || string.Equals(name, onlyTable, StringComparison.OrdinalIgnoreCase)).ToList();

			if (schema == OleDbSchemaGuid.Tables)
			{
				result.Columns.Add("TABLE_TYPE");
				foreach (string table in tables)
					result.Rows.Add(table, "TABLE");
				return result;
			}

			result.Columns.Add("COLUMN_NAME");
			result.Columns.Add("DATA_TYPE", typeof(int));
			result.Columns.Add("COLUMN_FLAGS", typeof(long));
			result.Columns.Add("ORDINAL_POSITION", typeof(long));

			foreach (string table in tables)
			{
				List<string[]> columns	= TableColumns(table);
				for (int i = 0; i < columns.Count; i++)
				{
					string type	= columns[i][1].ToUpperInvariant();
					result.Rows.Add(table, columns[i][0], JetType(type), type.Contains("MEMO") ? 234L : 106L, i + 1L);
				}
			}

			return result;
		}

		internal List<string> TableNames()
		{
			return Rows("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name").Select(row => row[0]).ToList();
		}

		/// <summary>
		/// Name, declared type and primary key order of each column, in the table's order.
		/// </summary>
		internal List<string[]> TableColumns(string table)
		{
			return Rows("PRAGMA table_info([" + table + "])").Select(row => new[] {row[1], row[2], row[5]}).ToList();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Close();
			base.Dispose(disposing);
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException();
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			return new OleDbTransaction(this, Sqlite.BeginTransaction());
		}

		protected override DbCommand CreateDbCommand()
		{
			return new OleDbCommand(null, this);
		}

		private static int JetType(string declaredType)
		{
			if (declaredType.Contains("BINARY") || declaredType.Contains("BLOB"))
				return 128;
			if (declaredType.Contains("INT") || declaredType.Contains("LONG") || declaredType.Contains("COUNTER"))
				return 3;
			if (declaredType.Contains("DOUB") || declaredType.Contains("REAL") || declaredType.Contains("FLOA"))
				return 5;
			if (declaredType.Contains("BIT"))
				return 11;
			if (declaredType.Contains("DATE"))
				return 7;
			if (declaredType.Contains("GUID"))
				return 72;
			return 130;
		}

		private string Setting(string key)
		{
			DbConnectionStringBuilder builder	= new DbConnectionStringBuilder {ConnectionString = ConnectionString};
			object value;
			return builder.TryGetValue(key, out value) ? value.ToString() : string.Empty;
		}

		/// <summary>
		/// A text connection reads its folder's files anew, as Jet's text driver does.
		/// </summary>
		internal void ReadTextFolder()
		{
			string properties	= Setting("Extended Properties");
			if (Sqlite != null && properties.StartsWith("text", StringComparison.OrdinalIgnoreCase))
				LoadTextFolder(LocalDataSource, properties);
		}

		private static SqliteConnection Connect(string path)
		{
			SqliteConnection connection	= new SqliteConnection(new SqliteConnectionStringBuilder {DataSource = path}.ConnectionString);
			connection.Open();
			return connection;
		}

		private List<string[]> Rows(string sql)
		{
			List<string[]> rows	= new List<string[]>();
			using (SqliteCommand command = new SqliteCommand(sql, Sqlite))
			using (SqliteDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
					rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)).ToArray());
			}
			return rows;
		}

		/// <summary>
		/// FMT=Delimited(x) gives the delimiter (a comma otherwise); HDR=No names the columns F1,
		/// F2…; an empty cell is Null.
		/// </summary>
		private void LoadTextFolder(string folder, string properties)
		{
			Match format		= Regex.Match(properties, @"FMT=Delimited\((.+?)\)", RegexOptions.IgnoreCase);
			string delimiter	= format.Success ? format.Groups[1].Value : ",";
			bool header			= !Regex.IsMatch(properties, @"HDR=No", RegexOptions.IgnoreCase);

			foreach (string table in TableNames())
				using (SqliteCommand drop = new SqliteCommand("DROP TABLE [" + table + "]", Sqlite))
					drop.ExecuteNonQuery();

			foreach (string file in Directory.GetFiles(folder))
			{
				if (!TextExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
					continue;

				List<string[]> lines	= File.ReadAllLines(file).Where(line => line.Trim() != string.Empty).Select(line => SplitLine(line, delimiter)).ToList();
				if (lines.Count == 0)
					continue;

				int width			= lines.Max(cells => cells.Length);
				string[] names		= Enumerable.Range(0, width).Select(i => header && i < lines[0].Length ? lines[0][i] : "F" + (i + 1)).ToArray();
				string table		= Path.GetFileName(file);

				using (SqliteTransaction transaction = Sqlite.BeginTransaction())
				{
					using (SqliteCommand create = new SqliteCommand("CREATE TABLE [" + table + "] (" + string.Join(", ", names.Select(name => "[" + name + "] TEXT")) + ")", Sqlite, transaction))
						create.ExecuteNonQuery();

					using (SqliteCommand insert = new SqliteCommand("INSERT INTO [" + table + "] VALUES (" + string.Join(", ", names.Select((name, i) => "@p" + i)) + ")", Sqlite, transaction))
					{
						foreach (string[] cells in lines.Skip(header ? 1 : 0))
						{
							insert.Parameters.Clear();
							for (int i = 0; i < width; i++)
								insert.Parameters.AddWithValue("@p" + i, i < cells.Length && cells[i] != string.Empty ? (object) cells[i] : DBNull.Value);
							insert.ExecuteNonQuery();
						}
					}

					transaction.Commit();
				}
			}
		}

		private static string[] SplitLine(string line, string delimiter)
		{
			List<string> cells	= new List<string>();
			StringBuilder cell	= new StringBuilder();
			bool quoted			= false;

			for (int i = 0; i < line.Length; i++)
			{
				if (line[i] == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
					cell.Append(line[i++]);
				else if (line[i] == '"')
					quoted	= !quoted;
				else if (!quoted && string.CompareOrdinal(line, i, delimiter, 0, delimiter.Length) == 0)
				{
					cells.Add(cell.ToString());
					cell.Clear();
					i		+= delimiter.Length - 1;
				}
				else
					cell.Append(line[i]);
			}

			cells.Add(cell.ToString());
			return cells.ToArray();
		}
	}

	/// <summary>A transaction on the connection's file, through SQLite's.</summary>
	public sealed class OleDbTransaction : DbTransaction
	{
		private readonly OleDbConnection _connection;

		internal OleDbTransaction(OleDbConnection connection, SqliteTransaction sqlite)
		{
			_connection	= connection;
			Sqlite		= sqlite;
		}

		internal SqliteTransaction				Sqlite			{get; private set;}
		public override IsolationLevel			IsolationLevel	{get {return Sqlite.IsolationLevel;}}
		protected override DbConnection			DbConnection	{get {return _connection;}}

		public override void Commit()
		{
			Sqlite.Commit();
		}

		public override void Rollback()
		{
			Sqlite.Rollback();
		}
	}

	public sealed class OleDbCommand : DbCommand
	{
		public OleDbCommand()
		{
		}

		public OleDbCommand(string commandText, OleDbConnection connection)
		{
			CommandText	= commandText;
			Connection	= connection;
		}

		public override string			CommandText				{get; set;}
		public override int				CommandTimeout			{get; set;}
		public override CommandType		CommandType				{get; set;}
		public override bool			DesignTimeVisible		{get; set;}
		public override UpdateRowSource	UpdatedRowSource		{get; set;}
		protected override DbConnection	DbConnection			{get; set;}
		protected override DbTransaction DbTransaction			{get; set;}

		protected override DbParameterCollection DbParameterCollection
		{
			get {throw new NotSupportedException();}
		}

		public override int ExecuteNonQuery()
		{
			using (SqliteCommand command = CreateSqliteCommand())
				return command.ExecuteNonQuery();
		}

		public override object ExecuteScalar()
		{
			using (DbDataReader reader = ExecuteReader())
				return reader.Read() ? reader.GetValue(0) : null;
		}

		/// <summary>
		/// The rows are read at once, so no reader holds the file open; integers come back as
		/// Int32, as from Jet.
		/// </summary>
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			DataTable table	= new DataTable();

			using (SqliteCommand command = CreateSqliteCommand())
			using (SqliteDataReader reader = command.ExecuteReader())
			{
				List<object[]> rows	= new List<object[]>();
				while (reader.Read())
					rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => JetValue(reader.GetValue(i))).ToArray());

				for (int i = 0; i < reader.FieldCount; i++)
				{
					object first	= rows.Select(row => row[i]).FirstOrDefault(value => value != DBNull.Value);
					Type type		= first != null ? first.GetType() : reader.GetFieldType(i);
					table.Columns.Add(reader.GetName(i), type == typeof(long) ? typeof(int) : type);
				}

				foreach (object[] row in rows)
					table.Rows.Add(row);
			}

			return table.CreateDataReader();
		}

		public override void Cancel()
		{
		}

		public override void Prepare()
		{
		}

		protected override DbParameter CreateDbParameter()
		{
			throw new NotSupportedException();
		}

		private static object JetValue(object value)
		{
			return value is long && (long) value >= int.MinValue && (long) value <= int.MaxValue ? (object) (int) (long) value : value;
		}

		private SqliteCommand CreateSqliteCommand()
		{
			SqliteConnection sqlite	= ((OleDbConnection) Connection).Sqlite;
			if (sqlite == null)
				throw new InvalidOperationException("The connection is not open.");
			((OleDbConnection) Connection).ReadTextFolder();
			return new SqliteCommand(Translate(CommandText), sqlite, Transaction == null ? null : ((OleDbTransaction) Transaction).Sqlite);
		}

		/// <summary>
		/// Rewrites what SQLite reads otherwise: #date# and {guid {…}} literals, [a]![b], UPDATE …
		/// INNER JOIN … SET, COUNTER columns, and index names, which Jet keeps per table.
		/// </summary>
		internal static string Translate(string sql)
		{
			const RegexOptions Options	= RegexOptions.IgnoreCase | RegexOptions.Singleline;

			sql	= Regex.Replace(sql, @"#([^#']+)#", match =>
			{
				DateTime date;
				return DateTime.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? "'" + date.ToString("yyyy'-'MM'-'dd HH':'mm':'ss", CultureInfo.InvariantCulture) + "'" : match.Value;
			});
			sql	= Regex.Replace(sql, @"\{guid\s*(\{[^}]*\})\}", "'$1'", Options).Replace("]![", "].[");

			Match join	= Regex.Match(sql, @"^\s*UPDATE\s+(\S+)\s+INNER\s+JOIN\s+(\S+)\s+ON\s+(.+?)\s+SET\s+(.+?)\s*;?\s*$", Options);
			if (join.Success)
				sql	= "UPDATE " + join.Groups[1].Value + " SET " + Regex.Replace(join.Groups[4].Value, @"(^|,)\s*" + Regex.Escape(join.Groups[1].Value) + @"\.", "$1") + " FROM " + join.Groups[2].Value + " WHERE " + join.Groups[3].Value;

			if (Regex.IsMatch(sql, @"^\s*(CREATE|ALTER)\s+TABLE", Options))
				sql	= Regex.Replace(sql, @"\bCOUNTER\b", "INTEGER PRIMARY KEY AUTOINCREMENT", Options);

			return Regex.Replace(sql, @"^\s*CREATE\s+(UNIQUE\s+)?INDEX\s+\[?(\w+)\]?\s+ON\s+\[?(\w+)\]?(.*?)(\s+WITH\s+PRIMARY)?\s*;?\s*$", "CREATE $1INDEX [$3_$2] ON [$3]$4", Options);
		}
	}
}
