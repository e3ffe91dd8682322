/*
 * A table's schema: its name, which is also its lookup key, and its fields.
 */
namespace ElneFen.SyvonixDAL
{
	public interface IDbTable
	{
		string				Key			{get;}
		string				TableName	{get;}
		IDbFieldCollection	Fields		{get; set;}
	}
}
