using System;
using System.Configuration;
using System.IO;
using NUnit.Framework;
using ABSciex.Utils.StoryUnitTestIO;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// Test fixture for SearchResource
	/// </summary>
	[TestFixture]
	class SearchResourceTest
	{
		private string _searchResourceDirectory;

		/// <summary>
		/// Initialize the directory setting before each test
		/// </summary>
		[SetUp]
		public void SetUp()
		{
			// Insert the application key for the search resource directory 
			// and set the local variable to its value.
            ConfigurationManager.AppSettings["SearchResourceDirectory"] = Path.Combine(ParagonSupportFile.Path, "Identify_Proteins" + Path.DirectorySeparatorChar);
			// Reset before every test because ResourceFileLocationTest changes this setting
			// partway through. The field keeps the original directory for later comparisons.
			_searchResourceDirectory = ConfigurationManager.AppSettings["SearchResourceDirectory"];
		}

		/// <summary>
		/// Tests the SearchResourceConstructor
		/// </summary>
		[Test]
		public void ConstructorTest()
		{
			var originalID = "Small BSA.Fas";
			var searchResource = new SearchResource(originalID);
			Assert.IsInstanceOf(typeof(SearchResource), searchResource, originalID + " checking type: ");
			var id = searchResource.ID;
			Assert.AreEqual(originalID, id, originalID + " checking id: ");
			var originalFileName = searchResource.OriginalFileName;
			Assert.AreEqual(Path.Combine(_searchResourceDirectory, originalID),
				originalFileName, originalID + " checking originalFileName: ");

			// Construction does not require the file to exist; OriginalFileName is still directory
			// plus ID.
			originalID = "Nonexistent.fasta";
			searchResource = new SearchResource(originalID);
			Assert.IsInstanceOf(typeof(SearchResource), searchResource, originalID + " checking type: ");
			id = searchResource.ID;
			Assert.AreEqual(originalID, id, originalID + " checking id: ");
			originalFileName = searchResource.OriginalFileName;
			Assert.AreEqual(Path.Combine(_searchResourceDirectory, originalID),
				originalFileName, originalID + " checking originalFileName: ");
		}

		/// <summary>
		/// Tests the setting of ID, which sets a value for OriginalFileName.
		/// </summary>
		[Test]
		public void IDTest()
		{
			var originalID = "uniprot_sprot_20080829_contam.fasta";
			var searchResource = new SearchResource(originalID);
			var id = searchResource.ID;
			Assert.AreEqual(originalID, id, originalID + " checking id: ");
			var originalFileName = searchResource.OriginalFileName;
			Assert.AreEqual(Path.Combine(_searchResourceDirectory, originalID),
				originalFileName, originalID + " get, originalFileName: ");
			originalID = "Small BSA.Fas";
			searchResource.ID = originalID;
			id = searchResource.ID;
			Assert.AreEqual(originalID, id, originalID + " checking id: ");
			originalFileName = searchResource.OriginalFileName;
			Assert.AreEqual(Path.Combine(_searchResourceDirectory, originalID),
				originalFileName, originalID + " set, originalFileName: ");

			// An ID with the ".peff" extension is kept unchanged.
			originalID = "Nonexistent.peff";
			searchResource.ID = originalID;
			id = searchResource.ID;
			Assert.AreEqual(originalID, id, originalID + " checking id: ");
			originalFileName = searchResource.OriginalFileName;
			Assert.AreEqual(Path.Combine(_searchResourceDirectory, originalID),
				originalFileName, originalID + " set, originalFileName: ");

			// An ID with no extension gets ".fasta" appended, and the file name follows.
			originalID = "Nonexistent";
			searchResource.ID = originalID;
			id = searchResource.ID;
			Assert.AreEqual(originalID + ".fasta", id, originalID + " checking id: ");
			originalFileName = searchResource.OriginalFileName;
			Assert.AreEqual(Path.Combine(_searchResourceDirectory, originalID + ".fasta"),
				originalFileName, originalID + " set, originalFileName: ");
		}

		/// <summary>
		/// Tests the ResourceFileLocationTest.
		/// </summary>
		[Test]
		public void ResourceFileLocationTest()
		{
            string resourceFileName;
			// Peff db which exists in the default search resource directory
			var resource = "SmallPeffDB";
			var fileLocation = SearchResource.ResourceFileLocation(resource, out resourceFileName);
			Assert.AreEqual(Path.Combine(_searchResourceDirectory, resource + ".peff"),
				fileLocation, resource + " check location: ");
			Assert.AreEqual(resource + ".peff", resourceFileName, resource + " checking name: ");

			// FASTA db which exists in the default search resource directory
			resource = "uniprot_sprot_20080829_contam.fasta";
			fileLocation = SearchResource.ResourceFileLocation(resource, out resourceFileName);
			Assert.AreEqual(Path.Combine(_searchResourceDirectory, resource),
				fileLocation, resource + " check location: ");
			Assert.AreEqual(resource, resourceFileName, resource + " checking name: ");

			// DB which doesn't exist in the default search resource directory
			resource = "nonexistent.fasta";
			// A file missing from an existing directory gives empty strings, not an exception.
			fileLocation = SearchResource.ResourceFileLocation(resource, out resourceFileName);
			Assert.IsEmpty(fileLocation, resource + " checking location: ");
			Assert.IsEmpty(resourceFileName, resource + " checking name: ");

			// Directory that exists but has no database files, looking for a FASTA db.
            ConfigurationManager.AppSettings["SearchResourceDirectory"] = ParagonSupportFile.Path;
			resource = "uniprot_sprot_20080829_contam.fasta";
			Assert.Catch<ArgumentException>(() => SearchResource.ResourceFileLocation(resource, out resourceFileName),
				"No resources in directory. ");

            // Directory that doesn't exist looking for a FASTA db.
            ConfigurationManager.AppSettings["SearchResourceDirectory"] = Path.Combine(ParagonSupportFile.Path, "NonExistentDir" + Path.DirectorySeparatorChar);
			resource = "uniprot_sprot_20080829_contam.fasta";
			Assert.Catch<DirectoryNotFoundException>(() => SearchResource.ResourceFileLocation(resource, out resourceFileName),
				"Nonexistent directory. ");

			// Absolute path to a nonexistent file.
			resource = Path.Combine(_searchResourceDirectory, "SmallPeffDB");
			fileLocation = SearchResource.ResourceFileLocation(resource, out resourceFileName);
			Assert.IsEmpty(fileLocation, resource + " checking location: ");
			Assert.IsEmpty(resourceFileName, resource + " checking name: ");

			// Absolute path to the real file that exists in the default search resource directory.
			resource = Path.Combine(_searchResourceDirectory, "uniprot_sprot_20080829_contam.fasta");
			fileLocation = SearchResource.ResourceFileLocation(resource, out resourceFileName);
			// Path.Combine returns its second argument when that argument is absolute, so this
			// expects the given path unchanged.
			Assert.AreEqual(Path.Combine(_searchResourceDirectory, resource),
				fileLocation, resource + " check location: ");
			Assert.AreEqual(resource, resourceFileName, resource + " checking name: ");
		}

		/// <summary>
		/// Tests the ToString method
		/// </summary>
		[Test]
		public void ToStringTest()
		{
			string originalID = "Small BSA.Fas";
			SearchResource searchResource = new SearchResource(originalID);
			Assert.IsInstanceOf(typeof(SearchResource), searchResource, originalID + " checking type: ");
			string id = searchResource.ToString();
			Assert.AreEqual(originalID, id, originalID + " checking id: ");
		}
	}
}
