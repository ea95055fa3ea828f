using System;
using System.Collections.Generic;

namespace ABSciex.ProteinObjects
{
	/// <summary>
	/// One label of a quantitation type, with the features it adds to a search.
	/// </summary>
	[Serializable]
	public class QuantLabel
	{
		public string Name = "";
		public ModFeatureSet ModFeatureSet;
	}

	/// <summary>
	/// A quantitation type: its labels, whether each label gets a search of its own, and its thresholds.
	/// </summary>
	[Serializable]
	public class QuantType
	{
		public string Name = "";
		public QuantLabel[] Labels = new QuantLabel[0];
		public bool SeparateSearches;
		public float QuantThresholdArea;
		public float QuantThresholdSN;
		public bool BackgroundCorrection;
		public bool BiasCorrection;
		public bool RobustStatistic;
		public float KeepExtremePeptidesOverFraction;
	}

	/// <summary>
	/// The isotope impurities (percent) of one reagent of a labelling kit.
	/// </summary>
	[Serializable]
	public class QuantLabelSetting
	{
		public float CorrFactorMinus2;
		public float CorrFactorMinus1;
		public float CorrFactorPlus1;
		public float CorrFactorPlus2;
	}

	public static class Quant
	{
		public enum Type
		{
			MassTag,
			ITRAQ
		}

		/// <summary>
		/// The name of the quant type of that kind in the data files.
		/// </summary>
		public static string GetQuantName(Type type)
		{
			return type == Type.MassTag ? "iTRAQ 4plex" : "iTRAQ 8plex";
		}

		/// <summary>
		/// For each label of the quant type, whether the method uses it.
		/// </summary>
		public static bool[] TranslateToLabelsUsed(string[] labelsUsed, QuantLabel[] labels)
		{
			List<string> used = new List<string>(labelsUsed);
			return Array.ConvertAll(labels, label => used.Contains(label.Name));
		}
	}
}
