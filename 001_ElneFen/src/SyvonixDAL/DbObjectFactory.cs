/*
 * Builds, reads back and writes database schemas. GetDatabaseStructure gives an empty DbDatabase,
 * one rebuilt from Database/Table/Field XML, or one filled from the tables and fields that a Query
 * reports for a connection string. The private DbField, DbFieldCollection, DbTable and DbDatabase
 * classes hold that schema. ToXml writes the same element and attribute names that the XML
 * overload parses, so its output can be read back. CreateDatabase first creates the file, then
 * queues CREATE TABLE and CREATE INDEX statements in one QueryTransaction and passes them to a
 * single Execute call on the new file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace ElneFen.SyvonixDAL
{
	/// <summary>
	/// Builds database structures: empty, from the XML that ToXml writes, or from a live database.
	/// </summary>
	public sealed class DbObjectFactory
	{
		private const string XmlRoot		= "Database";
		private const string XmlTable		= "Table";
		private const string XmlField		= "Field";
		private const string XmlAttName		= "Name";
		private const string XmlAttType		= "Type";
		private const string XmlAttNullable	= "Nullable";
		private const string XmlAttAuto		= "AutoIncrement";
		private const string XmlAttIndex	= "Index";
		/// <summary>
		/// CreateDatabase compares this with the upper-cased index name, so "PrimaryKey" or
		/// "primarykey" also makes a primary index.
		/// </summary>
		private const string PrimaryIndex	= "PRIMARYKEY";

		#region Public Method & Functions
		public static IDbDatabase GetDatabaseStructure()
		{
			return new DbDatabase();
		}

		public static IDbDatabase GetDatabaseStructure(XmlElement root)
		{
			DbDatabase database	= new DbDatabase();

			// Only direct Table children of root are read. A Table or Field without a Name
			// attribute, or a Type naming no eFieldType, throws; Enum.Parse ignores case here, so
			// "text" gives Text.
			foreach (XmlNode tableNode in root.SelectNodes(XmlTable))
			{
				IDbTable table	= GetTable(tableNode.Attributes[XmlAttName].Value);

				foreach (XmlNode fieldNode in tableNode.SelectNodes(XmlField))
				{
					IDbField field	= GetField(fieldNode.Attributes[XmlAttName].Value, (eFieldType) Enum.Parse(typeof(eFieldType), fieldNode.Attributes[XmlAttType].Value, true));
					// A missing attribute reads as empty text, which Convertor.ToBoolean turns
					// into false; the "True"/"False" that ToXml writes parse back as they were.
					field.Nullable			= Convertor.ToBoolean(GetAttribute(fieldNode, XmlAttNullable));
					field.IsAutoIncrement	= Convertor.ToBoolean(GetAttribute(fieldNode, XmlAttAuto));
					field.IndexName			= GetAttribute(fieldNode, XmlAttIndex);
					table.Fields.Add(field);
				}

				database.Add(table);
			}

			return database;
		}

		/// <summary>
		/// The live schema of every table that the connection reaches.
		/// </summary>
		public static IDbDatabase GetDatabaseStructure(string connectionString)
		{
			DbDatabase database	= new DbDatabase();
			Query query			= QueryFactory.GetQuery(connectionString);
			string[] tables		= query.GetTables();

			if (tables == null)
			{
				database.LastException	= query.LastException;
				return database;
			}

			foreach (string tableName in tables)
			{
				if (tableName == string.Empty)
					continue;

				IDbFieldCollection fields	= query.GetFields(tableName);
				// A table whose fields cannot be read is left out and its exception is kept, while
				// later tables are still read; a later failure overwrites an earlier one.
				if (fields == null)
					database.LastException	= query.LastException;
				else
					database.Add(GetTable(tableName, fields));
			}

			return database;
		}

		public static IDbTable GetTable(string name)
		{
			return GetTable(name, GetFieldCollection());
		}

		public static IDbTable GetTable(string name, IDbFieldCollection fields)
		{
			return new DbTable(name, fields);
		}

		public static IDbFieldCollection GetFieldCollection()
		{
			return new DbFieldCollection();
		}

		public static IDbField GetField(string name, eFieldType type)
		{
			return new DbField(name, type);
		}

		private static string GetAttribute(XmlNode node, string name)
		{
			// A missing attribute gives an empty string, not null, matching the empty IndexName
			// that DbField starts with.
			return node.Attributes[name] == null ? string.Empty : node.Attributes[name].Value;
		}
		#endregion

		#region DbField
		private class DbField : IDbField
		{
			public DbField(string name, eFieldType type)
			{
				Name		= name;
				Type		= type;
				IndexName	= string.Empty;
			}

			public string		Name			{get; set;}
			/// <summary>
			/// Key is the name, so renaming a field also changes how DbFieldCollection finds it.
			/// </summary>
			public string		Key				{get {return Name;}}
			public eFieldType	Type			{get; set;}
			public object		Value			{get; set;}
			public bool			Nullable		{get; set;}
			public bool			IsAutoIncrement	{get; set;}
			public string		IndexName		{get; set;}

			public IDbField Clone()
			{
				// A shallow copy: Value is copied as a reference, so a mutable value such as a
				// byte array is shared by the original and the clone.
				return (IDbField) MemberwiseClone();
			}

			public string GetFieldDefinition()
			{
				// Long, and any type without a case below, becomes LONG.
				string type	= "LONG";

				switch (Type)
				{
					case eFieldType.Double:		type = "DOUBLE";		break;
					case eFieldType.Boolean:	type = "BIT";			break;
					case eFieldType.Date:		type = "DATETIME";		break;
					case eFieldType.Text:		type = "TEXT(255)";		break;
					case eFieldType.Memo:		type = "MEMO";			break;
					case eFieldType.Binary:		type = "LONGBINARY";	break;
					case eFieldType.GUID:		type = "GUID";			break;
				}

				// COUNTER replaces whatever type was chosen above. Example: Name "Id", Type Long,
				// IsAutoIncrement true gives "[Id] COUNTER".
				if (IsAutoIncrement)
					type	= "COUNTER";

				return "[" + Name + "] " + type;
			}

			/// <summary>
			/// A missing value gives Null when the field is nullable, and otherwise the type's
			/// default: 0, False or an empty text (a date, binary or GUID has none and stays Null).
			/// Text pieces such as "3" are read in the current culture.
			/// </summary>
			public string GetValueForQuery()
			{
				if (Value == null || Value == DBNull.Value)
				{
					if (Nullable || Type == eFieldType.Date || Type == eFieldType.Binary || Type == eFieldType.GUID)
						return "Null";
					return Type == eFieldType.Text || Type == eFieldType.Memo ? "''" : "0";
				}

				switch (Type)
				{
					case eFieldType.Long:
					case eFieldType.Double:
						// Long and Double are both read through double in the current culture and
						// written in the invariant culture with "R". For example, the text "3,5"
						// under a comma-decimal culture becomes 3.5.
						return Convert.ToDouble(Value, CultureInfo.CurrentCulture).ToString("R", CultureInfo.InvariantCulture);
					case eFieldType.Boolean:
						return Query.FormatBoolean(Value);
					case eFieldType.Date:
						// Jet date literal with the month first, then the day, a four-digit year
						// and 24-hour time, all between # signs.
						return "#" + Convert.ToDateTime(Value, CultureInfo.CurrentCulture).ToString("MM'/'dd'/'yyyy HH':'mm':'ss", CultureInfo.InvariantCulture) + "#";
					case eFieldType.GUID:
						// A Guid value prints in its default hyphenated form, so a Guid gives
						// {guid {xxxxxxxx-xxxx-…}}.
						return "{guid {" + Value + "}}";
					case eFieldType.Binary:
						// Binary values are never written as literals; they always give Null.
						return "Null";
					default:
						// Text and Memo, and so String, are quoted after Query.FormatString
						// handles the text.
						return "'" + Query.FormatString(Value.ToString()) + "'";
				}
			}
		}
		#endregion

		#region DbFieldCollection
		private class DbFieldCollection : IDbFieldCollection
		{
			private List<IDbField> _fields	= new List<IDbField>();

			/// <summary>
			/// Null when no field has the key (case is ignored); with duplicate keys the first one
			/// wins.
			/// </summary>
			public IDbField this[string key]
			{
				get
				{
					int index	= IndexOf(key);
					return index == -1 ? null : _fields[index];
				}
			}

			public IDbField this[int index]
			{
				get {return _fields[index];}
			}

			public int Count
			{
				get {return _fields.Count;}
			}

			/// <summary>
			/// There is no duplicate check, so after adding two fields with the same key, lookups
			/// reach only the first.
			/// </summary>
			public void Add(IDbField field)
			{
				_fields.Add(field);
			}

			public bool ContainsKey(string key)
			{
				return IndexOf(key) != -1;
			}

			public void Replace(string key, IDbField field)
			{
				// An absent key gives index -1, and the list indexer then throws
				// ArgumentOutOfRangeException.
				_fields[IndexOf(key)]	= field;
			}

			/// <summary>
			/// An absent key is ignored; only the first match is removed.
			/// </summary>
			public void RemoveAt(string key)
			{
				int index	= IndexOf(key);
				if (index != -1)
					_fields.RemoveAt(index);
			}

			public IDbFieldCollection Clone()
			{
				// Each field is cloned, so changing a cloned field's properties leaves the
				// original as it was; values stay shared, as described for DbField.Clone.
				DbFieldCollection clone	= new DbFieldCollection();
				foreach (IDbField field in _fields)
					clone.Add(field.Clone());
				return clone;
			}

			public IEnumerator GetEnumerator()
			{
				return _fields.GetEnumerator();
			}

			/// <summary>
			/// Keys compare without case, as Jet compares column names.
			/// </summary>
			private int IndexOf(string key)
			{
				return _fields.FindIndex(field => string.Equals(field.Key, key, StringComparison.OrdinalIgnoreCase));
			}
		}
		#endregion

		#region DbTable
		private class DbTable : IDbTable
		{
			public DbTable(string tableName, IDbFieldCollection fields)
			{
				TableName	= tableName;
				Fields		= fields;
			}

			public string				Key			{get {return TableName;}}
			public string				TableName	{get; private set;}
			public IDbFieldCollection	Fields		{get; set;}
		}
		#endregion

		#region DbDatabase
		private class DbDatabase : IDbDatabase
		{
			private List<IDbTable> _tables	= new List<IDbTable>();

			public IDbTable this[string key]
			{
				// The first table with that name, ignoring case, or null.
				get {return _tables.Find(table => string.Equals(table.Key, key, StringComparison.OrdinalIgnoreCase));}
			}

			/// <summary>
			/// Set on failure by GetDatabaseStructure and CreateDatabase and never cleared, so it
			/// can still hold an earlier call's exception.
			/// </summary>
			public Exception LastException {get; set;}

			public void Add(IDbTable table)
			{
				// There is no duplicate check, so the indexer finds only the first table of a
				// given name.
				_tables.Add(table);
			}

			public bool ContainsKey(string key)
			{
				return this[key] != null;
			}

			public IEnumerator GetEnumerator()
			{
				return _tables.GetEnumerator();
			}

			public string ToXml()
			{
				// The XML is built by hand with tabs and CRLF. Names are escaped, while Type,
				// Nullable and AutoIncrement are written as enum and bool text, e.g. Type="Text"
				// Nullable="False".
				StringBuilder xml	= new StringBuilder("<" + XmlRoot + ">\r\n");

				foreach (IDbTable table in _tables)
				{
					xml.Append("\t<" + XmlTable + " " + XmlAttName + "=\"" + XmlHelper.CleanAttribute(table.TableName) + "\">\r\n");

					foreach (IDbField field in table.Fields)
					{
						xml.Append("\t\t<" + XmlField + " " + XmlAttName + "=\"" + XmlHelper.CleanAttribute(field.Name) + "\" " + XmlAttType + "=\"" + field.Type + "\"");
						xml.Append(" " + XmlAttNullable + "=\"" + field.Nullable + "\" " + XmlAttAuto + "=\"" + field.IsAutoIncrement + "\"");
						// Index is written only when it is set, and it reads back as empty when
						// absent.
						if (!string.IsNullOrEmpty(field.IndexName))
							xml.Append(" " + XmlAttIndex + "=\"" + XmlHelper.CleanAttribute(field.IndexName) + "\"");
						xml.Append(" />\r\n");
					}

					xml.Append("\t</" + XmlTable + ">\r\n");
				}

				return xml.Append("</" + XmlRoot + ">").ToString();
			}

			/// <summary>
			/// Creates the file, then each table with its columns, then one index per indexed
			/// field; the index named PRIMARYKEY is the table's primary key.
			/// </summary>
			public bool CreateDatabase(string fileName)
			{
				// If the file cannot be created, no statement is built and LastException describes
				// the failure.
				if (!QueryFactory.CreateDatabase(fileName))
				{
					LastException	= new Exception("Cannot create the database file '" + fileName + "'");
					return false;
				}

				QueryTransaction statements	= new QueryTransaction();
				foreach (IDbTable table in _tables)
				{
					string columns	= string.Empty;
					// Example: fields Id (Long, auto-increment) and Name (Text) in table T give
					// CREATE TABLE [T] ([Id] COUNTER, [Name] TEXT(255)).
					foreach (IDbField field in table.Fields)
						columns		+= (columns == string.Empty ? string.Empty : ", ") + field.GetFieldDefinition();
					statements.Add("CREATE TABLE [" + table.TableName + "] (" + columns + ")");

					foreach (IDbField field in table.Fields)
					{
						if (string.IsNullOrEmpty(field.IndexName))
							continue;
						// Example: Id with IndexName "PrimaryKey" on T gives CREATE UNIQUE INDEX
						// [PrimaryKey] ON [T] ([Id]) WITH PRIMARY, and any other name gives a
						// plain index. Each field gets its own single-column index, so two fields
						// sharing an IndexName produce two statements with that name.
						bool primary	= field.IndexName.ToUpperInvariant() == PrimaryIndex;
						statements.Add(string.Format("CREATE {0}INDEX [{1}] ON [{2}] ([{3}]){4}", primary ? "UNIQUE " : string.Empty, field.IndexName, table.TableName, field.Name, primary ? " WITH PRIMARY" : string.Empty));
					}
				}

				string connectionString	= string.Format(Query.ACCESS_CNX, fileName);
				Query query				= QueryFactory.GetQuery(connectionString);
				bool created			= query.Execute(statements);
				if (!created)
					LastException		= query.LastException;
				// RemoveCacheQuery is called for this connection string whether or not Execute
				// succeeded.
				QueryFactory.RemoveCacheQuery(connectionString);

				return created;
			}
		}
		#endregion
	}
}
