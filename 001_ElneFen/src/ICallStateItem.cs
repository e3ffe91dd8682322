/*
 * Exposes a call state's code, type, name, report count and sub-states.
 */
using System;
using ElneFen.SyvonixDAL;

namespace ElneFen
{
	public interface ICallStateItem : IBasicItem
	{
		int			StateCode	{get;}
		eStateType	Type		{get;}
		string		Name		{get;}
		int			ReportCount	{get;}

		ICallSubStates GetSubStates();
	}
}
