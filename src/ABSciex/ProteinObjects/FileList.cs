using System;
using System.Collections.Generic;

namespace ABSciex.ProteinObjects
{
	[Serializable]
	public class FileListItem
	{
		public string Path = "";
	}

	/// <summary>
	/// The list of input files handed to a backend program.
	/// </summary>
	[Serializable]
	public class FileList
	{
		public List<FileListItem> Files = new List<FileListItem>();

		public void Add(FileListItem item)
		{
			Files.Add(item);
		}

		public string ToXMLString()
		{
			return XmlFields.ToXMLString("FileList", this);
		}
	}
}
