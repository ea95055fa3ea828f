using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using ABSciex.ProteinObjects;
using ABSciex.Utils.StoryUnitTestIO;
using NUnit.Framework;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// Searches run through SearchEngine as a caller runs them: to their end, their results, their deletion.
	/// </summary>
	[TestFixture]
	public class LocalSearchTest
	{
		SearchEngine _engine;

		[SetUp]
		public void SetUp()
		{
			ConfigurationManager.AppSettings["WorkingDirectory"] = ParagonSupportFile.WorkingDirectory;
			ConfigurationManager.AppSettings["WorkflowDirectory"] = ParagonSupportFile.WorkflowDirectory;
			ConfigurationManager.AppSettings["SearchResourceDirectory"] = ParagonSupportFile.Path + "FASTASupport" + Path.DirectorySeparatorChar;
			ConfigurationManager.AppSettings["Crypted"] = "true";
			_engine = SearchEngine.CreateLocal();
		}

		static UISettings Method(string digestion)
		{
			return new UISettings { Digestion = digestion, SearchResources = "24Mix Annotation FASTA V4", PSPEP = true };
		}

		string StartSearch(UISettings method, params string[] peakLists)
		{
			string id = _engine.CreateSearch();
			for (int i = 0; i < peakLists.Length; ++i)
			{
				string copy = ParagonSupportFile.WorkingDirectory + "copy_" + i + "_" + peakLists[i];
				File.Copy(ParagonDataFile.Path + peakLists[i], copy, true);
				Assert.IsTrue(_engine.AddPeakList(id, method, new SearchEngine.PeakListInfo { peakListFileName = copy, fileNumber = i }));
			}
			_engine.AddFinishTask(id, method);
			return id;
		}

		Task.TaskState WaitForEnd(string id)
		{
			Task.TaskState state;
			while ((state = _engine.IsSearchFinished(id)) == Task.TaskState.Idle || state == Task.TaskState.Submitted || state == Task.TaskState.Running)
			{
				Thread.Sleep(50);
			}
			return state;
		}

		static string[] SearchFiles(string id)
		{
			return Directory.GetFiles(ParagonSupportFile.WorkingDirectory, "*_" + id + ".*")
				.Concat(Directory.GetFiles(ParagonSupportFile.WorkingDirectory, "*_" + id + "_*.*")).ToArray();
		}

		[Test]
		public void SearchRunsToItsEndAndIsDeleted()
		{
			string id = StartSearch(Method("Trypsin"), "test_peak_list_small.xml");
			Assert.AreEqual(Task.TaskState.Finished, WaitForEnd(id), _engine.GetErrorLogForSearch(id));

			StringAssert.Contains("<Protein accession=\"MIX24_", _engine.LoadFullProGroupResultXML(id));
			StringAssert.Contains("<td>MIX24_", _engine.LoadFullProGroupReport(id));
			string[] pspep = _engine.LoadPSPEP(id);
			Assert.AreEqual(1, pspep.Length);
			StringAssert.StartsWith("FDR_" + id + ".csv;Proteins,Decoys,FDR", pspep[0]);
			CollectionAssert.AreEquivalent(new[] { "taglet", "fraglet", "progroup", "focusing" }, _engine.GetSearchTaskStats(id).Tasks.Select(t => t.Name));
			Assert.IsTrue(_engine.GetSearchTaskStats(id).Tasks.All(t => t.StopTime >= t.StartTime && t.StartTime.Year > 2000));

			_engine.DeleteSearch(id);
			Assert.AreEqual(Task.TaskState.None, _engine.IsSearchFinished(id));
			CollectionAssert.IsEmpty(SearchFiles(id));
		}
	}
}
