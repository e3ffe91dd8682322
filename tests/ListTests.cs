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
		[Fact]
		public void CreateNewFromTextFileCopiesRowsAndReportsProgress()
		{
			string text = Files.WriteText("people.csv", "Name;Phone;Age;Mail", "Hélène;612345;34;h@x.org", "Paul;699;;");
			string listFile = Path.Combine(Path.GetDirectoryName(text), "people.lst");
			ISyvonixList list = ListFactory.GetList();
			int lastPercentage = -1;
			list.Progress += (sender, e) => lastPercentage = e.Percentage;

			Assert.True(list.CreateNew(listFile, Files.TextConnection(text), "people.csv", new ArrayList { "Name", "Age" }, new ArrayList { eFieldType.Text, eFieldType.Long }, "Phone", "Mail", true), Files.Message(list.LastException));

			Assert.Equal(100, lastPercentage);
			DataTable records = ListFactory.GetList(listFile).GetRecords();
			Assert.Equal(2, records.Rows.Count);
			Assert.Equal("Hélène", records.Rows[0]["Name"]);
			Assert.Equal("0612345", records.Rows[0][ListFactory.FieldTelephone]);
			Assert.Equal("h@x.org", records.Rows[0][ListFactory.FieldEmail]);
			Assert.Equal(34, records.Rows[0]["Age"]);
			Assert.Equal(1.0, records.Rows[1]["AskPriority"]);
		}
	}
}
