/*
 * A command-line example that takes a comma delimited text file and a column name. It reads the
 * file's columns through a Jet text connection, creates a .lst list beside the file with that
 * column passed as the telephone column, reopens the list and prints each call state of its
 * report. A form then hosts a SqlConditionBuilder over the list table. When the form closes, its
 * SELECT and count queries are captured and drive an export of the telephone and source columns to
 * a .csv. The exit code is 0 on success, 1 when a step fails and 2 for wrong arguments.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElneFen;
using ElneFen.SyvonixDAL;

namespace Example
{
	/// <summary>
	/// Makes a list beside a comma delimited text file, prints its report, lets a person build a
	/// filter on its records, and exports the matching ones to a .csv beside the list.
	/// </summary>
	internal static class Program
	{
		[STAThread]
		private static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: Example.exe <delimited text file> <telephone column>");
				return 2;
			}

			string textFile		= Path.GetFullPath(args[0]);
			// The text connection uses the folder as the database and the file name, extension
			// included, as the table name.
			string table		= Path.GetFileName(textFile);
			string connection	= "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Path.GetDirectoryName(textFile) + ";Extended Properties=\"text;HDR=Yes;FMT=Delimited(,)\"";
			Query source		= QueryFactory.GetQuery(connection);
			IDbFieldCollection fields	= source.GetFields(table);
			if (fields == null)
				return Fail(source.LastException);
			ArrayList columns	= new ArrayList(fields.Cast<IDbField>().Select(field => field.Name).ToList());

			string listFile		= Path.ChangeExtension(textFile, ".lst");
			ISyvonixList list	= ListFactory.GetList();
			list.Progress		+= (sender, e) => Console.WriteLine("{0,3}% {1}", e.Percentage, e.Text);
			if (!list.CreateNew(listFile, connection, table, columns, null, args[1], string.Empty, false))
				return Fail(list.LastException);

			list				= ListFactory.GetList(listFile);
			ICallStates report	= list.GetReport();
			if (report == null)
				return Fail(list.LastException);
			foreach (ICallStateItem state in report)
				Console.WriteLine("{0}\t{1}\t{2}", state.StateCode, state.Name, state.ReportCount);

			SqlConditionBuilder.SqlConditionBuilder builder = new SqlConditionBuilder.SqlConditionBuilder();
			builder.Init(list.Database[ListFactory.ListTableName]);
			Form form			= new Form {Text = "Records to export", AutoScroll = true, Width = 800, Height = 500};
			form.Controls.Add(builder);
			string select		= null;
			string count		= null;
			// The queries are read while the builder still exists; once Run returns, select and
			// count hold them, or stay null if the form never closed.
			form.FormClosing	+= (sender, e) => {select = builder.GetSQLSelect(); count = builder.GetSQLSelectCount();};
			Application.Run(form);

			string exportFile	= Path.Combine(Path.GetDirectoryName(listFile), Path.GetFileNameWithoutExtension(listFile) + " (export).csv");
			// Putting the telephone field first makes it the first column of the export.
			columns.Insert(0, ListFactory.FieldTelephone);
			if (!list.Export(exportFile, columns, select, count, false, false))
				return Fail(list.LastException);
			list.Close();

			Console.WriteLine(exportFile);
			return 0;
		}

		private static int Fail(Exception exception)
		{
			Console.Error.WriteLine(exception == null ? "The step failed." : exception.Message);
			return 1;
		}
	}
}
