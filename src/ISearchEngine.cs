using ABSciex.ProteinObjects;
using ABSciex.Utils;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// Interface for all Search Engine operations. 
	/// <p/>
	/// This interface should be used when creating search engine objects, for example,
	/// in derived classes like SearchEngine, so that the functionality is clearly defined, 
	/// reusable, and can be sub-classed if desired, in addition to the normal search engine code.
	/// </summary>
	public interface ISearchEngine
	{

		/// <summary>
		/// Creates, executes, and cleans up a realtime search.  That is, it is much lighter weight 
		/// than the normal search engine when called.
		/// </summary>
		/// <returns>XML output from the search.</returns>
		string CreateSearch();

		/// <summary>
		/// List of resources currently in use by search engine.
		/// Resources are a sorted union of the second search databse and FTWDB files.
		/// (order: SND FTDB1 FTDB2).
		/// </summary>
		/// <returns>resource type.</returns>
		SearchResource[] GetSearchResources();

		/// <summary>
		/// Method to return a list of inputs for a given name.
		/// <pre>
		/// itemTypeName should be:
		///   Params    for search parameters
		///   InputType for search settings (e.g., input file)
		///   Error     for error items
		/// </pre>
		/// </summary>
		/// <param name="itemTypeName">The requested type name</param>
		/// <returns>List of requested items.</returns>
		UserInputList GetUserInputList(string itemTypeName);
	}
}
