using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using ElneFen;
using ElneFen.SyvonixDAL;
using Xunit;

// The list code shares files beside the assembly and process-wide caches: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
	/// <summary>
	/// A fresh folder a test, and the lists made in it as a caller makes them.
	/// </summary>
	public static class Files
	{
		public const string TextProperties = ";Extended Properties=\"text;HDR=Yes;FMT=Delimited(;)\"";

		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>A ';' delimited file with a header line, in a new folder.</summary>
		public static string WriteText(string fileName, params string[] lines)
		{
			string path = Path.Combine(NewFolder(), fileName);
			File.WriteAllLines(path, lines, new UTF8Encoding(false));
			return path;
		}

		public static string TextConnection(string textFile)
		{
			return string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0}", Path.GetDirectoryName(textFile)) + TextProperties;
		}

		/// <summary>
		/// A list made by CreateNew from people.csv, with Name and Age (as Long) beside the defaults.
		/// </summary>
		public static ISyvonixList PeopleList(params string[] rows)
		{
			string[] lines = new string[rows.Length + 1];
			lines[0] = "Name;Phone;Age;Mail";
			rows.CopyTo(lines, 1);
			string text = WriteText("people.csv", lines);
			string listFile = Path.Combine(Path.GetDirectoryName(text), "people.lst");

			ISyvonixList list = ListFactory.GetList();
			Assert.True(list.CreateNew(listFile, TextConnection(text), "people.csv", new ArrayList { "Name", "Age" }, new ArrayList { eFieldType.Text, eFieldType.Long }, "Phone", "Mail", false), Message(list.LastException));
			return ListFactory.GetList(listFile);
		}

		/// <summary>Runs Jet SQL on a file as another program would, and lets the file go.</summary>
		public static void Execute(string file, params string[] statements)
		{
			Query query = QueryFactory.GetQuery(string.Format(Query.ACCESS_CNX, file));
			foreach (string statement in statements)
				Assert.True(query.Execute(statement), Message(query.LastException));
			QueryFactory.RemoveCacheQuery(query.ConnectionString);
		}

		/// <summary>Reads Jet SQL's rows from a file as another program would, and lets the file go.</summary>
		public static object[][] Select(string file, string sql)
		{
			Query query = QueryFactory.GetQuery(string.Format(Query.ACCESS_CNX, file));
			DataTable table = new DataTable();
			IDataReader reader = query.GetReader(sql);
			Assert.True(reader != null, Message(query.LastException));
			table.Load(reader);
			QueryFactory.RemoveCacheQuery(query.ConnectionString);
			return table.Rows.Cast<DataRow>().Select(row => row.ItemArray).ToArray();
		}

		/// <summary>A new Jet file made of the given DDL and rows.</summary>
		public static string NewDatabase(string fileName, params string[] statements)
		{
			string file = Path.Combine(NewFolder(), fileName);
			Assert.True(QueryFactory.CreateDatabase(file));
			Execute(file, statements);
			return file;
		}

		public static string Message(Exception e)
		{
			return e == null ? string.Empty : e.ToString();
		}
	}
}
