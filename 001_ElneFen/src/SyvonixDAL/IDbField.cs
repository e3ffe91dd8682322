namespace ElneFen.SyvonixDAL
{
	/// <summary>
	/// One column of a table, and the value it holds in a record.
	/// </summary>
	public interface IDbField
	{
		string		Name			{get; set;}
		string		Key				{get;}
		eFieldType	Type			{get; set;}
		object		Value			{get; set;}
		bool		Nullable		{get; set;}
		bool		IsAutoIncrement	{get; set;}
		string		IndexName		{get; set;}

		IDbField	Clone();
		/// <summary>Jet DDL of the column, as in CREATE TABLE or ALTER TABLE … ADD COLUMN.</summary>
		string		GetFieldDefinition();
		/// <summary>Jet SQL literal of Value for the field's type.</summary>
		string		GetValueForQuery();
	}
}
