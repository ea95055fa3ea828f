using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Threading;
using ABI.ProteinPilot.WorkflowEngine;
using ABSciex.ProteinObjects;

namespace ABI.ProteinPilot.WorkflowEngine.Example
{
	/// <summary>
	/// The host program's part of a search, from the command line:
	///   Example.exe [-server host:port] [-keep] method.xml peaklist.xml...   runs a search and prints its results
	///   Example.exe [-server host:port] -databases                         lists the search databases
	///   Example.exe [-server host:port] -list "Instrument"                 lists the options of a method setting
	///   Example.exe -install host:port                                     downloads and starts the server's installer
	///   Example.exe -node [settings file]                                  runs tasks of a server with Grid=true (Node.config)
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			Directory.CreateDirectory(ConfigurationManager.AppSettings["WorkingDirectory"]);
			SearchEngine engine = null;
			try
			{
				for (int i = 0; i < args.Length; ++i)
				{
					switch (args[i])
					{
						case "-server":
							ChannelServices.RegisterChannel(Server.BinaryChannel(0), false);
							engine = SearchEngine.CreateRemote(args[++i]);
							break;
						case "-install":
							SearchEngine.Install(args[i + 1]);
							return 0;
						case "-node":
							AppDomain node = AppDomain.CreateDomain("grid node", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = i + 1 < args.Length ? args[i + 1] : "Node.config" });
							node.DoCallBack(StartNode);
							return 0;
						case "-databases":
							Console.WriteLine(string.Join(Environment.NewLine, (object[])(engine ?? SearchEngine.CreateLocal()).GetSearchResources()));
							return 0;
						case "-list":
							UserInputList list = (engine ?? SearchEngine.CreateLocal()).GetUserInputList(args[i + 1]);
							if (list == null)
							{
								Console.Error.WriteLine("No option list named \"" + args[i + 1] + "\" exists.");
								return 1;
							}
							Console.WriteLine(string.Join(Environment.NewLine, list.GetAllNames()));
							return 0;
						case "-keep":
							(engine = engine ?? SearchEngine.CreateLocal()).ForceKeepResults = true;
							break;
						default:
							return Search(engine ?? SearchEngine.CreateLocal(), args, i);
					}
				}
				Console.Error.WriteLine("Example.exe [-server host:port] [-keep] method.xml peaklist.xml... | -databases | -list \"<setting>\" | -install host:port | -node [settings]");
				return 2;
			}
			catch (Exception e) when (e is ArgumentException || e is WebException)
			{
				// a server name that is empty, or where no server answers
				Console.Error.WriteLine(e.Message);
				return 1;
			}
			finally
			{
				SearchEngine.ShutdownLocalInstance();
			}
		}

		/// <summary>
		/// A grid node: the TaskRunner of this domain fetches its tasks from the WorkflowRunner at WorkflowRunnerAddress.
		/// </summary>
		static void StartNode()
		{
			Directory.CreateDirectory(ConfigurationManager.AppSettings["WorkingDirectory"]);
			ChannelServices.RegisterChannel(Server.BinaryChannel(0), false);
			TaskRunner.Init();
		}

		static int Search(SearchEngine engine, string[] args, int first)
		{
			try
			{
				engine.ValidateMethod(args[first]);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
			UISettings method = new UISettings();
			method.SetFromXML(args[first]);

			string id = engine.CreateSearch();
			for (int i = first + 1; i < args.Length; ++i)
			{
				// AddPeakList deletes the file it is given: hand it a copy.
				string copy = Path.GetTempFileName();
				File.Copy(args[i], copy, true);
				SearchEngine.PeakListInfo info = new SearchEngine.PeakListInfo { peakListFileName = copy, originalFileName = Path.GetFileName(args[i]), fileNumber = i - first - 1 };
				if (!engine.AddPeakList(id, method, info))
				{
					Console.Error.WriteLine("The peak list " + args[i] + " could not be added.");
				}
			}
			engine.AddFinishTask(id, method);

			Task.TaskState state;
			while ((state = engine.IsSearchFinished(id)) == Task.TaskState.Idle || state == Task.TaskState.Submitted || state == Task.TaskState.Running)
			{
				Thread.Sleep(500);
			}
			Console.WriteLine("Search " + id + ": " + state);
			if (state == Task.TaskState.Finished)
			{
				Console.WriteLine(engine.LoadFullProGroupResultXML(id));
				Console.WriteLine(engine.LoadFullProGroupReport(id));
				foreach (string report in engine.LoadPSPEP(id))
				{
					Console.WriteLine(report);
				}
				foreach (TaskStatistics.TaskTimes task in engine.GetSearchTaskStats(id).Tasks)
				{
					Console.WriteLine(task.Name + "\t" + task.StartTime + "\t" + task.StopTime + "\tCPU " + task.CPUTime);
				}
			}
			else
			{
				Console.WriteLine(engine.GetErrorLogForSearch(id));
			}
			engine.DeleteSearch(id);
			return state == Task.TaskState.Finished ? 0 : 1;
		}
	}
}
