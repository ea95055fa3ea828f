using System;

namespace ABSciex.ProteinObjects
{
	/// <summary>
	/// A named set of modification (or substitution) features with their probabilities.
	/// </summary>
	[Serializable]
	public class ModFeatureSet
	{
		public string Name = "";
		public NamedItem[] Features = new NamedItem[0];
	}

	/// <summary>
	/// A digestion: the residues the enzyme cleaves after, those it does not cleave before,
	/// and the feature sets (comma-separated) that come with it.
	/// </summary>
	[Serializable]
	public class DigestionSet
	{
		public string Name = "";
		public string CleaveAfter = "";
		public string NotBefore = "";
		public string Modifications;
	}

	/// <summary>
	/// The search settings of an instrument.
	/// </summary>
	[Serializable]
	public class Instrument
	{
		public string ID = "";
		public string Name = "";
		public string DefaultChargeStates = "";
		public float MSTolerance;
		public float MSMSTolerance;
		public float MSStandardDeviation;
		public float MSMSStandardDeviation;
		public float QuantThresholdArea;
		public float QuantThresholdSN;
		public float FragletCorrection = 1;
		public string TagletEnrichmentCurveID = "";
		public AutoCalibrationParameters AutoCalibration = new AutoCalibrationParameters();
	}
}
