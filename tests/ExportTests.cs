/*
 * Exports one three-person list through ISyvonixList.Export to each accepted format and reads
 * every output back. CSV is read as lines, XLS through NPOI, and .lst or .mdb files through the
 * data layer. The fixture's builder starts with no conditions, so its select covers every record
 * unless a test loads conditions into it.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using ElneFen;
using ElneFen.SyvonixDAL;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace Backend.Tests
{
	public class ExportTests
	{
		/// <summary>
		/// The records get ids 1 to 3 in this order. Bob's empty Age is stored as 0, which the CSV
		/// and .lst tests read back.
		/// </summary>
		private readonly ISyvonixList _list = Files.PeopleList("Hélène;611;34;", "Bob;622;;", "Cid;633;51;");
		private readonly SqlConditionBuilder.SqlConditionBuilder _builder = new SqlConditionBuilder.SqlConditionBuilder();

		public ExportTests()
		{
			_builder.Init(_list.Database[ListFactory.ListTableName]);
		}

		private string Export(string extension, bool addCalls, params string[] fields)
		{
			// The output goes beside the list file, and its extension picks the format.
			string file = Path.Combine(Path.GetDirectoryName(_list.FileName), "export" + extension);
			Assert.True(_list.Export(file, new ArrayList(fields), _builder.GetSQLSelect(), _builder.GetSQLSelectCount(), addCalls, false), Files.Message(_list.LastException));
			return file;
		}

		[Fact]
		public void CsvHoldsTheHeaderAndTheRowsWithTheirAccents()
		{
			string file = Export(".csv", false, "Name", "Age", ListFactory.FieldListId);

			// Comma-separated with a header line: text values are quoted and numbers are not.
			Assert.Equal(new[] { "Name,Age,AskInterview", "\"Hélène\",34,1", "\"Bob\",0,2", "\"Cid\",51,3" }, File.ReadAllLines(file));
		}

		[Fact]
		public void XlsHoldsLabelsAndNumbersFromTheSecondRow()
		{
			// Only Hélène gets a date and a fractional priority, so the date and float cells can
			// be checked.
			Files.Execute(_list.FileName, "UPDATE AskListe SET AskAppTime = #03/04/2025 09:15:00#, AskPriority = 2.5 WHERE AskInterview = 1");
			string file = Export(".xls", false, "Name", "Age", "AskPriority", "AskAppTime");

			ISheet sheet;
			using (FileStream stream = File.OpenRead(file))
				sheet = new HSSFWorkbook(stream).GetSheet(ListFactory.ListTableName);
			// The sheet takes the list table's name. Row 0 holds the field names, and records
			// begin at row 1.
			Assert.Equal("Name", sheet.GetRow(0).GetCell(0).StringCellValue);
			Assert.Equal("AskAppTime", sheet.GetRow(0).GetCell(3).StringCellValue);
			Assert.Equal("Hélène", sheet.GetRow(1).GetCell(0).StringCellValue);
			Assert.Equal(34, sheet.GetRow(1).GetCell(1).NumericCellValue);
			Assert.Equal(2.5, sheet.GetRow(1).GetCell(2).NumericCellValue);
			Assert.Equal(new DateTime(2025, 3, 4, 9, 15, 0), sheet.GetRow(1).GetCell(3).DateCellValue);
			// Bob's null date leaves no cell at all.
			Assert.Null(sheet.GetRow(2).GetCell(3));
			Assert.Equal("Cid", sheet.GetRow(3).GetCell(0).StringCellValue);
		}

		[Fact]
		public void LstWithCallsMovesEachCallToItsRecordsNewId()
		{
			Files.Execute(_list.FileName,
				"INSERT INTO AskAppel (AskInterview, AskEtat, CallId) VALUES (3, 4, 90)",
				"INSERT INTO AskAppel (AskInterview, AskEtat, CallId) VALUES (1, 5, 91)");
			// Compare 2 is 'greater than', so only ids 2 and 3, Bob and Cid, are exported.
			_builder.FromXml(Xml("<SQLConditions Name=\"x\"><Conditions><Condition><Field Name=\"AskInterview\" Compare=\"2\" Value=\"1\" Display=\"1\" /></Condition></Conditions></SQLConditions>"));

			string file = Export(".lst", true, "Name");

			ISyvonixList exported = ListFactory.GetList(file);
			DataTable records = exported.GetRecords();
			// Exported records are renumbered from 1. Cid's call 90 follows him from id 3 to id 2,
			// while Hélène's call 91 is left out with her.
			Assert.Equal(new object[] { "Bob", "Cid" }, records.Rows.Cast<DataRow>().Select(row => row["Name"]));
			Assert.Equal(new object[] { 1, 2 }, records.Rows.Cast<DataRow>().Select(row => row[ListFactory.FieldListId]));
			Assert.False(exported.Database[ListFactory.ListTableName].Fields.ContainsKey("Age"));
			Assert.Null(exported.Database["tmpAskAppel"]);
			Assert.Equal(new[] { new object[] { 2, 90 } }, Files.Select(file, "SELECT AskInterview, CallId FROM AskAppel"));
		}

		[Fact]
		public void LstWithoutCallsHoldsTheDefaultFieldsAndTheChosenOnes()
		{
			Files.Execute(_list.FileName, "INSERT INTO AskAppel (AskInterview, AskEtat) VALUES (1, 5)");

			string file = Export(".lst", false, "Age");

			ISyvonixList exported = ListFactory.GetList(file);
			IDbFieldCollection fields = exported.Database[ListFactory.ListTableName].Fields;
			// Every default list field is present, plus the chosen Age. AskAppel stays empty when
			// addCalls is false.
			Assert.Equal(ListFactory.GetListStructure()[ListFactory.ListTableName].Fields.Count + 1, fields.Count);
			Assert.Equal(new object[] { 34, 0, 51 }, exported.GetRecords().Rows.Cast<DataRow>().Select(row => row["Age"]));
			Assert.Empty(Files.Select(file, "SELECT * FROM AskAppel"));
		}

		[Fact]
		public void MdbHoldsOnlyTheChosenColumns()
		{
			string file = Export(".mdb", false, ListFactory.FieldTelephone, "Name");

			IDbDatabase database = DbObjectFactory.GetDatabaseStructure(string.Format(Query.ACCESS_CNX, file));
			// The file holds only the list table, with only the chosen columns, in the order
			// given.
			Assert.Equal(new[] { ListFactory.ListTableName }, database.Cast<IDbTable>().Select(table => table.TableName));
			Assert.Equal(new[] { ListFactory.FieldTelephone, "Name" }, database[ListFactory.ListTableName].Fields.Cast<IDbField>().Select(field => field.Name));
			Assert.Equal(new[] { new object[] { "611", "Hélène" } }, Files.Select(file, "SELECT * FROM AskListe WHERE Name = 'Hélène'"));
		}

		[Fact]
		public void AnotherExtensionIsRefused()
		{
			Assert.False(_list.Export(Path.ChangeExtension(_list.FileName, ".txt"), new ArrayList { "Name" }, _builder.GetSQLSelect(), _builder.GetSQLSelectCount(), false, false));
			Assert.Equal("Incorrect file extension", _list.LastException.Message);
		}

		private static System.Xml.XmlNode Xml(string text)
		{
			System.Xml.XmlDocument document = new System.Xml.XmlDocument();
			document.LoadXml(text);
			return document.DocumentElement;
		}
	}
}
