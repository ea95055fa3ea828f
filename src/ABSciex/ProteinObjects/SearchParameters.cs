/*
 * Holds the parameters of one search step as public fields. XmlFields writes every non-null field
 * to the parameter file and reads them back from a template. Nested objects that start non-null
 * are updated in place when read, so a template that sets only some of their fields keeps the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ABSciex.ProteinObjects
{
	/// <summary>
	/// The peak list a workflow searches.
	/// </summary>
	[Serializable]
	public class PeakListParameters
	{
		/// <summary>
		/// FileName starts as an empty string, so it is always written; the strings left null below
		/// are left out of the parameter file until they are set.
		/// </summary>
		public string FileName = "";
		public string OriginalFileName;
		public string OriginalFileAuxillaryInfo;
		public string RawDataFileName;
		public string LCMSFeatureFileName;
		public int OriginalCount;
		public int PartNumber;
		public int FileNumber;
		public int Count;
	}

	/// <summary>
	/// Whether the MS and MS/MS spectra are recalibrated.
	/// </summary>
	[Serializable]
	public class AutoCalibrationParameters
	{
		/// <summary>
		/// Booleans are written through XmlConvert as lowercase true or false, and read back with
		/// Convert.ChangeType.
		/// </summary>
		public bool MS;
		public bool MSMS;
	}

	/// <summary>
	/// The settings of the protein grouping (progroup) step.
	/// </summary>
	[Serializable]
	public class ProGroupParameters
	{
		public string ReportFileName = "";
		/// <summary>
		/// Floats are written and read in the invariant culture, so 0.5 appears as "0.5" on any
		/// locale.
		/// </summary>
		public float MinUsedProtScore;
		public int ConfidencePercentThresholdForIncludingSelfInQuant;
		public int ConfidencePercentThresholdForExcludingOthersFromQuant;
		public float UnusedProtScoreThresholdForExcludingOthersFromQuant;
		public bool DoNotStoreMSPeakLists;
		public float FocusingMinUnusedProtScore;
		public float FocusingSubsetCutOff;
		public float FocusingIntersectionThreshold;
		public float FocusingMinimumMatchConfidence;
		public float AutoDiscordantPeptideThreshold;
		public float FeatureGroupMinUPS;
		public float FeatureGroupMinPepConf;
		public bool DoConfidenceCalibration;
		public bool DoBayesConfidenceCalculation;
		public float MinimumMatchConfidenceCutoff;
		public float AlternativeDispositionMaximumFoldProbabilityDrop;
		public float AlternativeDispositionMaximumFoldScoreDrop;
		public bool UniprotServiceHttpsSupported;
	}

	/// <summary>
	/// The parameters of one search step, written to the parameter file that the backend programs read.
	/// </summary>
	[Serializable]
	public class SearchParameters
	{
		/// <summary>
		/// These three start non-null, so Fill updates their fields in place instead of building
		/// new objects.
		/// </summary>
		public PeakListParameters PeakList = new PeakListParameters();
		public ProGroupParameters ProGroup = new ProGroupParameters();
		public AutoCalibrationParameters AutoCalibration = new AutoCalibrationParameters();
		public string FASTAFileName = "";
		public string DataDictionaryFileName = "";
		public bool ChemicalDataEditedByUser;
		public bool Crypted;
		public string Species = "";
		/// <summary>
		/// Null by default, so it is not written; when a template holds it, Read builds a new array
		/// with one entry per child element.
		/// </summary>
		public NamedItem[] SpeciesIntersections;
		public string DefaultChargeStates = "";
		public float MSTolerance;
		public float MSMSTolerance;
		public float MSStandardDeviation;
		public float MSMSStandardDeviation;
		public float TagletProbabilityCutOff;
		public float FragletProbabilityCutOff;
		public Curve TagletEC;
		public float PrecursorsDRFraglet;
		public float PrecursorsDRTaglet;
		public int MaxPrecursorsFraglet;
		public int MaxPrecursorsTaglet;
		public bool MultiPrecursorSearch;
		public bool DoReverseSearch;
		public bool SeparateSearches;
		public string NeutralLoss = "";
		public DigestionSet DigestSet;
		/// <summary>
		/// A List is IEnumerable, so Fill replaces it with the list read from the template rather
		/// than adding to it. Each entry is written under its type name, ModFeatureSet.
		/// </summary>
		public List<ModFeatureSet> FeatureProbabilitySets = new List<ModFeatureSet>();
		public ModFeatureSet SubstitutionSetTable;
		public QuantType QuantType;
		/// <summary>
		/// Written as one element per item, named Boolean; on reading, only the order of the child
		/// elements counts, not their names.
		/// </summary>
		public bool[] LabelsUsed;
		public int MaxQuantLabels;
		public UISettings UserInterfaceSettings;
		public string MainAppVersion = "";
		public string ParagonVersion = "";
		public string ApplicationName = "";

		/// <summary>
		/// Sets the values a parameter file (a template) holds; the others keep theirs.
		/// </summary>
		public void Update(XmlTextReader xml, object unused)
		{
			// Elements with no matching public field are skipped.
			XmlFields.Fill(XElement.Load(xml), this);
		}

		public void ToXMLString(StreamWriter sw)
		{
			// Writes an indented SearchParameters element without an XML declaration; the writer
			// is flushed but left open for the caller.
			sw.Write(XmlFields.ToXMLString("SearchParameters", this));
			sw.Flush();
		}

		public void AddFeatureProbabilitySet(ModFeatureSet set)
		{
			FeatureProbabilitySets.Add(set);
		}
	}
}
