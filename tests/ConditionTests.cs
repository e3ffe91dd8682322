/*
 * Drives a SqlConditionBuilder bound to the list table as a user would, then checks the SQL it
 * yields. Helpers find controls by type or name and call their protected On handlers through
 * reflection. BuildSample chains these calls into a fixed set of groups, conditions and
 * connectors. The tests then read the result in three ways: as SQL run on a list file, as XML
 * reloaded into a second builder, or after a values-click handler replaces the values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using ElneFen;
using ElneFen.SyvonixDAL;
using SqlConditionBuilder;
using Xunit;

namespace Backend.Tests
{
	/// <summary>
	/// The controls driven as a person would: links clicked, combos chosen, text typed and left.
	/// </summary>
	public class ConditionTests
	{
		/// <summary>
		/// Text values split on ';' become quoted equalities joined by OR. Numbers and the Boolean
		/// -1 stay unquoted, and 'different from' with NULL becomes IS NOT NULL.
		/// </summary>
		private const string Sample = "(((([AskTelephone] = '0611') OR ([AskTelephone] = '0622')) OR (([AskPriority] > 1.5)) AND (((([AskCallNow] = -1))))) AND ((([AskInterview] IS NOT NULL))))";

		private readonly IDbTable _table = ListFactory.GetListStructure()[ListFactory.ListTableName];
		private readonly SqlConditionBuilder.SqlConditionBuilder _builder = new SqlConditionBuilder.SqlConditionBuilder();

		public ConditionTests()
		{
			_builder.Init(_table);
		}

		/// <summary>
		/// Walks depth first, putting each parent before its descendants. BuildSample's indexes
		/// rely on this order, so a sub-condition added under condition 1 becomes condition 2.
		/// </summary>
		private static List<T> All<T>(Control root) where T : Control
		{
			List<T> found = new List<T>();
			foreach (Control child in root.Controls)
			{
				if (child is T)
					found.Add((T)child);
				found.AddRange(All<T>(child));
			}
			return found;
		}

		private static T Child<T>(Control parent, string name) where T : Control
		{
			return (T)parent.Controls[name];
		}

		/// <summary>
		/// The On handlers are protected, so reflection invokes them on the control's runtime type
		/// to run its event code.
		/// </summary>
		private static void Raise(Control control, string method, EventArgs e)
		{
			control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
		}

		private static void Click(Control parent, string link)
		{
			LinkLabel label = Child<LinkLabel>(parent, link);
			Raise(label, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(label.Links[0]));
		}

		/// <summary>
		/// Compare indexes follow the combo order: 0 is equal to, 1 is different from, 2 is greater
		/// than. A field missing from the combo gives index -1, which leaves nothing selected.
		/// </summary>
		private void Set(ConditionItem condition, string field, int compare, string values)
		{
			ComboBox fields = Child<ComboBox>(condition, "cmbField");
			fields.SelectedIndex = fields.Items.Cast<ComboBoxItem>().ToList().FindIndex(item => item.Text == field);
			Child<ComboBox>(condition, "cmbCompare").SelectedIndex = compare;
			// Boolean fields use the False/True combo instead of the text box: "-1" picks True at
			// index 1, and anything else picks False. LostFocus is raised afterwards, as when a
			// user leaves the control.
			if (_table.Fields[field].Type == eFieldType.Boolean)
			{
				Child<ComboBox>(condition, "cmbValues").SelectedIndex = values == "-1" ? 1 : 0;
				Raise(Child<ComboBox>(condition, "cmbValues"), "OnLostFocus", EventArgs.Empty);
				return;
			}
			Child<TextBox>(condition, "txtValues").Text = values;
			Raise(Child<TextBox>(condition, "txtValues"), "OnLostFocus", EventArgs.Empty);
		}

		/// <summary>
		/// Two groups: a telephone condition, OR a priority condition with an AND sub-condition; AND
		/// an id that is not Null.
		/// </summary>
		private void BuildSample()
		{
			// The builder's link opens a new group. A condition's lnkAddCondition adds a sibling
			// in its group, and lnkAddSubCondition nests a condition inside it.
			Click(_builder, "lnAddCondition");
			Set(All<ConditionItem>(_builder)[0], ListFactory.FieldTelephone, 0, "0611;0622");
			Click(All<ConditionItem>(_builder)[0], "lnkAddCondition");
			Set(All<ConditionItem>(_builder)[1], "AskPriority", 2, "1.5");
			Click(All<ConditionItem>(_builder)[1], "lnkAddSubCondition");
			Set(All<ConditionItem>(_builder)[2], "AskCallNow", 0, "-1");
			Click(All<ConditionItem>(_builder)[0], "lnkLogical");
			// Index 1 is OR, so conditions 0 and 1 are joined by OR while the sub-condition keeps
			// the default AND.
			Child<ComboBox>(All<ConditionItem>(_builder)[0], "cmbLogical").SelectedIndex = 1;
			Click(_builder, "lnAddCondition");
			Set(All<ConditionItem>(_builder)[3], ListFactory.FieldListId, 1, "NULL");
		}

		[Fact]
		public void ControlsShowTheTranslatedTexts()
		{
			Click(_builder, "lnAddCondition");
			ConditionItem condition = All<ConditionItem>(_builder).Single();

			Assert.Equal(new[] { "equal to", "different from", "greater than", "greater than or equal to", "lower than", "lower than or equal to" },
				Child<ComboBox>(condition, "cmbCompare").Items.Cast<ComboBoxItem>().Select(item => item.Text));
			Assert.Equal(new[] { "AND", "OR" }, Child<ComboBox>(condition, "cmbLogical").Items.Cast<ComboBoxItem>().Select(item => item.Text));
			Assert.Equal(new[] { "False", "True" }, Child<ComboBox>(condition, "cmbValues").Items.Cast<ComboBoxItem>().Select(item => item.Text));
			Assert.Equal("AND", Child<LinkLabel>(All<GroupOfConditionItems>(_builder).Single(), "lnkLogical").Text);
			Assert.Equal("equal to", Child<LinkLabel>(condition, "lnkCompare").Text);
		}

		[Fact]
		public void ConditionsBuildTheSqlAndRemovingThemDropsTheirConnectors()
		{
			BuildSample();

			Assert.Equal(Sample, _builder.GetSQLCondition());
			ISyvonixList list = Files.PeopleList("A;0611;;", "B;0622;;", "C;0633;;", "D;0644;;");
			// Ids run from 1 to 4. C and D get priority 2, but only C gets AskCallNow -1, so D
			// fails both branches.
			Files.Execute(list.FileName, "UPDATE AskListe SET AskPriority = 2 WHERE AskInterview > 2", "UPDATE AskListe SET AskCallNow = -1 WHERE AskInterview = 3");
			Assert.Equal(new[] { "0611", "0622", "0633" }, Files.Select(list.FileName, _builder.GetSQLSelect()).Select(row => row[1]));
			Assert.Equal(3, Files.Select(list.FileName, _builder.GetSQLSelectCount())[0][0]);

			// The first group's connector is left open in its combo while the group after it goes.
			Click(All<GroupOfConditionItems>(_builder)[0], "lnkLogical");
			// The first removal takes the AskCallNow sub-condition. The rest then shift, so the
			// second removal takes IS NOT NULL, which empties the second group and drops its AND.
			Click(All<ConditionItem>(_builder)[2], "lnkRemove");
			Click(All<ConditionItem>(_builder)[2], "lnkRemove");

			Assert.Equal("(((([AskTelephone] = '0611') OR ([AskTelephone] = '0622')) OR (([AskPriority] > 1.5))))", _builder.GetSQLCondition());
			Click(_builder, "lnAddCondition");
			Set(All<ConditionItem>(_builder)[2], ListFactory.FieldTelephone, 1, string.Empty);
			Assert.Equal("(((([AskTelephone] = '0611') OR ([AskTelephone] = '0622')) OR (([AskPriority] > 1.5))) AND ((([AskTelephone] IS NOT NULL))))", _builder.GetSQLCondition());
			// Always index 0, since each removal shifts the rest up. Afterwards the condition is
			// empty and the count query has no WHERE.
			Click(All<ConditionItem>(_builder)[0], "lnkRemove");
			Click(All<ConditionItem>(_builder)[0], "lnkRemove");
			Click(All<ConditionItem>(_builder)[0], "lnkRemove");
			Assert.Equal(string.Empty, _builder.GetSQLCondition());
			Assert.Equal("SELECT count(*) AS CountOfRecord FROM [AskListe]", _builder.GetSQLSelectCount());
		}

		[Fact]
		public void FromXmlGivesBackTheSameConditions()
		{
			BuildSample();
			// Off screen, as on a hidden form or tab, every control's Visible reads false.
			_builder.Visible = false;
			Assert.Equal(Sample, _builder.GetSQLCondition());
			// A second builder gets the table through Init before FromXml. If its XML matches, the
			// round trip kept every group, condition and connector.
			string xml = _builder.ToXml("Sample");
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);

			SqlConditionBuilder.SqlConditionBuilder loaded = new SqlConditionBuilder.SqlConditionBuilder();
			loaded.Init(_table);
			loaded.FromXml(document.DocumentElement);

			Assert.Equal(xml, loaded.ToXml("Sample"));
			Assert.Equal(Sample, loaded.GetSQLCondition());
		}

		[Fact]
		public void AValuesClickHandlerSuppliesTheValues()
		{
			ValuesClickEvent seen = null;
			_builder.OnValuesClick += (object sender, ref ValuesClickEvent e) =>
			{
				seen = e;
				e.StopPropagation = true;
				e.Values = "3;5";
				e.ValuesDisplay = "three or five";
			};
			Click(_builder, "lnAddCondition");
			ConditionItem condition = All<ConditionItem>(_builder).Single();
			Set(condition, ListFactory.FieldLastTelephonyResult, 0, "NULL");

			// The handler gets the event by ref, so its "3;5" replaces the NULL set earlier and
			// becomes two unquoted equalities joined by OR. The text box is hidden and the link
			// shows the handler's display text.
			Click(condition, "lnkValues");

			Assert.Equal(ListFactory.FieldLastTelephonyResult, seen.Field.Name);
			Assert.Equal("(((([AskLastTelephonyResult] = 3) OR ([AskLastTelephonyResult] = 5))))", _builder.GetSQLCondition());
			Assert.Equal("three or five", Child<LinkLabel>(condition, "lnkValues").Text);
			Assert.False(Child<TextBox>(condition, "txtValues").Visible);
		}
	}
}
