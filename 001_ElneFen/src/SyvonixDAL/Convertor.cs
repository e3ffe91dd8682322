using System;
using System.Globalization;

namespace ElneFen.SyvonixDAL
{
	public sealed class Convertor
	{
		/// <summary>
		/// True for true, "True", or any number but 0 (Jet writes true as -1); false for anything
		/// else, Null included.
		/// </summary>
		public static bool ToBoolean(object value)
		{
			if (value == null || value == DBNull.Value)
				return false;

			if (value is bool)
				return (bool) value;

			bool result;
			if (bool.TryParse(value.ToString().Trim(), out result))
				return result;

			double number;
			return double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out number) && number != 0;
		}
	}
}
