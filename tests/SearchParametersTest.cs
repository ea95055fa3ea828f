/*
 * Checks what a search hands its backends. One test adds a peak list to a local search, reads the
 * parameter file back through icfstream, since Crypted is "true", and checks values taken from the
 * method, the instrument and the template. The others build WorkflowXMLFactory from the shipped
 * Workflows.xml and check which workflow a method picks, how a workflow names its files once given
 * an ID, and that a task waits only for tasks of its own workflow. The last checks how TaskRunner
 * bounds its task count.
 */
using System.Configuration;
using System.IO;
using System.Xml;
using System.Linq;
using System.Xml.Linq;
using ABSciex.ProteinObjects;
using ABSciex.Utils.StoryUnitTestIO;
using NUnit.Framework;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// What a search hands its backends: the parameter files, the workflows and their tasks.
	/// </summary>
	[TestFixture]
	public class SearchParametersTest
	{
		[SetUp]
		public void SetUp()
		{
			ParagonFileUtil.SetSearchDirectories();
			// With Crypted "true" the parameter file must be read through icfstream.
			ConfigurationManager.AppSettings["Crypted"] = "true";
		}

		[Test]
		public void ParameterFileHoldsTheMethodTheInstrumentAndTheTemplate()
		{
			SearchEngine engine = SearchEngine.CreateLocal();
			string id = engine.CreateSearch();
			string peakList = ParagonSupportFile.WorkingDirectory + "parameters_test_peaklist.xml";
			File.Copy(ParagonDataFile.Path + "test_peak_list_small.xml", peakList, true);
			UISettings method = new UISettings { Instrument = "TripleTOF 5600", SearchResources = "24Mix Annotation FASTA V4", SpecialFactors = new[] { "Phosphorylation emphasis" } };
			Assert.IsTrue(engine.AddPeakList(id, method, new SearchEngine.PeakListInfo { peakListFileName = peakList, fileNumber = 3 }));

			XElement parameters;
			// Workflow 0's parameter file for the search.
			using (StreamReader reader = new StreamReader(new icfstream(ParagonSupportFile.WorkingDirectory + "param_" + id + "_0.xml")))
			{
				parameters = XElement.Load(reader);
			}
			// The search is deleted before any assert, so a failing assert cannot leave it behind.
			engine.DeleteSearch(id);
			Assert.IsFalse(File.Exists(peakList), "AddPeakList deletes the peak list it is given");

			Assert.AreEqual("0.05", (string)parameters.Element("MSTolerance"));
			Assert.AreEqual("2,3,4,5", (string)parameters.Element("DefaultChargeStates"));
			Assert.AreEqual("TAGLET_EC:2", (string)parameters.Element("TagletEC").Element("ID"));
			Assert.AreEqual(0.05f, (float)parameters.Element("TagletProbabilityCutOff"));
			// The fraglet cutoff is the taglet's times 1.1, 0.055, compared within 1e-6 since both
			// are floats.
			Assert.AreEqual(0.05f * 1.1f, (float)parameters.Element("FragletProbabilityCutOff"), 1e-6);
			Assert.AreEqual("KR", (string)parameters.Element("DigestSet").Element("CleaveAfter"));
			Assert.AreEqual("Phospho(Ser,Thr)", (string)parameters.Element("NeutralLoss"));
			Assert.AreEqual(2, parameters.Element("FeatureProbabilitySets").Elements().Count(), "Cys alkylation and the special factor");
			Assert.AreEqual("FDR.csv", (string)parameters.Element("ProGroup").Element("ReportFileName"));
			Assert.AreEqual("0.01", (string)parameters.Element("PrecursorsDRFraglet"));
			Assert.AreEqual("3", (string)parameters.Element("PeakList").Element("FileNumber"));
			StringAssert.EndsWith("24Mix Annotation FASTA V4.fasta", (string)parameters.Element("FASTAFileName"));
			Assert.IsNotEmpty((string)parameters.Element("ParagonVersion"), "parameters filled to the end");
			Assert.AreEqual("false", (string)parameters.Element("ChemicalDataEditedByUser"), "the shipped ParameterTranslation.xml is the embedded one");
		}

		static WorkflowXMLFactory Factory()
		{
			// The reader is disposed on return, after the factory's constructor has read from it.
			using (XmlTextReader xml = new XmlTextReader(ParagonSupportFile.WorkflowDirectory + "Workflows.xml"))
			{
				return new WorkflowXMLFactory(xml);
			}
		}

		/// <summary>
		/// In these cases Rapid gives FragletOnly whether distributed or not, Thorough with
		/// digestion None gives TagletOnly, and distributed Thorough adds "Distributed".
		/// </summary>
		[TestCase("Thorough", "Trypsin", false, "TagletFraglet")]
		[TestCase("Thorough", "None", false, "TagletOnly")]
		[TestCase("Rapid", "Trypsin", false, "FragletOnly")]
		[TestCase("Rapid", "Trypsin", true, "FragletOnly")]
		[TestCase("Thorough", "Trypsin", true, "TagletFragletDistributed")]
		[TestCase("Thorough", "None", true, "TagletOnlyDistributed")]
		public void MethodPicksTheWorkflow(string effort, string digestion, bool distributed, string workflow)
		{
			UISettings method = new UISettings { SearchEffortName = effort, Digestion = digestion };
			Assert.AreEqual(workflow, Factory().Produce(method, ParameterTranslation.CreateDefault(), distributed).XmlID);
		}

		[Test]
		public void WorkflowTasksAreNamedForTheirWorkflowAndWaitForTheirOwnClones()
		{
			WorkflowXMLFactory factory = Factory();
			XMLWorkflow first = factory.Produce(new UISettings(), ParameterTranslation.CreateDefault(), false);
			XMLWorkflow second = factory.Produce(new UISettings(), ParameterTranslation.CreateDefault(), false);
			// Setting the ID names the files, so ID "7_0" gives param_7_0.xml, peaklist_7_0.xml
			// and fraglet_7_0.xml.
			first.ID = "7_0";
			Task taglet = first.Tasks[0];
			Task fraglet = first.Tasks[1];
			Assert.AreEqual("param_7_0.xml", taglet.Parameters);
			Assert.AreEqual("peaklist_7_0.xml", taglet.Input);
			Assert.AreEqual("fraglet_7_0.xml", first.Results);
			Assert.AreEqual("param_template.xml", first.ParameterTemplate);

			// The taglet is ready at once; the fraglet waits for the taglet of its own workflow,
			// and a finished taglet in second, another product of the same factory, does not
			// count.
			Assert.IsTrue(taglet.IsReady());
			Assert.IsFalse(fraglet.IsReady());
			second.Tasks[0].State = Task.TaskState.Finished;
			Assert.IsFalse(fraglet.IsReady(), "another clone's taglet");
			taglet.State = Task.TaskState.Finished;
			Assert.IsTrue(fraglet.IsReady());
			// A third product's first task is still ready after tasks of earlier products
			// finished.
			Assert.IsTrue(factory.Produce(new UISettings(), ParameterTranslation.CreateDefault(), false).Tasks[0].IsReady(), "the factory's own tasks stay idle");
		}

		/// <summary>
		/// 1 GiB with 8 processors and maximum 3 gives 2, set by memory; 8 GiB gives 3, the
		/// maximum; 8 GiB with 2 processors gives 2, set by processors.
		/// </summary>
		[TestCase(1024UL << 20, 8U, 3U, 2)]
		[TestCase(8192UL << 20, 8U, 3U, 3)]
		[TestCase(8192UL << 20, 2U, 3U, 2)]
		public void TaskCountIsBoundByMemoryProcessorsAndMaximum(ulong memory, uint processors, uint maximum, int tasks)
		{
			// MaxNumTasks is static, shared by every test in the run, so it is put back
			// afterwards.
			uint saved = TaskRunner.MaxNumTasks;
			TaskRunner.SetMaximumNumberOfTasks(maximum);
			Assert.AreEqual(tasks, TaskRunner.GetNumberOfTasks(memory, processors));
			TaskRunner.SetMaximumNumberOfTasks(saved);
		}
	}
}
