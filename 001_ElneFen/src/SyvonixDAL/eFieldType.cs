namespace ElneFen.SyvonixDAL
{
	/// <summary>
	/// Column types of a Jet table. Bool and String are second names of Boolean and Text.
	/// </summary>
	public enum eFieldType
	{
		Long,
		Double,
		Boolean,
		Date,
		Text,
		Memo,
		Binary,
		GUID,
		Bool	= Boolean,
		String	= Text
	}
}
