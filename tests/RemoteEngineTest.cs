/*
 * Runs searches through server.exe, started as a child process on a free loopback port and reached
 * over .NET Remoting. StartServer writes a settings file holding the test run's directories plus
 * any extra settings, then starts the server with the port and that file and waits for its first
 * line. Each test kills the server and deletes the file in finally. The grid tests play nodes too,
 * either by sending reports to the server's WorkflowRunner themselves or by running a TaskRunner
 * in a separate AppDomain with its own settings. The last test calls a WorkflowRunner in this
 * process directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Threading;
using ABSciex.ProteinObjects;
using ABSciex.Utils;
using ABSciex.Utils.StoryUnitTestIO;
using NUnit.Framework;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// A search through an engine that the stand-in server publishes on a loopback port.
	/// </summary>
	[TestFixture]
	public class RemoteEngineTest
	{
		static readonly string SettingsFile = ParagonSupportFile.WorkingDirectory + "remote_test.config";

		[OneTimeSetUp]
		public void RegisterChannel()
		{
			// Registered once for the fixture, so every test's remote calls go through one client
			// channel.
			ChannelServices.RegisterChannel(Server.BinaryChannel(0), false);
		}

		static string Setting(string key, string value)
		{
			// Values go in unescaped, so they must not contain quotes, ampersands or angle
			// brackets.
			return "<add key=\"" + key + "\" value=\"" + value + "\" />";
		}

		static int FreePort()
		{
			// Port 0 lets the system choose a free port; the listener stops so that the server can
			// bind that port.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			return port;
		}

		/// <summary>
		/// Starts the stand-in server on the loopback port with the test run's directories and the given settings.
		/// </summary>
		static Process StartServer(string settings, int port)
		{
			File.WriteAllText(SettingsFile, "<configuration><appSettings>" + Setting("WorkflowDirectory", ParagonSupportFile.WorkflowDirectory)
				+ Setting("WorkingDirectory", ParagonSupportFile.WorkingDirectory) + Setting("LifeCycleInterval", "100")
				+ Setting("SearchResourceDirectory", ParagonSupportFile.Path + "FASTASupport" + Path.DirectorySeparatorChar) + settings + "</appSettings></configuration>");
			Process server = Process.Start(new ProcessStartInfo(ParagonFileUtil.GetExecutingAssemblyLocation() + "server.exe", port + " \"" + SettingsFile + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
			// ReadLine blocks until the server prints its first line, so no engine connects before
			// "Serving" is printed.
			StringAssert.StartsWith("Serving", server.StandardOutput.ReadLine());
			return server;
		}

		static void StartNode()
		{
			ChannelServices.RegisterChannel(Server.BinaryChannel(0), false);
			TaskRunner.Init();
		}

		static string StartSearch(SearchEngine engine, UISettings method)
		{
			string id = engine.CreateSearch();
			string peakList = ParagonSupportFile.WorkingDirectory + "remote_test_peaklist.xml";
			File.Copy(ParagonDataFile.Path + "test_peak_list_small.xml", peakList, true);
			Assert.IsTrue(engine.AddPeakList(id, method, new SearchEngine.PeakListInfo { peakListFileName = peakList }));
			engine.AddFinishTask(id, method);
			return id;
		}

		[Test]
		public void SearchRunsThroughARemoteEngine()
		{
			int port = FreePort();
			Process server = StartServer("", port);
			try
			{
				SearchEngine engine = SearchEngine.CreateRemote("127.0.0.1:" + port);
				// A client of version 0.1 is refused with InvalidOperationException.
				Assert.Throws<InvalidOperationException>(() => VersionNumbers.Validate(new Version(0, 1)), "an engine of another version");

				UISettings method = new UISettings { SearchResources = "24Mix Annotation FASTA V4" };
				string id = StartSearch(engine, method);
				Task.TaskState state;
				while ((state = engine.IsSearchFinished(id)) == Task.TaskState.Idle || state == Task.TaskState.Submitted || state == Task.TaskState.Running)
				{
					Thread.Sleep(50);
				}
				Assert.AreEqual(Task.TaskState.Finished, state);
				StringAssert.Contains("<Protein accession=\"MIX24_", engine.LoadFullProGroupResultXML(id));
				// Four tasks, as in a local search.
				Assert.AreEqual(4, engine.GetSearchTaskStats(id).Tasks.Count);
				engine.DeleteSearch(id);
				Assert.AreEqual(Task.TaskState.None, engine.IsSearchFinished(id));
			}
			finally
			{
				server.Kill();
				File.Delete(SettingsFile);
			}
		}

		[Test]
		public void AGridNodeKeepsItsTaskWhileItReports()
		{
			int port = FreePort();
			Process server = StartServer(Setting("Grid", "true") + Setting("TaskRunnerLifeTimeInterval", "5000"), port);
			try
			{
				SearchEngine engine = SearchEngine.CreateRemote("127.0.0.1:" + port);
				string id = StartSearch(engine, new UISettings { SearchResources = "24Mix Annotation FASTA V4" });
				WorkflowRunner runner = (WorkflowRunner)Activator.GetObject(typeof(WorkflowRunner), "http://127.0.0.1:" + port + "/WorkflowRunner.SOAP");
				TaskRunner.TaskRunnerInfo first = new TaskRunner.TaskRunnerInfo(1) { MachineName = "nodeA" };
				TaskRunner.TaskRunnerInfo second = new TaskRunner.TaskRunnerInfo(1) { MachineName = "nodeB" };
				// Each node has one empty slot; the first node's report gets a task handed to it.
				first.States[0].Reset();
				second.States[0].Reset();
				Task handed = runner.Report(first)[0];
				// The first node then reports that task as running under its ID.
				first.States[0].ID = handed.TaskID;
				first.States[0].State = Task.TaskState.Running;
				// Twice in turn, the second node gets nothing while the first keeps reporting its
				// task as running.
				for (int i = 0; i < 2; ++i)
				{
					Assert.IsNull(runner.Report(second)[0], "the first node's task, handed again");
					runner.Report(first);
				}
				engine.DeleteSearch(id);
			}
			finally
			{
				server.Kill();
				File.Delete(SettingsFile);
			}
		}

		[Test]
		public void AGridNodeStartedBeforeItsServerRunsItsTasks()
		{
			int port = FreePort();
			// The node's settings point at the server's address before the server is started.
			File.WriteAllText(SettingsFile + ".node", "<configuration><appSettings>" + Setting("Grid", "true") + Setting("LifeCycleInterval", "100")
				+ Setting("WorkflowRunnerAddress", "http://127.0.0.1:" + port + "/WorkflowRunner.SOAP") + Setting("WorkingDirectory", ParagonSupportFile.WorkingDirectory) + "</appSettings></configuration>");
			AppDomain node = AppDomain.CreateDomain("grid node", null, new AppDomainSetup { ApplicationBase = ParagonFileUtil.GetExecutingAssemblyLocation(), ConfigurationFile = SettingsFile + ".node" });
			// StartNode runs inside the node's domain, registering a channel and starting a
			// TaskRunner there with that domain's settings.
			node.DoCallBack(StartNode);
			// Half a second gives the node time to start before its server exists.
			Thread.Sleep(500);
			Process server = StartServer(Setting("Grid", "true"), port);
			try
			{
				SearchEngine engine = SearchEngine.CreateRemote("127.0.0.1:" + port);
				string id = StartSearch(engine, new UISettings { SearchResources = "24Mix Annotation FASTA V4" });
				// Up to 400 polls at 50 ms, about 20 seconds.
				for (int i = 0; i < 400 && engine.IsSearchFinished(id) != Task.TaskState.Finished; ++i)
				{
					Thread.Sleep(50);
				}
				Assert.AreEqual(Task.TaskState.Finished, engine.IsSearchFinished(id), "the node reports no more");
				engine.DeleteSearch(id);
			}
			finally
			{
				server.Kill();
				// TaskRunner.Terminate runs inside the node's domain before that domain is
				// unloaded.
				node.DoCallBack(TaskRunner.Terminate);
				AppDomain.Unload(node);
				File.Delete(SettingsFile);
				File.Delete(SettingsFile + ".node");
			}
		}

		[Test]
		public void FilesPassOnlyWithinTheWorkingDirectory()
		{
			ParagonFileUtil.SetSearchDirectories();
			WorkflowRunner runner = new WorkflowRunner();
			string outside = Path.GetTempPath() + "outside_working_directory.txt";
			File.WriteAllText(outside, "outside");
			// A push to a path outside writes the file under its name inside the working
			// directory, and a pull of "../name" reads that same inside file, as the asserts show.
			runner.PushFile(new TaskRunner.TaskRunnerInfo(0), outside, "pushed");
			Assert.AreEqual("outside", File.ReadAllText(outside), "written outside");
			Assert.AreEqual("pushed", runner.PullFile(null, "../outside_working_directory.txt"), "read outside");
			File.Delete(outside);
			File.Delete(ParagonSupportFile.WorkingDirectory + "outside_working_directory.txt");
		}
	}
}
