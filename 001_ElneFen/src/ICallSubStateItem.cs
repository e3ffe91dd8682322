/*
 * Exposes a sub-state code together with the report count kept for it.
 */
using ElneFen.SyvonixDAL;

namespace ElneFen
{
	public interface ICallSubStateItem : IBasicItem
	{
		int SubStateCode { get; }
		int ReportCount { get; }
	}
}
