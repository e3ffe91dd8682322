// Stand-in for the ADO (ADODB) and ADO Extensions (ADOX) COM libraries, which Mono cannot reach:
// the catalogue creates the file behind a Jet connection string, reads its tables and columns,
// and renames a column in the file (SQLite, through the OleDb stand-in).
using System;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace ADODB
{
	public class ConnectionClass
	{
		internal OleDbConnection Connection {get; private set;}

		public void Open(string connectionString, string userId, string password, int options)
		{
			Connection	= new OleDbConnection(connectionString);
			Connection.Open();
		}

		public void Close()
		{
			Connection.Close();
		}
	}
}

namespace ADOX
{
	public class Catalog
	{
		public object ActiveConnection {get; set;}

		public Tables Tables
		{
			get {return new Tables(((ADODB.ConnectionClass) ActiveConnection).Connection);}
		}

		/// <summary>Creates an empty database file; an existing one is refused, as Jet does.</summary>
		public void Create(string connectionString)
		{
			string path	= new OleDbConnection(connectionString).LocalDataSource;
			if (File.Exists(path))
				throw new IOException("Database already exists.");
			SqliteConnection.CreateFile(path);
		}
	}

	public class CatalogClass : Catalog
	{
	}

	public class Tables
	{
		private readonly OleDbConnection _connection;

		internal Tables(OleDbConnection connection)
		{
			_connection	= connection;
		}

		public Table this[string name]
		{
			get
			{
				string table	= _connection.TableNames().FirstOrDefault(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));
				if (table == null)
					throw new ArgumentException("Item cannot be found in the collection corresponding to the requested name or ordinal.");
				return new Table {Columns = new Columns(_connection, table)};
			}
		}

		public void Refresh()
		{
		}
	}

	public class Table
	{
		public Columns Columns {get; internal set;}
	}

	public class Columns
	{
		private readonly OleDbConnection _connection;
		private readonly string _table;

		internal Columns(OleDbConnection connection, string table)
		{
			_connection	= connection;
			_table		= table;
		}

		/// <summary>An INTEGER primary key is the only counter that the OleDb stand-in writes.</summary>
		public Column this[string name]
		{
			get
			{
				string[] column	= _connection.TableColumns(_table).FirstOrDefault(item => string.Equals(item[0], name, StringComparison.OrdinalIgnoreCase));
				if (column == null)
					throw new ArgumentException("Item cannot be found in the collection corresponding to the requested name or ordinal.");
				return new Column(_connection, _table, column[0], column[1].ToUpperInvariant() == "INTEGER" && column[2] != "0");
			}
		}
	}

	public class Column
	{
		private readonly OleDbConnection _connection;
		private readonly string _table;
		private string _name;

		internal Column(OleDbConnection connection, string table, string name, bool autoIncrement)
		{
			_connection	= connection;
			_table		= table;
			_name		= name;
			Properties	= new Properties(autoIncrement);
		}

		public Properties Properties {get; private set;}

		/// <summary>Setting the name renames the column in the file.</summary>
		public string Name
		{
			get {return _name;}
			set
			{
				using (SqliteCommand command = new SqliteCommand("ALTER TABLE [" + _table + "] RENAME COLUMN [" + _name + "] TO [" + value + "]", _connection.Sqlite))
					command.ExecuteNonQuery();
				_name	= value;
			}
		}
	}

	public class Properties
	{
		private readonly bool _autoIncrement;

		internal Properties(bool autoIncrement)
		{
			_autoIncrement	= autoIncrement;
		}

		public Property this[string name]
		{
			get {return name == "AutoIncrement" ? new Property {Value = _autoIncrement} : null;}
		}
	}

	public class Property
	{
		public object Value {get; set;}
	}
}
