namespace ElneFen
{
	public sealed class XmlHelper
	{
		/// <summary>
		/// Escapes a text for use inside an XML attribute value.
		/// </summary>
		public static string CleanAttribute(string text)
		{
			return System.Security.SecurityElement.Escape(text);
		}
	}
}
