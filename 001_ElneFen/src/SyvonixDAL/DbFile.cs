/*
 * Provides a data-access layer over Jet (.mdb) and SQL Server connections. DbFile compacts a Jet
 * database through the JRO COM engine, either in place through a temporary file or into a
 * timestamped copy that DoBackup then zips; CompactDatabase reports failures through the static
 * LastException and a false result. QueryFactory hands out Query instances cached in a static
 * table keyed by the upper-cased connection string, prefixed with the connection type when one is
 * given. Each Query probes its provider once at construction, then reopens its single connection
 * on demand for statements, readers, transactions and schema lookups, mostly storing the last
 * exception instead of throwing. QueryTransaction is an ordered list of SQL strings that
 * Query.Execute runs as one transaction.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

namespace ElneFen.SyvonixDAL
{
	/// <summary>
	/// Static helpers for Jet database files; none of them keep state except the shared
	/// LastException, which each failure overwrites and no success clears.
	/// </summary>
	public class DbFile
	{
		// ------------------------------------------------------
		/// <summary>
		/// Generate a backup of the database
		/// </summary>
		/// <param name="fileName">Database file name</param>
		/// <param name="backupFolder">Folder name where the backup should be generated</param>
		/// <returns>Full path of the generated database file.</returns>
		public static string DoBackup(string fileName, string backupFolder)
		{
			FileInfo oFile	= new FileInfo(fileName);
			// backupFolder is concatenated as is, so it must end with a path separator. The name
			// is the source stem, an underscore, the local time as 14 digits (yyyyMMddHHmmss) and
			// the original extension, e.g. app.mdb gives app_ followed by the timestamp and .mdb.
			string backupFile = backupFolder + oFile.Name.Replace(oFile.Extension, string.Empty) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + oFile.Extension;

			// A non-empty destination makes CompactDatabase write the compacted copy to backupFile
			// and leave the source file in place.
			if(CompactDatabase(fileName, backupFile))
			{
				// The archive path is the backup path with its extension text swapped for .zip, so
				// it sits beside the copy.
				Zipper backupZip	= new Zipper(backupFile.Replace(oFile.Extension, ".zip"), backupFile);

				// Three outcomes: the zip path once the uncompressed copy is deleted, the
				// uncompressed copy's path if zipping returns false, or an empty string if
				// compaction failed, with the reason in LastException.
				if(backupZip.Zip())
				{
					File.Delete(backupFile);
					return backupZip.ZipPath;
				}
				else
					return backupFile;
			}
			else
				return string.Empty;
		}
		// ------------------------------------------------------

		// ------------------------------------------------------
		/// <summary>
		/// Compact a database
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public static bool Compact(string fileName)
		{
			// An empty destination selects in-place compaction through a temporary file in the
			// database's own folder.
			return CompactDatabase(fileName, string.Empty);
		}
		// ------------------------------------------------------

		// ------------------------------------------------------
		private static bool CompactDatabase(string sourceFile, string destFile)
		{
			FileInfo oFile	= new FileInfo(sourceFile);

			if(!oFile.Exists)
			{
				LastException = new Exception("Cannot find the database file");
				return false;
			}

			// Jet keeps a .ldb file beside an open database; its presence is taken to mean the
			// file is in use, and compaction is refused.
			string lockFile	= oFile.FullName.Replace(oFile.Extension, ".ldb");

			if(File.Exists(lockFile))
			{
				LastException = new Exception("The database is lock");
				return false;
			}

			object oJetEngine	= null;

			try
			{
				// For in-place compaction a free tmpNNNNN.mdb name is picked in the source folder,
				// since the engine cannot compact onto its own source.
				string strTempDB	= destFile == string.Empty ? GenerateFileName(oFile.DirectoryName + "\\", ".mdb") : destFile;

				// JetEngine.CompactDatabase takes a source and a destination connection string, in
				// that order.
				object[]  arrParams	= new object[]
					{
						"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + sourceFile + ";Jet OLEDB:Engine Type=5",
						"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + strTempDB  + ";Jet OLEDB:Engine Type=5"
					};

				// The engine is created late-bound by its ProgID and called through reflection, so
				// no compile-time reference to the JRO library is needed.
				oJetEngine			= Microsoft.VisualBasic.Interaction.CreateObject("JRO.JetEngine");

				oJetEngine.GetType()
						.InvokeMember("CompactDatabase", BindingFlags.InvokeMethod,
									null, oJetEngine, arrParams);

				// In-place mode swaps files: the original is deleted and the compacted temp file
				// takes its exact path.
				if(destFile == string.Empty)
				{
					oFile.Delete();
					File.Move(strTempDB, sourceFile);
				}

				// The COM reference is released explicitly so the engine does not stay alive until
				// a later garbage collection.
				if(Marshal.IsComObject(oJetEngine))
					Marshal.ReleaseComObject(oJetEngine);
				oJetEngine	= null;

				return true;
			}
			catch(Exception e)
			{
				// On failure the engine may never have been created, hence the null check before
				// releasing it.
				if(oJetEngine != null && Marshal.IsComObject(oJetEngine))
					Marshal.ReleaseComObject(oJetEngine);
				LastException	= e;
				return false;
			}
		}
		// ------------------------------------------------------

		// ------------------------------------------------------
		public static string GenerateFileName(string DirectoryPath, string FileExt)
		{
			// Dots are stripped from FileExt, so ".mdb" and "mdb" give the same template. Example:
			// DirectoryPath "C:\data\" and random value 12345 give C:\data\tmp12345.mdb;
			// DirectoryPath must end with a separator.
			string	path	= "{0}tmp{1}." + FileExt.Replace(".", "");

			System.Random rnd	= new Random();
			// Next(5000,100000) yields 5000 through 99999, so names carry four or five digits.
			int newVal	= rnd.Next(5000,100000);

			string fileName	= string.Format(path, DirectoryPath, newVal.ToString());

			// Draws again until the name is unused; the name is only checked, not reserved.
			while(File.Exists(fileName))
			{
				newVal		= rnd.Next(5000,100000);
				fileName	= string.Format(path, DirectoryPath , newVal.ToString());
			}

			return fileName;
		}
		// ------------------------------------------------------

		public static Exception LastException	{get; private set;}
	}

	// -----------------------------------------------------------------------------
	// -----------------------------------------------------------------------------

	public sealed class QueryFactory
	{
		#region Internal Class

		/// <summary>
		/// The only concrete Query, private so callers can obtain instances solely through the
		/// factory's cache.
		/// </summary>
		[Serializable()]
		class DefaultQuery : Query
		{
			/// <summary>
			/// The connection type is left at its default, OLEDbConnection, so this overload always
			/// opens an OLE DB connection.
			/// </summary>
			public DefaultQuery(string connectionString)
			{
				Init(connectionString);
			}

			public DefaultQuery(eConnectionType connectionType, string connectionString)
			{
				Init(connectionType, connectionString);
			}

			/// <summary>
			/// Deserialization restores only the connection string and type and does not call Init,
			/// so the provider stays at its default until set and no connection exists until the
			/// first OpenDatabase.
			/// </summary>
			protected DefaultQuery(System.Runtime.Serialization.SerializationInfo info,
									System.Runtime.Serialization.StreamingContext context)
			{
				this.ConnectionString	= info.GetString("connectionString");
				m_nConnectionType		= (eConnectionType) info.GetInt32("connectionType");
			}
		}

		#endregion

		#region Static Properties

		/// <summary>
		/// Maps cache keys to DefaultQuery instances; shared by every caller in the process.
		/// </summary>
		private	static readonly System.Collections.Hashtable	SArrQueries	= new System.Collections.Hashtable();
		#endregion

		#region Static Methods

		/// <summary>
		/// Keys are upper-cased, so connection strings differing only in case share one instance.
		/// An instance is cached even when its Init failed, and its LastException holds the reason.
		/// </summary>
		public static Query GetQuery(string ConnectionString)
		{
			if(!SArrQueries.ContainsKey(ConnectionString.ToUpper()))
				SArrQueries.Add(ConnectionString.ToUpper(), new DefaultQuery(ConnectionString));
			else if (SArrQueries[ConnectionString.ToUpper()] == null)
				SArrQueries[ConnectionString.ToUpper()] = new DefaultQuery(ConnectionString);

			return (DefaultQuery) SArrQueries[ConnectionString.ToUpper()];
		}

		/// <summary>
		/// The key is the enum name glued to the upper-cased string, e.g. SqlConnection with
		/// "Server=x" gives "SqlConnectionSERVER=X". Unlike the one-argument overload, a null entry
		/// is returned as is rather than replaced.
		/// </summary>
		public static Query GetQuery(eConnectionType ConnectionType, string ConnectionString)
		{
			string cacheID	= ConnectionType.ToString() + ConnectionString.ToUpper();

			if(!SArrQueries.ContainsKey(cacheID))
				SArrQueries.Add(cacheID, new DefaultQuery(ConnectionType, ConnectionString));

			return (DefaultQuery) SArrQueries[cacheID];
		}

		/// <summary>
		/// Remove from cache the sql manager builded with the given connectionString
		/// </summary>
		/// <param name="connectionString"></param>
		public static void RemoveCacheQuery(string connectionString)
		{
			// GetQuery with a connection type puts the type in front of the key.
			foreach(string cacheID in new string[]{connectionString.ToUpper(), eConnectionType.OLEDbConnection + connectionString.ToUpper(), eConnectionType.SqlConnection + connectionString.ToUpper()})
			{
				// Each of the three possible key forms is checked; any instance found is disposed,
				// closing its connection, before being dropped from the cache.
				if(SArrQueries.ContainsKey(cacheID))
				{
					((DefaultQuery) SArrQueries[cacheID]).Dispose();
					SArrQueries.Remove(cacheID);
					GC.Collect();
				}
			}
		}

		/// <summary>
		/// Creates an empty Jet database through an ADOX catalog, overwriting any file at filePath;
		/// any exception gives false.
		/// </summary>
		public static bool CreateDatabase(string filePath)
		{
			var catalog	= new ADOX.CatalogClass();
			// ACCESS_CNX supplies the Jet provider with filePath as the data source.
			string connectionString = string.Format(Query.ACCESS_CNX,filePath);

			try
			{
				System.IO.FileInfo oFile	= new System.IO.FileInfo(filePath);
				// The existing file is removed first, since creating the database onto an existing
				// path fails.
				if(oFile.Exists)
					oFile.Delete();

				catalog.Create(connectionString);
				if(Marshal.IsComObject(catalog))
					Marshal.ReleaseComObject(catalog);
			}
			catch
			{
				return false;
			}

			catalog	= null;
			GC.Collect();

			return true;
		}

		#endregion

		#region Enums

		public enum eConnectionType
		{
			/// <summary>
			/// Value 0, so a Query whose type was never set behaves as an OLE DB connection.
			/// </summary>
			OLEDbConnection,
			SqlConnection
		}
		#endregion
	}

	// -----------------------------------------------------------------------------

	[Serializable()]
	public abstract class Query : System.Runtime.Serialization.ISerializable, IDisposable
	{
		#region Constants

		/// <summary>
		/// Format string whose {0} is the database file path; used by CreateDatabase.
		/// </summary>
		public const string ACCESS_CNX			= "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};";

		/// <summary>
		/// These markers are upper-case because Init searches the upper-cased provider name and
		/// connection string.
		/// </summary>
		private const string ACCESS_PROVIDER	= "MICROSOFT.JET.OLEDB";
		private const string TEXT_PROVIDER		= "EXTENDED PROPERTIES=\"TEXT";
		private const string SQL_PROVIDER		= "SQLOLEDB";

		/// <summary>
		/// Column names of the OLE DB columns schema table that GetFields reads for each field.
		/// </summary>
		public const string SCHEMA_TABLE_FIELD_NAME		= "COLUMN_NAME";
		public const string SCHEMA_TABLE_FIELD_TYPE		= "DATA_TYPE";
		public const string SCHEMA_TABLE_FIELD_COLUMN_FLAG		= "COLUMN_FLAGS";
		public const string SCHEMA_TABLE_FIELD_ORDINAL	= "ORDINAL_POSITION";

		/// <summary>
		/// Matched against each column's DATA_TYPE in GetFields; any code not listed here falls
		/// back to Long.
		/// </summary>
		public const int SHEMA_TABLE_FIELD_TYPE_LONG	= 3;
		public const int SHEMA_TABLE_FIELD_TYPE_DOUBLE	= 5;
		public const int SHEMA_TABLE_FIELD_TYPE_BOOLEAN	= 11;
		public const int SHEMA_TABLE_FIELD_TYPE_DATE	= 7;
		public const int SCHEMA_TABLE_FIELD_TYPE_TEXT	= 130;
		public const int SCHEMA_TABLE_FIELD_TYPE_BINARY	= 128;
		public const int SCHEMA_TABLE_FIELD_TYPE_GUID	= 72;

		/// <summary>
		/// For a text column, a COLUMN_FLAGS value equal to the MEMO constant gives Memo; any other
		/// value gives Text.
		/// </summary>
		public const int SCHEMA_TABLE_FIELD_COLUMN_FLAG_MEMO = 234;
		public const int SCHEMA_TABLE_FIELD_COLUMN_FLAG_TEXT = 106;

		#endregion

		#region Properties

		/// <summary>
		/// Chooses between OleDb and SqlClient objects throughout; it must be set before Init runs.
		/// </summary>
		protected QueryFactory.eConnectionType m_nConnectionType;
		private string				m_strConnectionString	= string.Empty;
		private eProvider			m_nProvider;
		protected System.Exception	m_oException;
		/// <summary>
		/// One connection per Query shared by all methods; CloseDatabase nulls it and OpenDatabase
		/// rebuilds it on demand.
		/// </summary>
		private System.Data.IDbConnection m_oDbConnection;
		#endregion

		#region Constructor

		protected Query()
		{
		}

		#endregion

		#region Misc Methods

		/// <summary>
		/// Opens the connection once to learn the provider, then closes it but keeps the object for
		/// OpenDatabase to reopen. Example: Jet provider plus Extended Properties="text in the
		/// connection string gives TEXT; SQLOLEDB gives SQL. A provider matching no marker keeps
		/// the previous value.
		/// </summary>
		protected bool Init(string ConnectionString)
		{
			m_strConnectionString	= ConnectionString;

			try
			{
				if(m_nConnectionType == QueryFactory.eConnectionType.OLEDbConnection)
					m_oDbConnection	= new System.Data.OleDb.OleDbConnection(m_strConnectionString);
				else
					m_oDbConnection	= new System.Data.SqlClient.SqlConnection(m_strConnectionString);

				m_oDbConnection.Open();

				if(m_nConnectionType == QueryFactory.eConnectionType.OLEDbConnection)
				{
					string provider	= ((System.Data.OleDb.OleDbConnection)m_oDbConnection).Provider.ToUpper();
					if(provider.IndexOf(ACCESS_PROVIDER, StringComparison.Ordinal) != -1)
					{
						m_nProvider			= eProvider.ACCESS;

						if(m_strConnectionString.ToUpper().IndexOf(TEXT_PROVIDER, StringComparison.Ordinal) != -1)
							m_nProvider		= eProvider.TEXT;
					}
					else if(provider.IndexOf(SQL_PROVIDER, StringComparison.Ordinal) != -1)
					{
						m_nProvider			= eProvider.SQL;
					}
				}

				if(m_nConnectionType == QueryFactory.eConnectionType.SqlConnection)
					m_nProvider			= eProvider.SQL;

				// Only reached on success; on failure the exception is stored, false returned and
				// the connection may be left open.
				m_oDbConnection.Close();
				return true;
			}
			catch(Exception e)
			{
				m_oException	= e;
				return false;
			}
		}

		protected bool Init(QueryFactory.eConnectionType ConnectionType, string ConnectionString)
		{
			// The type is stored first because Init branches on it when building the connection.
			m_nConnectionType	= ConnectionType;
			return Init(ConnectionString);
		}

		#endregion

		#region Public Properties

		public string ConnectionString
		{
			get{return m_strConnectionString;}
			set{m_strConnectionString = value;}
		}

		/// <summary>
		/// Settable, so a caller can override detection; GetFields switches to header parsing when
		/// this is TEXT.
		/// </summary>
		public eProvider Provider
		{
			get{return m_nProvider;}
			set{m_nProvider = value;}
		}

		public Exception LastException
		{
			get{return m_oException;}
		}
		#endregion

		#region Database Management

		private bool OpenDatabase()
		{
			// Any state other than Closed, such as Open or Executing, counts as usable, so the
			// existing connection is reused.
			if(m_oDbConnection != null && m_oDbConnection.State != System.Data.ConnectionState.Closed)
				return true;

			try
			{
				// A null connection means CloseDatabase ran; a fresh object is built from the
				// stored string.
				if(m_oDbConnection == null)
				{
					if(m_nConnectionType == QueryFactory.eConnectionType.OLEDbConnection)
						m_oDbConnection	= new System.Data.OleDb.OleDbConnection(m_strConnectionString);
					else
						m_oDbConnection	= new System.Data.SqlClient.SqlConnection(m_strConnectionString);
				}

				m_oDbConnection.Open();
				return true;
			}
			catch(Exception e)
			{
				m_oException	= e;
				return false;
			}
		}

		private bool CloseDatabase()
		{
			// Nothing open counts as success. After a successful close the reference is dropped,
			// so the next open builds a new connection.
			if(m_oDbConnection == null || m_oDbConnection.State != System.Data.ConnectionState.Open)
				return true;

			try
			{
				m_oDbConnection.Close();
				m_oDbConnection	= null;
				return true;
			}
			catch(Exception e)
			{
				m_oException	= e;
				return false;
			}
		}

		#endregion

		#region Query Management

		/// <summary>
		/// Returns a command with no text bound to the shared connection; the transaction path sets
		/// its text per statement.
		/// </summary>
		private System.Data.IDbCommand GetCommand()
		{
			System.Data.IDbCommand cmd	= null;

			if(m_nConnectionType == QueryFactory.eConnectionType.OLEDbConnection)
				cmd	= new System.Data.OleDb.OleDbCommand();
			else if(m_nConnectionType == QueryFactory.eConnectionType.SqlConnection)
				cmd	= new System.Data.SqlClient.SqlCommand();
			else
				return null;

			cmd.Connection	= m_oDbConnection;

			return cmd;
		}

		private System.Data.IDbCommand GetCommand(string SQLQuery)
		{
			if(m_nConnectionType == QueryFactory.eConnectionType.OLEDbConnection)
				return new System.Data.OleDb.OleDbCommand(SQLQuery, (System.Data.OleDb.OleDbConnection)m_oDbConnection);

			if(m_nConnectionType == QueryFactory.eConnectionType.SqlConnection)
				return new System.Data.SqlClient.SqlCommand(SQLQuery, (System.Data.SqlClient.SqlConnection)m_oDbConnection);

			return null;
		}

		#endregion

		#region Query Execution

		/// <summary>
		/// Leaves the connection open after running. On failure the SQL text is attached to the
		/// exception's Data under "query".
		/// </summary>
		public bool Execute(string SQLQuery)
		{
			if(!OpenDatabase())
				return false;

			System.Data.IDbCommand cmd	= GetCommand(SQLQuery);

			try
			{
				cmd.ExecuteNonQuery();
				return true;
			}
			catch(Exception e)
			{
				m_oException	= e;
				m_oException.Data.Add("query", SQLQuery);
				return false;
			}
		}

		/// <summary>
		/// Runs the statement, then reads the largest FieldName value in TableName as NewID.
		/// Example: inserting into a table whose largest ID was 41 gives Value 42. Value changes
		/// only on success.
		/// </summary>
		public bool Execute(string SQLQuery, ref int Value, string TableName, string FieldName)
		{
			if(!OpenDatabase())
				return false;

			System.Data.IDbCommand cmd	= GetCommand(SQLQuery);
			System.Data.IDataReader rst	= null;

			try
			{
				cmd.ExecuteNonQuery();

				string	strQuery	= "SELECT max(" + FieldName + ") AS NewID FROM [" + TableName + "];";
				// GetReader returns null on failure, so Read throws and the catch below records
				// the exception.
				rst					= GetReader(strQuery);
				rst.Read();
				Value	= Convert.ToInt32(rst["NewID"].ToString());
				rst.Close();

				return true;
			}
			catch(Exception e)
			{
				if(rst != null)
					rst.Close();
				m_oException	= e;
				return false;
			}
		}

		/// <summary>
		/// The command is reused for each statement in list order; item tracks the current
		/// statement so the failing one is recorded under "query".
		/// </summary>
		public bool Execute(QueryTransaction Transaction)
		{
			if(!OpenDatabase())
				return false;

			System.Data.IDbCommand cmd	= GetCommand();
			System.Data.IDbTransaction transaction	= null;
			string item					= String.Empty;

			try
			{
				// The statements stand or fall together: a failing one undoes those before it.
				transaction		= m_oDbConnection.BeginTransaction();
				cmd.Transaction	= transaction;
				// An empty transaction commits without running anything and returns true.
				for(int i=0; i<Transaction.Count; i++)
				{
					item		= Transaction[i];
					cmd.CommandText	= item;
					cmd.ExecuteNonQuery();
				}

				transaction.Commit();
				return true;
			}
			catch(Exception e)
			{
				if(transaction != null)
					transaction.Rollback();
				m_oException	= e;
				m_oException.Data.Add("query", item);
				return false;
			}
		}

		/// <summary>
		/// The reader stays tied to the shared connection and is not closed here, so the caller
		/// closes it; null means failure, with the reason in LastException.
		/// </summary>
		public System.Data.IDataReader GetReader(string SQLQuery)
		{
			if(!OpenDatabase())
				return null;

			System.Data.IDbCommand cmd	= GetCommand(SQLQuery);

			try
			{
				return cmd.ExecuteReader(System.Data.CommandBehavior.Default);
			}
			catch(Exception e)
			{
				m_oException	= e;
				return null;
			}
		}

		#endregion

		#region Schema

		public string[] GetTables()
		{
			if(!OpenDatabase())
				return null;

			try
			{
				System.Data.DataTable schemaTable	= null;

				if(m_nConnectionType == QueryFactory.eConnectionType.OLEDbConnection)
					schemaTable	= ((System.Data.OleDb.OleDbConnection)m_oDbConnection).GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables, new System.Object[]{null, null, null, null});
				else if(m_nConnectionType == QueryFactory.eConnectionType.SqlConnection)
					schemaTable	= ((System.Data.SqlClient.SqlConnection)m_oDbConnection).GetSchema("Tables");

				string item	= string.Empty;

				for(int i=0; i<schemaTable.Rows.Count; i++)
				{
					System.Data.DataRow row	= schemaTable.Rows[i];

					if(item != string.Empty)
						item	+= ";";

					item		+= row["TABLE_NAME"].ToString();
				}

				// Names are joined with ';' and split back. An empty schema returns an array
				// holding one empty string, not an empty array.
				return item.Split(new char[]{';'});
			}
			catch(Exception e)
			{
				m_oException	= e;
				return null;
			}
		}

		/// <summary>
		/// Builds typed fields from the ADO.NET schema, then reopens the database through
		/// ADODB/ADOX to read each column's AutoIncrement property. Returns the fields in ordinal
		/// order, or null on failure.
		/// </summary>
		public IDbFieldCollection GetFields(string tableName)
		{
			if(m_nProvider == eProvider.TEXT)
				return GetTextFields(tableName);

			if(!OpenDatabase())
				return null;
			ADODB.ConnectionClass adoconnection	= null;
			try
			{
				System.Data.DataTable schemaTable	= null;

				switch(m_nConnectionType)
				{
					case QueryFactory.eConnectionType.OLEDbConnection:
						// The third restriction is the table name, so only that table's columns
						// come back.
						schemaTable	= ((System.Data.OleDb.OleDbConnection)m_oDbConnection).GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Columns, new System.Object[]{null, null, tableName, null});
						break;
					case QueryFactory.eConnectionType.SqlConnection:
						schemaTable	= ((System.Data.SqlClient.SqlConnection)m_oDbConnection).GetSchema(tableName);
						break;
				}

				if(schemaTable == null)
				{
					m_oException	= new Exception("Cannot obtain the schema");
					return null;
				}

				// The ADO.NET connection is closed before a separate ADODB connection is opened on
				// the same string.
				CloseDatabase();

				adoconnection		= new ADODB.ConnectionClass();
				adoconnection.Open(m_strConnectionString, "", "", -1);

				var catalog	= new ADOX.CatalogClass();
				catalog.ActiveConnection	= adoconnection;

				ADOX.Catalog adocatalog	= catalog;
				ADOX.Table adotable = null;

				try
				{
					// A table the catalog lacks leaves adotable null; the exception is stored but
					// fields are still built with autoIncrement false.
					adotable	= adocatalog.Tables[tableName];
				}
				catch(Exception e)
				{
					m_oException	= e;
				}

				var sortedFields	= new Hashtable();

				for(int i=0; i < schemaTable.Rows.Count; i++)
				{
					// Column name
					string columnName		= (string) schemaTable.Rows[i].ItemArray[schemaTable.Rows[i].Table.Columns[SCHEMA_TABLE_FIELD_NAME].Ordinal];
					// Column type
					int refType				= (int) schemaTable.Rows[i].ItemArray[schemaTable.Rows[i].Table.Columns[SCHEMA_TABLE_FIELD_TYPE].Ordinal];
					// Column flags
					int refTextFlags		= Convert.ToInt32(schemaTable.Rows[i].ItemArray[schemaTable.Rows[i].Table.Columns[SCHEMA_TABLE_FIELD_COLUMN_FLAG].Ordinal]);
					// Column ordinal (this matters if they don't ask for the fields in the default order)
					int colIndex			= Convert.ToInt32(schemaTable.Rows[i].ItemArray[schemaTable.Rows[i].Table.Columns[SCHEMA_TABLE_FIELD_ORDINAL].Ordinal]);

					//Fixed field type
					eFieldType oType	= eFieldType.Long;

					ADOX.Column adoColumn	= null;
					if(adotable != null)
						adoColumn	= adotable.Columns[columnName];

					var autoIncrement	= false;
					if(adoColumn != null)
						autoIncrement	= adoColumn.Properties["AutoIncrement"] != null && (bool) adoColumn.Properties["AutoIncrement"].Value;

					switch(refType)
					{
						case SHEMA_TABLE_FIELD_TYPE_LONG:
							oType	= eFieldType.Long;
							break;
						case SHEMA_TABLE_FIELD_TYPE_DOUBLE:
							oType	= eFieldType.Double;
							break;
						case SHEMA_TABLE_FIELD_TYPE_BOOLEAN:
							oType	= eFieldType.Boolean;
							break;
						case SHEMA_TABLE_FIELD_TYPE_DATE:
							oType	= eFieldType.Date;
							break;
						case SCHEMA_TABLE_FIELD_TYPE_TEXT:
							oType	= refTextFlags == SCHEMA_TABLE_FIELD_COLUMN_FLAG_MEMO ? eFieldType.Memo : eFieldType.Text;
							break;
						case SCHEMA_TABLE_FIELD_TYPE_BINARY:
							oType	= eFieldType.Binary;
							break;
						case  SCHEMA_TABLE_FIELD_TYPE_GUID:
							oType	= eFieldType.GUID;
							break;
					}

					IDbField	oField	= DbObjectFactory.GetField(columnName, oType);
					oField.IsAutoIncrement	= autoIncrement;
					// Keyed by ORDINAL_POSITION; two columns with the same ordinal make Add throw
					// and the whole call return null.
					sortedFields.Add(colIndex, oField);
				}

				adoconnection.Close();

				// Fill the fieldCollection object
				var fields	= DbObjectFactory.GetFieldCollection();
				int counter	= 0;

				// Counter walks ordinals upward from 0, adding hits until all fields are in.
				// Example: ordinals 1, 2, 3 miss at 0 and hit at 1, 2 and 3, then the loop stops.
				while(fields.Count < sortedFields.Count)
				{
					if(sortedFields.ContainsKey(counter))
						fields.Add((IDbField) sortedFields[counter]);

					++counter;
				}

				return fields;
			}
			catch(Exception e)
			{
				if(adoconnection != null)
					adoconnection.Close();
				m_oException	= e;
				return null;
			}
		}

		/// <summary>
		/// Text sources have no typed schema, so fields come from the file's header line and are
		/// all typed Text.
		/// </summary>
		private IDbFieldCollection GetTextFields(string tableName)
		{
			if(!OpenDatabase())
				return null;

			if(m_oDbConnection == null)
				return null;

			var oleConnection	= (System.Data.OleDb.OleDbConnection) m_oDbConnection;

			// Get the file name corresponding to the table name
			string fileName	= oleConnection.DataSource + "\\" + tableName;

			// Captures the character between the parentheses of FMT=Delimited(...). The pattern
			// needs the semicolon and the text, HDR and FMT parts in that order, matched without
			// regard to case.
			var delimitorRegex	= new System.Text.RegularExpressions.Regex(
				";extended properties=\"text;hdr=(?:yes|no);fmt=delimited\\((.*?)\\)",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase);

			var match		= delimitorRegex.Match(oleConnection.ConnectionString);
			string delimiter		= ";";

			if(match != null && match.Groups.Count > 1)
				delimiter		= match.Groups[1].ToString();

			// Read the first line in the file
			string firstLine		= "";

			try
			{
				var sr			= new StreamReader(fileName);
				// A single leading blank line is skipped; the next line is taken as the header.
				firstLine		= sr.ReadLine();

				if(firstLine == "")
					firstLine	= sr.ReadLine();

				sr.Close();
			}
			catch(Exception)
			{
				m_oException	= new Exception("Cannot found the header line");
				return null;
			}

			if(string.IsNullOrEmpty(firstLine))
			{
				m_oException	= new Exception("Cannot found the header line");
				return null;
			}

			// Split the first line on the delimiter, and generate a database schema based on the column names
			string[] arrColumns		= firstLine.Split(new string[]{delimiter}, 1000, StringSplitOptions.None);

			if(arrColumns.Length == 0)
			{
				m_oException		= new Exception("Cannot found the header line");
				return null;
			}

			var fields					= DbObjectFactory.GetFieldCollection();

			for(int i=0; i<arrColumns.Length; i++)
				fields.Add(DbObjectFactory.GetField(arrColumns[i], eFieldType.Text));

			return fields;
		}

		#endregion

		#region Static Query Generator

		/// <summary>
		/// Maps each column name in the reader's schema to its zero-based index. A repeated column
		/// name makes Hashtable.Add throw to the caller.
		/// </summary>
		public static Hashtable GetSchemaTable(System.Data.IDataReader Reader)
		{
			var arrFieldIndexes	= new Hashtable();
			System.Data.DataTable schemaTable	= Reader.GetSchemaTable();
			System.Data.DataColumnCollection oColumnNames	= schemaTable.Columns;

			for(int i=0; i<schemaTable.Rows.Count; i++)
				arrFieldIndexes.Add(schemaTable.Rows[i].ItemArray[oColumnNames["ColumnName"].Ordinal].ToString(), i);

			return arrFieldIndexes;
		}

		/// <summary>
		/// Auto-increment fields are skipped so the database assigns them. Example: fields Id
		/// (auto), Name and Age give INSERT INTO [T] ([Name],[Age]) VALUES ( v1,v2).
		/// </summary>
		public static string GetInsertQuery(string TableName, IDbFieldCollection Fields)
		{
			string strFields	= "";
			string strValues	= "";

			for(int i=0; i<Fields.Count; i++)
				if(!Fields[i].IsAutoIncrement)
				{
					if(strFields != "")
					{
						strFields		+= ",";
						strValues		+= ",";
					}

					strFields	+= "[" + Fields[i].Name + "]";
					strValues	+= Fields[i].GetValueForQuery();
				}

			string strSQLQuery	= "INSERT INTO [" + TableName + "] (" + strFields + ") VALUES ( " + strValues + ")";

			return strSQLQuery;
		}

		/// <summary>
		/// No WHERE clause is added, so the statement targets every row unless the overload below
		/// appends one.
		/// </summary>
		public static string GetUpdateQuery(string TableName, IDbFieldCollection Fields)
		{
			string strFields	= "";

			for(int i=0; i<Fields.Count; i++)
				if(!Fields[i].IsAutoIncrement)
				{
					if(strFields != "")
						strFields	+= ",";

					strFields	+= "[" + Fields[i].Name + "]=" + Fields[i].GetValueForQuery();
				}

			string strSQLQuery	= "UPDATE [" + TableName + "] SET " + strFields;
			return strSQLQuery;
		}

		public static string GetUpdateQuery(string TableName, IDbFieldCollection Fields, string SQLCondition)
		{
			// The condition is appended after a space as is, so it must carry its own keyword,
			// e.g. "WHERE [Id]=5".
			return GetUpdateQuery(TableName, Fields) + " " + SQLCondition;
		}

		/// <summary>
		/// Null becomes empty text and each single quote is doubled, e.g. it's becomes it''s; the
		/// caller adds the surrounding quotes.
		/// </summary>
		public static string FormatString(string Value)
		{
			string strValue	= Value;

			if(Value == null)
				strValue		= string.Empty;

			strValue		= strValue.Replace("'","''");

			return strValue;
		}

		/// <summary>
		/// A true value is written as -1 and any other as 0, the integers Jet uses for boolean
		/// literals.
		/// </summary>
		public static string FormatBoolean(object Value)
		{
			bool bValue	= Convertor.ToBoolean(Value);

			if(bValue)
				return "-1";
			else
				return "0";
		}

		/// <summary>
		/// Fields maps old column names to new ones. The ADO.NET connection is closed and the
		/// catalog edited through ADODB. On the first failing rename it stops, with earlier renames
		/// already applied.
		/// </summary>
		public bool Rename(string TableName, Hashtable Fields)
		{
			CloseDatabase();

			var adoconnection	= new ADODB.ConnectionClass();
			// This Open is outside the try, so a failure here throws to the caller instead of
			// being stored.
			adoconnection.Open(m_strConnectionString, "", "", -1);

			var catalog	= new ADOX.CatalogClass();
			catalog.ActiveConnection	= adoconnection;

			ADOX.Catalog adocatalog	= catalog;
			ADOX.Table adotable;

			try
			{
				adotable	= adocatalog.Tables[TableName];
			}
			catch(Exception e)
			{
				adoconnection.Close();
				m_oException	= e;
				return false;
			}

			foreach(string key in Fields.Keys)
			{
				try
				{
					((ADOX.Column)adotable.Columns[key]).Name	= Fields[key].ToString();
				}
				catch(Exception e)
				{
					adocatalog.Tables.Refresh();
					adoconnection.Close();
					m_oException	= e;
					return false;
				}
			}

			adocatalog.Tables.Refresh();
			adoconnection.Close();
			return true;
		}
		#endregion

		#region IDisposable Members

		private bool disposedValue = false;
		/// <summary>
		/// Closes the connection on the first call only; later calls do nothing, and the result is
		/// always true.
		/// </summary>
		protected bool Dispose(bool disposing)
		{
			if(!this.disposedValue)
			{
				CloseDatabase();
			}
			this.disposedValue = true;
			return disposedValue;
		}


		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		#region ISerializable Members

		/// <summary>
		/// Writes only the connection string and type, under the same keys DefaultQuery's
		/// deserialization constructor reads back.
		/// </summary>
		public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			info.AddValue("connectionString", m_strConnectionString);
			info.AddValue("connectionType", (int) m_nConnectionType);
		}
		#endregion

		#region Enums

		public enum eProvider
		{
			/// <summary>
			/// Value 0, so a Query whose detection matched nothing, or that was deserialized,
			/// reports ACCESS.
			/// </summary>
			ACCESS,
			SQL,
			TEXT
		}
		#endregion

	}

	// -----------------------------------------------------------------------------

	public class QueryTransaction : System.Collections.CollectionBase
	{
		public QueryTransaction()
		{
		}

		#region Public Methods

		/// <summary>
		/// Stored items are returned through ToString, in the order they were added.
		/// </summary>
		public string this[int Index]
		{
			get{return List[Index].ToString();}
			set{List[Index] = value;}
		}

		/// <summary>
		/// Statements run in insertion order when the transaction is executed.
		/// </summary>
		public void Add(string SQLQuery)
		{
			List.Add(SQLQuery);
		}
		#endregion
	}
}
