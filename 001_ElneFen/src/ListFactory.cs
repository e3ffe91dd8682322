/*
 * Builds and manipulates call list files, which are OLE DB databases with a list table (AskListe)
 * and a call table (AskAppel) linked by the AskInterview key. ListFactory hands out SyvonixList
 * objects and a lazily created shared CallStates catalogue. It computes the expected list schema
 * by merging built-in defaults with an optional XML file beside the application. SyvonixList
 * imports records from an external table, exports to .xls, .csv, .mdb or a new .lst file, edits
 * fields and records, finds and removes duplicates, resets call results and upgrades old column
 * names. Most of its operations first reconnect through ConnectToInputDb, which stores the query
 * in _inputQuery for the helper steps that follow, and they report progress through FireEvent.
 * CallStates either loads the state catalogue from XML, or builds a report of record counts per
 * last result whose items can break telephony counts down by sub-state.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Xml;
using System.Collections;
using ElneFen.SyvonixDAL;

namespace ElneFen
{
	/// <summary>
	/// All public methods are static. The nested classes are private and reach callers only through
	/// ISyvonixList, ICallStates and the related item interfaces.
	/// </summary>
	public sealed class ListFactory
	{
		/// <summary>
		/// Table names of a list file. Rows in the call table point to list rows through
		/// FieldListId, and the temporary call table exists only while ExportToList copies calls
		/// into a new file.
		/// </summary>
		public const string ListTableName								= "AskListe";
		public const string CallTableName								= "AskAppel";
		public const string TemporaryCallTableName						= "tmpAskAppel";
		/// <summary>
		/// Key column of the list table: auto-increment primary key in the default schema, and the
		/// join column to the call table in every export and report query.
		/// </summary>
		public  const string FieldListId								= "AskInterview";
		public  const string FieldTelephone								= "AskTelephone";
		public  const string FieldEmail									= "AskEmail";
		public  const string FieldLastTelephonyResult					= "AskLastTelephonyResult";
		public  const string FieldLastTelephoneSubResult				= "AskLastTelephonySubResult";
		public  const string FieldLastWebResult							= "AskLastWebResult";
		/// <summary>
		/// These working priorities are left unset on import, stripped from records in AddRecord
		/// and UpdateRecord, and reset to Null by Clean.
		/// </summary>
		private const string FieldTelephonyWorkingPriority				= "AskTelephonyWorkingPriority";
		private const string FieldWebWorkingPriority					= "AskWebWorkingPriority";
		private const string FieldPriority								= "AskPriority";
		private const string FieldOldAskInterview						= "AskOldAskInterview";

		/// <summary>
		/// Each Deprecated name is an older column name. CreateMapForUpgrade pairs it with its
		/// current name, and IsDeprecatedField keeps it out of the custom fields that
		/// UpgradeListFormat passes on.
		/// </summary>
		private const string FieldDeprecatedSurveyInterview				= "AskSurveyInterviewId";
		private const string FieldSurveyInterview						= "AskSurveyIntvwId";
		private const string FieldDeprecatedAppointmentTime				= "AskDateRappel";
		private const string FieldAppointmentTime						= "AskAppTime";
		private const string FieldDeprecatedAppointmentMessage			= "AskMessage";
		private const string FieldAppointmentMessage					= "AskAppMessage";
		private const string FieldDeprecatedAppointmentImportance		= "AskImportance";
		private const string FieldAppointmentImportance					= "AskAppImportance";
		private const string FieldDeprecatedCallNow						= "AskCallbackNow";
		private const string FieldCallNow								= "AskCallNow";
		private const string FieldDeprecatedLastTelephonyResult			= "AskLastState";
		private const string FieldDeprecatedLastTelephoneSubResult		= "AskLastSubState";
		private const string FieldIsOverCallBack						= "AskIsOverCallBack";
		private const string FieldPeneo									= "AskPeneo";
		private const string FieldSkillPeneo							= "AskSkillPeneo";
		private const string FieldQuotaReached							= "AskQuotaReached";
		private const string FieldAcknowledgeMessage					= "AskCallAcknowledgementMessage";
		/// <summary>
		/// Key handed to Translations.t for a state's default name, formatted with the state code;
		/// code 5 gives callState5, code 1002 gives callState1002.
		/// </summary>
		private const string TranslationKeyFormat						= "callState{0}";
		/// <summary>
		/// OLE DB connection string pattern; {0} is the path of the list or export file, and every
		/// operation rebuilds its connection from it.
		/// </summary>
		private const string ConnectionStringFormat						= "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};";

		/// <summary>
		/// Read from, and written to when absent, the application base directory by
		/// GetListStructure.
		/// </summary>
		private const string StructureXmlFileName						= "ListerStructure.xml";
		/// <summary>
		/// Shared catalogue returned by GetStates; created on first use and reused by every later
		/// call, including by CallStates.CreateReport.
		/// </summary>
		private static ICallStates _StatesInstance = null;


		#region Public Method & Functions
		/// <summary>
		/// Returns a list with no file and no Database; CreateNew is what later gives it both.
		/// </summary>
		public static ISyvonixList GetList()
		{
			return new SyvonixList();
		}

		/// <summary>
		/// Opens an existing list file; only its schema is read here, and records are queried later
		/// by each operation.
		/// </summary>
		public static ISyvonixList GetList(string fileName)
		{
			return new SyvonixList(fileName);
		}

		/// <summary>
		/// Builds the expected list schema from the built-in default tables merged with any tables
		/// and fields read from ListerStructure.xml. When both define the same field key, the
		/// default definition wins. A missing file is then created with the merged result as UTF-8,
		/// so later runs can pick up edits made to it.
		/// </summary>
		public static IDbDatabase GetListStructure()
		{
			IDbDatabase iniFileDatabaseStructure = null;
			string iniFilePath = System.AppDomain.CurrentDomain.BaseDirectory + "\\" + StructureXmlFileName;
			bool iniFileExists = System.IO.File.Exists(iniFilePath);
			
			if (iniFileExists)
			{
				XmlDocument xmlDoc = new XmlDocument();
				try
				{
					xmlDoc.Load(iniFilePath);
					iniFileDatabaseStructure = DbObjectFactory.GetDatabaseStructure(xmlDoc.DocumentElement);
				}
				catch
				{
					// A malformed or unreadable file is treated as absent for merging, but because
					// it exists it is left on disk and not overwritten below.
					iniFileDatabaseStructure = null;
				}
			}

			IDbDatabase defaultDatabaseStructure = GetDefaultListStructure();
			IDbDatabase mergedDatabaseStructure = MergeDatabases(defaultDatabaseStructure, iniFileDatabaseStructure);

			// Writes only when the file did not exist, so a file already present is never replaced
			// here. Write errors are swallowed and the merged schema is still returned.
			if (!iniFileExists)
			{
				try
				{
					StreamWriter sw = new StreamWriter(iniFilePath, false, Encoding.UTF8);
					sw.Write(mergedDatabaseStructure.ToXml());
					sw.Close();
				}
				catch {}
			}

			return mergedDatabaseStructure;
		}

		// Default list structure
		private static IDbDatabase GetDefaultListStructure()
		{
			// Built-in schema with the list table and the call table; GetListStructure uses it as
			// the first argument of MergeDatabases so its definitions take precedence.
			IDbDatabase ans = DbObjectFactory.GetDatabaseStructure();
			ans.Add(ListFactory.GetDefaultAskList());
			ans.Add(ListFactory.GetDefaultAskCall());
			return ans;
		}
		/// <summary>
		/// Built-in list table definition. Key, telephone and email come first, followed by survey
		/// links, appointment data, priorities, call tracking and the last telephony and web
		/// results. CreateNew, MergeList, ExportToList and UpgradeListFormat also use this
		/// collection as the set of default fields, and Clean derives its resets from it.
		/// </summary>
		private static IDbTable GetDefaultAskList()
		{
			IDbTable ans;
			IDbFieldCollection fields = DbObjectFactory.GetFieldCollection();

			// Auto-increment primary key; FillData numbers rows itself only when the target
			// schema's key is not auto-increment.
			fields.Add(DbObjectFactory.GetField(FieldListId, eFieldType.Long));
			fields[FieldListId].IsAutoIncrement = true;
			fields[FieldListId].IndexName		= "PRIMARYKEY";

			fields.Add(DbObjectFactory.GetField(FieldTelephone, eFieldType.Text));
			fields[FieldTelephone].Nullable		= true;

			fields.Add(DbObjectFactory.GetField(FieldEmail, eFieldType.Text));
			fields[FieldEmail].Nullable			= true;

			fields.Add(DbObjectFactory.GetField("AskExternalUniqueId", eFieldType.Long));
			fields.Add(DbObjectFactory.GetField("AskSurveyId", eFieldType.Long));
			fields["AskSurveyId"].Nullable		= true;

			fields.Add(DbObjectFactory.GetField("AskSurveyPosition", eFieldType.Long));
			fields["AskSurveyPosition"].Nullable= true;


			fields.Add(DbObjectFactory.GetField(FieldSurveyInterview, eFieldType.Long));
			fields[FieldSurveyInterview].Nullable = true;

			fields.Add(DbObjectFactory.GetField(FieldAppointmentTime, eFieldType.Date));

			fields.Add(DbObjectFactory.GetField(FieldAppointmentImportance, eFieldType.Long));
			fields[FieldAppointmentImportance].Nullable		= true;

			fields.Add(DbObjectFactory.GetField(FieldAppointmentMessage, eFieldType.Memo));
			fields.Add(DbObjectFactory.GetField("AskAppAgentId", eFieldType.Long));
			fields["AskAppAgentId"].Nullable		= true;
			fields.Add(DbObjectFactory.GetField("AskAppForAgentOnly", eFieldType.Boolean));
			fields.Add(DbObjectFactory.GetField(FieldAcknowledgeMessage, eFieldType.Memo));
			fields[FieldAcknowledgeMessage].Nullable= true;

			// Priority is set to 1 by GetRecord when the source gives no value, and reset to 1 by
			// Clean.
			fields.Add(DbObjectFactory.GetField(FieldPriority, eFieldType.Double));
			fields[FieldPriority].Nullable		= true;

			fields.Add(DbObjectFactory.GetField(FieldCallNow, eFieldType.Boolean));

			fields.Add(DbObjectFactory.GetField(FieldPeneo, eFieldType.Double));
			fields[FieldPeneo].Nullable			= true;

			fields.Add(DbObjectFactory.GetField(FieldSkillPeneo, eFieldType.Double));
			fields[FieldSkillPeneo].Nullable	= true;

			// Set to false by GetRecord when the source gives no value.
			fields.Add(DbObjectFactory.GetField(FieldQuotaReached, eFieldType.Boolean));
			fields.Add(DbObjectFactory.GetField("AskOrderPriority", eFieldType.Double));
			fields.Add(DbObjectFactory.GetField("AskMode", eFieldType.Long));
			fields["AskMode"].Nullable			= true;
			fields.Add(DbObjectFactory.GetField("AskInCall", eFieldType.Boolean));
			fields.Add(DbObjectFactory.GetField("AskRecover", eFieldType.Date));

			fields.Add(DbObjectFactory.GetField(FieldIsOverCallBack, eFieldType.Boolean));
			fields.Add(DbObjectFactory.GetField("AskCallCount", eFieldType.Long));
			fields["AskCallCount"].Nullable		= true;

			fields.Add(DbObjectFactory.GetField("AskDerivation", eFieldType.Long));
			fields["AskDerivation"].Nullable	= true;

			fields.Add(DbObjectFactory.GetField("AskTimeAvailable", eFieldType.Date));
			fields.Add(DbObjectFactory.GetField("AskLastTelephonyResponse", eFieldType.Date));
			// The last results are left out of imported rows when the source has no value, removed
			// from records before AddRecord and UpdateRecord, and reset to Null by Clean;
			// CallStates reports group rows by them.
			fields.Add(DbObjectFactory.GetField(FieldLastTelephonyResult, eFieldType.Long));
			fields.Add(DbObjectFactory.GetField(FieldLastTelephoneSubResult, eFieldType.Long));
			fields.Add(DbObjectFactory.GetField("AskLastTelephonyCoefficient", eFieldType.Long));
			fields["AskLastTelephonyCoefficient"].Nullable= true;
			fields.Add(DbObjectFactory.GetField(FieldTelephonyWorkingPriority, eFieldType.Double));

			fields.Add(DbObjectFactory.GetField("AskLastWebResponse", eFieldType.Date));
			fields.Add(DbObjectFactory.GetField(FieldLastWebResult, eFieldType.Long));
			fields.Add(DbObjectFactory.GetField("AskLastWebCoefficient", eFieldType.Long));
			fields["AskLastWebCoefficient"].Nullable= true;
			fields.Add(DbObjectFactory.GetField(FieldWebWorkingPriority, eFieldType.Double));

			ans = DbObjectFactory.GetTable(ListFactory.ListTableName, fields);
			return ans;
		}
		/// <summary>
		/// Built-in call table. Each row points to a list row through the indexed FieldListId, and
		/// AddCallsData copies rows by these column names. ExportToList reuses this definition
		/// under another name for its temporary call table.
		/// </summary>
		private static IDbTable GetDefaultAskCall()
		{
			IDbTable ans;
			IDbFieldCollection fields = DbObjectFactory.GetFieldCollection();

			fields.Add(DbObjectFactory.GetField(FieldListId, eFieldType.Long));
			fields[FieldListId].IndexName		= "INDEX1";

			fields.Add(DbObjectFactory.GetField("AskHeureAppel", eFieldType.Date));
			fields.Add(DbObjectFactory.GetField("AgentId", eFieldType.Long));
			fields.Add(DbObjectFactory.GetField("AskEtat", eFieldType.Long));
			fields.Add(DbObjectFactory.GetField("AskSubState", eFieldType.Long));
			fields.Add(DbObjectFactory.GetField("CallId", eFieldType.Long));
			fields.Add(DbObjectFactory.GetField("AskDerivation", eFieldType.Long));
			fields.Add(DbObjectFactory.GetField("AskRecover", eFieldType.Date));

			ans = DbObjectFactory.GetTable(ListFactory.CallTableName, fields);
			return ans;
		}

		// Merge structure of database
		private static IDbDatabase MergeDatabases(IDbDatabase database1, IDbDatabase database2)
		{
			// When only one argument is non-null it is returned as is. Otherwise a new database is
			// built: each table of database1 is merged with database2's table of the same key,
			// then database2's tables not yet present are added.
			if (database1 != null && database2 == null) return database1;
			if (database1 == null && database2 != null) return database2;

			IDbDatabase ans = DbObjectFactory.GetDatabaseStructure();

			if (database1 != null)
			{
				IEnumerator enumerator1 = database1.GetEnumerator();
				while (enumerator1.MoveNext())
				{
					if (enumerator1.Current != null)
					{
						// database2 cannot be null at this point, because the case of a non-null
						// database1 with a null database2 has already returned above.
						ans.Add(MergeTables((IDbTable) enumerator1.Current, (IDbTable) database2[((IDbTable) enumerator1.Current).Key]));
					}
				}
			}

			if (database2 != null)
			{
				IEnumerator enumerator2 = database2.GetEnumerator();
				while (enumerator2.MoveNext())
				{
					// Tables merged in the first pass are skipped here, so a table present in both
					// inputs appears once, with database1's definitions first.
					if (enumerator2.Current == null || !ans.ContainsKey(((IDbTable) enumerator2.Current).Key))
					{
						if (enumerator2.Current != null)
							ans.Add(MergeTables((IDbTable) enumerator2.Current, (IDbTable) database1[((IDbTable) enumerator2.Current).Key]));
					}
				}
			}
			return ans;
		}
		/// <summary>
		/// Uses the same null rule as MergeDatabases, and tables with different names keep table1
		/// unchanged. Otherwise the result holds all of table1's fields in order, followed by
		/// table2's fields whose key table1 lacks. For example, table1 {A,B} and table2 {B,C} give
		/// {A,B,C}, with B taken from table1.
		/// </summary>
		private static IDbTable MergeTables(IDbTable table1, IDbTable table2)
		{
			if (table1 != null && table2 == null) return table1;
			if (table1 == null && table2 != null) return table2;

			if (table1.TableName != table2.TableName) return table1;

			IDbTable ans = DbObjectFactory.GetTable(table1.TableName);

			IEnumerator enumerator1 = table1.Fields.GetEnumerator();
			while (enumerator1.MoveNext()) {
				ans.Fields.Add((IDbField) enumerator1.Current);
			}

			IEnumerator enumerator2 = table2.Fields.GetEnumerator();
			while (enumerator2.MoveNext()) {
				if (enumerator2.Current == null || !ans.Fields.ContainsKey(((IDbField) enumerator2.Current).Key))
					ans.Fields.Add((IDbField) enumerator2.Current);
			}

			return ans;
		}

		/// <summary>
		/// Lazily creates the shared catalogue on first call, which loads or writes
		/// ListerCallStates.xml through CallStates.Init. Later calls return the same object, so
		/// states added through Add are seen by every caller.
		/// </summary>
		public static ICallStates GetStates()
		{
			if (_StatesInstance == null)
			{
				_StatesInstance = new CallStates();
			}
			return _StatesInstance;
		}
		#endregion


		#region SyvonixList
		/// <summary>
		/// Works on one list file. Database holds the schema read at construction, or the merged
		/// default schema after CreateNew. _inputQuery is replaced by ConnectToInputDb at the start
		/// of most operations and then reused by their helpers.
		/// </summary>
		private class SyvonixList : ISyvonixList, IExceptionable
		{
			#region Fields
			/// <summary>
			/// Delete statement for one list row, with the key value inserted as given: id 42 gives
			/// DELETE FROM AskListe WHERE AskInterview=42. RemoveDuplicates and both DeleteRecord
			/// overloads share it.
			/// </summary>
			const string DeleteFormat		= "DELETE FROM " + ListTableName + " WHERE " + FieldListId + "={0}";
	        /// <summary>
	        /// Default list fields. GetRecord uses them to tell reserved fields from source columns
	        /// when no column links are given. CreateNew and MergeList set them, and the export
	        /// paths load them when still null.
	        /// </summary>
	        private IDbFieldCollection _syvonixFields;
			/// <summary>
			/// Connection for the current operation: the import source in CreateNew and MergeList,
			/// and the list file itself in every other operation.
			/// </summary>
			private Query _inputQuery;
			/// <summary>
			/// Set on each failure path and not cleared on success, so it may still describe an
			/// earlier failure.
			/// </summary>
			private Exception _lastException;
			/// <summary>
			/// Next key to assign when FillData numbers rows manually; GetRecord hands it out and
			/// increments it once per record.
			/// </summary>
			private int _currentUniqueId = 0;
			/// <summary>
			/// Last status text and percentage, reused by the one-argument FireEvent overloads so
			/// the other half of the progress report keeps its previous value.
			/// </summary>
			private string _lastStatus = string.Empty;
			private int _lastPercentage = 0;
			#endregion
			

			#region SyvonixList / GetList
			/// <summary>
			/// Empty list with a null Database: CreateNew must be called before any operation that
			/// reads the schema.
			/// </summary>
			public SyvonixList()
			{
				Database = null;
				FileName = string.Empty;
			}
			/// <summary>
			/// Reads the schema of an existing file through the OLE DB connection string and stores
			/// it in Database; no records are loaded.
			/// </summary>
			public SyvonixList(string fileName)
			{
				FileName = fileName;
 
				string connectionString = string.Format(ConnectionStringFormat, FileName);
				Database = DbObjectFactory.GetDatabaseStructure(connectionString);

				if (Database.ContainsKey(ListTableName))
				{
					// Patch : rename field AskIsOverCallback (wrong field name) to AskIsOverCallBack 
					//		The rename does not occur in method 'UpgradeListFormat' because in this case Exported Database is newly created from the list
					if (Database[ListTableName].Fields.ContainsKey("AskIsOverCallback"))
					{
						IDbField isOverCallBackFieldFix		= Database[ListTableName].Fields["AskIsOverCallback"].Clone();
						isOverCallBackFieldFix.Name			= FieldIsOverCallBack;

						Database[ListTableName].Fields.Replace("AskIsOverCallback", isOverCallBackFieldFix);
					}
				}
			}
			#endregion
			#region SyvonixList / Database structure & Basic propeties
			/// <summary>
			/// Path of the list file; each operation rebuilds its connection string from it rather
			/// than keeping a connection open.
			/// </summary>
			public string FileName
			{
				get;
				private set;
			}

			/// <summary>
			/// Schema of the list file; exports, GetRecords and Clean use it to know which columns
			/// exist and their types.
			/// </summary>
			public IDbDatabase Database
			{
				get;
				private set;
			}
			#endregion
			#region SyvonixList / Create, Merge, Upgrade
			/// <summary>
			/// Creates a new list file at outputFileName from one table of an external source. It
			/// connects, creates the default schema extended with the chosen columns, then copies
			/// every source row. Each step stops the sequence on failure with LastException set.
			/// </summary>
			public bool CreateNew(string outputFileName, string inputConnectionString, string tableName, ArrayList columnNames, ArrayList columnTypes, string telephoneColumnName, string emailColumnName, bool prefixTelWithZero)
			{
				FireEvent("Preparing the output file...");
				this.FileName	= outputFileName;
				// Database receives the merged schema and becomes the output schema, while
				// _syvonixFields gets the plain defaults; fields that come only from the XML file
				// are therefore read from same-named source columns in GetRecord.
				this.Database	= ListFactory.GetListStructure();
				this._syvonixFields=ListFactory.GetDefaultAskList().Fields;

				FireEvent("Establish connection to the input data source...");
				if (!ConnectToInputDb(inputConnectionString)) return false;

				FireEvent("Creates the structure of the output file...");
                if (!CreateDbStructure(tableName, columnNames, columnTypes)) return false;

				FireEvent("Fill the output file...");
                // No column links are passed, so the chosen columns are read under their own
                // names. Telephone and email are copied afterwards by the row loop from the named
                // source columns.
                if (!FillData(tableName, telephoneColumnName, emailColumnName, null, prefixTelWithZero)) return false;

				return true;
			}
			/// <summary>
			/// Resets the stored percentage and replaces _inputQuery with the query for
			/// connectionString. Returns false with LastException set when no query is returned.
			/// </summary>
			private bool ConnectToInputDb(string connectionString)
			{
				_lastPercentage		= 0;
                _inputQuery			= ElneFen.SyvonixDAL.QueryFactory.GetQuery(connectionString);

				if (_inputQuery == null)
				{
					_lastException	= new Exception("Cannot connect to the input data source");
					return false;
				}

				return true;
			}
            /// <summary>
            /// Appends each requested source column, with its source definition, to the list table
            /// of Database and then creates the file. columnTypes overrides types position by
            /// position and may be null or shorter than columnNames. For example, names {Name, Age}
            /// with types {Text} keep Age's source type. A name missing from the source aborts
            /// before the file is created.
            /// </summary>
            private bool CreateDbStructure(string tableName, ArrayList columnNames, IList columnTypes)
			{
				IDbFieldCollection inputFields = _inputQuery.GetFields(tableName);
				if (inputFields == null)
				{
					_lastException	= new Exception("Cannot read the structure of source data");
					return false;
				}

				for (int i=0; i<columnNames.Count; i++)
				{
					if (! inputFields.ContainsKey(columnNames[i].ToString()))
					{
						_lastException	= new Exception(string.Concat("Cannot found the column '", columnNames[i], "' into the selected database"));
						return false;
					}

					IDbField field	= inputFields[columnNames[i].ToString()];
					if (columnTypes != null && columnTypes.Count > i)
						field.Type	= (eFieldType) columnTypes[i];

					Database[ListFactory.ListTableName].Fields.Add(field);
				}

				if (! Database.CreateDatabase(this.FileName))
				{
					_lastException	= Database.LastException;
					return false;
				}

				return true;
			}
			/// <summary>
			/// Builds one output row from the current reader row in the field order of
			/// fieldsFormat. When numbering manually, the key gets _currentUniqueId. Other fields
			/// take a source value when column links exist (looked up through the link) or when the
			/// field is not a default one (looked up by the same name). DBNull and missing columns
			/// count as no value. Without a value, QuotaReached becomes false, Priority becomes 1,
			/// and the remaining fields are added without a value except those listed below.
			/// </summary>
			private IDbFieldCollection GetRecord(IDbFieldCollection fieldsFormat, IDataReader record, Hashtable columnLinks, bool doManualIncrement)
			{
				Hashtable recordSchema = Query.GetSchemaTable(record);
				IDbFieldCollection ans = DbObjectFactory.GetFieldCollection();

				foreach (IDbField field in fieldsFormat)
				{
					IDbField recordField= DbObjectFactory.GetField(field.Name, field.Type);
					recordField.IndexName		= field.IndexName;
					recordField.IsAutoIncrement	= field.IsAutoIncrement;
					recordField.Nullable		= field.Nullable;

					if (recordField.Name == FieldListId && doManualIncrement)
					{
						recordField.Value	= _currentUniqueId;
						this._currentUniqueId++;
					}
					else
					{
						bool valueWasSet	= false;
						
						// With links, a field absent from the map gets an empty source name and is
						// not read. Without links, default fields are never read from the source.
						if (columnLinks != null || !this._syvonixFields.ContainsKey(recordField.Key))
						{
							string inputFieldName = recordField.Name;
							if (columnLinks != null)
							{
								inputFieldName	= columnLinks.ContainsKey(inputFieldName) ? columnLinks[inputFieldName].ToString() : string.Empty;
							}
							if (inputFieldName != string.Empty
								&& recordSchema.ContainsKey(inputFieldName)
								&& record[inputFieldName] != DBNull.Value)
							{
								recordField.Value	= record[inputFieldName];
								valueWasSet			= true;
							}
						}

						if (!valueWasSet)
						{
                            if (field.Name == FieldLastTelephonyResult || field.Name == FieldLastTelephoneSubResult
								|| field.Name == FieldLastWebResult
								|| field.Name == FieldTelephonyWorkingPriority || field.Name == FieldWebWorkingPriority
								|| field.Name == FieldPeneo || field.Name == FieldSkillPeneo || field.Name == FieldAcknowledgeMessage)
							{
								// continue skips ans.Add, so these columns are omitted from the
								// insert rather than sent without a value.
								continue;
							}
							else if (field.Name == FieldQuotaReached)
							{
								recordField.Value = false;
							}
							else if (field.Name == FieldPriority)
							{
								recordField.Value = 1;
							}
						}
					}
					ans.Add(recordField);
				}
				return ans;
            }

            /// <summary>
            /// Copies every row of tableName from _inputQuery into the list file. It counts the
            /// source rows, opens the output file and decides whether keys must be assigned
            /// manually, then hands the row loop to the other overload. On success it releases both
            /// cached queries, compacts the file and reports 100%.
            /// </summary>
            private bool FillData(string tableName, string telephoneColumn, string emailColumn, Hashtable columnLinks, bool prefixWithZero)
                {
                    int recordCount = 0;
                    string sqlInput = "SELECT Count(*) AS CountOfRecord FROM [" + tableName + "];";
                    IDataReader inputReader = _inputQuery.GetReader(sqlInput);
                    if (inputReader == null)
                {
                    _lastException = _inputQuery.LastException;
                        QueryFactory.RemoveCacheQuery(_inputQuery.ConnectionString);
                    return false;
                }
                if (inputReader.Read())
                {
                        recordCount = (int)inputReader["CountOfRecord"];
                }
                inputReader.Close();

                // Zero rows, whether from an empty table or a failed read, is reported as an
                // error; recordCount is later the divisor of every progress percentage.
                if (recordCount == 0)
                {
                    _lastException = new Exception("Cannot obtain the number of record");
                        QueryFactory.RemoveCacheQuery(_inputQuery.ConnectionString);
                    return false;
                }

                // The destination is opened by file path. Both a null query and one that already
                // carries LastException count as connection failures.
                Query output = QueryFactory.GetQuery(string.Format(ConnectionStringFormat, this.FileName));
                if (output == null)
                {
                    _lastException = new Exception("Cannot connect to the target list file");
                        QueryFactory.RemoveCacheQuery(_inputQuery.ConnectionString);
                    return false;
                }
                if (output.LastException != null)
                {
                    _lastException = output.LastException;
                        QueryFactory.RemoveCacheQuery(_inputQuery.ConnectionString);
                        QueryFactory.RemoveCacheQuery(output.ConnectionString);
                    return false;
                }
                // Source rows are read in a single unordered pass; the row loop closes this
                // reader.
                string sqlById = "SELECT * FROM [" + tableName + "]";
                IDataReader readerById = _inputQuery.GetReader(sqlById);
                IDbFieldCollection fieldsFormat = Database[ListFactory.ListTableName].Fields;

                // doManualIncrement is true only when the key field exists and is not
                // auto-increment; ids then continue from the file's current maximum. For example,
                // with Max = 41 the next row gets 42.
                bool doManualIncrement = false;
                // The scan stops at the key field. If the schema has no key field at all, manual
                // numbering stays off.
                foreach (IDbField field in fieldsFormat)
                {
                    if (field.Name == ListFactory.FieldListId)
                    {
                        if (field.IsAutoIncrement)
                        {
                            break;
                        }
                        doManualIncrement = true;
                        break;
                    }
                }
                if (doManualIncrement)
                {
                    _currentUniqueId = 0;
                    IDataReader idReader = output.GetReader("SELECT Max(" + FieldListId + ") AS LastId FROM [" + ListTableName + "];");
                    if (idReader == null)
                    {
                        _lastException = output.LastException;
                            QueryFactory.RemoveCacheQuery(_inputQuery.ConnectionString);
                            QueryFactory.RemoveCacheQuery(output.ConnectionString);
                        return false;
                    }
                    // On an empty table Max returns DBNull, and ids start from 0.
                    if (idReader.Read() && idReader["LastId"] != DBNull.Value)
                    {
                        _currentUniqueId = (int)idReader["LastId"];
                        _currentUniqueId++;
                    }
                    idReader.Close();
                }

                if (!FillData(output, readerById, telephoneColumn, emailColumn, recordCount, fieldsFormat, columnLinks, prefixWithZero, doManualIncrement)) return false;
                    QueryFactory.RemoveCacheQuery(_inputQuery.ConnectionString);
                    QueryFactory.RemoveCacheQuery(output.ConnectionString);

                    DbFile.Compact(FileName);
                    FireEvent(100, "The importation was successfully done.");
                    return true;
                }
            /// <summary>
            /// Inserts one list row per reader row. A non-empty telephoneColumn overwrites
            /// FieldTelephone with that source value as text, optionally prefixed with a zero
            /// (612345678 becomes 0612345678). A non-empty emailColumn fills FieldEmail the same
            /// way. The first failed insert closes the reader and returns false with LastException
            /// set. ExportToList reuses this loop with the list's own column names and its link
            /// map.
            /// </summary>
            private bool FillData(Query output, IDataReader reader, string telephoneColumn, string emailColumn, int recordCount, IDbFieldCollection fieldsFormat, Hashtable columnLinks, bool prefixWithZero, bool doManualIncrement)
			{
				int currentCount= 0;
				FireEvent("Import data...");
				while (reader.Read())
				{
					IDbFieldCollection record = GetRecord(fieldsFormat, reader, columnLinks, doManualIncrement);
					if (telephoneColumn != string.Empty)
					{
						string tel			= reader[telephoneColumn].ToString();
						if (prefixWithZero)
							tel				= tel.Insert(0, "0");
						record[ListFactory.FieldTelephone].Value	= tel;
					}
					if (emailColumn != string.Empty)
						record[ListFactory.FieldEmail].Value		= reader[emailColumn];

					currentCount++;
					FireEvent(CalculatePercentage(currentCount, recordCount), string.Format("Importing data ({0}/{1})", currentCount, recordCount));

					if (! output.Execute(Query.GetInsertQuery(ListFactory.ListTableName, record)))
					{
						reader.Close();
						this._lastException	= output.LastException;
						return false;
					}
				}
				reader.Close();
				return true;
			}
			/// <summary>
			/// Truncated integer percentage: 3 of 8 gives 300/8 = 37. Total must not be zero.
			/// </summary>
			private int CalculatePercentage(int Current, int Total)
			{
				return Current*100/Total;
			}
			#endregion
			#region SyvonixList / Export, MergeList, GetRecords
			/// <summary>
			/// Exports the list rows selected by sqlQuery to fileName, choosing the format by
			/// extension: .xls, .csv, .mdb, or .lst for a new list file, optionally with the
			/// matching calls. sqlQueryForCount must return a CountOfRecord column, and its value
			/// only drives progress. The extension comparison is case-sensitive, so ".XLS" falls
			/// through to the incorrect-extension error.
			/// </summary>
			public bool Export(string fileName, ArrayList fieldsName, string sqlQuery, string sqlQueryForCount, bool addCallWhenList, bool prefixWithZero)
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, FileName); 
				if (!ConnectToInputDb(connectionString)) return false;

				IDataReader readerForCount	= _inputQuery.GetReader(sqlQueryForCount);
				if (readerForCount == null)
				{
					_lastException		= new Exception("Cannot determines the count of records to export");
					return false;
				}
				
				int recordToExportCount	= 0;
				// A failed read, or a CountOfRecord value that is not an Int32, ends up in the
				// catch.
				try
				{
					if (readerForCount.Read())
					{
						recordToExportCount	= (int) readerForCount["CountOfRecord"];
					}
					readerForCount.Close();
				}
				catch
				{
					string exceptionMessage	= "Cannot determines the count of records to export.";
					if (_inputQuery.LastException != null)
						exceptionMessage +=  "\r\n" + _inputQuery.LastException.Message;
					_lastException		= new Exception(exceptionMessage);
					return false;
				}

                // The main reader is opened before the extension is checked; for an unknown
                // extension it is closed below.
                IDataReader reader = _inputQuery.GetReader(sqlQuery);
                FileInfo fileInfo = new FileInfo(fileName);
                switch (fileInfo.Extension)
                {
                    case ".xls":
                        return ExportToExcel(fileName, fieldsName, reader, recordToExportCount);

                    case ".csv":
                        return ExportToCSV(fileName, fieldsName, reader, recordToExportCount);

                    case ".lst":
						IDataReader readerForCall = null;
						int recordForCallCount = 0;
						if (addCallWhenList)
						{
							// Counts the calls that belong to the exported rows by joining the
							// call table with sqlQuery as derived table t, so sqlQuery must expose
							// FieldListId. A failing count leaves the count at 0.
							string sqlCountForCall	= "SELECT Count([" + CallTableName + "]." + FieldListId + ") AS CountOfCall FROM [" + CallTableName + "] INNER JOIN (" + sqlQuery + ") as t ON " + CallTableName + "." + FieldListId + " = t." + FieldListId + ";";
							IDataReader readerForCallCount	= _inputQuery.GetReader(sqlCountForCall);
							if (readerForCallCount != null)
							{
								if (readerForCallCount.Read())
								{
									recordForCallCount	= (int) readerForCallCount["CountOfCall"];
								}
								readerForCallCount.Close();
							}
							
							// Same join, returning the call rows themselves for AddCallsData.
							string sqlGetCalls			= "SELECT [" + CallTableName + "].* FROM [" + CallTableName + "] INNER JOIN (" + sqlQuery + ") as t ON " + CallTableName + "." + FieldListId + " = t." + FieldListId + ";";
							readerForCall				= _inputQuery.GetReader(sqlGetCalls);
						}
                        return ExportToList(fileName, fieldsName, reader, recordToExportCount, addCallWhenList, readerForCall, recordForCallCount, prefixWithZero);

                    case ".mdb":
                        return ExportToAccess(fileName, fieldsName, reader, recordToExportCount);
                }

                reader.Close();
                _lastException = new Exception("Incorrect file extension");
                return false;
			}
			/// <summary>
			/// Loads the whole list table into a DataTable ordered by key, with every column known
			/// to Database except binary ones. Returns null when the connection fails.
			/// </summary>
			public DataTable  GetRecords()
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, FileName); 
				if (!ConnectToInputDb(connectionString)) return null;

				string fields					= "";
				IDbTable table					= Database[ListTableName];
				foreach (IDbField field in table.Fields)
				{
					if (field.Type == eFieldType.Binary)
						continue;
					if (fields != "")
						fields					+= ", ";
					fields						+= "[" + field.Name + "]";
				}

				string sqlByID					= "SELECT " + fields + " FROM [" + ListTableName + "] ORDER BY [" + FieldListId + "];";
				IDataReader readerById			= _inputQuery.GetReader(sqlByID);
				DataTable dataTable				= new DataTable();
				dataTable.Load(readerById);
				readerById.Close();

				return dataTable;
			}

			#region SyvonixList / Convert To private method
			/// <summary>
			/// Writes one xlsgen worksheet named after the list table. Row 1 holds the requested
			/// field names, data starts at row 2, and columns start at 1. Null values leave the
			/// cell empty. Long values whose text does not convert to Int32 fall back to a label,
			/// dates that cannot be set fall back to a label, and types other than Long, Double and
			/// Date are written as labels. Field types come from Database's list table.
			/// </summary>
			private bool ExportToExcel(string fileName, ArrayList fieldsName, IDataReader reader, int recordCount)
			{
				FireEvent("Creates the output file...");
				xlsgen.CoXlsEngine xlsEngine	= new xlsgen.CoXlsEngine();
				xlsgen.IXlsWorkbook xlsWorkBook	= xlsEngine.New(fileName);
				xlsgen.IXlsWorksheet xlsWorkSheet= xlsWorkBook.AddWorksheet(ListFactory.ListTableName);

				// Write fieldname
				FireEvent("Writes the row header...");
				for (int i=0; i<fieldsName.Count; i++)
				{
					xlsWorkSheet.set_Label(1, i+1, fieldsName[i].ToString());
				}

				int currentRow	= 2;
				IDbFieldCollection fieldsFormat = this.Database[ListFactory.ListTableName].Fields;
                
				while (reader.Read())
				{
					// Data starts on row 2, so currentRow-1 is the record number: the first record
					// reports 1 of recordCount.
					FireEvent(CalculatePercentage(currentRow-1, recordCount), string.Format("Exporting records ({0}/{1})", currentRow-1, recordCount));

					for (int i=0; i<fieldsName.Count; i++)
					{
						IDbField field	= fieldsFormat[fieldsName[i].ToString()];
						if (reader[fieldsName[i].ToString()] == DBNull.Value)
							continue;

						switch (field.Type)
						{
							case eFieldType.Long:
								string numberValue = reader[fieldsName[i].ToString()].ToString();
								try
								{
									xlsWorkSheet.set_Number(currentRow, i+1, Convert.ToInt32(numberValue));
								}
								catch
								{
									xlsWorkSheet.set_Label(currentRow, i+1, reader[fieldsName[i].ToString()].ToString());
								}
								break;

							case eFieldType.Double:
								string numberFloat = reader[fieldsName[i].ToString()].ToString();
								try
								{
									xlsWorkSheet.set_Float(currentRow, i+1, Convert.ToDouble(numberFloat));
								}
								catch
								{
									xlsWorkSheet.set_Float(currentRow, i+1, Convert.ToDouble(numberFloat));
								}
								break;

							case eFieldType.Date:
								try
								{
									xlsWorkSheet.set_Date(currentRow, i+1, reader[fieldsName[i].ToString()].ToString());
								}
								catch
								{
									xlsWorkSheet.set_Label(currentRow, i+1, reader[fieldsName[i].ToString()].ToString());
								}
								break;

							default:
								xlsWorkSheet.set_Label(currentRow, i+1, reader[fieldsName[i].ToString()].ToString());
								break;
						}
					}
					currentRow++;
				}

				FireEvent(100, "End export, closing connections");
				reader.Close();
				xlsWorkBook.Close();
				return true;
			}

			/// <summary>
			/// Creates a new database holding only a list table with the requested fields, typed as
			/// in Database, then inserts each reader row. Values are written into Database's own
			/// field objects before those objects are cloned into the row, so these objects keep
			/// the last exported row's values. Afterwards the query is disposed, a garbage
			/// collection is forced and the file is compacted; a compaction failure fails the
			/// export.
			/// </summary>
			private bool ExportToAccess(string fileName, ArrayList fieldsName, IDataReader reader, int recordCount)
			{
				IDbFieldCollection fieldsFormat	= this.Database[ListTableName].Fields;
				IDbDatabase newDb				= DbObjectFactory.GetDatabaseStructure();
				IDbTable table					= DbObjectFactory.GetTable(ListTableName);

				int i;
				for (i=0; i<fieldsName.Count; i++)
				{
					IDbField field				= fieldsFormat[fieldsName[i].ToString()];
					table.Fields.Add(DbObjectFactory.GetField(fieldsName[i].ToString(), field.Type));
				}
				newDb.Add(table);

				FireEvent("Creating file ...");
				if (!newDb.CreateDatabase(fileName))
				{
					reader.Close();
					_lastException			= newDb.LastException;
					return false;
				}

				string connectionString			= string.Format(ConnectionStringFormat, fileName); 
				Query myQuery					= QueryFactory.GetQuery(connectionString);
				// Counting starts at 1 and advances after each insert, so progress shows the row
				// currently being written.
				int currentCount				= 1;
				while (reader.Read())
				{
					FireEvent(CalculatePercentage(currentCount, recordCount), string.Format("Exporting records ({0}/{1})", currentCount, recordCount));

					IDbFieldCollection record	= DbObjectFactory.GetFieldCollection();
					for (i=0; i<fieldsName.Count; i++)
					{
						string fieldName		= fieldsName[i].ToString();
						fieldsFormat[fieldName].Value = reader[fieldName];
						record.Add(fieldsFormat[fieldName].Clone());
					}

					string query				= Query.GetInsertQuery(ListTableName, record);
					if (!myQuery.Execute(query))
					{
						_lastException			= myQuery.LastException;
						myQuery.Dispose();
						reader.Close();
						return false;
					}
					currentCount++;
				}

				FireEvent(100, "Closing file");
				myQuery.Dispose();
				reader.Close();
				System.GC.Collect();

				if (!DbFile.Compact(fileName))
				{
					_lastException			= DbFile.LastException;
					return false;
				}

				return true;
			}
			/// <summary>
			/// Creates a new list file with the current default schema plus the requested custom
			/// fields and an empty call table; exporting calls also adds the temporary call table
			/// and an old-key column. fields maps each output name to its source column. Default
			/// names go through CreateMapForUpgrade, so an old file's deprecated columns fill the
			/// new ones; for example, AskAppTime is read from AskDateRappel. FillData copies the
			/// rows using this map, and AddCallsData copies and re-links the calls.
			/// </summary>
			private bool ExportToList(string fileName, ArrayList fieldsName, IDataReader listReader, int recordCount, bool exportCall, IDataReader CallReader, int CallRecordCount, bool PrefixWithZero)
			{
				Hashtable map					= CreateMapForUpgrade(this.Database[ListTableName].Fields);
				if (_syvonixFields == null)
					_syvonixFields				= ListFactory.GetDefaultAskList().Fields;

				Hashtable fields				= new Hashtable();
				FireEvent("Initialize the fields to export...");
				foreach (IDbField field in _syvonixFields)
				{
					string fieldToFind	= field.Name;
					if (map.ContainsKey(field.Name))
						fieldToFind		= map[field.Name].ToString();
					fields.Add(field.Name, fieldToFind);
				}

				// The old key is copied into FieldOldAskInterview so AddCallsData can map each
				// call's old list reference to the new key.
				if (exportCall)
					fields.Add(FieldOldAskInterview, FieldListId);

				// Names already in the map are skipped, so a requested field that repeats a
				// default or another request is added once.
				foreach (object fieldName in fieldsName)
				{
					if (! fields.ContainsKey(fieldName.ToString()))
					{
						string fieldToFind	= fieldName.ToString();
						if (map.ContainsKey(fieldName.ToString()))
							fieldToFind		= map[fieldName.ToString()].ToString();
						fields.Add(fieldName.ToString(), fieldToFind);
					}
				}

				// Creates the database structure
				FireEvent("Creates the new output database...");
				// currentFields is the source schema. Only source fields that the map names and
				// the new table still lacks are cloned in, keeping their source types.
				IDbFieldCollection currentFields = this.Database[ListTableName].Fields;

				IDbTable table					= DbObjectFactory.GetTable(ListTableName);
				foreach (IDbField field in _syvonixFields)
				{
					table.Fields.Add(field.Clone());
				}

				foreach (IDbField field in currentFields)
				{
					if (fields.ContainsKey(field.Key) && ! table.Fields.ContainsKey(field.Key))
					{
						IDbField fieldToAdd	= field.Clone();
						if (fieldToAdd.Name == ListFactory.FieldListId)
						{
							fieldToAdd.IsAutoIncrement	= true;
							fieldToAdd.IndexName		= "PRIMARYKEY";
						}
						table.Fields.Add(fieldToAdd);
					}
				}

				// Holds the old keys that AddCallsData joins on; AddCallsData drops it once the
				// calls are re-linked.
				if (exportCall)
                    table.Fields.Add(DbObjectFactory.GetField(ListFactory.FieldOldAskInterview, eFieldType.Long));

				IDbDatabase database = DbObjectFactory.GetDatabaseStructure();
				database.Add(table);
				database.Add(ListFactory.GetDefaultAskCall());

				if (exportCall)
				{
					IDbFieldCollection fieldTmp	= ListFactory.GetDefaultAskCall().Fields;
					IDbTable tableTmp			= DbObjectFactory.GetTable(TemporaryCallTableName);
					// The temporary table reuses the call table's field definitions under another
					// name, so rows can move between the two by column name.
					tableTmp.Fields				= fieldTmp;
					database.Add(tableTmp);
				}

				if (! database.CreateDatabase(fileName))
				{
					_lastException				= new Exception("Cannot creates the output database.\r\n" + database.LastException.Message);
					return false;
				}

				FireEvent("Fill data...");
				IDbFieldCollection fieldsWriter	= database[ListFactory.ListTableName].Fields;
				string connectionString			= string.Format(ConnectionStringFormat, fileName); 
				Query writer					= QueryFactory.GetQuery(connectionString);

                // Keys are not numbered manually here, and fields doubles as the column-link map,
                // so each output column is read through it. Telephone and email are then re-read
                // from the source's own columns, with the optional zero prefix.
                if (!FillData(writer, listReader, FieldTelephone, FieldEmail, recordCount, fieldsWriter, fields, PrefixWithZero, false))
                    return false;

				// Calls are copied only after the list rows, because their new keys come from the
				// rows just inserted.
				if (exportCall && !AddCallsData(writer, CallReader, CallRecordCount))
					return false;

                QueryFactory.RemoveCacheQuery(writer.ConnectionString);
				FireEvent("Compact database...");
				DbFile.Compact(fileName);
				FireEvent(100, "The exportation was successfully done.");
				return true;
			}
			/// <summary>
			/// Inserts the calls into a temporary table, rewrites their ids through the old-id
			/// column, copies them into the call table, then drops the temporary table and the
			/// column. A failing insert stops the export; drop failures are ignored.
			/// </summary>
			private bool AddCallsData(Query Output, IDataReader Reader, int RecordCount)
			{
				FireEvent("Export the calls temporary...");
				// Only columns present in the reader's schema are assigned; the other call fields
				// stay as cloned from the default definition.
				IDbFieldCollection CallFields	= ListFactory.GetDefaultAskCall().Fields;
				int CurrentCount				= 0;
				Hashtable Scheme				= Query.GetSchemaTable(Reader);

				while (Reader.Read())
				{
					IDbFieldCollection CallFieldsRow = CallFields.Clone();
					for (int i=0; i<CallFieldsRow.Count; i++)
					{
						if (Scheme.ContainsKey(CallFieldsRow[i].Name))
						{
							CallFieldsRow[i].Value= Reader[CallFieldsRow[i].Name];
						}
					}

					// Each call first goes to the temporary table, still pointing to its old list
					// key.
					if (! Output.Execute(Query.GetInsertQuery(TemporaryCallTableName, CallFieldsRow)))
					{
						Reader.Close();
						_lastException			= Output.LastException;
						return false;
					}
					CurrentCount++;
					FireEvent(CalculatePercentage(CurrentCount, RecordCount), string.Format("Add temporary calls ({0}/{1})", CurrentCount, RecordCount));
				}
				Reader.Close();

				// Mapping with good id
                FireEvent("Updating reference of temporary calls...");
                // Rewrites FieldListId in the temporary calls by joining it to the list table's
                // old-key column. For example, a call pointing to old key 7 receives the new key
                // of the row whose AskOldAskInterview is 7. Calls whose old key matches no row
                // keep it.
                string sqlUpdate = string.Format("UPDATE {0} INNER JOIN {1} ON {0}.{2} = {1}.{3} SET {0}.{2} = [{1}]![{2}];", TemporaryCallTableName, ListTableName, ListFactory.FieldListId, ListFactory.FieldOldAskInterview);

				if (! Output.Execute(sqlUpdate))
				{
					_lastException				= new Exception("Cannot update the temporary calls with the new reference.\r\n" + Output.LastException.Message);
					return false;
				}

				// Put the calls in the good table 
				FireEvent("Import definitive calls ...");
				CurrentCount					= 0;
				// The second pass re-reads the rewritten rows and inserts them into the call
				// table, measuring progress against the same RecordCount.
				string sqlReaderCall			= "SELECT * FROM " + TemporaryCallTableName + "";
				IDataReader readerCall			= Output.GetReader(sqlReaderCall);
				while (readerCall.Read())
				{
					IDbFieldCollection CallFieldsRow = CallFields.Clone();
					for (int i=0; i<CallFieldsRow.Count; i++)
					{
						// Every call column can be read by name, because the temporary table
						// shares the call table definition.
						CallFieldsRow[i].Value	= readerCall[CallFieldsRow[i].Name];
					}

					if (! Output.Execute(Query.GetInsertQuery(CallTableName, CallFieldsRow)))
					{
						readerCall.Close();
						_lastException			= Output.LastException;
						return false;
					}
					CurrentCount++;
					FireEvent(CalculatePercentage(CurrentCount, RecordCount), string.Format("Add calls ({0}/{1})", CurrentCount, RecordCount));
				}
				readerCall.Close();

				// Removes temp table
				FireEvent("Removes the temporary calls table...");
				sqlReaderCall					= "DROP TABLE "+TemporaryCallTableName;
				Output.Execute(sqlReaderCall);

				// Removes oldID field
				FireEvent("Removes the old reference field...");
				sqlReaderCall					= "ALTER TABLE " + ListTableName + " DROP COLUMN " + ListFactory.FieldOldAskInterview;
				Output.Execute(sqlReaderCall);

				return true;
			}
			/// <summary>
			/// Written as UTF-8, so accented characters are kept. Text and memo values are quoted,
			/// with embedded quotes doubled. Binary and other types produce an empty cell.
			/// </summary>
			private bool ExportToCSV(string FileName, ArrayList FieldsName, IDataReader Reader, int RecordCount)
			{
				FireEvent("Write export file...");
				StreamWriter sw					= new StreamWriter(FileName, false, Encoding.UTF8);

				// Write fieldname
				FireEvent("Write header row...");
				// Header names are written as given, without quoting.
				string row						= string.Empty;
				for (int i=0; i<FieldsName.Count; i++)
				{
					if (row != string.Empty)
					row += ",";

					row							+= FieldsName[i].ToString();
				}
				sw.WriteLine(row);

				IDbFieldCollection fieldsFormat = this.Database[ListFactory.ListTableName].Fields;
				int currentRow					= 2;
				while (Reader.Read())
				{
					row							= string.Empty;
					FireEvent(CalculatePercentage(currentRow-1, RecordCount), string.Format("Exporting records({0}/{1})", currentRow-1, RecordCount));

					for (int i=0; i<FieldsName.Count; i++)
					{
						IDbField field	= fieldsFormat[FieldsName[i].ToString()];

						if (row != string.Empty)
						row += ",";

						// The separator is written before the null check, so a null still yields
						// an empty cell and every row has the same column count.
						if (Reader[FieldsName[i].ToString()] == DBNull.Value)
							row		+= string.Empty;
						else
						{
							switch (field.Type)
							{
								// Numbers, dates and booleans are written with their
								// current-culture ToString form and without quotes.
								case eFieldType.Long:
									row	+= Reader[FieldsName[i].ToString()].ToString();
									break;

								case eFieldType.Double:
									row	+= Reader[FieldsName[i].ToString()].ToString();
									break;

								case eFieldType.Date:
									row	+= Reader[FieldsName[i].ToString()].ToString();
									break;

								case eFieldType.Boolean:
									row	+= Reader[FieldsName[i].ToString()].ToString();
									break;

								case eFieldType.Text:
									row += "\"" + Reader[FieldsName[i].ToString()].ToString().Replace("\"", "\"\"") + "\"";
									break;

								case eFieldType.Memo:
									row += "\"" + Reader[FieldsName[i].ToString()].ToString().Replace("\"", "\"\"") + "\"";
									break;

								default:
									break;
							}
						}
					}
					sw.WriteLine(row);
					currentRow++;
				}

				FireEvent(100, "End export, closing file");
				Reader.Close();
				sw.Close();
				return true;
			}
			#endregion
			#region SyvonixList / MergeList utilities
			/// <summary>
			/// Maps each current field name to the deprecated column found in OldFields; a file
			/// with AskLastState gives AskLastTelephonyResult → AskLastState. Only deprecated
			/// columns actually present produce entries, so an up-to-date schema yields an empty
			/// map and ExportToList then reads every field under its own name.
			/// </summary>
			private Hashtable CreateMapForUpgrade(IDbFieldCollection OldFields)
			{
				Hashtable Map					= new Hashtable();
				// Create a map with deprecated fields and new fields
				foreach (IDbField Field in OldFields)
				{
					string NewFieldName			= string.Empty;
					switch (Field.Name)
					{
						case FieldDeprecatedAppointmentImportance:
							NewFieldName		= FieldAppointmentImportance;
							break;
						case FieldDeprecatedAppointmentMessage:
							NewFieldName		= FieldAppointmentMessage;
							break;
						case FieldDeprecatedAppointmentTime:
							NewFieldName		= FieldAppointmentTime;
							break;
						case FieldDeprecatedCallNow:
							NewFieldName		= FieldCallNow;
							break;
						case FieldDeprecatedLastTelephoneSubResult:
							NewFieldName		= FieldLastTelephoneSubResult;
							break;
						case FieldDeprecatedLastTelephonyResult:
							NewFieldName		= FieldLastTelephonyResult;
							break;
						case FieldDeprecatedSurveyInterview:
							NewFieldName		= FieldSurveyInterview;
							break;
					}

					if (NewFieldName != string.Empty)					
						Map.Add(NewFieldName,	Field.Name);
				}
				return Map;
			}
			/// <summary>
			/// True for exactly the seven old names that CreateMapForUpgrade translates.
			/// </summary>
			private bool IsDeprecatedField(string FieldName)
			{
				switch (FieldName)
				{
					case FieldDeprecatedAppointmentImportance:
					case FieldDeprecatedAppointmentMessage:
					case FieldDeprecatedAppointmentTime:
					case FieldDeprecatedCallNow:
					case FieldDeprecatedLastTelephoneSubResult:
					case FieldDeprecatedLastTelephonyResult:
					case FieldDeprecatedSurveyInterview:
						return true;
				}
				return false;
			}
			#endregion
			/// <summary>
			/// Appends the rows of an external table to this list file, reading each list field
			/// from the source column named in columnLinks (list name → source name). Unlinked
			/// fields get GetRecord's defaults. Keys continue from the file's maximum when the key
			/// is not auto-increment. Unlike CreateNew, no telephone or email column is copied
			/// separately. Requires a list opened on a file, because FillData reads Database.
			/// </summary>
			public bool MergeList(string connectionString, string tableName, Hashtable columnLinks, bool prefixTelWithZero)
			{
				this._syvonixFields				= ListFactory.GetDefaultAskList().Fields;

				FireEvent("Establish connection to the input data source...");
				if (!ConnectToInputDb(connectionString)) return false;

				FireEvent("Adding new records...");
				return FillData(tableName, string.Empty, string.Empty, columnLinks, prefixTelWithZero);
			}
			/// <summary>
			/// Converts an old-format file by exporting it, with all its calls, through
			/// ExportToList, which renames deprecated columns via CreateMapForUpgrade; Shop.lst
			/// becomes Shop (Converted).lst. Returns a list opened on the new file, or null with
			/// LastException set. The original file is only read.
			/// </summary>
			public ISyvonixList UpgradeListFormat()
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return null;

				if (_syvonixFields == null)
					_syvonixFields				= ListFactory.GetDefaultAskList().Fields;

				FireEvent("Initialize the fields to export...");
				string newFileName				= this.FileName.Replace(".lst", " (Converted).lst");
				ArrayList fieldsName			= new ArrayList();
				foreach (IDbField field in Database[ListTableName].Fields)
				{
					// Only custom fields are passed; default ones come from _syvonixFields in
					// ExportToList.
					if (!IsDeprecatedField(field.Name) && ! _syvonixFields.ContainsKey(field.Key))
						fieldsName.Add(field.Name);
				}
				FireEvent("Creates readers...");
				// First determine the number of record
				IDataReader ReaderList			= _inputQuery.GetReader("SELECT count(" + ListFactory.FieldListId + ") AS CountOfItem FROM AskListe");
				if (ReaderList == null)
				{
					string exceptionMessage		= "Cannot determines the count of record in list table";
					if (_inputQuery.LastException != null)
						exceptionMessage		+= "\r\n" + _inputQuery.LastException.Message;
					_lastException				= new Exception(exceptionMessage);
					return null;
				}
				if (!ReaderList.Read())
				{
					string exceptionMessage		= "Cannot determines the count of record in list table";
					if (_inputQuery.LastException != null)
						exceptionMessage		+= "\r\n" + _inputQuery.LastException.Message;
					_lastException				= new Exception(exceptionMessage);
					return null;
				}
				int ListCountOfItem				= (int) ReaderList["CountOfItem"];

				ReaderList.Close();
				// Rows are read in key order, so they are inserted into the new file in their
				// original order.
				ReaderList						= _inputQuery.GetReader("SELECT * FROM AskListe ORDER BY AskInterview");
				if (ReaderList == null)
				{
					string exceptionMessage		= "Cannot create reader to the list table";
					if (_inputQuery.LastException != null)
						exceptionMessage		+= "\r\n" + _inputQuery.LastException.Message;
					_lastException				= new Exception(exceptionMessage);
					return null;
				}

				// Determine Call Count to export
				int CallCountOfItem				= 0;
				// A failed call count only leaves CallCountOfItem at 0, but failing to open the
				// calls themselves aborts the upgrade.
				IDataReader ReaderCall			= _inputQuery.GetReader("SELECT Count(*) AS CountOfItem FROM AskAppel");
				if (ReaderCall != null)
				{
					if (ReaderCall.Read())
					{
						CallCountOfItem			= (int) ReaderCall["CountOfItem"];
					}
					ReaderCall.Close();
				}

				ReaderCall						= _inputQuery.GetReader("SELECT * FROM AskAppel");
				if (ReaderCall == null)
				{
					string exceptionMessage		= "Cannot create reader to the call table";
					if (_inputQuery.LastException != null)
						exceptionMessage		+= "\r\n" + _inputQuery.LastException.Message;
					_lastException				= new Exception(exceptionMessage);
					ReaderList.Close();
					return null;
				}

				// No zero prefix is added, so telephone numbers are copied as stored.
				if (ExportToList(newFileName, fieldsName, ReaderList, ListCountOfItem, true, ReaderCall, CallCountOfItem, false))
					return new ListFactory.SyvonixList(newFileName);

				return null;
			}
			#endregion
			#region SyvonixList / Actions
			/// <summary>
			/// Returns every list row whose values in all the fieldsName columns match a
			/// combination that occurs more than once, by joining the table to GetDuplicateQuery's
			/// grouped result. With {AskTelephone}, three rows sharing one number are all returned.
			/// Rows with a null in a compared column never match the join. fieldsName must not be
			/// empty.
			/// </summary>
			public DataTable SearchDuplicates(ArrayList fieldsName)
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return null;

				string joinQuery		= string.Empty;
				int i					= 0;
				for (i=0; i<fieldsName.Count; i++)
				{
					if (joinQuery != string.Empty)
						joinQuery		+= " AND ";
					joinQuery			+= string.Format("({0}.[{1}]=d.[{1}])", ListFactory.ListTableName, fieldsName[i]);
				}

				string query			= string.Format("SELECT {0}.* FROM {0} INNER JOIN ({1}) AS d ON ({2});", ListFactory.ListTableName, GetDuplicateQuery(fieldsName), joinQuery);
				IDataReader myReader	= _inputQuery.GetReader(query);
                if (myReader == null)
                {
                    _lastException		= new Exception("Cannot execute the query" + "\r\n" + _inputQuery.LastException.Message);
                    return null;
                }

				DataTable dataTable		= new DataTable();
				dataTable.Load(myReader);
				myReader.Close();
                return dataTable;
			}
			/// <summary>
			/// Within each duplicate group, deletes every row except the one with the lowest key
			/// (First) or the highest key (any other rule). d is the set of duplicate groups, and m
			/// holds the kept key per group as MinOfId or MaxOfId. The rows joined to m whose key
			/// differs are selected and deleted through one QueryTransaction. For example, keys 3,
			/// 8 and 12 sharing a telephone, with First, keep 3 and delete 8 and 12.
			/// </summary>
			public bool RemoveDuplicates(ArrayList fieldsName, eRemoveDuplicatesRules rules)
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return false;

				string functionCount	= rules == eRemoveDuplicatesRules.First ? "Min" : "Max";
				string fieldsToJoin		= string.Empty;
				string fieldsWhatWeTake	= string.Empty;
				string fieldsToJoinInQuery= string.Empty;
				int i					= 0;
				for (i=0; i<fieldsName.Count; i++)
				{
					if (fieldsToJoin != string.Empty)
						fieldsToJoin	+= " AND ";
					fieldsToJoin		+= string.Format("({0}.[{1}]=d.[{1}])", ListFactory.ListTableName, fieldsName[i]);

					if (fieldsWhatWeTake != string.Empty)
						fieldsWhatWeTake+= ",";
					fieldsWhatWeTake	+= string.Format("d.[{0}]", fieldsName[i]);

					if (fieldsToJoinInQuery != string.Empty)
						fieldsToJoinInQuery	+= " AND ";
					fieldsToJoinInQuery	+= string.Format("({0}.[{1}]=m.[{1}])", ListFactory.ListTableName, fieldsName[i]);
				}

				string queryRuleByalias	= string.Format("SELECT {0}({1}.[{2}]) AS {0}OfId, {3} FROM AskListe INNER JOIN ({4}) AS d ON {5} GROUP BY {3}", functionCount, ListFactory.ListTableName, ListFactory.FieldListId, fieldsWhatWeTake, GetDuplicateQuery(fieldsName), fieldsToJoin);

				string removeQuery		= string.Format("SELECT [{0}] FROM {2} INNER JOIN ({1}) AS m ON {3} WHERE {2}.[{0}]<>m.{4}OfId", ListFactory.FieldListId, queryRuleByalias, ListFactory.ListTableName, fieldsToJoinInQuery, functionCount);

				IDataReader myReader	= _inputQuery.GetReader(removeQuery);
				if (myReader == null)
				{
					string exceptionMessage	= "Cannot remove the items";
					if (_inputQuery.LastException != null)
						exceptionMessage	+= "\r\n" + _inputQuery.LastException.Message;
					_lastException		= new Exception(exceptionMessage);
					return false;
				}

                QueryTransaction myStack		= new QueryTransaction();
				while (myReader.Read())
				{
					// Each DELETE uses the key as read; the whole batch is executed together
					// below.
					myStack.Add(string.Format(DeleteFormat, myReader[ListFactory.FieldListId]));
				}
				myReader.Close();

				if (! _inputQuery.Execute(myStack))
				{
					string exceptionMessage	= "Cannot remove the items";
					if (_inputQuery.LastException != null)
						exceptionMessage	+= "\r\n" + _inputQuery.LastException.Message;
					_lastException		= new Exception(exceptionMessage);
					return false;
				}

				return true;
			}
			/// <summary>
			/// Builds a grouped query over the list table that returns each combination of the
			/// given columns occurring more than once. For {A,B} it gives SELECT [A], Count([A]) AS
			/// CountOfA,[B], Count([B]) AS CountOfB FROM AskListe GROUP BY [A],[B] HAVING
			/// (Count([A])&gt;1) AND (Count([B])&gt;1).
			/// </summary>
			private string GetDuplicateQuery(IList fieldsName)
			{
				string queryFields			= string.Empty;
				string queryGroupBy			= string.Empty;
				string queryHaving			= string.Empty;
				for (int i=0; i<fieldsName.Count; i++)
				{
					if (queryFields != string.Empty)
						queryFields			+= ",";
					queryFields				+= string.Format("[{0}], Count([{0}]) AS CountOf{0}", fieldsName[i]);

					if (queryGroupBy != string.Empty)
						queryGroupBy		+= ",";
					queryGroupBy			+= "[" + fieldsName[i] + "]";

					if (queryHaving != string.Empty)
						queryHaving			+= " AND ";
					queryHaving				+= string.Format("(Count([{0}])>1)", fieldsName[i]);
				}

				return string.Format("SELECT {0} FROM AskListe GROUP BY {1} HAVING {2}", queryFields, queryGroupBy, queryHaving);
			}
			#endregion
			#region SyvonixList / Actions on records
			/// <summary>
			/// Adds each field as a column of the list table, one ALTER TABLE per field in order,
			/// and stops at the first failure. Database is not updated, so the new columns appear
			/// only after reopening the list.
			/// </summary>
			public bool AddFields(IDbFieldCollection fields)
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return false;

				int currentIndex	= 0;
				foreach (IDbField field in fields)
				{
					string addQuery			= string.Format("ALTER TABLE AskListe ADD COLUMN {0}", field.GetFieldDefinition());
					if (!_inputQuery.Execute(addQuery))
					{
						this._lastException = _inputQuery.LastException;
						return false;
					}

					currentIndex++;
					FireEvent(CalculatePercentage(currentIndex, fields.Count), string.Format("Fields '{0}' added ({1}/{2})", field.Name, currentIndex, fields.Count));
				}

				return true;
			}
			/// <summary>
			/// Drops each named column in order and stops at the first failure; Database keeps
			/// listing the dropped columns.
			/// </summary>
			public bool RemoveFields(ArrayList fieldsName)
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return false;

				int currentIndex		= 0;
				for (int i=0; i<fieldsName.Count; i++)
				{
					string query		= string.Format("ALTER TABLE AskListe DROP COLUMN {0}", fieldsName[i].ToString());

					if (!_inputQuery.Execute(query))
					{
						this._lastException = _inputQuery.LastException;
						return false;
					}
					currentIndex++;
					FireEvent(CalculatePercentage(currentIndex, fieldsName.Count), string.Format("Fields '{0}' removed ({1}/{2})", fieldsName[i], currentIndex, fieldsName.Count));
				}
				return true;
			}
			/// <summary>
			/// Delegates the whole mapping to Query.Rename on the list table; Database is left
			/// unchanged.
			/// </summary>
			public bool RenameFields(Hashtable fieldsName)
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return false;

				if (!_inputQuery.Rename(ListTableName, fieldsName))
				{
					this._lastException	= _inputQuery.LastException;
					return false;
				}

				FireEvent(100, "Fields successfully renamed");
				return true;
			}

			/// <summary>
			/// Inserts one row after removing the last-result and working-priority fields from the
			/// caller's collection, so the caller's record object loses those fields too.
			/// </summary>
			public bool AddRecord(IDbFieldCollection record)
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return false;

				record.RemoveAt(FieldLastTelephonyResult);
				record.RemoveAt(FieldLastTelephoneSubResult);
				record.RemoveAt(FieldLastWebResult);
				record.RemoveAt(FieldTelephonyWorkingPriority);
				record.RemoveAt(FieldWebWorkingPriority);

				string addQuery			= Query.GetInsertQuery(ListFactory.ListTableName, record);
				if (!_inputQuery.Execute(addQuery))
				{
					string exceptionMessage	= "Cannot add record.";
					if (_inputQuery.LastException != null)
						exceptionMessage	+= "\r\n" + _inputQuery.LastException.Message;
					_lastException		= new Exception(exceptionMessage);
					return false;
				}
				return true;
			}
			/// <summary>
			/// Same as the single-record overload for each IDbFieldCollection in order; the first
			/// failure stops the loop, and the records already handled have lost the same fields.
			/// </summary>
			public bool AddRecord(ArrayList records)
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return false;

				int recordAddCount		= 0;
				for (int i=0; i<records.Count; i++)
				{
					IDbFieldCollection record	= (IDbFieldCollection) records[i];
					record.RemoveAt(FieldLastTelephonyResult);
					record.RemoveAt(FieldLastTelephoneSubResult);
					record.RemoveAt(FieldLastWebResult);
					record.RemoveAt(FieldTelephonyWorkingPriority);
					record.RemoveAt(FieldWebWorkingPriority);
					string addQuery			= Query.GetInsertQuery(ListFactory.ListTableName, record);
					if (!_inputQuery.Execute(addQuery))
					{
						string exceptionMessage	= "Cannot add the record.";
						if (_inputQuery.LastException != null)
							exceptionMessage	+= "\r\n" + _inputQuery.LastException.Message;
						_lastException		= new Exception(exceptionMessage);
						return false;
					}

					recordAddCount++;
					FireEvent(CalculatePercentage(recordAddCount, records.Count), string.Format("The record was added ({0}/{1})", recordAddCount, records.Count));
				}

				return true;
			}
			/// <summary>
			/// Updates the row whose key equals the record's FieldListId value, so the record must
			/// contain that field. The same five fields are removed first, so the update does not
			/// set them.
			/// </summary>
			public bool UpdateRecord(IDbFieldCollection record)
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return false;

				record.RemoveAt(FieldLastTelephonyResult);
				record.RemoveAt(FieldLastTelephoneSubResult);
				record.RemoveAt(FieldLastWebResult);
				record.RemoveAt(FieldTelephonyWorkingPriority);
				record.RemoveAt(FieldWebWorkingPriority);

				string updateQuery		= Query.GetUpdateQuery(ListFactory.ListTableName, record, " WHERE " + ListFactory.FieldListId + "=" + record[ListFactory.FieldListId].Value);
				if (!_inputQuery.Execute(updateQuery))
				{
					string exceptionMessage	= "Cannot update record.";
					if (_inputQuery.LastException != null)
						exceptionMessage	+= "\r\n" + _inputQuery.LastException.Message;
					_lastException		= new Exception(exceptionMessage);
					return false;
				}
				return true;
			}
			public bool UpdateRecord(ArrayList records)
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return false;

				int recordUpdateCount	= 0;
				for (int i=0; i<records.Count; i++)
				{
					IDbFieldCollection record	= (IDbFieldCollection) records[i];
					record.RemoveAt(FieldLastTelephonyResult);
					record.RemoveAt(FieldLastTelephoneSubResult);
					record.RemoveAt(FieldLastWebResult);
					record.RemoveAt(FieldTelephonyWorkingPriority);
					record.RemoveAt(FieldWebWorkingPriority);
					string updateQuery		= Query.GetUpdateQuery(ListFactory.ListTableName, record, " WHERE " + ListFactory.FieldListId + "=" + record[ListFactory.FieldListId].Value);
					if (!_inputQuery.Execute(updateQuery))
					{
						string exceptionMessage	= "Cannot update the record.";
						if (_inputQuery.LastException != null)
							exceptionMessage	+= "\r\n" + _inputQuery.LastException.Message;
						_lastException		= new Exception(exceptionMessage);
						return false;
					}

					recordUpdateCount++;
					FireEvent(CalculatePercentage(recordUpdateCount, records.Count), string.Format("The record (id:{0}) was updated ({1}/{2})", record[FieldListId].Value, recordUpdateCount, records.Count));
				}
				return true;
			}
			/// <summary>
			/// The key is formatted with the invariant culture before being inserted into
			/// DeleteFormat.
			/// </summary>
			public bool DeleteRecord(int id)
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return false;

				string deleteQuery		= string.Format(DeleteFormat, id.ToString(System.Globalization.CultureInfo.InvariantCulture));
				if (!_inputQuery.Execute(deleteQuery))
				{
					string exceptionMessage	= "Cannot remove the record.";
					if (_inputQuery.LastException != null)
						exceptionMessage	+= "\r\n" + _inputQuery.LastException.Message;
					_lastException		= new Exception(exceptionMessage);
					return false;
				}
				return true;
			}
			/// <summary>
			/// Each id goes into DeleteFormat through its own ToString and is deleted by a separate
			/// statement; the first failure stops the loop.
			/// </summary>
			public bool DeleteRecord(ArrayList ids)
			{
				FireEvent("Establish connection to the list ...");
				string connectionString = string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return false;

				int recordDeleteCount	= 0;
				for (int i=0; i<ids.Count; i++)
				{
					string deleteQuery		= string.Format(DeleteFormat, ids[i]);

					if (!_inputQuery.Execute(deleteQuery))
					{
						string exceptionMessage	= "Cannot remove the record.";
						if (_inputQuery.LastException != null)
							exceptionMessage	+= "\r\n" + _inputQuery.LastException.Message;
						_lastException		= new Exception(exceptionMessage);
						return false;
					}

					recordDeleteCount++;
					FireEvent(CalculatePercentage(recordDeleteCount, ids.Count), string.Format("The record (id:{0}) was removed ({1}/{2})", ids[i], recordDeleteCount, ids.Count));
				}
				return true;
			}
			#endregion
			#region SyvonixList / Reporting
			/// <summary>
			/// Builds a report on the list file: one item per distinct last telephony result and
			/// per distinct last web result, each with its row count. Returns null when the file
			/// cannot be opened.
			/// </summary>
			public ICallStates GetReport()
			{
				string connectionString		= string.Format(ConnectionStringFormat, this.FileName); 
				return ConnectToInputDb(connectionString) ? new CallStates(_inputQuery) : null;
			}
			#endregion
			#region SyvonixList / Others
			/// <summary>
			/// Releases the cached query of the last connection and compacts the file when a name
			/// is set; any error is swallowed. A list that never connected has nothing to release.
			/// </summary>
			public void Close()
			{
				if (_inputQuery == null)
				{
					return;
				}

				try
				{
                        QueryFactory.RemoveCacheQuery(_inputQuery.ConnectionString);

						if (this.FileName != string.Empty)
						DbFile.Compact(this.FileName);
				}
				catch {}
			}
			/// <summary>
			/// Resets call tracking on every list row and empties the call table. resets maps each
			/// column to an SQL literal: explicit values first (Null results and priorities,
			/// Priority 1, IsOverCallBack 0), then every other default field except key, telephone
			/// and email, valued by GetValueForQuery. Only columns present in Database go into the
			/// single UPDATE.
			/// </summary>
			public bool Clean()
			{
				FireEvent("Establish connection to the list ...");
				string connectionString= string.Format(ConnectionStringFormat, this.FileName); 
				if (!ConnectToInputDb(connectionString)) return false;

				Hashtable resets		= new Hashtable();
				resets.Add(FieldLastTelephonyResult,	"Null");
				resets.Add(FieldLastWebResult,			"Null");
				resets.Add(FieldTelephonyWorkingPriority,"Null");
				resets.Add(FieldWebWorkingPriority,		"Null");
				resets.Add(FieldPriority,				1);
				resets.Add(FieldIsOverCallBack,			0);
				resets.Add(FieldLastTelephoneSubResult,	"Null");

				IDbFieldCollection fields = ListFactory.GetDefaultAskList().Fields;
				foreach (IDbField field in fields)
				{
					if (field.Name == FieldTelephone || field.Name == FieldEmail || field.Name == FieldListId || resets.ContainsKey(field.Name))
						continue;
					resets.Add(field.Name, field.GetValueForQuery());
				}

				string sqlInput			= string.Empty;
				IDbFieldCollection dbFields	= this.Database[ListFactory.ListTableName].Fields;
				foreach (object key in resets.Keys)
				{
					if (dbFields.ContainsKey(key.ToString()))
					{
						if (sqlInput != string.Empty)
							sqlInput	+= ", ";
						// Builds pairs such as AskPriority=1, AskLastWebResult=Null, joined by
						// commas.
						sqlInput		+= string.Format("{0}={1}", key, resets[key]);
					}
				}

				string query			= string.Format("Update {0} set {1};", ListFactory.ListTableName, sqlInput);
				if (! _inputQuery.Execute(query))
				{
					string exceptionMessage = "Cannot clean up the record in list.";
					if (_inputQuery.LastException != null)
						exceptionMessage	+= "\r\n" + _inputQuery.LastException.Message;
					_lastException		= new Exception(exceptionMessage);
					return false;
				}

				// The deprecated survey column is reset in its own statement whose result is
				// ignored, so files without that column still clean.
				query					= string.Format("Update {0} set {1};", ListFactory.ListTableName, string.Format("{0}={1}", ListFactory.FieldDeprecatedSurveyInterview, 0));
				_inputQuery.Execute(query);

				// Then every call row is deleted.
				query					= "DELETE FROM " + ListFactory.CallTableName + ";";
				if (! _inputQuery.Execute(query))
				{
					string exceptionMessage= "Cannot clean up the calls.";
					if (_inputQuery.LastException != null)
						exceptionMessage+= "\r\n" + _inputQuery.LastException.Message;
					_lastException		= new Exception(exceptionMessage);
					return false;
				}

				return true;
			}
			/// <summary>
			/// A file counts as current when its list table lacks the old appointment-time column
			/// AskDateRappel; the other deprecated names are not checked.
			/// </summary>
			public bool IsUpToDate()
			{
				return !Database[ListFactory.ListTableName].Fields.ContainsKey(FieldDeprecatedAppointmentTime);
			}
			#endregion

			#region SyvonixList / Logs & Notification
			public System.Exception LastException
			{
				get { return _lastException; }
			}

			/// <summary>
			/// Keeps the previous percentage.
			/// </summary>
			public void FireEvent(string Text)
			{
				FireEvent(_lastPercentage, Text);
			}

			/// <summary>
			/// Keeps the previous status text.
			/// </summary>
			public void FireEvent(int Percentage)
			{
				FireEvent(Percentage, _lastStatus);
			}

			/// <summary>
			/// Stores both values for the one-argument overloads, then raises Progress
			/// synchronously on the calling thread.
			/// </summary>
			public void FireEvent(int Percentage, string Text)
			{
				_lastStatus					= Text;
				_lastPercentage				= Percentage;
				Progress(this, new EventProgressArgs(Percentage, Text));
			}

			/// <summary>
			/// Starts with an empty handler, so raising it needs no null check even with no
			/// subscribers.
			/// </summary>
			public event OnProgress Progress	= delegate (object sender, EventProgressArgs e) {};
			#endregion
		}
		#endregion
		#region CallStates / CallSubStates & Items

		#region CallStates
		/// <summary>
		/// Serves two uses. The parameterless constructor builds the shared catalogue of known
		/// states from XML, an upgraded file or the defaults. The Query constructor builds a report
		/// whose items carry row counts and the query they need to compute sub-states.
		/// </summary>
		private class CallStates : BasicListBase<ICallStateItem>, ICallStates
		{
			#region Init & constructors
			/// <summary>
			/// Name of the catalogue file in the application base directory, followed by the
			/// element and attribute names of its XML.
			/// </summary>
			const string CallStatesFileName			= "ListerCallStates.xml";
			const string XmlRoot					= "CallStates";
			const string XmlVersion					= "Version";
			/// <summary>
			/// Catalogue format versions. ParseRoot upgrades older files one step at a time, and
			/// Save always writes LatestVersion.
			/// </summary>
			sealed class eVersion
			{
				public const string Version520		= "520";
				public const string Version521		= "521";
				public const string Version522		= "522";
				public const string Version523		= "523";
				public const string LatestVersion	= eVersion.Version523;
			}
			const string XmlState					= "State";
			const string XmlAttId					= "Id";
			const string XmlAttName					= "Name";
			const string XmlAttType					= "Type";

			/// <summary>
			/// Set only for reports; catalogue items are built without a query.
			/// </summary>
			readonly Query _myQuery					= null;
			public CallStates()
			{
				Init();
			}
			public CallStates(Query listQuery)
			{
				this._myQuery						= listQuery;
				CreateReport();
			}
			/// <summary>
			/// Loads states from the XML file when it exists. Parse errors are swallowed, keeping
			/// whatever states were added before the error. If no state was loaded, from a missing,
			/// unreadable or empty file, the defaults are built and written back, replacing that
			/// file.
			/// </summary>
			private void Init()
			{
				string filePath = System.AppDomain.CurrentDomain.BaseDirectory + "\\" + CallStatesFileName;

				if (System.IO.File.Exists(filePath))
				{
					XmlDocument xmlDoc			= new XmlDocument();
					try
					{
						xmlDoc.Load(filePath);
						ParseRoot(xmlDoc.DocumentElement);
					}
					catch {}
				}

				if (this.Count == 0)
				{
					InitDefault();
					Save(filePath);
				}
			}
			/// <summary>
			/// Default catalogue of 37 states: telephony codes 0 to 29, web code 0 and web codes
			/// 1000 to 1005. Each state's name is Translations.t of callState{code}.
			/// </summary>
			private void InitDefault()
			{
				for (int stateCode=0; stateCode<30; stateCode++)
					Add(stateCode, eStateType.Telephony, Translations.t(string.Format(ListFactory.TranslationKeyFormat, stateCode)));

				Add(0, eStateType.Web, Translations.t(string.Format(ListFactory.TranslationKeyFormat, 0)));

				for (int stateCode=1000; stateCode<1006; stateCode++)
					Add(stateCode, eStateType.Web, Translations.t(string.Format(ListFactory.TranslationKeyFormat, stateCode)));
			}
			/// <summary>
			/// Reads every State child, then adds the states introduced by each later version. A
			/// file without a Version attribute counts as 520 and gains telephony codes 22 to 29
			/// and web code 1005. After any step the file is saved as the latest version. An
			/// unrecognised version string matches no step but is still saved as the latest
			/// version.
			/// </summary>
			private void ParseRoot(XmlNode root)
			{
				foreach (XmlNode node in root.ChildNodes)
				{
					ParseNode(node);
				}

				string version				= eVersion.Version520;
				if (root.Attributes != null && root.Attributes[XmlVersion] != null)
					version					= root.Attributes[XmlVersion].Value;

				if (version == eVersion.Version523)
					return;

				if (version == eVersion.Version520)
				{
					Add(22, eStateType.Telephony, Translations.t(string.Format(ListFactory.TranslationKeyFormat, 22)));
					Add(23, eStateType.Telephony, Translations.t(string.Format(ListFactory.TranslationKeyFormat, 23)));
					Add(24, eStateType.Telephony, Translations.t(string.Format(ListFactory.TranslationKeyFormat, 24)));
					version					= eVersion.Version521;
				}

				if (version == eVersion.Version521)
				{
					Add(25, eStateType.Telephony, Translations.t(string.Format(ListFactory.TranslationKeyFormat, 25)));
					Add(26, eStateType.Telephony, Translations.t(string.Format(ListFactory.TranslationKeyFormat, 26)));
					Add(27, eStateType.Telephony, Translations.t(string.Format(ListFactory.TranslationKeyFormat, 27)));
					Add(28, eStateType.Telephony, Translations.t(string.Format(ListFactory.TranslationKeyFormat, 28)));
					version					= eVersion.Version522;
				}

				if (version == eVersion.Version522)
				{
					Add(29, eStateType.Telephony, Translations.t(string.Format(ListFactory.TranslationKeyFormat, 29)));
					Add(1005, eStateType.Web, Translations.t(string.Format(ListFactory.TranslationKeyFormat, 1005)));
					version					= eVersion.Version523;
				}

				// Save xml
				Save(System.AppDomain.CurrentDomain.BaseDirectory + "\\" + CallStatesFileName);
			}
			/// <summary>
			/// Nodes missing any of Id, Name or Type are skipped, including text and comment nodes,
			/// which have no attributes. Type is the integer value of eStateType. A non-numeric Id
			/// or Type throws, and Init's catch then ends the parse.
			/// </summary>
			private void ParseNode(XmlNode node)
			{
				if (node.Attributes == null)
					return;
				if (node.Attributes[CallStates.XmlAttId] == null)
					return;
				if (node.Attributes[CallStates.XmlAttName] == null)
					return;
				if (node.Attributes[CallStates.XmlAttType] == null)
					return;

				int stateCode						= Convert.ToInt32(node.Attributes[CallStates.XmlAttId].Value);
				string name							= node.Attributes[CallStates.XmlAttName].Value;
				eStateType type						= (eStateType) Convert.ToInt32(node.Attributes[CallStates.XmlAttType].Value);
				Add(stateCode, type, name);
			}

			/// <summary>
			/// Writes the catalogue in the shape ParseNode reads: codes and types as invariant
			/// integers, names passed through XmlHelper.CleanAttribute, and the root tagged with
			/// LatestVersion. It has no error handling of its own.
			/// </summary>
			private void Save(string filePath)
			{
				System.Text.StringBuilder xmlBuilder	= new System.Text.StringBuilder();
				xmlBuilder.Append("<" + CallStates.XmlRoot + " " + CallStates.XmlVersion + "=\"" + eVersion.LatestVersion + "\" >");

				IEnumerator enumerator = base.GetEnumerator();
				while (enumerator.MoveNext())
				{
					if (enumerator.Current != null)
					{
						ICallStateItem state= (ICallStateItem) enumerator.Current;
						xmlBuilder.Append("<" + CallStates.XmlState + " ");
						xmlBuilder.Append(CallStates.XmlAttId + "=\"" + state.StateCode.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" ");
						xmlBuilder.Append(CallStates.XmlAttType + "=\"" + ((int)state.Type).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" ");
						xmlBuilder.Append(CallStates.XmlAttName + "=\"" + XmlHelper.CleanAttribute(state.Name) + "\" ");
						xmlBuilder.Append("/>");
					}
				}
				xmlBuilder.Append("</" + CallStates.XmlRoot + ">");

				StreamWriter sw					= new StreamWriter(filePath, false, System.Text.Encoding.UTF8);
				sw.Write(xmlBuilder.ToString());
				sw.Close();
			}
			#endregion

			#region Liste
			/// <summary>
			/// Builds the report from the shared catalogue and two GROUP BY queries on the list
			/// table. Each distinct last telephony result becomes an item with the catalogue name
			/// and the row count. Null becomes code -1 "Never call", and codes missing from the
			/// catalogue become "Unknown state". Web results follow the same rule with "Never
			/// connected". A failing query leaves that part out.
			/// </summary>
			private void CreateReport()
			{
				Hashtable statesByCode			= new Hashtable();

				// Initialize call States
				ICallStates callStates			= ListFactory.GetStates();
				// Only the first catalogue entry per code is kept and types are ignored, so in the
				// default catalogue code 0 resolves to the telephony entry for both reports.
				foreach (ICallStateItem state in callStates)
				{
					if (!statesByCode.ContainsKey(state.StateCode))
						statesByCode.Add(state.StateCode, state);
				}

				// Telephony report
				string query					= "SELECT " + ListFactory.FieldLastTelephonyResult + ", Count(" + ListFactory.FieldListId + ") AS CountOfStateTel "
													+ " FROM " + ListFactory.ListTableName + " GROUP BY " + ListFactory.FieldLastTelephonyResult
													+ " ORDER BY " + ListFactory.FieldLastTelephonyResult;
				IDataReader myReader			= _myQuery.GetReader(query);
				if (myReader != null)
				{
					while (myReader.Read())
					{
						ICallStateItem  CallStatItem = null;
						if (myReader[FieldLastTelephonyResult] == DBNull.Value)
						{
							// This temporary item only supplies the code and name; the item
							// actually added below carries the count.
							CallStatItem		= new CallStateItem(-1, eStateType.Telephony, "Never call");
						}
						else
						{
							CallStatItem		= (ICallStateItem) statesByCode[myReader[FieldLastTelephonyResult]];
						}

						if (CallStatItem == null)
							Add(new CallStateItem((int) myReader[FieldLastTelephonyResult], eStateType.Telephony, "Unknown state", (int) myReader["CountOfStateTel"], _myQuery));
						else
							Add(new CallStateItem(CallStatItem.StateCode, eStateType.Telephony, CallStatItem.Name, (int) myReader["CountOfStateTel"], _myQuery));
					}
					myReader.Close();
				}

				// Web report
				query							= "SELECT " + ListFactory.FieldLastWebResult + ", Count(" + ListFactory.FieldListId + ") AS CountOfStateWeb "
													+ " FROM " + ListFactory.ListTableName + " GROUP BY " + ListFactory.FieldLastWebResult
													+ " ORDER BY " + ListFactory.FieldLastWebResult;
				myReader						= _myQuery.GetReader(query);
				if (myReader != null)
				{
					while (myReader.Read())
					{
						ICallStateItem  CallStatItem = null;
						if (myReader[FieldLastWebResult] == DBNull.Value)
						{
							CallStatItem		= new CallStateItem(-1, eStateType.Web, "Never connected");
						}
						else
						{
							CallStatItem		= (ICallStateItem) statesByCode[myReader[FieldLastWebResult]];
						}

						if (CallStatItem == null)
							Add(new CallStateItem((int) myReader[FieldLastWebResult], eStateType.Web, "Unknown state", (int) myReader["CountOfStateWeb"], _myQuery));
						else
							Add(new CallStateItem(CallStatItem.StateCode, eStateType.Web, CallStatItem.Name, (int) myReader["CountOfStateWeb"], _myQuery));
					}
					myReader.Close();
				}
			}
			#endregion

			#region Actions
			public void Add(int stateCode, eStateType type, string name)
			{
				base.Add(new CallStateItem(stateCode, type, name));
			}
			#endregion
		}
		#endregion
		#region CallState
		/// <summary>
		/// Read-only state entry. Catalogue items come from the three-argument constructor; report
		/// items also carry the row count and the list query that GetSubStates uses.
		/// </summary>
		private class CallStateItem : ICallStateItem
		{
			#region Propriétés
			private Query _MyQuery				= null;
			private int  _nStateCode			= 0;
			private eStateType _nType			= eStateType.Telephony;
			private string _strName				= string.Empty;
			private int _ReportCount			= 0;
			#endregion
			#region Constructeur
			public CallStateItem(int StateCode, eStateType Type, string Name)
			{
				this._nStateCode				= StateCode;
				this._nType						= Type;
				this._strName					= Name;
			}

			public CallStateItem(int StateCode, eStateType Type, string Name, int ReportCount, Query ListQuery)
			{
				this._nStateCode				= StateCode;
				this._nType						= Type;
				this._strName					= Name;
				this._ReportCount				= ReportCount;
				this._MyQuery					= ListQuery;
			}
			#endregion

			#region ICallStateItem Members
			public int StateCode
			{
				get
				{
					return _nStateCode;
				}
			}

			public eStateType Type
			{
				get
				{
					return _nType;
				}
			}

			public string Name
			{
				get
				{
					return _strName;
				}
			}
			public int ReportCount
			{
				get
				{
					return _ReportCount;
				}
			}

			/// <summary>
			/// Only telephony items return sub-states. It counts list rows by last telephony
			/// sub-result among rows whose last telephony result equals this code, skipping null
			/// sub-results. Returns null unless at least two distinct sub-states are found.
			/// Sub-results 1, 1 and 2 give two items (1 with 2 rows, 2 with 1 row); rows that all
			/// share one sub-result give null.
			/// </summary>
			public ICallSubStates GetSubStates()
			{
				if (this._nType != eStateType.Telephony)
					return null;

				// Build a query
				string query					= string.Empty;
				
				if (_nType == eStateType.Telephony)
				{
					// For code 3 this groups by result and sub-result and keeps only the groups
					// HAVING (AskLastTelephonyResult=3).
					query						= string.Format("SELECT {0},{1}, Count({1}) AS CountOfSub FROM {2} GROUP BY {0}, {1} HAVING ({0}={3}) ORDER BY {0}, {1};", ListFactory.FieldLastTelephonyResult, ListFactory.FieldLastTelephoneSubResult, ListFactory.ListTableName, _nStateCode);
				}

				if (query == string.Empty)
					return null;

				// Retrieve data
				IDataReader myReader			= _MyQuery.GetReader(query);
				if (myReader == null)
					return null;

				ICallSubStates ans				= new CallSubStates();
				while (myReader.Read())
				{
					if (myReader[ListFactory.FieldLastTelephoneSubResult] != DBNull.Value)
						ans.Add(new CallSubStatItem((int) myReader[ListFactory.FieldLastTelephoneSubResult], (int) myReader["CountOfSub"]));
				}

				myReader.Close();

				return ans.Count > 1 ? ans : null;
			}
			#endregion

			/// <summary>
			/// Code 5 with name N gives "5. N".
			/// </summary>
			public override string ToString()
			{
				return _nStateCode.ToString() + ". " + _strName;
			}
		}
		#endregion
		#region CallSubStates
		private class CallSubStates : BasicListBase<ICallSubStateItem>, ICallSubStates
		{
			public CallSubStates()
			{
			}
		}
		#endregion
		#region CallSubStatItem
		/// <summary>
		/// Read-only pair of a sub-state code and its row count, filled by GetSubStates.
		/// </summary>
		private class CallSubStatItem : ICallSubStateItem
		{
			#region Propriétés
			private int _nCode					= 0;
			private int _nReportCount			= 0;
			#endregion
			#region Constructeur
			public CallSubStatItem(int SubStateCode, int ReportCount)
			{
				this._nCode						= SubStateCode;
				this._nReportCount				= ReportCount;
			}
			#endregion

			#region ICallSubStateItem Members
			public int SubStateCode
			{
				get
				{
					return _nCode;
				}
			}

			public int ReportCount
			{
				get
				{
					return _nReportCount;
				}
			}
			#endregion
		}
		#endregion

		#endregion

		/// <summary>
		/// Both members share the value 520, so LatestVersion and Version520 compare equal.
		/// </summary>
		public enum eListVersion : int
		{
			Version520		= 520,
			LatestVersion	= 520,
		}
	}
}
