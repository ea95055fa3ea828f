using System;
using System.Configuration;
using System.IO;
using System.Xml;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// A step of a search that a TaskRunner runs: a backend program with its files, its state
	/// and the tasks it waits for.
	/// </summary>
	[Serializable]
	public abstract class Task : IComparable<Task>
	{
		public enum TaskState
		{
			None,
			Idle,
			Submitted,
			Running,
			Finished,
			Terminated,
			Error,
			Success = Finished,
			Fail = Error
		}

		public string Name = "";
		public string TaskID = "";
		public string Command = "";
		public string Input = "";
		public string Flags = "";
		public string LogFile = "";
		public bool WriteLog;
		public int PreferredNumThreads = 1;
		public int ActualNumThreads = 1;
		public TaskState State = TaskState.Idle;
		public string Error = "";
		public string StandardOutput = "";

		protected internal Task[] _dependencies;
		protected internal string[] _dependentIDs;

		string _parameters = "";
		string _output = "";
		string _workflowID = "";

		/// <summary>
		/// Constructor from a task element of Workflows.xml; depends names the tasks of the workflow it waits for.
		/// </summary>
		protected Task(XmlTextReader xml)
		{
			Name = xml.GetAttribute("name") ?? "";
			Command = xml.GetAttribute("command") ?? "";
			Parameters = xml.GetAttribute("parameters") ?? "";
			Input = xml.GetAttribute("input") ?? "";
			Output = xml.GetAttribute("output") ?? "";
			Flags = xml.GetAttribute("flags") ?? "";
			AddDependencies((xml.GetAttribute("depends") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
		}

		protected Task(string name)
		{
			Name = name;
		}

		/// <summary>
		/// The workflow the task belongs to; the finish and focusing tasks belong to the search (their TaskID).
		/// </summary>
		public string WorkflowID
		{
			get { return _workflowID == "" ? TaskID : _workflowID; }
			set { _workflowID = value; }
		}

		/// <summary>
		/// The parameter file, named for the task's workflow.
		/// </summary>
		public string Parameters
		{
			get { return WithID(_parameters, WorkflowID); }
			set { _parameters = value; }
		}

		/// <summary>
		/// The output file, named for the task's workflow.
		/// </summary>
		public string Output
		{
			get { return WithID(_output, WorkflowID); }
			set { _output = value; }
		}

		/// <summary>
		/// The file name with _id before its extension.
		/// </summary>
		public static string WithID(string fileName, string id)
		{
			if (fileName == "" || id == "")
			{
				return fileName;
			}
			return fileName.Insert(fileName.Length - Path.GetExtension(fileName).Length, "_" + id);
		}

		public bool CompressResults
		{
			get { return ConfigurationManager.AppSettings["CompressResults"] == "true"; }
		}

		public bool Encrypted
		{
			get { return ConfigurationManager.AppSettings["Crypted"] == null || ConfigurationManager.AppSettings["Crypted"] == "true"; }
		}

		/// <summary>
		/// Appends a line to the task's log file in the working directory.
		/// </summary>
		public void Log(string line)
		{
			if (WriteLog && LogFile != "")
			{
				File.AppendAllText(SearchEngine.workingDirectory() + LogFile, line + Environment.NewLine);
			}
		}

		public void AddDependency(Task task)
		{
			_dependencies = Append(_dependencies, task);
			_dependentIDs = Append(_dependentIDs, task.TaskID);
		}

		public void AddDependencies(Task[] tasks)
		{
			foreach (Task task in tasks)
			{
				AddDependency(task);
			}
		}

		public void AddDependencies(string[] ids)
		{
			foreach (string id in ids ?? new string[0])
			{
				_dependentIDs = Append(_dependentIDs, id);
			}
		}

		static T[] Append<T>(T[] array, T item)
		{
			T[] result = new T[(array == null ? 0 : array.Length) + 1];
			array?.CopyTo(result, 0);
			result[result.Length - 1] = item;
			return result;
		}

		/// <summary>
		/// Idle, and every task it waits for has finished.
		/// </summary>
		public virtual bool IsReady()
		{
			return State == TaskState.Idle
				&& (_dependencies == null || Array.TrueForAll(_dependencies, task => task != null && task.State == TaskState.Finished));
		}

		public int CompareTo(Task other)
		{
			return string.CompareOrdinal(TaskID, other.TaskID);
		}

		public abstract void Run();
		public abstract void Terminate();
		public abstract Task Clone();
		public abstract DateTime StartTime { get; }
		public abstract DateTime StopTime { get; }
		public abstract TimeSpan Duration { get; }
		public abstract TimeSpan CPUTime { get; }
	}
}
