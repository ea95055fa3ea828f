using System;
using System.Reflection;

namespace ABSciex.Utils
{
	/// <summary>
	/// The versions of the program and of this library.
	/// </summary>
	public static class VersionNumbers
	{
		static Version LibraryVersion
		{
			get { return typeof(VersionNumbers).Assembly.GetName().Version; }
		}

		/// <summary>
		/// Refuses a remote engine of another version than this library's.
		/// </summary>
		public static void Validate(Version version)
		{
			if (version != LibraryVersion)
			{
				throw new InvalidOperationException("The server runs WorkflowEngine " + version + ", this program " + LibraryVersion + ".");
			}
		}

		public static string MainApplicationVersionWithRevision
		{
			get { return (Assembly.GetEntryAssembly() ?? typeof(VersionNumbers).Assembly).GetName().Version.ToString(); }
		}

		public static string ExecutingAssemblyVersionWithRevision
		{
			get { return LibraryVersion.ToString(); }
		}
	}
}
