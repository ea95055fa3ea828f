using System.IO;
using System.Linq;
using System.Reflection;

namespace ABSciex.ProteinObjects.Resources
{
	/// <summary>
	/// Compares the data files on disk with the copies built into the library.
	/// </summary>
	public static class ResourceReplicator
	{
		/// <summary>
		/// Whether the file differs from the embedded resource of that name; false when there is no such file.
		/// </summary>
		public static bool ResourceFileEdited(string file, string resourceName)
		{
			if (string.IsNullOrEmpty(file) || !File.Exists(file))
			{
				return false;
			}
			using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
			{
				if (resource == null)
				{
					return true;
				}
				MemoryStream original = new MemoryStream();
				resource.CopyTo(original);
				return !original.ToArray().SequenceEqual(File.ReadAllBytes(file));
			}
		}
	}
}
