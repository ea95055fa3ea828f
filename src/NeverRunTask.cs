/*
 * Because IsReady always returns false, no runner picks this task up, and Run throws
 * InvalidOperationException if it is called anyway. Terminate only sets the state. Clone returns a
 * fresh instance with an empty name. Every time property reports DateTime.MinValue or
 * TimeSpan.Zero.
 */
using System;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// The finish task of a new search until AddFinishTask: never ready, never run.
	/// </summary>
	[Serializable]
	public class NeverRunTask : Task
	{
		public NeverRunTask() : base("") { }

		public override bool IsReady()
		{
			return false;
		}

		public override void Run()
		{
			throw new InvalidOperationException("A search without a finish task cannot be run.");
		}

		public override void Terminate()
		{
			State = TaskState.Terminated;
		}

		public override Task Clone()
		{
			return new NeverRunTask();
		}

		public override DateTime StartTime
		{
			get { return DateTime.MinValue; }
		}

		public override DateTime StopTime
		{
			get { return DateTime.MinValue; }
		}

		public override TimeSpan Duration
		{
			get { return TimeSpan.Zero; }
		}

		public override TimeSpan CPUTime
		{
			get { return TimeSpan.Zero; }
		}
	}
}
