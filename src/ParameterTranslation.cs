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
			var path = SearchEngine.workflowDirectory();

			//append trailing '\' to directory if missing
			if (!path.EndsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture)))
			{
				path = path + Path.DirectorySeparatorChar;
			}

			// Both files feed one object: ParameterTranslation.xml is read first, then this file.
			string strOpenCFG = path + @"ParagonParameters.xml";
			path += "ParameterTranslation.xml";

			// The using declarations keep all four readers open until the method returns.
			using var reader = new StreamReader(new icfstream(path));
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
			var path = SearchEngine.workflowDirectory();

			//append trailing '\' to directory if missing
			if (!path.EndsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture)))
			{
				path = path + Path.DirectorySeparatorChar;
			}

			path += "ParameterTranslation.xml";

			// Returns the raw text of ParameterTranslation.xml only; the second file read by
			// CreateDefault is not included.
			using var reader = new StreamReader(new icfstream(path));
			return reader.ReadToEnd();
		}
	}
}
