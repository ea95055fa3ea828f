using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ABSciex.ProteinObjects
{
	/// <summary>
	/// A name with up to two values: an entry of a user input list, a point of a curve, a feature of a set.
	/// </summary>
	[Serializable]
	public class NamedItem
	{
		public string Name = "";
		public string Value = "";
		public string Value1 = "";
	}

	/// <summary>
	/// The named options offered for one setting of a Protein ID Method.
	/// </summary>
	[Serializable]
	public class UserInputList
	{
		public string Name = "";
		public NamedItem[] Items = new NamedItem[0];

		/// <summary>
		/// The option of that name, or null.
		/// </summary>
		public NamedItem this[string name]
		{
			get { return Array.Find(Items, item => item.Name == name); }
		}

		public string[] GetAllNames()
		{
			return Items.Select(item => item.Name).ToArray();
		}
	}

	/// <summary>
	/// A curve over named points (search efforts, enrichment steps).
	/// </summary>
	[Serializable]
	public class Curve
	{
		public string ID = "";
		public NamedItem[] Points = new NamedItem[0];

		public float this[string name]
		{
			get
			{
				NamedItem point = Array.Find(Points, p => p.Name == name);
				if (point == null)
				{
					throw new KeyNotFoundException("The curve " + ID + " has no point " + name + ".");
				}
				return float.Parse(point.Value, CultureInfo.InvariantCulture);
			}
		}
	}

	/// <summary>
	/// The translation from the options of a Protein ID Method to search parameters,
	/// read from the data files of the workflow directory.
	/// </summary>
	public class UserInputTranslation
	{
		readonly List<UserInputList> _lists = new List<UserInputList>();
		readonly List<Curve> _responseCurves = new List<Curve>();
		readonly List<Curve> _enrichmentCurves = new List<Curve>();
		readonly List<ModFeatureSet> _featureSets = new List<ModFeatureSet>();
		readonly List<ModFeatureSet> _substitutionSets = new List<ModFeatureSet>();
		readonly List<DigestionSet> _digestionSets = new List<DigestionSet>();
		readonly List<QuantType> _quantTypes = new List<QuantType>();
		readonly List<Instrument> _instruments = new List<Instrument>();
		readonly List<NamedItem> _speciesIntersections = new List<NamedItem>();

		/// <summary>
		/// Adds the definitions of one data file to those already read.
		/// </summary>
		public void ReadFromXML(XmlTextReader xml)
		{
			foreach (XElement e in XElement.Load(xml).Elements())
			{
				switch (e.Name.LocalName)
				{
					case "UserInputList": _lists.Add((UserInputList)XmlFields.Read(e, typeof(UserInputList))); break;
					case "ResponseCurve": _responseCurves.Add((Curve)XmlFields.Read(e, typeof(Curve))); break;
					case "TagletEnrichmentCurve": _enrichmentCurves.Add((Curve)XmlFields.Read(e, typeof(Curve))); break;
					case "ModFeatureSet": _featureSets.Add((ModFeatureSet)XmlFields.Read(e, typeof(ModFeatureSet))); break;
					case "SubstitutionSet": _substitutionSets.Add((ModFeatureSet)XmlFields.Read(e, typeof(ModFeatureSet))); break;
					case "DigestionSet": _digestionSets.Add((DigestionSet)XmlFields.Read(e, typeof(DigestionSet))); break;
					case "QuantType": _quantTypes.Add((QuantType)XmlFields.Read(e, typeof(QuantType))); break;
					case "Instrument": _instruments.Add((Instrument)XmlFields.Read(e, typeof(Instrument))); break;
					case "SpeciesIntersection": _speciesIntersections.Add((NamedItem)XmlFields.Read(e, typeof(NamedItem))); break;
				}
			}
		}

		public UserInputList GetUserInputList(string name)
		{
			return _lists.Find(list => list.Name == name);
		}

		public Curve GetResponseCurve(string id)
		{
			return _responseCurves.Find(curve => curve.ID == id);
		}

		public Curve GetTagletEnrichmentCurve(string id)
		{
			return _enrichmentCurves.Find(curve => curve.ID == id);
		}

		public string[] GetQuantTypeNames()
		{
			return _quantTypes.Select(quantType => quantType.Name).ToArray();
		}

		public QuantType GetQuantTypeByName(string name)
		{
			return _quantTypes.Find(quantType => quantType.Name == name);
		}

		/// <summary>
		/// The modification feature set of that name, or null.
		/// </summary>
		public ModFeatureSet GetFeatureProbabilitySet(string name)
		{
			return _featureSets.Find(set => set.Name == name);
		}

		public ModFeatureSet GetSubstitutionSet(string name)
		{
			return _substitutionSets.Find(set => set.Name == name);
		}

		public DigestionSet GetDigestionSet(string name)
		{
			return _digestionSets.Find(set => set.Name == name);
		}

		public NamedItem[] SpeciesIntersections()
		{
			return _speciesIntersections.ToArray();
		}

		public Instrument GetInstrument(string id)
		{
			return _instruments.Find(instrument => instrument.ID == id);
		}

		public Instrument GetInstrumentByName(string name)
		{
			return _instruments.Find(instrument => instrument.Name == name);
		}
	}
}
