using System.Collections;

namespace ElneFen.SyvonixDAL
{
	/// <summary>
	/// Fields in insertion order, found by key or by place.
	/// </summary>
	public interface IDbFieldCollection : IEnumerable
	{
		IDbField	this[string key]	{get;}
		IDbField	this[int index]		{get;}
		int			Count				{get;}

		void		Add(IDbField field);
		bool		ContainsKey(string key);
		void		Replace(string key, IDbField field);
		void		RemoveAt(string key);
		IDbFieldCollection Clone();
	}
}
