using System;
using System.Collections;

namespace ElneFen.SyvonixDAL
{
	/// <summary>
	/// The tables of a database file; the indexer gives null for an absent table.
	/// </summary>
	public interface IDbDatabase : IEnumerable
	{
		IDbTable	this[string key]	{get;}
		Exception	LastException		{get;}

		void		Add(IDbTable table);
		bool		ContainsKey(string key);
		string		ToXml();
		/// <summary>Creates a new Jet file holding every table, field and index.</summary>
		bool		CreateDatabase(string fileName);
	}
}
