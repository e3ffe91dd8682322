/*
 * Checks list files end to end. The tests cover creating a list from a text or Jet source,
 * merging, finding and removing duplicates, changing fields and records, reporting results,
 * cleaning, upgrading an old format and compacting on close. Each test builds its own file in a
 * fresh folder and acts through ISyvonixList. It then reopens the file with ListFactory.GetList or
 * reads it with plain SQL, so only what reached the file is checked.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using ElneFen;
using ElneFen.SyvonixDAL;
using Xunit;

namespace Backend.Tests
{
	public class ListTests
	{
		/// <summary>
		/// Arguments come in name, type and value triples, so their count must be a multiple of
		/// three. Each triple becomes one field with its value.
		/// </summary>
		private static IDbFieldCollection Record(params object[] namesTypesValues)
		{
			IDbFieldCollection record = DbObjectFactory.GetFieldCollection();
			for (int i = 0; i < namesTypesValues.Length; i += 3)
			{
				IDbField field = DbObjectFactory.GetField((string)namesTypesValues[i], (eFieldType)namesTypesValues[i + 1]);
				field.Value = namesTypesValues[i + 2];
				record.Add(field);
			}
			return record;
		}

		private static object[] Column(DataTable table, string name)
		{
			return table.Rows.Cast<DataRow>().Select(row => row[name]).ToArray();
		}

		[Fact]
		public void CreateNewFromTextFileCopiesRowsAndReportsProgress()
		{
			string text = Files.WriteText("people.csv", "Name;Phone;Age;Mail", "Hélène;612345;34;h@x.org", "Paul;699;;");
			string listFile = Path.Combine(Path.GetDirectoryName(text), "people.lst");
			ISyvonixList list = ListFactory.GetList();
			int lastPercentage = -1;
			// Progress reports percentages, and the last one seen must be 100.
			list.Progress += (sender, e) => lastPercentage = e.Percentage;

			// Phone and Mail are the source columns for the list's telephone and e-mail fields.
			// Name and Age are copied with the types given.
			Assert.True(list.CreateNew(listFile, Files.TextConnection(text), "people.csv", new ArrayList { "Name", "Age" }, new ArrayList { eFieldType.Text, eFieldType.Long }, "Phone", "Mail", true), Files.Message(list.LastException));

			Assert.Equal(100, lastPercentage);
			DataTable records = ListFactory.GetList(listFile).GetRecords();
			// Rows are numbered from 1 in file order.
			Assert.Equal(new object[] { 1, 2 }, Column(records, ListFactory.FieldListId));
			Assert.Equal("Hélène", records.Rows[0]["Name"]);
			// "612345" comes back as "0612345". Paul's row gets AskPriority 1.0 and a null last
			// result, though the source has no column for either.
			Assert.Equal("0612345", records.Rows[0][ListFactory.FieldTelephone]);
			Assert.Equal("h@x.org", records.Rows[0][ListFactory.FieldEmail]);
			Assert.Equal(34, records.Rows[0]["Age"]);
			Assert.Equal(1.0, records.Rows[1]["AskPriority"]);
			Assert.Equal(DBNull.Value, records.Rows[1][ListFactory.FieldLastTelephonyResult]);
		}

		[Fact]
		public void CreateNewFromJetTableKeepsTheSourceTypes()
		{
			string source = Files.NewDatabase("clients.mdb",
				"CREATE TABLE [Clients] ([Tel] TEXT(255), [Score] DOUBLE, [Vip] BIT)",
				"INSERT INTO [Clients] VALUES ('0611', 2.5, -1)");
			string listFile = Path.Combine(Path.GetDirectoryName(source), "clients.lst");
			ISyvonixList list = ListFactory.GetList();

			// With no types given, the source types are kept: the DOUBLE stays 2.5 and the BIT -1
			// reads true. An empty mail column name is accepted.
			Assert.True(list.CreateNew(listFile, string.Format(Query.ACCESS_CNX, source), "Clients", new ArrayList { "Score", "Vip" }, null, "Tel", string.Empty, false), Files.Message(list.LastException));

			DataRow record = ListFactory.GetList(listFile).GetRecords().Rows[0];
			Assert.Equal("0611", record[ListFactory.FieldTelephone]);
			Assert.Equal(2.5, record["Score"]);
			Assert.Equal(true, record["Vip"]);
		}

		[Fact]
		public void CreateNewFailsOnAMissingColumnOrAnEmptySource()
		{
			string text = Files.WriteText("empty.csv", "Name;Phone");
			string listFile = Path.Combine(Path.GetDirectoryName(text), "empty.lst");
			ISyvonixList list = ListFactory.GetList();

			// Each failure returns false and leaves its reason in LastException.
			Assert.False(list.CreateNew(listFile, Files.TextConnection(text), "empty.csv", new ArrayList { "Town" }, null, "Phone", string.Empty, false));
			Assert.Equal("Cannot found the column 'Town' into the selected database", list.LastException.Message);

			// Here every column exists but the file has no data row, which makes the record count
			// fail.
			Assert.False(list.CreateNew(listFile, Files.TextConnection(text), "empty.csv", new ArrayList { "Name" }, null, "Phone", string.Empty, false));
			Assert.Equal("Cannot obtain the number of record", list.LastException.Message);
		}

		[Fact]
		public void CreateNewMadeAgainReadsTheColumnAddedToTheTextFileSinceItFailed()
		{
			string text = Files.WriteText("leads.csv", "Name;Phone", "Ann;0611", "Bob;0622");
			string listFile = Path.Combine(Path.GetDirectoryName(text), "leads.lst");
			Assert.False(ListFactory.GetList().CreateNew(listFile, Files.TextConnection(text), "leads.csv", new ArrayList { "Name", "Town" }, null, "Phone", string.Empty, false));

			// The file is rewritten after a failed attempt. The second CreateNew passes only if it
			// reads the new header with Town rather than the one seen before.
			File.WriteAllLines(text, new[] { "Name;Phone;Town", "Ann;0611;Lyon", "Bob;0622;Nice" });
			ISyvonixList list = ListFactory.GetList();

			Assert.True(list.CreateNew(listFile, Files.TextConnection(text), "leads.csv", new ArrayList { "Name", "Town" }, null, "Phone", string.Empty, false), Files.Message(list.LastException));
			Assert.Equal(new object[] { "Lyon", "Nice" }, Column(ListFactory.GetList(listFile).GetRecords(), "Town"));
		}

		[Fact]
		public void MergeListAppendsRowsThroughTheColumnLinks()
		{
			ISyvonixList list = Files.PeopleList("Ann;611;30;");
			string other = Files.WriteText("more.csv", "FullName;Tel", "Bob;622", "Cid;633");

			// Each link maps a list field to a source column. Merged rows go after the existing
			// ones, in source order.
			Assert.True(list.MergeList(Files.TextConnection(other), "more.csv", new Hashtable { { "Name", "FullName" }, { ListFactory.FieldTelephone, "Tel" } }, false), Files.Message(list.LastException));

			DataTable records = ListFactory.GetList(list.FileName).GetRecords();
			Assert.Equal(new object[] { "Ann", "Bob", "Cid" }, Column(records, "Name"));
			Assert.Equal(new object[] { "611", "622", "633" }, Column(records, ListFactory.FieldTelephone));
		}

		[Fact]
		public void MergeListContinuesIdsFromTheMaximumWhenTheKeyIsNoCounter()
		{
			// AskInterview here is a plain LONG, not a counter.
			string listFile = Files.NewDatabase("plain.lst",
				"CREATE TABLE [AskListe] ([AskInterview] LONG, [AskTelephone] TEXT(255))",
				"INSERT INTO [AskListe] VALUES (41, '0600')");
			string other = Files.WriteText("more.csv", "Tel", "0611", "0622");
			ISyvonixList list = ListFactory.GetList(listFile);

			Assert.True(list.MergeList(Files.TextConnection(other), "more.csv", new Hashtable { { ListFactory.FieldTelephone, "Tel" } }, false), Files.Message(list.LastException));

			// New ids continue from the highest existing one: 41 is followed by 42 and 43.
			Assert.Equal(new object[] { 41, 42, 43 }, Column(list.GetRecords(), ListFactory.FieldListId));
		}

		[Fact]
		public void SearchDuplicatesGivesEveryRowOfAGroupAndFailsOnAnUnknownField()
		{
			ISyvonixList list = Files.PeopleList("Ann;611;30;", "Bob;622;40;", "Ann;633;50;");

			// Both Ann rows come back, rather than one per group. Bob, who appears once, does not.
			DataTable duplicates = list.SearchDuplicates(new ArrayList { "Name" });

			Assert.Equal(new object[] { "611", "633" }, Column(duplicates, ListFactory.FieldTelephone).OrderBy(tel => tel).ToArray());
			// An unknown field gives null instead of a table.
			Assert.Null(list.SearchDuplicates(new ArrayList { "Town" }));
			Assert.StartsWith("Cannot execute the query", list.LastException.Message);
		}

		[Theory]
		[InlineData(eRemoveDuplicatesRules.First, "611")]
		[InlineData(eRemoveDuplicatesRules.Last, "633")]
		public void RemoveDuplicatesKeepsOneRowOfEachGroup(eRemoveDuplicatesRules rule, string kept)
		{
			ISyvonixList list = Files.PeopleList("Ann;611;30;", "Bob;622;40;", "Ann;633;50;");

			// First keeps the earlier Ann row, 611, and Last keeps the later one, 633. Bob stays
			// either way.
			Assert.True(list.RemoveDuplicates(new ArrayList { "Name" }, rule), Files.Message(list.LastException));

			DataTable records = list.GetRecords();
			Assert.Equal(new object[] { "Ann", "Bob" }, Column(records, "Name").OrderBy(name => name).ToArray());
			Assert.Contains(kept, Column(records, ListFactory.FieldTelephone));
		}

		[Fact]
		public void FieldsAreAddedRenamedAndRemovedInTheFile()
		{
			ISyvonixList list = Files.PeopleList("Ann;611;30;");
			IDbFieldCollection fields = DbObjectFactory.GetFieldCollection();
			fields.Add(DbObjectFactory.GetField("City", eFieldType.Text));
			fields.Add(DbObjectFactory.GetField("Score", eFieldType.Double));

			// Each change is written to the file, so a reopened list sees Town as Text and has
			// neither City nor Score.
			Assert.True(list.AddFields(fields), Files.Message(list.LastException));
			Assert.True(list.RenameFields(new Hashtable { { "City", "Town" } }), Files.Message(list.LastException));
			Assert.True(list.RemoveFields(new ArrayList { "Score" }), Files.Message(list.LastException));

			IDbFieldCollection now = ListFactory.GetList(list.FileName).Database[ListFactory.ListTableName].Fields;
			Assert.Equal(eFieldType.Text, now["Town"].Type);
			Assert.False(now.ContainsKey("City"));
			Assert.False(now.ContainsKey("Score"));
			// Removing a field that no longer exists fails.
			Assert.False(list.RemoveFields(new ArrayList { "Score" }));
		}

		[Fact]
		public void RecordsAreAddedUpdatedAndDeletedOneOrManyAtATime()
		{
			ISyvonixList list = Files.PeopleList("Ann;611;30;");

			// Bob gets id 2, Cid 3 and Dan 4 after Ann's 1. The updates and deletes below use
			// these ids.
			Assert.True(list.AddRecord(Record("Name", eFieldType.Text, "Bob", ListFactory.FieldLastTelephonyResult, eFieldType.Long, 5)), Files.Message(list.LastException));
			Assert.True(list.AddRecord(new ArrayList { Record("Name", eFieldType.Text, "Cid"), Record("Name", eFieldType.Text, "Dan") }));
			// An update record names its target by FieldListId, and its other fields are the
			// values to write.
			Assert.True(list.UpdateRecord(Record(ListFactory.FieldListId, eFieldType.Long, 1, "Name", eFieldType.Text, "Anna")));
			Assert.True(list.UpdateRecord(new ArrayList { Record(ListFactory.FieldListId, eFieldType.Long, 2, "Age", eFieldType.Long, 20), Record(ListFactory.FieldListId, eFieldType.Long, 3, "Age", eFieldType.Long, 21) }));
			Assert.True(list.DeleteRecord(4));
			Assert.True(list.DeleteRecord(new ArrayList { 3 }));

			DataTable records = list.GetRecords();
			Assert.Equal(new object[] { "Anna", "Bob" }, Column(records, "Name"));
			Assert.Equal(new object[] { 30, 20 }, Column(records, "Age"));
			// Bob's last result reads DBNull, though 5 was passed to AddRecord.
			Assert.Equal(DBNull.Value, records.Rows[1][ListFactory.FieldLastTelephonyResult]);
			// A field the table lacks makes the add fail.
			Assert.False(list.AddRecord(Record("Town", eFieldType.Text, "Paris")));
			Assert.StartsWith("Cannot add record.", list.LastException.Message);
		}

		[Fact]
		public void ReportCountsRecordsByLastResultWithSubStates()
		{
			// Records 1 and 2 get result 3 with sub-result 1, record 3 gets result 3 with
			// sub-result 2, and record 4 gets result 77 with web result 1001. Record 5 gets
			// nothing.
			ISyvonixList list = Files.PeopleList("A;1;;", "B;2;;", "C;3;;", "D;4;;", "E;5;;");
			Files.Execute(list.FileName,
				"UPDATE AskListe SET AskLastTelephonyResult = 3, AskLastTelephonySubResult = 1 WHERE AskInterview IN (1, 2)",
				"UPDATE AskListe SET AskLastTelephonyResult = 3, AskLastTelephonySubResult = 2 WHERE AskInterview = 3",
				"UPDATE AskListe SET AskLastTelephonyResult = 77, AskLastWebResult = 1001 WHERE AskInterview = 4");

			// Telephony states come first here, then web ones. A record with no result counts
			// under -1 in each group, so 'Never connected' counts the four records without a web
			// result.
			ICallStateItem[] report = list.GetReport().ToArray();

			Assert.Equal(new[] { "-1 Never call 1", "3 Call state 3 3", "77 Unknown state 1", "-1 Never connected 4", "1001 Call state 1001 1" },
				report.Select(state => state.StateCode + " " + state.Name + " " + state.ReportCount));
			Assert.Equal(new[] { eStateType.Telephony, eStateType.Telephony, eStateType.Telephony, eStateType.Web, eStateType.Web }, report.Select(state => state.Type).ToArray());
			// State 3 splits by sub-result: two records with 1 and one with 2. The state 77 entry
			// and the web entries have no sub-states.
			ICallSubStates subStates = report[1].GetSubStates();
			Assert.Equal(new[] { "1:2", "2:1" }, subStates.Select(sub => sub.SubStateCode + ":" + sub.ReportCount));
			Assert.Null(report[2].GetSubStates());
			Assert.Null(report[4].GetSubStates());
		}

		[Fact]
		public void CleanResetsResultsAndCallsAndKeepsContacts()
		{
			ISyvonixList list = Files.PeopleList("Ann;611;30;ann@x.org");
			Files.Execute(list.FileName,
				"UPDATE AskListe SET AskLastTelephonyResult = 3, AskPriority = 9, AskIsOverCallBack = -1, AskCallNow = -1, AskExternalUniqueId = 7, AskSurveyId = 8",
				"INSERT INTO AskAppel (AskInterview, AskEtat) VALUES (1, 3)");

			// Clean sets the result and AskSurveyId to null, priority back to 1.0, both flags to
			// false and AskExternalUniqueId to 0, and it deletes every call. The id, contact
			// fields and the list's own fields stay.
			Assert.True(list.Clean(), Files.Message(list.LastException));

			DataRow record = list.GetRecords().Rows[0];
			Assert.Equal(DBNull.Value, record[ListFactory.FieldLastTelephonyResult]);
			Assert.Equal(1.0, record["AskPriority"]);
			Assert.Equal(false, record["AskIsOverCallBack"]);
			Assert.Equal(false, record["AskCallNow"]);
			Assert.Equal(0, record["AskExternalUniqueId"]);
			Assert.Equal(DBNull.Value, record["AskSurveyId"]);
			Assert.Equal(new object[] { 1, "611", "ann@x.org", "Ann", 30 }, new[] { ListFactory.FieldListId, ListFactory.FieldTelephone, ListFactory.FieldEmail, "Name", "Age" }.Select(name => record[name]));
			Assert.Empty(list.GetReport().Where(state => state.StateCode == 3));
			Assert.Empty(Files.Select(list.FileName, "SELECT * FROM AskAppel"));
		}

		[Fact]
		public void UpgradeListFormatRenamesOldFieldsAndKeepsCalls()
		{
			// An old-format file with AskDateRappel, AskLastState and AskLastSubState, holding ids
			// 5 and 9 and two calls on id 9.
			string listFile = Files.NewDatabase("old.lst",
				"CREATE TABLE [AskListe] ([AskInterview] COUNTER, [AskTelephone] TEXT(255), [AskEmail] TEXT(255), [AskDateRappel] DATETIME, [AskLastState] LONG, [AskLastSubState] LONG, [Town] TEXT(255))",
				"CREATE TABLE [AskAppel] ([AskInterview] LONG, [AskHeureAppel] DATETIME, [AgentId] LONG, [AskEtat] LONG, [AskSubState] LONG, [CallId] LONG, [AskDerivation] LONG, [AskRecover] DATETIME)",
				"INSERT INTO AskListe (AskInterview, AskTelephone, AskLastState, Town) VALUES (5, '0611', 4, 'Lyon')",
				"INSERT INTO AskListe (AskInterview, AskTelephone, AskDateRappel, AskLastState, AskLastSubState, Town) VALUES (9, '0622', #02/01/2024 10:00:00#, 3, 2, 'Nice')",
				"INSERT INTO AskAppel (AskInterview, AskEtat, CallId) VALUES (9, 3, 70)",
				"INSERT INTO AskAppel (AskInterview, AskEtat, CallId) VALUES (9, 4, 71)");
			ISyvonixList list = ListFactory.GetList(listFile);
			Assert.False(list.IsUpToDate());

			// The upgrade writes a new file whose name ends in ' (Converted).lst' and returns it
			// opened. Null means it failed, with the reason in LastException.
			ISyvonixList upgraded = list.UpgradeListFormat();

			Assert.True(upgraded != null, Files.Message(list.LastException));
			Assert.EndsWith("old (Converted).lst", upgraded.FileName);
			Assert.True(upgraded.IsUpToDate());
			DataTable records = upgraded.GetRecords();
			// Ids are renumbered from 1, AskLastState becomes the last telephony result and
			// AskDateRappel becomes AskAppTime. No AskOldAskInterview column is left behind.
			Assert.Equal(new object[] { 1, 2 }, Column(records, ListFactory.FieldListId));
			Assert.Equal(new object[] { "Lyon", "Nice" }, Column(records, "Town"));
			Assert.Equal(new object[] { 4, 3 }, Column(records, ListFactory.FieldLastTelephonyResult));
			Assert.Equal(new DateTime(2024, 2, 1, 10, 0, 0), records.Rows[1]["AskAppTime"]);
			Assert.False(records.Columns.Contains("AskOldAskInterview"));
			// Both calls of old id 9 now point at its new id 2.
			Assert.Equal(new[] { new object[] { 2, 70 }, new object[] { 2, 71 } }, Files.Select(upgraded.FileName, "SELECT AskInterview, CallId FROM AskAppel ORDER BY CallId"));
		}

		[Fact]
		public void CloseCompactsTheListFile()
		{
			ISyvonixList list = Files.PeopleList(Enumerable.Range(0, 300).Select(i => "Name" + i + ";06" + i + ";" + i + ";").ToArray());
			// Deleting 299 of 300 records leaves free space in the file for Close to reclaim.
			Assert.True(list.DeleteRecord(new ArrayList(Enumerable.Range(1, 299).ToArray())));
			long before = new FileInfo(list.FileName).Length;

			list.Close();

			Assert.True(new FileInfo(list.FileName).Length < before);
			Assert.Single(ListFactory.GetList(list.FileName).GetRecords().Rows.Cast<DataRow>());
		}
	}
}
