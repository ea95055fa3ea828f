using System.Security;

namespace ABSciex.ProteinObjects
{
	public static class Utils
	{
		/// <summary>
		/// Escapes a value for an XML attribute or text.
		/// </summary>
		public static string ConvertToValidXMLNonMarkupDataString(string value)
		{
			return SecurityElement.Escape(value);
		}
	}
}
