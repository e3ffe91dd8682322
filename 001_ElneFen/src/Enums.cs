namespace ElneFen
{
	public enum eStateType
	{
		Telephony	= 0,
		Web			= 1
	}

	/// <summary>
	/// Which row of a duplicate group RemoveDuplicates keeps: the first (lowest id) or the last.
	/// </summary>
	public enum eRemoveDuplicatesRules
	{
		First,
		Last
	}
}
