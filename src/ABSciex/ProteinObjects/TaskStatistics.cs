/*
 * Collects one TaskTimes entry per AddTask call, in call order, each holding a task's name, start
 * and stop times and CPU time; the example program prints each entry.
 */
using System;
using System.Collections.Generic;

namespace ABSciex.ProteinObjects
{
	/// <summary>
	/// The times of the tasks of a search.
	/// </summary>
	[Serializable]
	public class TaskStatistics
	{
		[Serializable]
		public class TaskTimes
		{
			public string Name;
			public DateTime StartTime;
			public DateTime StopTime;
			public TimeSpan CPUTime;
		}

		public List<TaskTimes> Tasks = new List<TaskTimes>();

		public void AddTask(string name, DateTime startTime, DateTime stopTime, TimeSpan cpuTime)
		{
			Tasks.Add(new TaskTimes { Name = name, StartTime = startTime, StopTime = stopTime, CPUTime = cpuTime });
		}
	}
}
