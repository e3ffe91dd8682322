/*
 * Contract for working on one list file. It covers creating or merging the file from an external
 * source, exporting it, searching and removing duplicates, and editing fields and records. It also
 * covers reporting call states, cleaning the file and upgrading its format. Progress is reported
 * through IEventProgress. On failure most operations return false or null and leave the cause in
 * LastException.
 */
using System;
using System.Data;
using System.Collections;
using ElneFen.SyvonixDAL;

namespace ElneFen
{
	public interface ISyvonixList : IEventProgress
	{
		IDbDatabase Database { get; }
		string		FileName { get; }

		bool		CreateNew(string outputFileName, string inputConnectionString, string tableName, ArrayList columnNames, ArrayList columnTypes, string telephoneColumnName, string emailColumnName, bool prefixTelWithZero);
		bool		MergeList(string connectionString, string tableName, Hashtable columnLinks, bool prefixTelWithZero);
		bool		Export(string fileName, ArrayList fieldsName, string sqlQuery, string sqlQueryForCount, bool addCallWhenList, bool prefixWithZero);
		DataTable	GetRecords();

		DataTable	SearchDuplicates(ArrayList fieldsName);
		bool		RemoveDuplicates(ArrayList fieldsName, eRemoveDuplicatesRules rules);
		bool		AddFields(IDbFieldCollection fields);
		bool		RemoveFields(ArrayList fieldsName);
		bool		RenameFields(Hashtable fieldsName);
		bool		AddRecord(IDbFieldCollection record);
		bool		AddRecord(ArrayList records);
		bool		UpdateRecord(IDbFieldCollection record);
		bool		UpdateRecord(ArrayList records);
		bool		DeleteRecord(int id);
		bool		DeleteRecord(ArrayList id);
		ICallStates	GetReport();
		void		Close();

		bool		Clean();
		bool		IsUpToDate();
		/// <summary>
		/// Returns a list object for the converted copy, or null when the conversion fails.
		/// </summary>
		ISyvonixList	UpgradeListFormat();
		Exception	LastException { get; }
	}
}
