/*
 * Exercises the Jet data layer directly. Query runs statements, transactions, readers and schema
 * calls against new .mdb files and delimited text files, and DbFile compacts and backs up a
 * database. Each test releases its cached Query with RemoveCacheQuery so the file is let go.
 */
using System.Collections;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ElneFen.SyvonixDAL;
using Xunit;

namespace Backend.Tests
{
	public class DatabaseFileTests
	{
		/// <summary>One table: Id a counter, Name text, Born a date, Note a memo.</summary>
		private const string CreatePeople = "CREATE TABLE [People] ([Id] COUNTER, [Name] TEXT(255), [Born] DATETIME, [Note] MEMO)";

		[Fact]
		public void QueryRunsJetSqlOnANewFile()
		{
			Query query = QueryFactory.GetQuery(string.Format(Query.ACCESS_CNX, Files.NewDatabase("data.mdb", CreatePeople)));
			QueryTransaction transaction = new QueryTransaction();
			transaction.Add("INSERT INTO [People] ([Name], [Born]) VALUES ('Ann', #01/31/1990 08:30:00#)");
			transaction.Add("INSERT INTO [People] ([Name]) VALUES ('Bob')");
			Assert.True(query.Execute(transaction), Files.Message(query.LastException));
			QueryTransaction failing = new QueryTransaction();
			failing.Add("DELETE FROM [People] WHERE [Name] = 'Ann'");
			failing.Add("DELETE FROM [Nowhere]");
			// The second statement fails, so the whole transaction fails: Ann's DELETE is undone,
			// as the read below still finds her.
			Assert.False(query.Execute(failing));
			int id = 0;
			// This overload fills id with the People.Id counter value just inserted: 3, after
			// Ann's 1 and Bob's 2.
			Assert.True(query.Execute("INSERT INTO [People] ([Name]) VALUES ('Cid')", ref id, "People", "Id"));
			Assert.Equal(3, id);

			IDataReader reader = query.GetReader("SELECT * FROM [People] WHERE [Born] = #01/31/1990 08:30:00#");
			Assert.True(reader.Read());
			Assert.Equal(1, reader["Id"]);
			Assert.Equal("Ann", reader["Name"]);
			Assert.False(reader.Read());
			reader.Close();

			Assert.Equal(new[] { "People" }, query.GetTables());
			IDbFieldCollection fields = query.GetFields("People");
			Assert.Equal(new[] { "Id", "Name", "Born", "Note" }, fields.Cast<IDbField>().Select(field => field.Name));
			// COUNTER maps to an auto-increment Long, and TEXT, DATETIME and MEMO map to Text,
			// Date and Memo.
			Assert.Equal(new[] { eFieldType.Long, eFieldType.Text, eFieldType.Date, eFieldType.Memo }, fields.Cast<IDbField>().Select(field => field.Type).ToArray());
			Assert.True(fields["Id"].IsAutoIncrement);
			Assert.False(fields["Name"].IsAutoIncrement);

			// Rename maps old names to new ones. A name that is not in the table makes it return
			// false.
			Assert.True(query.Rename("People", new Hashtable { { "Name", "FullName" } }));
			Assert.True(query.GetFields("People").ContainsKey("FullName"));
			Assert.False(query.Rename("People", new Hashtable { { "Missing", "Other" } }));
			Assert.False(query.Execute("SELECT * FROM [Nowhere]"));
			QueryFactory.RemoveCacheQuery(query.ConnectionString);
		}

		[Fact]
		public void QueryReadsTheHeaderOfATextFile()
		{
			string text = Files.WriteText("people.csv", "Name;Phone", "Ann;0612");
			Query query = QueryFactory.GetQuery(Files.TextConnection(text));

			Assert.Equal(Query.eProvider.TEXT, query.Provider);
			// On a text connection the table is the file name and every header column reads as
			// Text. An absent file gives null fields.
			IDbFieldCollection fields = query.GetFields("people.csv");
			Assert.Equal(new[] { "Name", "Phone" }, fields.Cast<IDbField>().Select(field => field.Name));
			Assert.All(fields.Cast<IDbField>(), field => Assert.Equal(eFieldType.Text, field.Type));
			Assert.Null(query.GetFields("absent.csv"));
			QueryFactory.RemoveCacheQuery(query.ConnectionString);
		}

		[Fact]
		public void CompactKeepsTheDataAndBackupZipsACompactedCopy()
		{
			string file = Files.NewDatabase("data.mdb", CreatePeople, "INSERT INTO [People] ([Name]) VALUES ('Ann')");

			// Compact works on the file in place and keeps its one row.
			Assert.True(DbFile.Compact(file), Files.Message(DbFile.LastException));
			Assert.Equal(1, Files.Select(file, "SELECT Count(*) AS CountOfPeople FROM [People]")[0][0]);

			string backupFolder = Files.NewFolder() + "/";
			// The backup folder ends up holding only the zip, and the zip's single entry has a
			// name that begins with data_.
			string zip = DbFile.DoBackup(file, backupFolder);
			Assert.EndsWith(".zip", zip);
			using (ZipArchive archive = ZipFile.OpenRead(zip))
				Assert.StartsWith("data_", archive.Entries.Single().Name);
			Assert.Single(Directory.GetFiles(backupFolder));

			// A missing file gives an empty path rather than an exception, and the reason goes to
			// LastException.
			Assert.Equal(string.Empty, DbFile.DoBackup(file + ".absent", backupFolder));
			Assert.Equal("Cannot find the database file", DbFile.LastException.Message);
		}
	}
}
