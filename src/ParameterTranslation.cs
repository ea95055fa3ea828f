using System;
using System.Globalization;
using System.IO;
using System.Xml;
using ABSciex.ProteinObjects;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// The translation from user input definitions to parameter sets
	/// </summary>
	public class ParameterTranslation : UserInputTranslation
	{
		/// <summary>
		/// Create an object with default/known configuration
		/// </summary>
		public static ParameterTranslation CreateDefault()
		{
			var strDLL = SearchEngine.workflowDirectory();

			//append trailing '\' to directory if missing
			if (!strDLL.EndsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture)))
			{
				strDLL = strDLL + Path.DirectorySeparatorChar;
			}

			string strOpenCFG = strDLL + @"ParagonParameters.xml";
			strDLL += "ParameterTranslation.xml";

			using var reader = new StreamReader(new icfstream(strDLL));
			using var reader1 = new StreamReader(new icfstream(strOpenCFG));
			using var xml = new XmlTextReader(reader);
			using var xml1 = new XmlTextReader(reader1);
			var p = new ParameterTranslation();
			p.ReadFromXML(xml);
			p.ReadFromXML(xml1);
			return p;
		}

		/// <summary>
		/// Return a string containing the contents of ParameterTranslation.xml
		/// </summary>
		public static string GetOpenParameterTranslation()
		{
			var strDLL = SearchEngine.workflowDirectory();

			//append trailing '\' to directory if missing
			if (!strDLL.EndsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture)))
			{
				strDLL = strDLL + Path.DirectorySeparatorChar;
			}

			strDLL += "ParameterTranslation.xml";

			using var reader = new StreamReader(new icfstream(strDLL));
			return reader.ReadToEnd();
		}
	}
}
