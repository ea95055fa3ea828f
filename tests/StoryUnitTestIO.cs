using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.IO;
using System.Reflection;
using ABI.ProteinPilot.WorkflowEngine;
using NUnit.Framework;

namespace ABSciex.Utils.StoryUnitTestIO
{
	/// <summary>
	/// The directories of the test run.
	/// </summary>
	public static class ParagonSupportFile
	{
		/// <summary>
		/// The test data (tests/Data in the output).
		/// </summary>
		public static string Path
		{
			get { return ParagonFileUtil.GetExecutingAssemblyLocation() + "Data" + System.IO.Path.DirectorySeparatorChar; }
		}

		public static string WorkingDirectory
		{
			get
			{
				// Created on every access so callers can write into it at once; all tests share
				// this one directory.
				string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WorkflowEngineTests") + System.IO.Path.DirectorySeparatorChar;
				Directory.CreateDirectory(dir);
				return dir;
			}
		}

		/// <summary>
		/// The workflow directory that ships with the library.
		/// </summary>
		public static string WorkflowDirectory
		{
			get { return ParagonFileUtil.GetExecutingAssemblyLocation() + "Workflow" + System.IO.Path.DirectorySeparatorChar; }
		}

		public static string DataDictionaryFile
		{
			get { return WorkflowDirectory + "DataDictionary.xml"; }
		}
	}

	public static class ParagonDataFile
	{
		public static string Path
		{
			get { return ParagonSupportFile.Path; }
		}
	}

	public static class ParagonFileUtil
	{
		static NameValueCollection _substituted;

		public static string GetExecutingAssemblyLocation()
		{
			return Path.GetDirectoryName(typeof(ParagonFileUtil).Assembly.Location) + Path.DirectorySeparatorChar;
		}

		/// <summary>
		/// Points the settings at the test run's directories, with the FASTASupport databases.
		/// </summary>
		public static void SetSearchDirectories()
		{
			ConfigurationManager.AppSettings["WorkingDirectory"] = ParagonSupportFile.WorkingDirectory;
			ConfigurationManager.AppSettings["WorkflowDirectory"] = ParagonSupportFile.WorkflowDirectory;
			ConfigurationManager.AppSettings["SearchResourceDirectory"] = ParagonSupportFile.Path + "FASTASupport" + Path.DirectorySeparatorChar;
		}

		/// <summary>
		/// Keeps the settings of the test run, for RestoreProteinPilotConfig.
		/// </summary>
		public static void SubstituteProteinPilotConfig(string location)
		{
			_substituted = new NameValueCollection(ConfigurationManager.AppSettings);
		}

		public static void RestoreProteinPilotConfig(string location)
		{
			if (_substituted != null)
			{
				// Cleared first because Add(NameValueCollection) appends values to keys already
				// present instead of replacing them.
				ConfigurationManager.AppSettings.Clear();
				ConfigurationManager.AppSettings.Add(_substituted);
				_substituted = null;
			}
		}

		/// <summary>
		/// Mono hands out a read-only copy of appSettings on every call: this keeps one writable copy for the
		/// test run and hands every other section to the original configuration system.
		/// </summary>
		internal class WritableAppSettings : IInternalConfigSystem
		{
			readonly IInternalConfigSystem _original;
			/// <summary>
			/// Read while the original configuration system is still current, so it copies the real
			/// appSettings.
			/// </summary>
			readonly NameValueCollection _appSettings = new NameValueCollection(ConfigurationManager.AppSettings);

			public WritableAppSettings(IInternalConfigSystem original)
			{
				_original = original;
			}

			public object GetSection(string configKey)
			{
				// Only appSettings is redirected; every other section comes from the original
				// system.
				return configKey == "appSettings" ? _appSettings : _original.GetSection(configKey);
			}

			public void RefreshConfig(string sectionName)
			{
				_original.RefreshConfig(sectionName);
			}

			public bool SupportsUserConfig
			{
				get { return _original.SupportsUserConfig; }
			}
		}
	}
}

/// <summary>
/// Makes the settings writable before the first test, and ends the local engine's threads after the last.
/// </summary>
[SetUpFixture]
public class TestRun
{
	[OneTimeSetUp]
	public void MakeSettingsWritable()
	{
		// These non-public members are looked up by name. Where the runtime lacks them, the lookup
		// returns null and this setup fails before any test runs.
		MethodInfo change = typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.Static | BindingFlags.NonPublic);
		FieldInfo current = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
		change.Invoke(null, new object[] { new ABSciex.Utils.StoryUnitTestIO.ParagonFileUtil.WritableAppSettings((IInternalConfigSystem)current.GetValue(null)) });
		// Set after the swap so it lands in the writable copy.
		ConfigurationManager.AppSettings["LifeCycleInterval"] = "100";
	}

	[OneTimeTearDown]
	public void ShutdownEngine()
	{
		// Ends the local engine's threads so the test run can exit.
		SearchEngine.ShutdownLocalInstance();
	}
}
