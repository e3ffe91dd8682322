/*
 * Lists call state items and adds new ones from code, type and name.
 */
using ElneFen.SyvonixDAL;

namespace ElneFen
{
	public interface ICallStates : IBasicList<ICallStateItem>
	{
		void Add(int stateCode, eStateType type, string name);
	}
}
