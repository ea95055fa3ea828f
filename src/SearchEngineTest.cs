/*
 * Tests of the search engine's local task scheduling. SetUp points the working, workflow,
 * data-dictionary and search-resource settings at the support-file locations and turns encryption
 * on before every test. Each scheduling test creates a local engine, caps the task count at 3, and
 * starts four searches through Start4Searches with the same settings and the same source peak
 * list. It then polls their states and counts the taglet, fraglet or progroup processes that
 * IsSearchPrimitive finds. Start4Searches switches resource calculation off and substitutes the
 * program configuration, so each of these tests restores both in a finally block, even when an
 * assertion fails.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;


using ABSciex.ProteinObjects;
using ABSciex.Utils;
using ABSciex.Utils.StoryUnitTestIO;

using Util = ABSciex.Utils.StoryUnitTestIO.ParagonFileUtil;

using NUnit.Framework;
using System.Configuration;
using System.Diagnostics;
using System.Security.Cryptography;


namespace ABI.ProteinPilot.WorkflowEngine
{
    [TestFixture]
    public class SearchEngineTest
    {

        [SetUp]
        public void SetUp()
        {
            // These assignments run before every test, so each test starts from the same working
            // directory and support files.
            System.Configuration.ConfigurationManager.AppSettings["WorkingDirectory"] = ABSciex.Utils.StoryUnitTestIO.ParagonSupportFile.WorkingDirectory;
            System.Configuration.ConfigurationManager.AppSettings["WorkflowDirectory"] = ABSciex.Utils.StoryUnitTestIO.ParagonSupportFile.WorkflowDirectory;
            System.Configuration.ConfigurationManager.AppSettings["DataDictionary"] = ABSciex.Utils.StoryUnitTestIO.ParagonSupportFile.DataDictionaryFile;
            // SearchResource reads SearchResourceDirectory both to look up databases and to build
            // OriginalFileName when a name is not found.
            System.Configuration.ConfigurationManager.AppSettings["SearchResourceDirectory"] = ABSciex.Utils.StoryUnitTestIO.ParagonSupportFile.Path + "FASTASupport" + Path.DirectorySeparatorChar;
            // With Crypted set to "true", testWorkflowEngine expects an encrypted parameters file;
            // a missing value would be treated the same way.
            System.Configuration.ConfigurationManager.AppSettings["Crypted"] = "true";
        }


        /// <summary>
        /// Adds one peak list to a new search and checks that the parameter file written for it
        /// does not begin with '&lt;', the first character of a plain XML document, while
        /// encryption is on.
        /// </summary>
        [Test]
        public void testWorkflowEngine()
        {
            SearchEngine searchEngine = SearchEngine.CreateLocal();
            String identifier = searchEngine.CreateSearch();
            UISettings uis = new UISettings();
            uis.SampleType = "Identification";
            uis.CysAlkylation = "Iodoacetamide";
            uis.Instrument = "QSTAR ESI";
            uis.Digestion = "None";
            SearchEngine.PeakListInfo info;
            info = new SearchEngine.PeakListInfo();
            string tdir = SearchEngine.workingDirectory();
            string fn = tdir + "unit_test_peaklist.xml";
            // The copy goes into the engine's working directory under a fixed name and overwrites
            // any copy left by an earlier run; TearDown deletes it afterwards.
            File.Copy(ParagonDataFile.Path + "test_peak_list.xml", fn, true);
            info.peakListFileName = fn;
            searchEngine.AddPeakList(identifier, uis, info);

            bool shouldBeCrypted = (ConfigurationManager.AppSettings["Crypted"] == null) || (ConfigurationManager.AppSettings["Crypted"] == "true");

            // The parameter file is expected in the working directory as param_<identifier>_0.xml;
            // FileMode.Open throws if AddPeakList did not write it, and that fails the test.
            string param = tdir + "param_" + identifier + "_0.xml";
            using (FileStream fs = new FileStream(param, FileMode.Open))
            {
                if (shouldBeCrypted)
                {
                    // ReadByte returns -1 for an empty file, and -1 also counts as "not '<'" here.
                    Assert.AreNotEqual(fs.ReadByte(), (byte)'<', "Parameters file is not encrypted!");
                }
            }
            // The search is deleted so that no search state is left behind for later tests.
            searchEngine.DeleteSearch(identifier);
        }

        [TearDown]
        public void TearDown()
        {
            // The file is looked up through the WorkingDirectory setting that SetUp assigned; the
            // existence check keeps tests that never copied it from failing here.
            string tdir = ConfigurationManager.AppSettings["WorkingDirectory"];
            string fn = tdir + "unit_test_peaklist.xml";
            if (File.Exists(fn))
            {
                File.Delete(fn);
            }
        }

        /// <summary>
        /// Checks that each task cap reaches TaskRunner.MaxNumTasks, and that with a cap of 3 no
        /// sample ever sees four search primitives while four searches run.
        /// </summary>
        [Test]
        public void SetMaximumNumberOfTasks()
        {
            //make sure no search primitives are running
            Thread.Sleep(1000);
            // The one-second pause gives primitives from an earlier test time to exit; any that
            // are still alive would distort the counts, so the test fails at once.
            foreach (Process process in Process.GetProcesses())
            {
                if (IsSearchPrimitive(process))
                {
                    Assert.Fail("Search primitive running at start of test.");
                }
            }

            //Set up the environment...
            string location = Util.GetExecutingAssemblyLocation();
            // location is read before the try block so that the finally block can restore the
            // configuration that Start4Searches substitutes.
            try
            {
                SearchEngine searchEngine = SearchEngine.CreateLocal();

                // Each call is followed by a read of the static TaskRunner.MaxNumTasks; the last
                // value, 3, stays in force for the searches below.
                searchEngine.SetMaximumNumberOfTasks(2);
                Assert.AreEqual((UInt32)(2), TaskRunner.MaxNumTasks);
                searchEngine.SetMaximumNumberOfTasks(4);
                Assert.AreEqual((UInt32)(4), TaskRunner.MaxNumTasks);
                searchEngine.SetMaximumNumberOfTasks(3);
                Assert.AreEqual((UInt32)(3), TaskRunner.MaxNumTasks);

                //start 4 searches
                string identifier1, identifier2, identifier3, identifier4;
                Start4Searches(location, searchEngine, out identifier1, out identifier2, out identifier3, out identifier4);
                Task.TaskState state1 = searchEngine.IsSearchFinished(identifier1);
                Task.TaskState state2 = searchEngine.IsSearchFinished(identifier2);
                Task.TaskState state3 = searchEngine.IsSearchFinished(identifier3);
                Task.TaskState state4 = searchEngine.IsSearchFinished(identifier4);

                // The loop ends only when no search is Running or Submitted; any other state, such
                // as an error or None, ends the wait for that search.
                while (state1 == Task.TaskState.Running ||
                    state1 == Task.TaskState.Submitted ||
                    state2 == Task.TaskState.Running ||
                    state2 == Task.TaskState.Submitted ||
                    state3 == Task.TaskState.Running ||
                    state3 == Task.TaskState.Submitted ||
                    state4 == Task.TaskState.Running ||
                    state4 == Task.TaskState.Submitted)
                {
                    // The process list is taken fresh on every pass, so each assertion checks a
                    // single snapshot.
                    Process[] processes = Process.GetProcesses();
                    int numProcesses = 0;
                    foreach (Process process in processes)
                    {
                        if (IsSearchPrimitive(process))
                        {
                            numProcesses++;
                        }
                    }
                    //no more than 3 search primitives may run at once
                    Assert.Less(numProcesses, 4);

                    // Samples every 10 ms; a single snapshot with four or more primitives fails
                    // the test.
                    Thread.Sleep(10);
                    state1 = searchEngine.IsSearchFinished(identifier1);
                    state2 = searchEngine.IsSearchFinished(identifier2);
                    state3 = searchEngine.IsSearchFinished(identifier3);
                    state4 = searchEngine.IsSearchFinished(identifier4);
                }

                // Every search is deleted after the loop, whatever state it ended in.
                searchEngine.DeleteSearch(identifier1);
                searchEngine.DeleteSearch(identifier2);
                searchEngine.DeleteSearch(identifier3);
                searchEngine.DeleteSearch(identifier4);
            }
            finally
            {
                // Resets the flag that Start4Searches set to true and restores the substituted
                // configuration, so later tests start from normal settings even after a failed
                // assertion.
                TaskRunner.TurnOffResourceCalculation = false;
                Assert.IsFalse(TaskRunner.TurnOffResourceCalculation);
                Util.RestoreProteinPilotConfig(location);
            }

        }

        /// <summary>
        /// Deletes the fourth search at a moment when three primitives are running and it reports
        /// Running, then checks that each deleted search reports None and that the primitive count
        /// stays below four.
        /// </summary>
        [Test]
        public void CancelOneSearch()
        {
            string location = Util.GetExecutingAssemblyLocation();
            try
            {
                SearchEngine searchEngine = SearchEngine.CreateLocal();
                searchEngine.SetMaximumNumberOfTasks(3);

                string identifier1, identifier2, identifier3, identifier4;
                Start4Searches(location, searchEngine, out identifier1, out identifier2, out identifier3, out identifier4);

                Task.TaskState state1 = searchEngine.IsSearchFinished(identifier1);
                Task.TaskState state2 = searchEngine.IsSearchFinished(identifier2);
                Task.TaskState state3 = searchEngine.IsSearchFinished(identifier3);
                Task.TaskState state4 = searchEngine.IsSearchFinished(identifier4);

                while (state1 == Task.TaskState.Running ||
                    state1 == Task.TaskState.Submitted ||
                    state2 == Task.TaskState.Running ||
                    state2 == Task.TaskState.Submitted ||
                    state3 == Task.TaskState.Running ||
                    state3 == Task.TaskState.Submitted ||
                    state4 == Task.TaskState.Running ||
                    state4 == Task.TaskState.Submitted)
                {
                    Process[] processes = Process.GetProcesses();
                    int numProcesses = 0;
                    foreach (Process process in processes)
                    {
                        if (IsSearchPrimitive(process))
                        {
                            numProcesses++;
                        }
                    }

                    //when one of the search is in process but the other is not,
                    //the one that is still being processed should be deleted
                    if (numProcesses == 3 && state4 == Task.TaskState.Running)
                    {
                        // The deletion happens mid-run; the 10 ms pause gives it time to take
                        // effect before the state is read.
                        searchEngine.DeleteSearch(identifier4);

                        Thread.Sleep(10);
                        Assert.AreEqual(Task.TaskState.None, searchEngine.IsSearchFinished(identifier4));

                        // don't test identifier 4 again
                        state4 = Task.TaskState.None;
                    }

                    Assert.Less(numProcesses, 4);

                    Thread.Sleep(10);
                    state1 = searchEngine.IsSearchFinished(identifier1);
                    state2 = searchEngine.IsSearchFinished(identifier2);
                    state3 = searchEngine.IsSearchFinished(identifier3);

                    // Only a search that has not been deleted is polled again.
                    if (state4 != Task.TaskState.None)
                    {
                        state4 = searchEngine.IsSearchFinished(identifier4);
                    }
                }
                // The other three searches are deleted one at a time after the loop, and each must
                // report None 10 ms later.
                searchEngine.DeleteSearch(identifier1);
                Thread.Sleep(10);
                Assert.AreEqual(Task.TaskState.None, searchEngine.IsSearchFinished(identifier1));

                searchEngine.DeleteSearch(identifier2);
                Thread.Sleep(10);
                Assert.AreEqual(Task.TaskState.None, searchEngine.IsSearchFinished(identifier2));

                searchEngine.DeleteSearch(identifier3);
                Thread.Sleep(10);
                Assert.AreEqual(Task.TaskState.None, searchEngine.IsSearchFinished(identifier3));
            }
            finally
            {
                TaskRunner.TurnOffResourceCalculation = false;
                Assert.IsFalse(TaskRunner.TurnOffResourceCalculation);
                Util.RestoreProteinPilotConfig(location);
            }

        }

        /// <summary>
        /// Deletes all four searches while three primitives are running, then checks that no
        /// primitive process survives after up to ten one-second waits.
        /// </summary>
        [Test]
        public void TerminateMultipleSearches()
        {
            string location = Util.GetExecutingAssemblyLocation();
            try
            {
                SearchEngine searchEngine = SearchEngine.CreateLocal();
                searchEngine.SetMaximumNumberOfTasks(3);

                string identifier1, identifier2, identifier3, identifier4;
                Start4Searches(location, searchEngine, out identifier1, out identifier2, out identifier3, out identifier4);

                Task.TaskState state1 = searchEngine.IsSearchFinished(identifier1);
                Task.TaskState state2 = searchEngine.IsSearchFinished(identifier2);
                Task.TaskState state3 = searchEngine.IsSearchFinished(identifier3);
                Task.TaskState state4 = searchEngine.IsSearchFinished(identifier4);

                while (state1 == Task.TaskState.Running ||
                    state1 == Task.TaskState.Submitted ||
                    state2 == Task.TaskState.Running ||
                    state2 == Task.TaskState.Submitted ||
                    state3 == Task.TaskState.Running ||
                    state3 == Task.TaskState.Submitted ||
                    state4 == Task.TaskState.Running ||
                    state4 == Task.TaskState.Submitted)
                {
                    Process[] processes = Process.GetProcesses();
                    int numProcesses = 0;
                    foreach (Process process in processes)
                    {
                        if (IsSearchPrimitive(process))
                        {
                            numProcesses++;
                        }
                    }

                    // Three primitives at once means the cap is full, so the loop leaves early and
                    // the deletions below hit searches that are still running; if every search
                    // finishes first, the loop ends normally and the deletions hit finished
                    // searches.
                    if (numProcesses == 3)
                    {
                        break;
                    }

                    Thread.Sleep(10);
                    state1 = searchEngine.IsSearchFinished(identifier1);
                    state2 = searchEngine.IsSearchFinished(identifier2);
                    state3 = searchEngine.IsSearchFinished(identifier3);
                    state4 = searchEngine.IsSearchFinished(identifier4);
                }

                searchEngine.DeleteSearch(identifier1);
                Thread.Sleep(10);
                Assert.AreEqual(Task.TaskState.None, searchEngine.IsSearchFinished(identifier1));

                searchEngine.DeleteSearch(identifier2);
                Thread.Sleep(10);
                Assert.AreEqual(Task.TaskState.None, searchEngine.IsSearchFinished(identifier2));

                searchEngine.DeleteSearch(identifier3);
                Thread.Sleep(10);
                Assert.AreEqual(Task.TaskState.None, searchEngine.IsSearchFinished(identifier3));

                // The fourth search, which may still be Submitted when deleted, must also report
                // None.
                searchEngine.DeleteSearch(identifier4);
                Thread.Sleep(10);
                Assert.AreEqual(Task.TaskState.None, searchEngine.IsSearchFinished(identifier4));

                // wait for the child processes to die
                for (int test = 0; test < 10; test++)
                {
                    // Up to ten scans one second apart, stopping at the first scan that finds no
                    // primitive; the check after the finally block then fails if one still
                    // remains.
                    bool foundChild = false;
                    Process[] processes = Process.GetProcesses();
                    foreach (Process process in processes)
                    {
                        if (IsSearchPrimitive(process))
                        {
                            foundChild = true;
                            break;
                        }
                    }
                    if (!foundChild)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }
            finally
            {
                TaskRunner.TurnOffResourceCalculation = false;
                Assert.IsFalse(TaskRunner.TurnOffResourceCalculation);
                Util.RestoreProteinPilotConfig(location);
            }

            //fail if search primitives are still running after termination
            foreach (Process process in Process.GetProcesses())
            {
                if (IsSearchPrimitive(process))
                {
                    Assert.Fail("Search primitive running at start of test: " + process.ProcessName);
                }
            }
        }

        /// <summary>
        /// A running taglet, fraglet or progroup. Under Mono a managed program's ProcessName is mono's, and it is
        /// read when asked for: the program is named by the command line, and a process that has exited is none.
        /// </summary>
        private static bool IsSearchPrimitive(Process process)
        {
            // Each argument in /proc/<pid>/cmdline ends with a NUL byte, so name + ".exe\0"
            // matches any argument ending in that executable name; ProcessName matches native
            // processes whose name ends in one of the three words.
            try
            {
                string commandLine = File.ReadAllText("/proc/" + process.Id + "/cmdline");
                return Array.Exists(new[] { "taglet", "fraglet", "progroup" },
                    name => process.ProcessName.EndsWith(name) || commandLine.Contains(name + ".exe\0"));
            }
            catch (Exception)
            {
                // An exception from reading /proc or from ProcessName counts as "not a primitive",
                // so a scan of all processes never throws.
                return false;
            }
        }

        /// <summary>
        /// Creates four searches on the engine; for each one it copies the small test peak list
        /// into the working directory, adds that list with the settings built for the first search,
        /// and adds a finish task.
        /// </summary>
        private static void Start4Searches(string location, SearchEngine engine, out string s1, out string s2, out string s3, out string s4)
        {

            // Resource calculation stays off until the caller's finally block turns it back on;
            // the assertion confirms that the setter took effect.
            TaskRunner.TurnOffResourceCalculation = true;
            Assert.IsTrue(TaskRunner.TurnOffResourceCalculation);
            string tdir = SearchEngine.workingDirectory();
            // The substituted configuration is restored by each caller through the same location.
            Util.SubstituteProteinPilotConfig(location);

            UISettings uis;
            {
                //Identify search1
                s1 = engine.CreateSearch();
                // This settings object is reused unchanged by searches 2 to 4, so all four use the
                // same digestion and the same search resource.
                uis = new UISettings();
                uis.SampleType = "Identification";
                uis.CysAlkylation = "Iodoacetamide";
                uis.Instrument = "QSTAR ESI";
                uis.Digestion = "Trypsin";
                uis.SearchResources = "24Mix Annotation FASTA V4";
                SearchEngine.PeakListInfo info;
                info = new SearchEngine.PeakListInfo();
                string fn = tdir + "unit_test_peaklist1.xml";
                // File.Copy overwrites, so files left by an earlier run do not stop the test.
                File.Copy(ParagonDataFile.Path + "test_peak_list_small.xml", fn, true);
                info.peakListFileName = fn;
                engine.AddPeakList(s1, uis, info);
                // AddFinishTask follows AddPeakList for every search here; testWorkflowEngine does
                // not call it.
                engine.AddFinishTask(s1, uis);
            }

            {
                //Identify search2
                s2 = engine.CreateSearch();
                SearchEngine.PeakListInfo info;

                info = new SearchEngine.PeakListInfo();
                string fn = tdir + "unit_test_peaklist2.xml";
                File.Copy(ParagonDataFile.Path + "test_peak_list_small.xml", fn, true);
                info.peakListFileName = fn;
                engine.AddPeakList(s2, uis, info);
                engine.AddFinishTask(s2, uis);
            }

            {
                //Identify search3
                s3 = engine.CreateSearch();
                SearchEngine.PeakListInfo info;
                info = new SearchEngine.PeakListInfo();
                // Searches 2, 3 and 4 copy to the same file name, and each copy replaces the
                // previous one after that earlier search has been given the path.
                string fn = tdir + "unit_test_peaklist2.xml";
                File.Copy(ParagonDataFile.Path + "test_peak_list_small.xml", fn, true);
                info.peakListFileName = fn;
                engine.AddPeakList(s3, uis, info);
                engine.AddFinishTask(s3, uis);
            }

            Thread.Sleep(100);
            {
                //Identify search4
                s4 = engine.CreateSearch();
                SearchEngine.PeakListInfo info;
                info = new SearchEngine.PeakListInfo();
                string fn = tdir + "unit_test_peaklist2.xml";
                File.Copy(ParagonDataFile.Path + "test_peak_list_small.xml", fn, true);
                info.peakListFileName = fn;
                engine.AddPeakList(s4, uis, info);
                engine.AddFinishTask(s4, uis);
            }
        }
    }
}
