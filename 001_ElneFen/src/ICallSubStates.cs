using ElneFen.SyvonixDAL;

namespace ElneFen
{
	/// <summary>
	/// Sub-result counts of one call state.
	/// </summary>
	public interface ICallSubStates : IBasicList<ICallSubStateItem>
	{
	}
}
