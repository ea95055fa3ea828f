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
		static string Setting(string key, string value)
		{
			return "<add key=\"" + key + "\" value=\"" + value + "\" />";
		}

		[Test]
		public void SearchRunsThroughARemoteEngine()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			string settings = ParagonSupportFile.WorkingDirectory + "remote_test.config";
			File.WriteAllText(settings, "<configuration><appSettings>" + Setting("WorkflowDirectory", ParagonSupportFile.WorkflowDirectory)
				+ Setting("WorkingDirectory", ParagonSupportFile.WorkingDirectory) + Setting("LifeCycleInterval", "100")
				+ Setting("SearchResourceDirectory", ParagonSupportFile.Path + "FASTASupport" + Path.DirectorySeparatorChar) + "</appSettings></configuration>");
			Process server = Process.Start(new ProcessStartInfo(ParagonFileUtil.GetExecutingAssemblyLocation() + "server.exe", port + " \"" + settings + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
			try
			{
				StringAssert.StartsWith("Serving", server.StandardOutput.ReadLine());
				ChannelServices.RegisterChannel(Server.BinaryChannel(0), false);
				SearchEngine engine = SearchEngine.CreateRemote("127.0.0.1:" + port);
				Assert.Throws<InvalidOperationException>(() => VersionNumbers.Validate(new Version(0, 1)), "an engine of another version");

				UISettings method = new UISettings { SearchResources = "24Mix Annotation FASTA V4" };
				string id = engine.CreateSearch();
				string peakList = ParagonSupportFile.WorkingDirectory + "remote_test_peaklist.xml";
				File.Copy(ParagonDataFile.Path + "test_peak_list_small.xml", peakList, true);
				Assert.IsTrue(engine.AddPeakList(id, method, new SearchEngine.PeakListInfo { peakListFileName = peakList }));
				engine.AddFinishTask(id, method);
				Task.TaskState state;
				while ((state = engine.IsSearchFinished(id)) == Task.TaskState.Idle || state == Task.TaskState.Submitted || state == Task.TaskState.Running)
				{
					Thread.Sleep(50);
				}
				Assert.AreEqual(Task.TaskState.Finished, state);
				StringAssert.Contains("<Protein accession=\"MIX24_", engine.LoadFullProGroupResultXML(id));
				Assert.AreEqual(4, engine.GetSearchTaskStats(id).Tasks.Count);
				engine.DeleteSearch(id);
				Assert.AreEqual(Task.TaskState.None, engine.IsSearchFinished(id));
			}
			finally
			{
				server.Kill();
				File.Delete(settings);
			}
		}
	}
}
