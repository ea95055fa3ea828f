/*
 * Drives searches through a local SearchEngine the way a client does and checks what each one
 * leaves behind. SetUp points the shared settings at the test run's directories and gets an engine
 * before every test. StartSearch copies peak lists into the working directory, adds each one and
 * then the finish task, and WaitForEnd polls until the search leaves its idle, submitted and
 * running states. SearchFiles and BackendRunningFor then search the working directory and the
 * process table by the search id, which the engine puts into its file names and backend arguments.
 */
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
			ParagonFileUtil.SetSearchDirectories();
			// The settings collection is shared by every fixture and MethodTest sets this key to
			// "false", so it has to be set here before CreateLocal reads it.
			ConfigurationManager.AppSettings["Crypted"] = "true";
			_engine = SearchEngine.CreateLocal();
		}

		static UISettings Method(string digestion)
		{
			// Every search here uses the 24Mix database with PSPEP on; callers vary the digestion
			// and may change other fields on the returned object.
			return new UISettings { Digestion = digestion, SearchResources = "24Mix Annotation FASTA V4", PSPEP = true };
		}

		string StartSearch(UISettings method, params string[] peakLists)
		{
			string id = _engine.CreateSearch();
			for (int i = 0; i < peakLists.Length; ++i)
			{
				// The engine gets a copy because AddPeakList deletes the peak list it is given, as
				// SearchParametersTest asserts. The index keeps equal names apart: entry 1
				// "test_peak_list_small.xml" becomes "copy_1_test_peak_list_small.xml".
				string copy = ParagonSupportFile.WorkingDirectory + "copy_" + i + "_" + peakLists[i];
				File.Copy(ParagonDataFile.Path + peakLists[i], copy, true);
				Assert.IsTrue(_engine.AddPeakList(id, method, new SearchEngine.PeakListInfo { peakListFileName = copy, fileNumber = i }));
			}
			// The finish task is added after every peak list.
			_engine.AddFinishTask(id, method);
			return id;
		}

		Task.TaskState WaitForEnd(string id)
		{
			Task.TaskState state;
			// Finished, Error or None ends the wait and is returned for the caller to assert on;
			// there is no timeout, so a search that stays in these three states hangs the test.
			while ((state = _engine.IsSearchFinished(id)) == Task.TaskState.Idle || state == Task.TaskState.Submitted || state == Task.TaskState.Running)
			{
				Thread.Sleep(50);
			}
			return state;
		}

		static string[] SearchFiles(string id)
		{
			// Two patterns cover both naming forms: the id at the end, as in result_<id>.xml, and
			// the id followed by a suffix, as in param_<id>_0.xml.
			return Directory.GetFiles(ParagonSupportFile.WorkingDirectory, "*_" + id + ".*")
				.Concat(Directory.GetFiles(ParagonSupportFile.WorkingDirectory, "*_" + id + "_*.*")).ToArray();
		}

		static bool BackendRunningFor(string id)
		{
			// Each process on Linux has a directory under /proc whose cmdline file holds its
			// arguments; directories without one throw IOException and are skipped.
			foreach (string dir in Directory.GetDirectories("/proc"))
			{
				try
				{
					// The underscores on both sides stop id 7 from matching an argument such as
					// param_17_0.xml.
					if (File.ReadAllText(dir + "/cmdline").Contains("_" + id + "_"))
					{
						return true;
					}
				}
				catch (IOException)
				{
				}
			}
			return false;
		}

		static void WaitFor(System.Func<bool> condition)
		{
			// Up to 200 polls at 100 ms, about 20 seconds, stopping once the condition holds; the
			// final assert turns a timeout into a failure.
			for (int i = 0; i < 200 && !condition(); ++i)
			{
				Thread.Sleep(100);
			}
			Assert.IsTrue(condition());
		}

		[Test]
		public void SearchRunsToItsEndAndIsDeleted()
		{
			string id = StartSearch(Method("Trypsin"), "test_peak_list_small.xml");
			// The error log is the assert message, so a search that ends otherwise shows why.
			Assert.AreEqual(Task.TaskState.Finished, WaitForEnd(id), _engine.GetErrorLogForSearch(id));

			string resultXML = _engine.LoadFullProGroupResultXML(id);
			StringAssert.Contains("<Protein accession=\"MIX24_", resultXML);
			Assert.AreEqual(ParagonSupportFile.WorkingDirectory + "result_" + id + ".xml", _engine.GetProGroupResultXMLFileName(id));
			// One megabyte holds the whole result, so a single chunk call returns all of it. The
			// byte order mark is trimmed before comparing with the full load.
			byte[] chunk = new byte[1 << 20];
			int n = _engine.LoadProGroupResultXMLChunk(id, chunk.Length, ref chunk);
			Assert.AreEqual(resultXML, System.Text.Encoding.UTF8.GetString(chunk, 0, n).TrimStart('\uFEFF'));
			string report = _engine.LoadFullProGroupReport(id);
			StringAssert.Contains("<td>MIX24_", report);
			n = _engine.LoadProGroupReportChunk(id, chunk.Length, ref chunk);
			Assert.AreEqual(report, System.Text.Encoding.UTF8.GetString(chunk, 0, n).TrimStart('\uFEFF'));
			string[] pspep = _engine.LoadPSPEP(id);
			Assert.AreEqual(1, pspep.Length);
			StringAssert.StartsWith("FDR_" + id + ".csv;Proteins,Decoys,FDR", pspep[0]);
			TaskStatistics stats = _engine.GetSearchTaskStats(id);
			CollectionAssert.AreEquivalent(new[] { "taglet", "focusing", "fraglet", "progroup" }, stats.Tasks.Select(t => t.Name));
			// The default DateTime is earlier than today, so this checks that every task recorded
			// real times during this run.
			Assert.IsTrue(stats.Tasks.All(t => t.StopTime >= t.StartTime && t.StartTime > System.DateTime.Today));

			_engine.DeleteSearch(id);
			Assert.AreEqual(Task.TaskState.None, _engine.IsSearchFinished(id));
			CollectionAssert.IsEmpty(SearchFiles(id));
		}

		[Test]
		public void FailingBackendEndsTheSearchInErrorAndItIsArchived()
		{
			UISettings method = Method("None");
			method.SearchResources = "Nonexistent";
			string id = StartSearch(method, "test_peak_list_small.xml");
			// An unknown database makes taglet.exe exit with code 1, which the error log names at
			// its start and end.
			Assert.AreEqual(Task.TaskState.Error, WaitForEnd(id));
			string log = _engine.GetErrorLogForSearch(id);
			StringAssert.StartsWith("taglet.exe - ", log);
			StringAssert.EndsWith("Exit code:1", log);

			_engine.DeleteSearch(id);
			string archive = ParagonSupportFile.WorkingDirectory + "search_" + id + ".7z";
			// A search that ended in error is archived on deletion instead of removed, and the
			// archive appears after DeleteSearch returns, hence the polling.
			WaitFor(() => SearchFiles(id).SequenceEqual(new[] { archive }));
			File.Delete(archive);
		}

		[Test]
		public void KeptSearchIsArchivedWithItsResults()
		{
			string id = StartSearch(Method("None"), "test_peak_list_small.xml");
			Assert.AreEqual(Task.TaskState.Finished, WaitForEnd(id));
			// ForceKeepResults makes a finished search be archived too; 7za's list output shows
			// the result XML is inside.
			_engine.ForceKeepResults = true;
			_engine.DeleteSearch(id);
			string archive = ParagonSupportFile.WorkingDirectory + "search_" + id + ".7z";
			WaitFor(() => SearchFiles(id).SequenceEqual(new[] { archive }));
			System.Diagnostics.Process list = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("7za", "l \"" + archive + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
			StringAssert.Contains("result_" + id + ".xml", list.StandardOutput.ReadToEnd());
			File.Delete(archive);
		}

		[Test]
		public void FailedCallsAreRecordedAndHalfBuiltParametersAreNotUsed()
		{
			// Id "0" names no search: the load returns an empty string and the reason goes to
			// CurrentError instead of being thrown.
			Assert.AreEqual("", _engine.LoadFullProGroupReport("0"));
			StringAssert.StartsWith("Could not", _engine.CurrentError);
			string copy = ParagonSupportFile.WorkingDirectory + "copy_unknown_instrument.xml";
			File.Copy(ParagonDataFile.Path + "test_peak_list_small.xml", copy, true);
			string id = _engine.CreateSearch();
			Assert.IsFalse(_engine.AddPeakList(id, Method("Trypsin"), new SearchEngine.PeakListInfo { peakListFileName = copy, instrumentType = "No such instrument" }));
			_engine.DeleteSearch(id);
			File.Delete(copy);
		}

		[Test]
		public void ChunksComeFromTheSearchAskedFor()
		{
			// Each file holds its id twice, as "aaaa", and the buffer holds two bytes, so reading
			// search bb's chunk from aa's file would give "aa" and fail.
			byte[] chunk = new byte[2];
			foreach (string id in new[] { "aa", "bb" })
			{
				File.WriteAllText(ParagonSupportFile.WorkingDirectory + "result_" + id + ".htm", id + id);
				File.WriteAllText(ParagonSupportFile.WorkingDirectory + "result_" + id + ".xml", id + id);
				_engine.LoadProGroupReportChunk(id, 2, ref chunk);
				Assert.AreEqual(id, System.Text.Encoding.ASCII.GetString(chunk), "report");
				_engine.LoadProGroupResultXMLChunk(id, 2, ref chunk);
				Assert.AreEqual(id, System.Text.Encoding.ASCII.GetString(chunk), "result XML");
			}
		}

		[Test]
		public void TaskWithMuchOutputRunsToItsEnd()
		{
			// 100000 lines of "line" joined by newlines is 499999 bytes of output for cat to
			// write.
			File.WriteAllText(ParagonSupportFile.WorkingDirectory + "much_output.txt", string.Join("\n", Enumerable.Repeat("line", 100000)));
			// Thirty "../" climb to the root from any working directory of up to thirty levels,
			// giving /bin/cat.
			ExecutableTask cat = new ExecutableTask("cat") { Command = string.Concat(Enumerable.Repeat("../", 30)) + "bin/cat", Parameters = "much_output.txt", Output = "none" };
			Thread run = new Thread(cat.Run) { IsBackground = true };
			run.Start();
			// Run is on a background thread so that a task which never returns cannot keep the
			// test process alive, and Join's 20-second limit turns that into a failure.
			Assert.IsTrue(run.Join(20000), "the task waits on its output");
		}

		[Test]
		public void DeletedRunningSearchEndsItsBackends()
		{
			// The full-size peak list keeps the search running long enough to be deleted while it
			// runs.
			string id = StartSearch(Method("Trypsin"), "test_peak_list.xml", "test_peak_list_small.xml");
			while (_engine.IsSearchFinished(id) == Task.TaskState.Idle)
			{
				Thread.Sleep(10);
			}
			Assert.AreEqual(Task.TaskState.Running, _engine.IsSearchFinished(id));
			_engine.DeleteSearch(id);
			Assert.AreEqual(Task.TaskState.None, _engine.IsSearchFinished(id));
			// After deletion no process may still carry the search id in its arguments.
			WaitFor(() => !BackendRunningFor(id));
			CollectionAssert.IsEmpty(SearchFiles(id));
		}
	}
}
