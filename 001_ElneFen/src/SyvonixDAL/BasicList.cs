/*
 * Gives IBasicList a List-backed base. Add appends, and Count and both enumerators read the same
 * private list, so items come back in the order they were added, with duplicates and nulls kept.
 */
using System.Collections.Generic;

namespace ElneFen.SyvonixDAL
{
	public interface IBasicItem
	{
	}

	public interface IBasicList<T> : IEnumerable<T>
	{
		int		Count	{get;}
		void	Add(T item);
	}

	/// <summary>
	/// Items kept in the order they were added.
	/// </summary>
	public abstract class BasicListBase<T> : IBasicList<T>
	{
		private readonly List<T> _items	= new List<T>();

		public int Count
		{
			get {return _items.Count;}
		}

		public void Add(T item)
		{
			_items.Add(item);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
