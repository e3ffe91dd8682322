/*
 * Contracts for progress and errors: a publisher raises Progress with a percentage and a line of
 * text, and IExceptionable exposes the last exception.
 */
using System;

namespace ElneFen.SyvonixDAL
{
	public delegate void OnProgress(object sender, EventProgressArgs e);

	public interface IEventProgress
	{
		event OnProgress Progress;
	}

	public interface IExceptionable
	{
		Exception LastException {get;}
	}

	public class EventProgressArgs : EventArgs
	{
		public EventProgressArgs(int percentage, string text)
		{
			Percentage	= percentage;
			Text		= text;
		}

		public int		Percentage	{get; private set;}
		public string	Text		{get; private set;}
	}
}
