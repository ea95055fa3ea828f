using System;
using System.Configuration;
using System.IO;
using System.Threading;
using ABI.ProteinPilot.WorkflowEngine;
using ABSciex.ProteinObjects;

namespace ABI.ProteinPilot.WorkflowEngine.Example
{
	/// <summary>
	/// The host program's part of a local search, from the command line:
	///   Example.exe [-keep] method.xml peaklist.xml...   runs a search and prints its results
	///   Example.exe -databases                           lists the search databases
	///   Example.exe -list "Instrument"                   lists the options of a method setting
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			Directory.CreateDirectory(ConfigurationManager.AppSettings["WorkingDirectory"]);
			SearchEngine engine = SearchEngine.CreateLocal();
			try
			{
				switch (args.Length > 0 ? args[0] : "")
				{
					case "-databases":
						Console.WriteLine(string.Join(Environment.NewLine, (object[])engine.GetSearchResources()));
						return 0;
					case "-list":
						Console.WriteLine(string.Join(Environment.NewLine, engine.GetUserInputList(args[1]).GetAllNames()));
						return 0;
					case "-keep":
						engine.ForceKeepResults = true;
						return Search(engine, args, 1);
					case "":
						Console.Error.WriteLine("Example.exe [-keep] method.xml peaklist.xml... | -databases | -list \"<setting>\"");
						return 2;
					default:
						return Search(engine, args, 0);
				}
			}
			finally
			{
				SearchEngine.ShutdownLocalInstance();
			}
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
