namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// The tasks that search one peak list.
	/// </summary>
	public interface IWorkflow
	{
		string ID { get; set; }

		/// <summary>
		/// Read-only property: callers cannot swap the array, though its elements can still be set.
		/// </summary>
		Task[] Tasks { get; }

		/// <summary>
		/// The file the finish task reads from this workflow.
		/// </summary>
		string Results { get; }
	}
}
