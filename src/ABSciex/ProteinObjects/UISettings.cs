using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace ABSciex.ProteinObjects
{
	/// <summary>
	/// A Protein ID Method: the choices a user makes for a search.
	/// </summary>
	[Serializable]
	public class UISettings
	{
		public string SearchID = "";
		public string SampleType = "Identification";
		public string CysAlkylation = "Iodoacetamide";
		public string Digestion = "Trypsin";
		public string Instrument = "QSTAR ESI";
		public string Species = "";
		public string[] SpecialFactors = new string[0];
		public string[] IDFocus = new string[0];
		public string SearchEffortName = "Thorough";
		public string SearchResources;
		public string QuantType = "";
		public List<QuantLabelSetting> QuantLabelSettings = new List<QuantLabelSetting>();
		public string[] LabelsUsed;
		public int MaxQuantLabels;
		public bool BackgroundCorrection;
		public bool BiasCorrection;
		public float MinUnusedProtScore;
		public bool PSPEP;

		public UISettings() : this("") { }

		/// <param name="defaultSearchResource">The search database of the defaults.</param>
		public UISettings(string defaultSearchResource)
		{
			SearchResources = defaultSearchResource;
		}

		/// <summary>
		/// Reads a Protein ID Method file: an element per field.
		/// </summary>
		public void SetFromXML(string methodPath)
		{
			XmlFields.Fill(XElement.Load(methodPath), this);
		}
	}
}
