/*
 * Tests ListFactory, which builds the list structure and the call-state catalogue from two XML
 * files beside the program and writes defaults when a file is absent. The constructor and Dispose
 * delete both files and clear the cached catalogue, so each test starts as a fresh install. One
 * test edits the written structure file to check what a file may add or change. Two tests cover
 * the default catalogue and the upgrade of an older version.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using ElneFen;
using ElneFen.SyvonixDAL;
using Xunit;

namespace Backend.Tests
{
	/// <summary>
	/// The structure and call-state files beside the program; each test leaves none behind, so
	/// the next use writes the defaults again.
	/// </summary>
	public class StructureTests : IDisposable
	{
		private readonly string _structureFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ListerStructure.xml");
		private readonly string _statesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ListerCallStates.xml");

		public StructureTests()
		{
			// Cleaning in the constructor too removes files left by an earlier run that stopped
			// midway.
			Dispose();
		}

		public void Dispose()
		{
			// File.Delete does not throw when the file is absent, so this also works on a first
			// run.
			File.Delete(_structureFile);
			File.Delete(_statesFile);
			// A new start of the program: the catalogue is read again on first use.
			typeof(ListFactory).GetField("_StatesInstance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		}

		[Fact]
		public void GetListStructureWritesTheDefaultsOnceAndAddsWhatTheFileAdds()
		{
			IDbDatabase structure = ListFactory.GetListStructure();

			// The default structure holds exactly these two tables, in this order.
			Assert.Equal(new[] { ListFactory.ListTableName, ListFactory.CallTableName }, structure.Cast<IDbTable>().Select(table => table.TableName));
			Assert.True(structure[ListFactory.ListTableName].Fields[ListFactory.FieldListId].IsAutoIncrement);
			Assert.Equal("INDEX1", structure[ListFactory.CallTableName].Fields[ListFactory.FieldListId].IndexName);

			XmlDocument file = new XmlDocument();
			file.Load(_structureFile);
			XmlElement town = file.CreateElement("Field");
			town.SetAttribute("Name", "Town");
			town.SetAttribute("Type", "Text");
			// The added field goes into AskListe, the table read back under ListTableName.
			file.SelectSingleNode("//Table[@Name='AskListe']").AppendChild(town);
			XmlElement email = (XmlElement)file.SelectSingleNode("//Table[@Name='AskListe']/Field[@Name='AskEmail']");
			// The file retypes the email field to Long, but the read keeps Text, so the file can
			// add fields but not change a default field's type.
			email.SetAttribute("Type", "Long");
			file.Save(_structureFile);
			// This snapshot shows that the second read leaves the file byte for byte as it was.
			string written = File.ReadAllText(_structureFile);

			IDbFieldCollection fields = ListFactory.GetListStructure()[ListFactory.ListTableName].Fields;

			Assert.Equal("Town", fields[fields.Count - 1].Name);
			Assert.Equal(eFieldType.Text, fields[ListFactory.FieldEmail].Type);
			Assert.Equal(written, File.ReadAllText(_structureFile));
		}

		[Fact]
		public void GetStatesWritesTheDefaultCatalogue()
		{
			ICallStates states = ListFactory.GetStates();

			Assert.Equal(30, states.Count(state => state.Type == eStateType.Telephony));
			Assert.Equal(new[] { 0, 1000, 1001, 1002, 1003, 1004, 1005 }, states.Where(state => state.Type == eStateType.Web).Select(state => state.StateCode));
			// Default states are named "Call state" plus their code, and 1005 comes last.
			Assert.Equal("Call state 1005", states.Last().Name);
			Assert.Equal("523", ReadVersion());
		}

		[Fact]
		public void GetStatesUpgradesAnOldCatalogueAndKeepsItsNames()
		{
			// A version 522 file with two renamed states.
			File.WriteAllText(_statesFile, "<CallStates Version=\"522\"><State Id=\"3\" Type=\"0\" Name=\"Busy line\" /><State Id=\"1000\" Type=\"1\" Name=\"Opened\" /></CallStates>");

			ICallStates states = ListFactory.GetStates();

			// The upgrade keeps the file's states and names and appends only states 29 and 1005,
			// not the whole default catalogue.
			Assert.Equal(new[] { "3 Telephony Busy line", "1000 Web Opened", "29 Telephony Call state 29", "1005 Web Call state 1005" },
				states.Select(state => state.StateCode + " " + state.Type + " " + state.Name));
			Assert.Equal("523", ReadVersion());
		}

		/// <summary>
		/// Reads the Version attribute on the root element of the states file.
		/// </summary>
		private string ReadVersion()
		{
			XmlDocument file = new XmlDocument();
			file.Load(_statesFile);
			return file.DocumentElement.GetAttribute("Version");
		}
	}
}
