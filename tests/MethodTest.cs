/*
 * Checks what the engine gives a method editor and a search submitter before any search runs:
 * option lists, reading and validating a method file, one refusal per validation rule, fixing a
 * method in place, and the parameter files written when a search is built. SetUp gets a new engine
 * with Crypted set to "false", so the parameter files can be loaded directly as XML. Faults pairs
 * a change that breaks one rule of a valid method with the end of the message it must cause, and
 * EachRuleRefusesItsFault applies them one at a time. AddPeakListAndFinish builds a search and
 * loads its parameter files, and the quant tests delete the search before asserting.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ABSciex.ProteinObjects;
using ABSciex.Utils.StoryUnitTestIO;
using NUnit.Framework;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// What a method editor and a search submitter ask of the engine before a search runs.
	/// </summary>
	[TestFixture]
	public class MethodTest
	{
		/// <summary>
		/// The start of the message when ValidateUISettings refuses a method without fixing it.
		/// </summary>
		const string ErrorPrefix = "An error has been found in this method.";
		/// <summary>
		/// The start of the message when fixing is asked for: the method is changed to defaults,
		/// yet the errors still come back as an exception.
		/// </summary>
		const string FixedPrefix = "One or more errors have been found in this method.";
		SearchEngine _engine;

		[SetUp]
		public void SetUp()
		{
			ParagonFileUtil.SetSearchDirectories();
			ConfigurationManager.AppSettings["Crypted"] = "false";
			_engine = SearchEngine.CreateLocal();
		}

		[Test]
		public void OptionListsQuantTypesAndDatabases()
		{
			CollectionAssert.Contains(_engine.GetUserInputList("Instrument").GetAllNames(), "QSTAR ESI");
			CollectionAssert.IsSubsetOf(new[] { "iTRAQ 4plex", "iTRAQ 8plex" }, _engine.GetQuantTypeNames());
			// The sample type resolves to iTRAQ 4plex with 4 labels, while the name of
			// Quant.Type.ITRAQ resolves to a type with 8.
			Assert.AreEqual(4, _engine.GetQuantTypeBySampleType("iTRAQ 4plex (Peptide Labeled)").Labels.Length);
			Assert.AreEqual(8, _engine.GetQuantTypeByName(Quant.GetQuantName(Quant.Type.ITRAQ)).Labels.Length);
			// Identification is a sample type without a quant type, so the lookup gives null.
			Assert.IsNull(_engine.GetQuantTypeBySampleType("Identification"));
			StringAssert.Contains("<ParameterTranslation>", ParameterTranslation.GetOpenParameterTranslation());
			// The database is listed by its file name, the display name with ".fasta" added.
			CollectionAssert.AreEqual(new[] { "24Mix Annotation FASTA V4.fasta" }, _engine.GetSearchResources().Select(r => r.ToString()));
		}

		[Test]
		public void MethodFileIsReadAndValidated()
		{
			string path = ParagonSupportFile.WorkingDirectory + "method_test.xml";
			// Four label settings match the four labels of iTRAQ 4plex, so the label count rule in
			// Faults lets the method pass.
			File.WriteAllText(path, "<UISettings><SampleType>iTRAQ 4plex (Peptide Labeled)</SampleType><QuantType>iTRAQ 4plex</QuantType>"
				+ "<IDFocus><String>Biological modifications</String></IDFocus><SearchResources>24Mix Annotation FASTA V4</SearchResources><PSPEP>true</PSPEP>"
				+ "<QuantLabelSettings>" + string.Concat(Enumerable.Repeat("<QuantLabelSetting><CorrFactorPlus1>2.5</CorrFactorPlus1></QuantLabelSetting>", 4)) + "</QuantLabelSettings></UISettings>");
			_engine.ValidateMethod(path);
			UISettings method = new UISettings();
			method.SetFromXML(path);
			File.Delete(path);
			Assert.AreEqual("iTRAQ 4plex (Peptide Labeled)", method.SampleType);
			CollectionAssert.AreEqual(new[] { "Biological modifications" }, method.IDFocus);
			Assert.AreEqual(2.5f, method.QuantLabelSettings[3].CorrFactorPlus1);
			Assert.IsTrue(method.PSPEP);

			// Once the file is deleted, validation throws FileNotFoundException with a message
			// meant for the user.
			FileNotFoundException missing = Assert.Throws<FileNotFoundException>(() => _engine.ValidateMethod(path));
			StringAssert.Contains("The selected Protein ID Method could not be opened.", missing.Message);
		}

		static IEnumerable<TestCaseData> Faults()
		{
			// Each message is matched exactly, including its quote style, which differs from rule
			// to rule.
			yield return new TestCaseData((Action<UISettings>)(m => m.SampleType = "X"), "The Sample Type 'X' specified cannot be found.");
			yield return new TestCaseData((Action<UISettings>)(m => m.CysAlkylation = "X"), "The Cys Alkylation specified 'X' cannot be found.");
			yield return new TestCaseData((Action<UISettings>)(m => m.Digestion = "X"), "The Digestion specified 'X' cannot be found.");
			yield return new TestCaseData((Action<UISettings>)(m => m.Instrument = "X"), "The instrument \"X\" cannot be found.");
			yield return new TestCaseData((Action<UISettings>)(m => m.QuantType = "X"), "The quant type \"X\" cannot be found.");
			yield return new TestCaseData((Action<UISettings>)(m => m.SpecialFactors = new[] { "X" }), "The special factor \"X\" cannot be found.");
			yield return new TestCaseData((Action<UISettings>)(m => m.Species = "X"), "The Species specified 'X' cannot be found.");
			yield return new TestCaseData((Action<UISettings>)(m => m.IDFocus = new[] { "X" }), "The Identification Focus specified 'X' cannot be found.");
			yield return new TestCaseData((Action<UISettings>)(m => m.SearchEffortName = "X"), "The search effort \"X\" cannot be found.");
			// Rapid is refused with digestion None, and with each of the ID focus values below,
			// alone or together; only the tail of each message is compared.
			yield return new TestCaseData((Action<UISettings>)(m => { m.SearchEffortName = "Rapid"; m.Digestion = "None"; }), "cannot be used if the digestion is \"None\".");
			yield return new TestCaseData((Action<UISettings>)(m => { m.SearchEffortName = "Rapid"; m.IDFocus = new[] { "Biological modifications", "Amino acid substitutions" }; }), "ID focus is \"Biological modifications and/or Amino acid substitutions\".");
			yield return new TestCaseData((Action<UISettings>)(m => { m.SearchEffortName = "Rapid"; m.IDFocus = new[] { "Amino acid substitutions" }; }), "ID focus is \"Amino acid substitutions\".");
			yield return new TestCaseData((Action<UISettings>)(m => { m.SearchEffortName = "Rapid"; m.IDFocus = new[] { "Biological modifications" }; }), "ID focus is \"Biological modifications\".");
			// A new method has no label settings, so iTRAQ 4plex gets 0 labels where 4 are needed,
			// and iTRAQ 8plex with 4 added also fails.
			yield return new TestCaseData((Action<UISettings>)(m => m.QuantType = "iTRAQ 4plex"), "The number of Quant labels does not correspond the Quant type");
			yield return new TestCaseData((Action<UISettings>)(m => { m.QuantType = "iTRAQ 8plex"; m.QuantLabelSettings.AddRange(Labels(4)); }), "The number of Quant labels does not correspond the Quant type");
			// With four labels the count matches, and validation reaches the impurity rules: one
			// negative factor fails, and so does a sum over 100, here 101 on the first label.
			yield return new TestCaseData((Action<UISettings>)(m => { m.QuantType = "iTRAQ 4plex"; m.QuantLabelSettings.AddRange(Labels(4)); m.QuantLabelSettings[1].CorrFactorPlus2 = -1; }), "All impurities for each reagent should not be negative.");
			yield return new TestCaseData((Action<UISettings>)(m => { m.QuantType = "iTRAQ 4plex"; m.QuantLabelSettings.AddRange(Labels(4)); m.QuantLabelSettings[0].CorrFactorMinus1 = 101; }), "The sum of impurities for each reagent should not be more than 100%.");
			// Cleavable ICAT requires Cys Alkylation "None", which the default method does not
			// have.
			yield return new TestCaseData((Action<UISettings>)(m => m.SampleType = "Cleavable ICAT"), "The Cys Alkylation must be set to \"None\" for a sample type of Cleavable ICAT.");
			// A blank name counts as no database at all, while an unknown name is refused by name.
			yield return new TestCaseData((Action<UISettings>)(m => m.SearchResources = " "), "No search database has been specified.");
			yield return new TestCaseData((Action<UISettings>)(m => m.SearchResources = "X"), "The search database \"X\" cannot be found.");
		}

		static IEnumerable<QuantLabelSetting> Labels(int n)
		{
			return Enumerable.Range(0, n).Select(i => new QuantLabelSetting());
		}

		[TestCaseSource(nameof(Faults))]
		public void EachRuleRefusesItsFault(Action<UISettings> fault, string message)
		{
			// The method has to pass first: that validation also replaces the database's display
			// name with its file name, so each fault is the only error left.
			UISettings method = new UISettings("24Mix Annotation FASTA V4");
			_engine.ValidateUISettings(method);
			Assert.AreEqual("24Mix Annotation FASTA V4.fasta", method.SearchResources, "a valid method gets the database's file name");
			fault(method);
			// Assert.Throws requires exactly System.Exception, not a subclass of it.
			Exception refused = Assert.Throws<Exception>(() => _engine.ValidateUISettings(method));
			StringAssert.StartsWith(ErrorPrefix, refused.Message);
			StringAssert.EndsWith(message, refused.Message);
		}

		[Test]
		public void FixingReplacesUnknownValuesWithDefaultsAndReportsEach()
		{
			// SpecialFactors mixes unknown "Z" with a known factor, so fixing must drop only the
			// unknown one.
			UISettings method = new UISettings { SampleType = "X", Instrument = "Y", SpecialFactors = new[] { "Z", "Urea denaturation" }, SearchEffortName = "Rapid", Digestion = "None", SearchResources = "" };
			Exception fixedErrors = Assert.Throws<Exception>(() => _engine.ValidateUISettings(method, true));
			StringAssert.StartsWith(FixedPrefix, fixedErrors.Message);
			StringAssert.Contains("The Sample Type 'X' specified cannot be found.", fixedErrors.Message);
			StringAssert.Contains("The instrument \"Y\" cannot be found.", fixedErrors.Message);
			StringAssert.Contains("The special factor \"Z\" cannot be found.", fixedErrors.Message);
			// The database message comes last, and the empty database is filled with the only one
			// available.
			StringAssert.EndsWith("No search database has been specified.", fixedErrors.Message);
			Assert.AreEqual("Identification", method.SampleType);
			Assert.AreEqual("QSTAR ESI", method.Instrument);
			CollectionAssert.AreEqual(new[] { "Urea denaturation" }, method.SpecialFactors);
			Assert.AreEqual("24Mix Annotation FASTA V4.fasta", method.SearchResources);
		}

		XElement[] AddPeakListAndFinish(SearchEngine engine, UISettings method, out string id)
		{
			id = engine.CreateSearch();
			string peakList = ParagonSupportFile.WorkingDirectory + "quant_test_peaklist.xml";
			File.Copy(ParagonDataFile.Path + "test_peak_list_small.xml", peakList, true);
			Assert.IsTrue(engine.AddPeakList(id, method, new SearchEngine.PeakListInfo { peakListFileName = peakList }));
			engine.AddFinishTask(id, method);
			string prefix = ParagonSupportFile.WorkingDirectory + "param_" + id;
			// The finish task writes param_<id>.xml and each workflow writes param_<id>_N.xml;
			// only files that exist are loaded, finish task first, so index 0 is the finish
			// task's.
			return new[] { prefix + ".xml", prefix + "_0.xml", prefix + "_1.xml", prefix + "_2.xml" }.Where(File.Exists).Select(f => XElement.Load(f)).ToArray();
		}

		static string[] FeatureSets(XElement parameters)
		{
			return parameters.Element("FeatureProbabilitySets").Elements().Select(set => (string)set.Element("Name")).ToArray();
		}

		[Test]
		public void QuantTypeWithSeparateSearchesGetsAWorkflowPerLabel()
		{
			string id;
			XElement[] parameters = AddPeakListAndFinish(_engine, new UISettings { SampleType = "SILAC (Lys+6)", QuantType = "SILAC (Lys+6)" }, out id);
			_engine.DeleteSearch(id);
			// SILAC (Lys+6) runs a workflow per label: three files, and only the second workflow's
			// has the SILAC Heavy set.
			Assert.AreEqual(3, parameters.Length, "the finish task's and two workflows'");
			Assert.AreEqual("SILAC (Lys+6)", (string)parameters[0].Element("QuantType").Element("Name"));
			Assert.AreEqual("true", (string)parameters[0].Element("SeparateSearches"));
			CollectionAssert.DoesNotContain(FeatureSets(parameters[1]), "SILAC Heavy");
			CollectionAssert.Contains(FeatureSets(parameters[2]), "SILAC Heavy");
		}

		[Test]
		public void QuantTypeWithoutSeparateSearchesAddsEveryLabelAndForcedCalibration()
		{
			// An engine created with other arguments; mTRAQ puts all three deltas into one
			// workflow, and its file has MS calibration off while MSMS stays on.
			SearchEngine engine = SearchEngine.CreateLocal(false, true);
			string id;
			XElement[] parameters = AddPeakListAndFinish(engine, new UISettings { SampleType = "mTRAQ (Peptide Labeled)", QuantType = "mTRAQ" }, out id);
			engine.DeleteSearch(id);
			Assert.AreEqual(2, parameters.Length);
			Assert.AreEqual("mTRAQ", (string)parameters[0].Element("QuantType").Element("Name"));
			CollectionAssert.IsSubsetOf(new[] { "mTRAQ Delta 0", "mTRAQ Delta 4", "mTRAQ Delta 8" }, FeatureSets(parameters[1]));
			Assert.AreEqual("false", (string)parameters[1].Element("AutoCalibration").Element("MS"));
			Assert.AreEqual("true", (string)parameters[1].Element("AutoCalibration").Element("MSMS"));
		}

		[Test]
		public void PeakListInfoReadsWhatItWrites()
		{
			// The values hold &, <, > and quotes, so the round trip checks escaping when the XML
			// is written and read.
			SearchEngine.PeakListInfo info = new SearchEngine.PeakListInfo { peakListFileName = "a&b.xml", originalFileName = "run <1>.wiff", rawDataFileName = "run \"A&B\".raw", lcmsFeaturesFileName = "f.xml", totalPeakListCount = 9, partNumber = 2, fileNumber = 3, nonEmptyPeakListCount = 8, instrumentType = "QSTAR \"ESI\"", originalFileAuxillaryInfo = "aux & more" };
			XmlReader xml = XmlReader.Create(new StringReader(info.ToXMLString()));
			// MoveToContent puts the reader on the element so that SetAttributes sees its
			// attributes.
			xml.MoveToContent();
			SearchEngine.PeakListInfo read = new SearchEngine.PeakListInfo();
			read.SetAttributes(xml);
			Assert.AreEqual(info, read);
		}
	}
}
