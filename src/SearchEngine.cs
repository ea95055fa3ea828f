/*
 * Builds search requests from a saved method's settings and hands them, each paired with an XML
 * workflow, to a WorkflowRunner; it then relays status, report and result requests back to the
 * caller. An instance comes from CreateLocal or from CreateRemote, which returns a remoting proxy.
 * Every runner call goes through GetWorkflowRunner, which keeps one runner per instance and builds
 * a new one when asked to reconnect. Most runner calls sit in a loop of up to 60 attempts with a
 * 10 ms pause; when all attempts fail, a fixed message is stored in CurrentError. CreateSearch
 * returns the id that AddPeakList and AddFinishTask take, and ValidateMethod or ValidateUISettings
 * check or repair a method's settings against the same translation lists.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Services;
using System.Configuration;

using ABSciex.ProteinObjects;
using ABSciex.Utils;

using System.Text;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// Deriving from MarshalByRefObject makes .NET remoting hand callers a proxy to this object
	/// rather than a serialized copy, which CreateRemote relies on.
	/// </summary>
	public class SearchEngine : MarshalByRefObject, ISearchEngine
	{
		/// <summary>
		/// Backing field for UIT; stays null until the first lookup and is then reused by every
		/// translation lookup on this instance.
		/// </summary>
		private ParameterTranslation uit;
		/// <summary>
		/// Lazily creates the default translation table on first access, so construction costs
		/// nothing until a list, quant type, instrument or curve is needed.
		/// </summary>
		private ParameterTranslation UIT { 
			get
      {
        if (uit == null)
        {
          uit = ParameterTranslation.CreateDefault();
        }
        return uit; 
      }
    }
		/// <summary>
		/// Cached after the first read of Workflows.xml by GetWorkflowXMLFactory; every later
		/// AddPeakList call reuses it.
		/// </summary>
		private WorkflowXMLFactory factory;
		/// <summary>
		/// Current runner for this instance; GetWorkflowRunner fills it on first use and replaces
		/// it whenever a retry loop asks for a reconnect.
		/// </summary>
		private WorkflowRunner workflow_runner;
		/// <summary>
		/// When true, AddPeakList's single-workflow branch overwrites the instrument's
		/// auto-calibration with the two flags below. Only the two-flag constructor sets it, and
		/// CreateSearchParameters clears it for good when the NeverCalibrate setting is true.
		/// </summary>
		private bool forceCalibration;
		private bool doMSCalibration;
		private bool doMSMSCalibration;

    /// <summary>
    /// Read through InProcessWorkflowRunner: when true, GetWorkflowRunner constructs a runner in
    /// this process; otherwise it connects to the address in WorkflowRunnerAddress and checks its
    /// version.
    /// </summary>
    private bool m_local = true;
    /// <summary>
    /// Holds the message of the most recent failure; each later failure overwrites it, and
    /// CurrentError exposes it.
    /// </summary>
    private string current_error = "";
    /// <summary>
    /// Static so that ShutdownLocalInstance, which has no instance, can tell whether the
    /// parameterless CreateLocal was ever called in this process.
    /// </summary>
    private static bool created_local_before = false;

    /// <summary>
    /// Put in front of validation messages when errors are reported without repair, and in front of
    /// the message when a method file cannot be loaded.
    /// </summary>
    private static string errorPrefix = "An error has been found in this method.\nPlease edit the method before starting the search.\nDetails:\n";
    /// <summary>
    /// Put in front of the collected messages when ValidateUISettings ran with fixErrors true and
    /// has already replaced bad values with defaults.
    /// </summary>
    private static string fixedErrorPrefix = "One or more errors have been found in this method.\nUnrecognized values have been replaced with application defaults.  Please verify and click Save to commit the changes.\nDetails:\n";

    /// <summary>
    /// Describes one peak list file and where it came from. It is serializable so it can cross a
    /// remoting boundary by value. It round-trips through a single self-closing XML element and is
    /// copied into the search parameters by AddPeakListParameters.
    /// </summary>
    [Serializable]
    public struct PeakListInfo
    {
      public const string XMLTag = "PEAKLISTINFO";
      public string peakListFileName;
      public string originalFileName;
      public string originalFileAuxillaryInfo;
      public string rawDataFileName;
      public int totalPeakListCount;
      public int partNumber;
      public int fileNumber;
      public int nonEmptyPeakListCount;
      public string instrumentType;
      public string lcmsFeaturesFileName;

      /// <summary>
      /// Walks every attribute of the reader's current element and matches names case-insensitively
      /// through ToLower, so "PartNumber" and "partnumber" both fill partNumber. Unknown attributes
      /// are ignored. Absent attributes leave the field as it was, which is null or 0 for a new
      /// struct. A non-numeric count throws FormatException from int.Parse, and fields read before
      /// it keep their values.
      /// </summary>
      public void SetAttributes(System.Xml.XmlReader xml)
      {
        while (xml.MoveToNextAttribute())
        {
          switch (xml.Name.ToLower())
          {
            case "peaklistfilename":
              this.peakListFileName = xml.Value;
              break;
            case "lcmsfeaturesfilename":
              this.lcmsFeaturesFileName = xml.Value;
              break;
            case "originalfilename":
              this.originalFileName = xml.Value;
              break;
            case "originalfileauxillaryinfo":
              this.originalFileAuxillaryInfo = xml.Value;
              break;
            case "rawdatafilename":
              this.rawDataFileName = xml.Value;
              break;
            case "partnumber":
              this.partNumber = int.Parse(xml.Value);
              break;
            case "filenumber":
              this.fileNumber = int.Parse(xml.Value);
              break;
            case "totalpeaklistcount":
              this.totalPeakListCount = int.Parse(xml.Value);
              break;
            case "nonemptypeaklistcount":
              this.nonEmptyPeakListCount = int.Parse(xml.Value);
              break;
            case "instrumenttype":
              this.instrumentType = xml.Value;
              break;
          }
        }
      }

      /// <summary>
      /// Writes the fields as one self-closing element followed by a newline, escaping the string
      /// values first. A struct with totalPeakListCount 10, nonEmptyPeakListCount 8, partNumber 1
      /// and fileNumber 2 yields totalpeaklistcount="10" nonemptypeaklistcount="8" partnumber="1"
      /// filenumber="2". The attribute names match the cases in SetAttributes, so the output reads
      /// back.
      /// </summary>
      public string ToXMLString()
      {
        StringBuilder strXML = new StringBuilder(string.Format("<{0}", XMLTag));
        strXML.Append(string.Format(" peaklistfilename=\"{0}\"", ABSciex.ProteinObjects.Utils.ConvertToValidXMLNonMarkupDataString(this.peakListFileName)));
        strXML.Append(string.Format(" lcmsfeaturesfilename=\"{0}\"", ABSciex.ProteinObjects.Utils.ConvertToValidXMLNonMarkupDataString(this.lcmsFeaturesFileName)));
        strXML.Append(string.Format(" originalfilename=\"{0}\"", ABSciex.ProteinObjects.Utils.ConvertToValidXMLNonMarkupDataString(this.originalFileName)));
        strXML.Append(string.Format(" originalfileauxillaryinfo=\"{0}\"", ABSciex.ProteinObjects.Utils.ConvertToValidXMLNonMarkupDataString(this.originalFileAuxillaryInfo)));
        // rawdatafilename is the only attribute left out when empty; reading the element back then
        // leaves rawDataFileName unchanged.
        if (!string.IsNullOrEmpty(this.rawDataFileName))
        {
          strXML.Append(string.Format(" rawdatafilename=\"{0}\"", ABSciex.ProteinObjects.Utils.ConvertToValidXMLNonMarkupDataString(this.rawDataFileName)));
        }
        strXML.Append(string.Format(" totalpeaklistcount=\"{0}\"", this.totalPeakListCount));
        strXML.Append(string.Format(" nonemptypeaklistcount=\"{0}\"", this.nonEmptyPeakListCount));
        strXML.Append(string.Format(" partnumber=\"{0}\"", this.partNumber));
        strXML.Append(string.Format(" filenumber=\"{0}\"", this.fileNumber));
        strXML.Append(string.Format(" instrumenttype=\"{0}\"", ABSciex.ProteinObjects.Utils.ConvertToValidXMLNonMarkupDataString(this.instrumentType)));
        strXML.Append("/>\n");
        return strXML.ToString();
      }
    }

		/// <summary>
		/// Constructor.
		/// </summary>
		private SearchEngine()
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		private SearchEngine(bool inDoMSCalibration, bool inDoMSMSCalibration)
		{
			// This path alone turns on the calibration override, so instances made this way force
			// the given MS and MS/MS calibration onto single-workflow searches.
			forceCalibration		= true;
			doMSCalibration			= inDoMSCalibration;
			doMSMSCalibration		= inDoMSMSCalibration;
		}

		/// <summary>
		/// Creates a local search engine
		/// </summary>
		/// <returns>SearchEngine object</returns>
		public static SearchEngine CreateLocal()
		{
			// Records that a local engine exists so that ShutdownLocalInstance later tears down a
			// runner; the two-flag overload does not set this flag.
			SearchEngine se	= new SearchEngine();
			created_local_before = true;
			return se;
		}

		/// <summary>
		/// Builds a new local engine and destroys the runner that its first GetWorkflowRunner call
		/// creates in this process. It does nothing unless the parameterless CreateLocal ran
		/// earlier.
		/// </summary>
		public static void ShutdownLocalInstance()
		{
			if (created_local_before)
				CreateLocal().DestroyWorkflowRunner();
		}

		/// <summary>
		/// Unlike the parameterless overload, this leaves created_local_before unchanged.
		/// </summary>
		public static SearchEngine CreateLocal(bool inDoMSCalibration, bool inDoMSMSCalibration)
		{
			return new SearchEngine(inDoMSCalibration, inDoMSMSCalibration);
		}

		/// <summary>
		/// Creates a remote connection
		/// </summary>
		/// <param name="server">A remote server</param>
		/// <returns>A remote search engine</returns>
		public static SearchEngine CreateRemote(string server)
		{
			// A name made only of spaces counts as empty, because it is trimmed before the
			// comparison.
			if (server == null || server.Trim() == string.Empty)
			{
				throw new ArgumentNullException("Server name cannot be null or empty");
			}

			// Activator.GetObject only builds a proxy from the URL without contacting the server,
			// so an unreachable host first shows up on the version read below.
			SearchEngine se = (SearchEngine)Activator.GetObject(typeof(SearchEngine), ServerURL(server));

      // Reading WorkflowEngineVersion through the proxy runs on the server and returns the server
      // assembly's version, which is then passed to VersionNumbers.Validate.
      VersionNumbers.Validate(se.WorkflowEngineVersion);
      
      return se;
		}

    public static void Install(string server)
    {
      string sURL = SearchEngine.ServerURL(server);
      // The search is case-sensitive; if the text is not found, "setup.exe" is appended to the
      // whole URL.
      int i = sURL.IndexOf("SearchEngine.SOAP");
      if (i > -1)
      {
        sURL = sURL.Substring(0, i);
      }
      sURL += "setup.exe";

      string sSetupFile = Path.GetTempPath() + "setup.exe";
      if (File.Exists(sSetupFile)) File.Delete(sSetupFile);
      System.Net.WebClient client = new System.Net.WebClient();
      client.DownloadFile(sURL, sSetupFile);
      System.Diagnostics.Process.Start(sSetupFile);
    }

    private static string ServerURL(string server)
    {
      server = server.Replace('\\', '/');

      System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"http://(?<server>[^/]+?)/WorkflowEngine/SearchEngine.SOAP", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      if (!r.Match(server).Success && server.IndexOf('/') == -1)
      {
        return string.Format("http://{0}/WorkflowEngine/SearchEngine.SOAP", server);
      }

      return server;
    }

		/// <summary>
		/// No retry loop here, so any runner failure propagates straight to the caller.
		/// </summary>
		public void SetMaximumNumberOfTasks(uint n)
		{
			WorkflowRunner wr = GetWorkflowRunner(false);
			wr.SetMaximumNumberOfTasks(n);
		}

		/// <summary>
		/// Acts only for an in-process runner. It uses the same retry pattern as the other runner
		/// calls, so a failing Destroy is attempted up to 60 times on freshly built runners.
		/// </summary>
		protected void DestroyWorkflowRunner()
		{
			if (this.InProcessWorkflowRunner)
			{
				// Retry pattern used throughout: each failed attempt sleeps 10 ms, reconnects and
				// decrements the counter. The loop ends at zero, so 60 failures take at least 0.6
				// s. A successful attempt breaks out with the counter still above zero, which is
				// why retry == 0 afterwards means every attempt failed.
				int retry = 60;

				WorkflowRunner wr = this.GetWorkflowRunner(false);

				do
				{
					try
					{
						wr.Destroy();
						break;
					}
					catch (Exception)
					{
						System.Threading.Thread.Sleep(10);
						wr = this.GetWorkflowRunner(true);
						--retry;
					}
					
				} while (retry > 0);
				
				if (retry == 0)
				{
					this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
				}
			}
		}

		/// <summary>
		/// Returns the item names of one named user-input list; ValidateUISettings uses it to check
		/// each setting against what the translation table knows.
		/// </summary>
		internal string[] GetListItemNames(string name)
		{
			ABSciex.ProteinObjects.UserInputList uil = UIT.GetUserInputList(name);
			return uil.GetAllNames();
		}

		public ABSciex.ProteinObjects.UserInputList GetUserInputList(string itemTypeName)
		{
			return UIT.GetUserInputList(itemTypeName);
		}

		public string[] GetQuantTypeNames()
		{
			return UIT.GetQuantTypeNames();
		}

		/// <summary>
		/// Looks up entry set_name in list list_name and splits its Value on commas. Each name that
		/// resolves to a feature probability set is added; any other name replaces
		/// SubstitutionSetTable, so the last such name wins. For "A,B" where only A is a feature
		/// set, A is added and the table becomes GetSubstitutionSet("B"). Names are not trimmed, so
		/// "A, B" looks up " B".
		/// </summary>
		private void AddFeatureProbabilitySet(ABSciex.ProteinObjects.SearchParameters parameters
			, string list_name, string set_name)
		{
			string[] names = UIT.GetUserInputList(list_name)[set_name].Value.Split(',');
			foreach (string meth in names)
			{
				ABSciex.ProteinObjects.ModFeatureSet mfs = UIT.GetFeatureProbabilitySet(meth);
				if (mfs != null)
				{
					parameters.AddFeatureProbabilitySet(mfs);
				}
				else
				{
					parameters.SubstitutionSetTable = UIT.GetSubstitutionSet(meth);
				}
			}
		}

		/// <summary>
		/// Same rule as the list-based overload, applied to the digestion set's comma-separated
		/// Modifications; a null digest or null modifications add nothing.
		/// </summary>
		private void AddFeatureProbabilitySet(ABSciex.ProteinObjects.SearchParameters parameters
			, ABSciex.ProteinObjects.DigestionSet digest)
		{
			if (digest != null)
			{
				string mods = digest.Modifications;
				if (mods != null)
				{
					string[] names = mods.Split(',');
					foreach (string meth in names)
					{
						ABSciex.ProteinObjects.ModFeatureSet mfs = UIT.GetFeatureProbabilitySet(meth);
						if (mfs != null)
						{
							parameters.AddFeatureProbabilitySet(mfs);
						}
						else
						{
							parameters.SubstitutionSetTable = UIT.GetSubstitutionSet(meth);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the runner's new search id, or "" when every attempt failed, in which case
		/// CurrentError holds the fixed message.
		/// </summary>
		public string CreateSearch()
		{
			string search_id = "";
			int retry = 60;

			WorkflowRunner wr = this.GetWorkflowRunner(false);

			do
			{
				try
				{
					search_id = wr.CreateSearch();
					break;
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					--retry;
				}
				
			} while (retry > 0);

			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
			}

			return search_id;
		}

		/// <summary>
		/// A sample type entry's Value1 holds a quant type name, which is resolved through the
		/// translation table.
		/// </summary>
		public ABSciex.ProteinObjects.QuantType GetQuantTypeBySampleType(string sample_name)
		{
			return UIT.GetQuantTypeByName(UIT.GetUserInputList("Sample type")[sample_name].Value1);
		}

		public ABSciex.ProteinObjects.QuantType GetQuantTypeByName(string name)
		{
			return UIT.GetQuantTypeByName(name);
		}

		/// <summary>
		/// Adds workflows for one peak list to search id. If the sample type's quant type asks for
		/// separate searches, one workflow is added per label, each carrying only that label's
		/// modification set. Otherwise a single workflow carries every label's set plus the
		/// calibration override. Returns false when parameters cannot be built or the runner
		/// refuses a workflow. An exception restarts the whole body on a reconnected runner.
		/// </summary>
		public bool AddPeakList(string id, ABSciex.ProteinObjects.UISettings uisettings, PeakListInfo peaklistInfo)
		{
			bool flag = false;
			int retry = 60;
			
			WorkflowRunner wr;
			do
			{
				try
				{
					wr = GetWorkflowRunner(false);
					// This writes into the caller's settings object, so the search id stays set on
					// it after this call returns.
					uisettings.SearchID = id;
					
					ABSciex.ProteinObjects.QuantType quantType = UIT.GetQuantTypeByName(UIT.GetUserInputList("Sample type")[uisettings.SampleType].Value1);
					// A null quant type, which covers a sample type with no quant type, takes the
					// single-workflow branch.
					if ((quantType != null)&&(quantType.SeparateSearches))
					{
						//for each label in this quantType run an additional workflow
						for (int i = 0; i < quantType.Labels.Length; i++)
						{
							// The workflow and parameters are rebuilt for each label so that the
							// label's modification set never leaks into another label's workflow.
							XMLWorkflow workflow = GetWorkflowXMLFactory().Produce(uisettings, UIT, wr.RunningGrid);
						
							ABSciex.ProteinObjects.SearchParameters parameters = CreateSearchParameters(uisettings
																									, workflow.ParameterTemplate
																									, peaklistInfo.instrumentType);
							if (parameters == null)
								return false;

							parameters.SeparateSearches = true;

							AddPeakListParameters(peaklistInfo, parameters);
							// CreateSearchParameters fills QuantType from the settings' own quant
							// type name; the sample type's quant type is used only when that
							// lookup gave nothing.
							if (parameters.QuantType == null)
								parameters.QuantType = quantType;

							parameters.QuantType.SeparateSearches = true;
							ABSciex.ProteinObjects.QuantLabel ql = quantType.Labels[i]; 
							if (ql.ModFeatureSet != null)
								parameters.AddFeatureProbabilitySet(ql.ModFeatureSet);
							
							flag = wr.AddWorkflow(id, workflow, parameters);
							// The first refused workflow stops the label loop, and the method
							// returns false.
							if (flag == false)
								break;
						}
					}
					else
					{
						XMLWorkflow workflow = GetWorkflowXMLFactory().Produce(uisettings, UIT, wr.RunningGrid);
					
						ABSciex.ProteinObjects.SearchParameters parameters = CreateSearchParameters(uisettings
																								, workflow.ParameterTemplate
																								, peaklistInfo.instrumentType);
						if (parameters == null)
							return false;

						if (quantType != null)
							foreach (ABSciex.ProteinObjects.QuantLabel ql in quantType.Labels)
							{
								if (ql.ModFeatureSet != null)
									parameters.AddFeatureProbabilitySet(ql.ModFeatureSet);
							}

						// The calibration override applies only in this branch; separately
						// searched labels keep the instrument's calibration settings.
						if (forceCalibration)
						{
							parameters.AutoCalibration.MS		= doMSCalibration;
							parameters.AutoCalibration.MSMS	= doMSMSCalibration;
						}

						AddPeakListParameters(peaklistInfo, parameters);

						flag = wr.AddWorkflow(id, workflow, parameters);
					}
					
					// Reached after the workflows are handed over, even when AddWorkflow returned
					// false. It is not reached on the early false returns or when every attempt
					// fails, so the peak list file stays in those cases.
					System.IO.File.Delete(peaklistInfo.peakListFileName);
					break;
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					--retry;
				}
				
			} while (retry > 0);

			// After 60 failed attempts the result is forced to false, even if an earlier attempt
			// had set it to true before failing.
			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
				flag = false;
			}

			return flag;
		}

		/// <summary>
		/// The total peak list count goes into OriginalCount and the non-empty count into Count;
		/// the other fields map one to one.
		/// </summary>
		private static void AddPeakListParameters(PeakListInfo peaklistInfo, ABSciex.ProteinObjects.SearchParameters parameters)
		{
			parameters.PeakList.FileName = peaklistInfo.peakListFileName;
			parameters.PeakList.OriginalFileName = peaklistInfo.originalFileName;
			parameters.PeakList.OriginalFileAuxillaryInfo = peaklistInfo.originalFileAuxillaryInfo;
			parameters.PeakList.RawDataFileName = peaklistInfo.rawDataFileName;
			parameters.PeakList.OriginalCount = peaklistInfo.totalPeakListCount;
			parameters.PeakList.PartNumber = peaklistInfo.partNumber;
			parameters.PeakList.FileNumber = peaklistInfo.fileNumber;
			parameters.PeakList.Count = peaklistInfo.nonEmptyPeakListCount;
			parameters.PeakList.LCMSFeatureFileName = peaklistInfo.lcmsFeaturesFileName;
		}

		/// <summary>
		/// Queues the step that ends search id. It uses "param_template.xml" and an empty
		/// instrument type, so the instrument comes from the settings. The quant type derived from
		/// the sample type then replaces the one CreateSearchParameters set. If parameters could
		/// not be built, it returns silently with CurrentError already set.
		/// </summary>
		public void AddFinishTask(string id, ABSciex.ProteinObjects.UISettings uisettings)
		{
			ABSciex.ProteinObjects.SearchParameters parameters = CreateSearchParameters(uisettings,	"param_template.xml", "");
			if (parameters == null)
				return;
			ABSciex.ProteinObjects.QuantType quantType = UIT.GetQuantTypeByName(UIT.GetUserInputList("Sample type")[uisettings.SampleType].Value1);
			parameters.QuantType = quantType;
			if (quantType != null)
				parameters.SeparateSearches = quantType.SeparateSearches;
			else
				parameters.SeparateSearches = false;

			int retry = 60;
			WorkflowRunner wr = GetWorkflowRunner(false);
			do
			{
				try 
				{
					// The report name loses its directory and gains the search id before the
					// extension; "C:\out\report.xml" with id "17" becomes "report_17.xml".
					if ((null != parameters.ProGroup.ReportFileName) && (parameters.ProGroup.ReportFileName.Length > 0)) 
					{
						// Append _<id> to the file name.
						parameters.ProGroup.ReportFileName = Path.GetFileNameWithoutExtension(parameters.ProGroup.ReportFileName) + "_" + id + Path.GetExtension(parameters.ProGroup.ReportFileName);
					}
					wr.AddFinishTask(id, parameters);
					break;
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					--retry;
				}
				
			} while (retry > 0);

			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
			}
		}

		/// <summary>
		/// Raw setting value; callers join file names straight onto it, so it needs a trailing
		/// directory separator.
		/// </summary>
		internal static string workflowDirectory()
		{
			return System.Configuration.ConfigurationManager.AppSettings["WorkflowDirectory"];
		}

		/// <summary>
		/// Raw WorkingDirectory setting; returns null when the key is missing.
		/// </summary>
		internal static string workingDirectory()
		{
			return System.Configuration.ConfigurationManager.AppSettings["WorkingDirectory"];
		}

		/// <summary>
		/// Reads Workflows.xml once per instance and keeps the factory. External XML references are
		/// not resolved because XmlResolver is null. The path is plain concatenation, so
		/// WorkflowDirectory must end with a separator.
		/// </summary>
		private WorkflowXMLFactory GetWorkflowXMLFactory()
		{
			if (factory == null)
			{
				using (System.IO.StreamReader sr = new System.IO.StreamReader(new ABSciex.ProteinObjects.icfstream(workflowDirectory() + "Workflows.xml")))
				{
					System.Xml.XmlTextReader workflows = new System.Xml.XmlTextReader(sr);
					workflows.XmlResolver = null;
					factory	= new WorkflowXMLFactory(workflows);
					workflows = null;
				}
			}
			
			return factory;
		}

		/// <summary>
		/// Builds a complete parameter set in this order: load the XML template, apply optional
		/// application settings, translate the UI settings into feature sets, digestion and
		/// species, pick the FASTA file from the runner's resources, then apply instrument
		/// tolerances, probability curves and version data. Any exception anywhere in the body
		/// triggers the sleep, reconnect and retry cycle. After 60 failures it returns null and
		/// sets CurrentError.
		/// </summary>
		private ABSciex.ProteinObjects.SearchParameters  CreateSearchParameters(ABSciex.ProteinObjects.UISettings uisettings, string param_template, string instrumentType)
		{
			ABSciex.ProteinObjects.SearchParameters parameters = null;
			int retry = 60;
			WorkflowRunner wr = this.GetWorkflowRunner(false);

			do
			{
				try
				{
					string base_dir = workflowDirectory();
					// The template path is the workflow directory plus the file name, with no
					// separator added.
					using (System.IO.StreamReader sr = new System.IO.StreamReader(new ABSciex.ProteinObjects.icfstream(base_dir + param_template)))
					{
						System.Xml.XmlTextReader param_template_reader = new System.Xml.XmlTextReader(sr);
						param_template_reader.XmlResolver = null;

						parameters = new ABSciex.ProteinObjects.SearchParameters();
						parameters.Update(param_template_reader, null);
						param_template_reader.Close();
						param_template_reader = null;
					}

					int i_val;
					bool flag						= false;
					bool forceNoCalibration			= false;

					// float.TryParse sets its out value to 0 on failure, so the default of 0.15
					// has to be restored whenever the setting is missing or unparsable.
					float pi = 0.15f;
					if (!float.TryParse(System.Configuration.ConfigurationManager.AppSettings["KeepExtremePeptidesOverFraction"], out pi))
						pi = 0.15f;


					// The same pattern follows for each setting: a missing key reads as null,
					// TryParse fails, and the template's value is kept. Only parsable values
					// override it, and floats are parsed with the current culture.
					if (int.TryParse(System.Configuration.ConfigurationManager.AppSettings["ConfidencePercentThresholdForIncludingSelfInQuant"], out i_val))
						parameters.ProGroup.ConfidencePercentThresholdForIncludingSelfInQuant = i_val;
					
					if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["DoNotStoreMSPeakListsByProgroup"], out flag))
						parameters.ProGroup.DoNotStoreMSPeakLists							= flag;

					if (int.TryParse(System.Configuration.ConfigurationManager.AppSettings["ConfidencePercentThresholdForExcludingOthersFromQuant"], out i_val))
						parameters.ProGroup.ConfidencePercentThresholdForExcludingOthersFromQuant = i_val;

					float f_val;
					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["UnusedProtScoreThresholdForExcludingOthersFromQuant"], out f_val))
						parameters.ProGroup.UnusedProtScoreThresholdForExcludingOthersFromQuant	= f_val;

					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["FocusingMinUnusedProtScore"], out f_val))
						parameters.ProGroup.FocusingMinUnusedProtScore	= f_val;
					
					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["FocusingSubsetCutOff"], out f_val))
						parameters.ProGroup.FocusingSubsetCutOff	= f_val;
					
					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["FocusingIntersectionThreshold"], out f_val))
						parameters.ProGroup.FocusingIntersectionThreshold	= f_val;

					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["AutoDiscordantPeptideThreshold"], out f_val))
						parameters.ProGroup.AutoDiscordantPeptideThreshold = f_val;

					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["MidProGroupConfThreshold"], out f_val))
						parameters.ProGroup.FocusingMinimumMatchConfidence	= f_val;

					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["FeatureGroupMinUPS"], out f_val))
						parameters.ProGroup.FeatureGroupMinUPS	= f_val;

					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["FeatureGroupMinPepConf"], out f_val))
						parameters.ProGroup.FeatureGroupMinPepConf	= f_val;

					// Confidence calibration needs both the setting and PSPEP to be true; when the
					// setting is missing it simply follows PSPEP.
					if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["ConfidenceCalibration"], out flag))
						parameters.ProGroup.DoConfidenceCalibration			= flag && uisettings.PSPEP;
					else
						parameters.ProGroup.DoConfidenceCalibration			= uisettings.PSPEP;
				

					// Defaults to median-based statistics; the value is applied to the quant
					// type's RobustStatistic further down, once the quant type is known.
					bool medianbased = true;
					if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["MedianBasedStatisticForQuant"], out flag))
						medianbased = flag;

					// When true, this skips the instrument's auto-calibration below and clears
					// forceCalibration on this instance.
					if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["NeverCalibrate"], out flag))
						forceNoCalibration = flag;

					// Bayes confidence calculation defaults to on when the setting is missing or
					// unparsable, and multi-precursor search below defaults to off.
					if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["BayesConfidenceCalculation"], out flag))
						parameters.ProGroup.DoBayesConfidenceCalculation = flag;
					else
						parameters.ProGroup.DoBayesConfidenceCalculation = true;

					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["MinimumMatchConfidenceCutoff"], out f_val))
						parameters.ProGroup.MinimumMatchConfidenceCutoff	= f_val;

					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["MaximumPrecursorDynamicRangeFraglet"], out f_val))
						parameters.PrecursorsDRFraglet						= f_val;

					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["MaximumPrecursorDynamicRangeTaglet"], out f_val))
						parameters.PrecursorsDRTaglet						= f_val;

					if (int.TryParse(System.Configuration.ConfigurationManager.AppSettings["MaximumNumPrecursorsFraglet"], out i_val))
						parameters.MaxPrecursorsFraglet						= i_val;

					if (int.TryParse(System.Configuration.ConfigurationManager.AppSettings["MaximumNumPrecursorsTaglet"], out i_val))
						parameters.MaxPrecursorsTaglet						= i_val;

					if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["MultiPrecursorSearch"], out flag))
						parameters.MultiPrecursorSearch										= flag;						
					else
						parameters.MultiPrecursorSearch										= false;

					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["AlternativeDispositionMaximumFoldProbabilityDrop"], out f_val))
						parameters.ProGroup.AlternativeDispositionMaximumFoldProbabilityDrop = f_val;

					if (float.TryParse(System.Configuration.ConfigurationManager.AppSettings["AlternativeDispositionMaximumFoldScoreDrop"], out f_val))
						parameters.ProGroup.AlternativeDispositionMaximumFoldScoreDrop = f_val;

					// HTTPS support for the protein lookup service defaults to true when the
					// setting is absent.
					if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["UniprotServiceHttpsSupported"], out flag))
						parameters.ProGroup.UniprotServiceHttpsSupported = flag;
					else
						parameters.ProGroup.UniprotServiceHttpsSupported = true;

					// Clearing the field lasts for the rest of this instance's life, so later
					// AddPeakList calls stop forcing calibration even if the setting changes.
					if (forceNoCalibration)
						forceCalibration = false;

					// An empty or missing setting keeps the template's data dictionary file name.
					string dataDictionary = System.Configuration.ConfigurationManager.AppSettings["DataDictionary"];
					if (dataDictionary != null && dataDictionary != "")
					{
						parameters.DataDictionaryFileName						= dataDictionary;
					}

					// Unlike the template path, a separator is added here when missing; "C:\wf"
					// becomes "C:\wf\ParameterTranslation.xml".
					string translationFile = System.Configuration.ConfigurationManager.AppSettings["WorkflowDirectory"];
					String workflow_path_only = translationFile;
					if (!workflow_path_only.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
					{
						translationFile += System.IO.Path.DirectorySeparatorChar;
					}

					translationFile += "ParameterTranslation.xml";

					// The non-short-circuit | makes both files get checked; the flag is true when
					// either differs from its embedded resource.
					parameters.ChemicalDataEditedByUser = 
						(ABSciex.ProteinObjects.Resources.ResourceReplicator.ResourceFileEdited(parameters.DataDictionaryFileName,
							"ABSciex.ProteinObjects.Resources.DataDictionary.xml")
						| ABSciex.ProteinObjects.Resources.ResourceReplicator.ResourceFileEdited(translationFile,
							"ABSciex.ProteinObjects.Resources.ParameterTranslation.xml"));
					
					parameters.TagletProbabilityCutOff = UIT.GetResponseCurve("RESPONSE_CURVE:2")[uisettings.SearchEffortName];
					
					// True when the key is absent or exactly "true"; the comparison is
					// case-sensitive, so "True" gives false.
					parameters.Crypted									= ((System.Configuration.ConfigurationManager.AppSettings["Crypted"] == null)
						|| (System.Configuration.ConfigurationManager.AppSettings["Crypted"] == "true"));
					
					parameters.UserInterfaceSettings					= uisettings;
					parameters.QuantType								= UIT.GetQuantTypeByName(uisettings.QuantType);
					// The UI's minimum unused protein score is stored as the ProGroup's
					// MinUsedProtScore.
					parameters.ProGroup.MinUsedProtScore				= uisettings.MinUnusedProtScore;

					// Feature sets are added in this order: ID focus, sample type, Cys alkylation,
					// digestion modifications, then special factors. Because non-feature names
					// overwrite SubstitutionSetTable, the last one in this order wins.
					foreach(string meth in uisettings.IDFocus)
						AddFeatureProbabilitySet(parameters,"Identification focus", meth);

					AddFeatureProbabilitySet(parameters,"Sample type", uisettings.SampleType);
					AddFeatureProbabilitySet(parameters,"Cys alkylation", uisettings.CysAlkylation);
					// The Digestion list entry's Value names the digestion set, whose
					// modifications are added next.
					parameters.DigestSet = UIT.GetDigestionSet(UIT.GetUserInputList("Digestion")[uisettings.Digestion].Value);
					AddFeatureProbabilitySet(parameters, parameters.DigestSet);
					foreach(string meth in uisettings.SpecialFactors)
					{
						AddFeatureProbabilitySet(parameters,"Special factors", meth);

						// Matched after ToLower, so any casing of "phosphorylation emphasis" sets
						// the phospho neutral loss.
						if (meth.ToLower() == "phosphorylation emphasis")
						{
							parameters.NeutralLoss = "Phospho(Ser,Thr)";
						}
					}


					// An empty species, or "unspecified" in any case, clears the species filter
					// and skips loading species intersections.
					if (!string.IsNullOrEmpty(uisettings.Species) && String.Compare(uisettings.Species, "unspecified", true) != 0)
					{
						parameters.Species = uisettings.Species;
						parameters.SpeciesIntersections = UIT.SpeciesIntersections();
					}
					else
					{
						parameters.Species = "";
					}

					// Resource names are compared in lower case. When the setting has no
					// recognised extension, each resource is reduced to its bare file name first,
					// so a setting of "mydb" matches a resource reading "mydb.fasta". The first
					// match supplies the full path, and without a match the template's FASTA name
					// stays.
					SearchResource[] search_resources = wr.GetSearchResources();
					foreach (SearchResource sr in search_resources)
					{
						string item = sr.ToString().ToLower();
						if (!SearchResource.IsValidExtension(System.IO.Path.GetExtension(uisettings.SearchResources)))
						{
							item = System.IO.Path.GetFileNameWithoutExtension(item);
						}
						if (item == uisettings.SearchResources.ToLower())
						{
							// if we got a resource with the file name only a not a full path then 
							// retrieve the full path from the returned list
							parameters.FASTAFileName = sr.OriginalFileName;
							break;
						}
					}

					// An instrument type from the peak list wins over the method's instrument. The
					// Instrument list maps a display name to an internal value, which is tried as
					// an id and then as a name. If neither resolves, the next dereference throws
					// and the attempt is retried.
					if (string.IsNullOrEmpty(instrumentType))
						instrumentType = uisettings.Instrument;

					ABSciex.ProteinObjects.NamedItem user_input_item = UIT.GetUserInputList("Instrument")[instrumentType];
					string instrument_name = instrumentType;
					if (user_input_item != null)
						instrument_name = user_input_item.Value;
					ABSciex.ProteinObjects.Instrument instrument = UIT.GetInstrument(instrument_name);
							
					if (instrument == null)
						instrument = UIT.GetInstrumentByName(instrument_name);

					parameters.DefaultChargeStates		= instrument.DefaultChargeStates;
					// UserInterfaceSettings is the caller's settings object, so the resolved
					// instrument name is written back into it.
					parameters.UserInterfaceSettings.Instrument = instrument.Name;
                    // Quant thresholds come from the instrument and correction choices from the
                    // UI; all of them are skipped when no quant type was resolved.
                    if (parameters.QuantType != null)
					{
						parameters.QuantType.QuantThresholdArea		= instrument.QuantThresholdArea;
						parameters.QuantType.QuantThresholdSN		= instrument.QuantThresholdSN;
						parameters.QuantType.BackgroundCorrection   = uisettings.BackgroundCorrection;
						parameters.QuantType.BiasCorrection			= uisettings.BiasCorrection;
						parameters.QuantType.RobustStatistic		= medianbased;
						parameters.QuantType.KeepExtremePeptidesOverFraction = pi;
					}

					parameters.MSTolerance				= instrument.MSTolerance;
					parameters.MSMSTolerance			= instrument.MSMSTolerance;
					parameters.MSStandardDeviation		= instrument.MSStandardDeviation;
					parameters.MSMSStandardDeviation	= instrument.MSMSStandardDeviation;
					// With NeverCalibrate set, the template's calibration settings stay untouched.
					if (!forceNoCalibration)
					{
						parameters.AutoCalibration			= instrument.AutoCalibration;
					}

					parameters.TagletEC					= UIT.GetTagletEnrichmentCurve(instrument.TagletEnrichmentCurveID);

					float f = UIT.GetResponseCurve("RESPONSE_CURVE:2")[uisettings.SearchEffortName];
					parameters.TagletProbabilityCutOff = f;

					f =  UIT.GetResponseCurve("RESPONSE_CURVE:1")[uisettings.SearchEffortName];
					// The fraglet cut-off is the search-effort value on curve 1 scaled by the
					// instrument's correction; a curve value of 0.5 with a correction of 1.2 gives
					// 0.6.
					parameters.FragletProbabilityCutOff	= f * instrument.FragletCorrection;
					
					parameters.MainAppVersion			= ABSciex.Utils.VersionNumbers.MainApplicationVersionWithRevision;
					parameters.ParagonVersion			= ABSciex.Utils.VersionNumbers.ExecutingAssemblyVersionWithRevision;


					// GetEntryAssembly returns null when the process was not started from a
					// managed executable, so the application name then stays as the template gave
					// it.
					System.Reflection.Assembly exeAssembly	= Assembly.GetEntryAssembly();
					if (exeAssembly != null)
					{
						parameters.ApplicationName			= Assembly.GetEntryAssembly().GetName().Name + "™ Software";
					}

					// The reverse search follows the same PSPEP choice as confidence calibration.
					parameters.DoReverseSearch				= uisettings.PSPEP;
					
					// Translating labels needs a resolved quant type; if it is null the
					// dereference throws and the attempt is retried.
					if (uisettings.LabelsUsed != null)
						parameters.LabelsUsed = Quant.TranslateToLabelsUsed(uisettings.LabelsUsed, parameters.QuantType.Labels);

					// A zero or negative maximum keeps the template's value.
					if (uisettings.MaxQuantLabels > 0)
						parameters.MaxQuantLabels = uisettings.MaxQuantLabels;
					break;
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					--retry;
				}
				
			} while (retry > 0);

			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
				parameters = null;
			}
			
			return parameters;
		}

		/// <summary>
		/// how the remoting server exits if it stopped because of some error.
		/// </summary>
		public string CurrentError
		{
			// Holds the latest failure message from any call on this instance, or "" if none has
			// occurred.
			get {return (current_error);}
		}

		/// <summary>
		/// Returns the runner's state for search id, or Error when every attempt failed. Unlike the
		/// other loops, it records each exception's message in CurrentError, and the fixed message
		/// replaces it only after the last attempt.
		/// </summary>
		public Task.TaskState IsSearchFinished(string id)
		{
			Task.TaskState state = Task.TaskState.Error;
			int retry = 60;
			WorkflowRunner wr = null;

			do
			{
				try
				{
					wr = this.GetWorkflowRunner(false);
					state = wr.IsSearchFinished(id);
					break;
				}
				catch (Exception ex)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					current_error = ex.Message;
					--retry;
				}
				
			} while (retry > 0);

			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
			}

			return state;
		}

		/// <summary>
		/// Returns the full report text, or "" when every attempt failed.
		/// </summary>
		public string LoadFullProGroupReport(string workflow_id)
		{
			string report = "";
			int retry = 60;
			WorkflowRunner wr = this.GetWorkflowRunner(false);

			do
			{
				try
				{
					report = wr.LoadFullProGroupReport(workflow_id);
					break;
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					--retry;
				}
				
			} while (retry > 0);

			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
			}

			return report;
		}

		/// <summary>
		/// Passes the buffer by reference so the runner can fill or replace it. It returns whatever
		/// count the runner reports, or 0 when every attempt failed.
		/// </summary>
		public int LoadProGroupReportChunk(string workflow_id, int chunk_size, ref byte[] data)
		{
			int retVal = 0;
			int retry = 60;
			WorkflowRunner wr = this.GetWorkflowRunner(false);

			do
			{
				try
				{
					retVal = wr.LoadProGroupReportChunk(workflow_id, chunk_size, ref data);
					break;
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					--retry;
				}
				
			} while (retry > 0);

			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
			}

			return retVal;
		}

		/// <summary>
		/// Returns the full result XML text, or "" when every attempt failed.
		/// </summary>
		public string LoadFullProGroupResultXML(string search_id)
		{
			string report = "";
			int retry = 60;
			WorkflowRunner wr = this.GetWorkflowRunner(false);

			do
			{
				try
				{
					report = wr.LoadFullProGroupResultXML(search_id);
					break;
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					--retry;
				}
				
			} while (retry > 0);

			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
			}

			return report;
		}

		/// <summary>
		/// Same contract as LoadProGroupReportChunk, applied to the result XML instead of the
		/// report.
		/// </summary>
		public int LoadProGroupResultXMLChunk(string search_id, int chunk_size, ref byte[] data)
		{
			int retVal = 0;
			int retry = 60;
			WorkflowRunner wr = this.GetWorkflowRunner(false);

			do
			{
				try
				{
					retVal = wr.LoadProGroupResultXMLChunk(search_id, chunk_size, ref data);
					break;
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					--retry;
				}
				
			} while (retry > 0);

			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
			}

			return retVal;
		}
		
		/// <summary>
		/// This function is used for remote access calls where the file is at the 
		/// other end of the connection.
		/// </summary>
		/// <param name="search_id">ID of the search process</param>
		/// <returns>filename</returns>
		public string GetProGroupResultXMLFileName(string search_id)
		{
			// Returns from inside the loop on success; continue skips that return and goes
			// straight to the loop test, so null comes back only after every attempt failed.
			string report; 
			int retry = 60;
			WorkflowRunner wr = this.GetWorkflowRunner(false);

			do
			{
				try
				{
					report = wr.GetProGroupResultXMLFileName(search_id);
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					--retry;
					continue;
				}
				return report;
			} while (retry > 0);

			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
			}

			return null;
		}

		/// <summary>
		/// Returns the runner's PSPEP reports, or null when every attempt failed.
		/// </summary>
		public string[] LoadPSPEP(string search_id)
		{
			string[] pspep_reports = null;
			int retry = 60;
			WorkflowRunner wr = this.GetWorkflowRunner(false);

			do
			{
				try
				{
					pspep_reports = wr.LoadPSPEP(search_id);
					break;
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					--retry;
				}

			} while (retry > 0);

			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
			}

			return pspep_reports;
		}

		/// <summary>
		/// Both accessors go straight to the current runner without retries, so a runner failure
		/// reaches the caller.
		/// </summary>
		public bool ForceKeepResults
		{
			get 
			{
				WorkflowRunner wr = GetWorkflowRunner(false);
				return wr.ForceKeepResults; 
			}
			set 
			{ 
				WorkflowRunner wr = GetWorkflowRunner(false);
				wr.ForceKeepResults = value; 
			}
		}

		/// <summary>
		/// Deletes search id on the runner; after 60 failed attempts only CurrentError shows that
		/// it did not happen.
		/// </summary>
		public void DeleteSearch(string id)
		{
			WorkflowRunner wr = GetWorkflowRunner(false);

			int retry = 60;
			do
			{
				try
				{
					wr.DeleteSearch(id);
					break;
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					--retry;
				}
				
			} while (retry > 0);

			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
			}
		}

		/// <summary>
		/// On total failure this returns an empty TaskStatistics rather than null, so only
		/// CurrentError tells a caller the numbers were not fetched.
		/// </summary>
		public ABSciex.ProteinObjects.TaskStatistics GetSearchTaskStats(string id)
		{
			WorkflowRunner wr = GetWorkflowRunner(false);

			int retry = 60;
			ABSciex.ProteinObjects.TaskStatistics retVal;
			do
			{
				try
				{
					retVal = wr.GetSearchTaskStats(id);
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);
					--retry;
					continue;
				}
				return retVal;
			} while (retry > 0);

			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
			}

			return new ABSciex.ProteinObjects.TaskStatistics();
		}

		/// <summary>
		/// Returns null when every attempt failed; ValidateUISettings then builds its defaults with
		/// an empty resource name.
		/// </summary>
		public SearchResource[] GetSearchResources()
		{
			SearchResource[] results = null;

			WorkflowRunner wr = GetWorkflowRunner(false);
			int retry = 60;

			do
			{
				try
				{
					results = wr.GetSearchResources();
					break;
				}
				catch (Exception)
				{
					// if we didnt get a search resource then the db moveable server could have memory issue and we need to get
					// a new one in order to proceed.
					System.Threading.Thread.Sleep(10);
					wr = this.GetWorkflowRunner(true);	
					--retry;									
				}

			} while (retry > 0);


			if (retry == 0)
			{
				this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
			}

			return results;
		}

    public bool InProcessWorkflowRunner
    {
      get
      {
        return m_local;
      }
    }
    
    /// <summary>
    /// Reports the version of the assembly that defines this object's runtime type. Read through a
    /// remoting proxy, it executes on the server and reports the server's version.
    /// </summary>
    public System.Version WorkflowEngineVersion
    {
      get
      {
        return Assembly.GetAssembly(this.GetType()).GetName().Version;
      }
    }

	/// <summary>
	/// Returns the runner's error log for search id, or "" when every attempt failed.
	/// </summary>
	public string GetErrorLogForSearch(string id)
	{
        string log = "";

        WorkflowRunner wr = GetWorkflowRunner(false);
        int retry = 60;

        do
        {
            try
            {
                log = wr.GetErrorLogForSearch(id);
                break;
            }
            catch (Exception)
            {
                System.Threading.Thread.Sleep(10);
                wr = this.GetWorkflowRunner(true);
                --retry;
            }

        } while (retry > 0);


        if (retry == 0)
        {
            this.current_error = "Could not instantiate WorkflowRunner. The server is not accessible or running different version of WorkflowEngine.";
        }

        return log;
	}

    /// <summary>
    /// Builds a new runner when asked to reconnect or when none exists yet. An in-process runner is
    /// simply constructed. A remote one is fetched from WorkflowRunnerAddress and its version
    /// compared with this assembly's; on a mismatch the method returns null, so the caller fails on
    /// first use, which the retry loops treat like any other failure.
    /// </summary>
    private WorkflowRunner GetWorkflowRunner(bool reconnect)
    {
      if (reconnect || workflow_runner == null)
      {
        if (this.InProcessWorkflowRunner)
        {
          workflow_runner = new WorkflowRunner();
        }
        else
        {
          string server = ConfigurationManager.AppSettings["WorkflowRunnerAddress"];
          workflow_runner = (WorkflowRunner)Activator.GetObject(typeof(WorkflowRunner), server);

          Version runnerVersion = workflow_runner.WorkflowEngineVersion;
          Version currentVersion = this.WorkflowEngineVersion;

          if (runnerVersion.CompareTo(currentVersion) == 0)
          {
            return workflow_runner;
          }
          else
          {
            return null;
          }
        }
      }

      return workflow_runner; 
    }

    /// <summary>
    /// A method file that cannot be loaded is reported as FileNotFoundException with the strict
    /// prefix. A loaded one is then validated strictly, without repair.
    /// </summary>
    public void ValidateMethod(string methodPath)
    {
      UISettings settings = new UISettings();

      try
      {
        settings.SetFromXML(methodPath);
      }
      catch (System.Exception ex)
      {
        throw new System.IO.FileNotFoundException(errorPrefix + "The selected Protein ID Method could not be opened.\n\r\n\rPlease verify that a valid Protein ID Method is selected.", ex);
      }

      ValidateUISettings(settings);
    }

    public void ValidateUISettings(UISettings settings)
    {
      ValidateUISettings(settings, false);
    }

    /// <summary>
    /// Checks each setting against the translation lists. With fixErrors false, the first problem
    /// throws. With fixErrors true, each bad value is replaced by a default and its message
    /// collected, and the collected messages are thrown together at the end. Either way every
    /// exception is rethrown with a prefix, so callers in repair mode get both repaired settings
    /// and an exception. Cross-field rules run only in strict mode.
    /// </summary>
    public void ValidateUISettings(UISettings settings, bool fixErrors)
    {
      // Since the server and client are using the same set up and thus should use
      // the same data (for now) we'll use the client app to query for this data
      try
      {
        SearchResource[] resources = GetSearchResources();
        // Defaults are built around the first search resource's name, or "" when there are none.
        UISettings defaults = new UISettings(resources != null && resources.Length > 0 ? resources[0].ToString() : "");

        string response = string.Empty;
        ArrayList items = new ArrayList(this.GetListItemNames("Sample type"));
        if (!items.Contains(settings.SampleType))
        {
          string msg = "The Sample Type '" + settings.SampleType + "' specified cannot be found.";
          if (fixErrors)
          {
            response += msg + System.Environment.NewLine;
            settings.SampleType = defaults.SampleType;
          }
          else
          {
            throw new System.ArgumentException(msg);
          }
        }

        items = new ArrayList(this.GetListItemNames("Cys alkylation"));
        if (!items.Contains(settings.CysAlkylation))
        {
          string msg = "The Cys Alkylation specified '" + settings.CysAlkylation + "' cannot be found.";
          if (fixErrors)
          {
            response += msg + System.Environment.NewLine;
            settings.CysAlkylation = defaults.CysAlkylation;
          }
          else
          {
            throw new System.ArgumentException(msg);
          }
        }

        items = new ArrayList(this.GetListItemNames("Digestion"));
        if (!items.Contains(settings.Digestion))
        {
          string msg = "The Digestion specified '" + settings.Digestion + "' cannot be found.";
          if (fixErrors)
          {
            response += msg + System.Environment.NewLine;
            settings.Digestion = defaults.Digestion;
          }
          else
          {
            throw new System.ArgumentException(msg);
          }
        }

        items = new ArrayList(this.GetListItemNames("Instrument"));
        if (!items.Contains(settings.Instrument))
        {
          string msg = "The instrument \"" + settings.Instrument + "\" cannot be found.";
          if (fixErrors)
          {
            response += msg + System.Environment.NewLine;
            settings.Instrument = defaults.Instrument;
          }
          else
          {
            throw new System.ArgumentException(msg);
          }
        }

        string[] quantTypesNames = this.GetQuantTypeNames();
        items = new ArrayList(quantTypesNames);
        // An empty quant type is allowed and means no quantitation, so only non-empty names are
        // checked.
        if (settings.QuantType != "" && !items.Contains(settings.QuantType))
        {
          string msg = "The quant type \"" + settings.QuantType + "\" cannot be found.";
          if (fixErrors)
          {
            response += msg + System.Environment.NewLine;
            settings.QuantType = defaults.QuantType;
          }
          else
          {
            throw new System.ArgumentException(msg);
          }

        }

        // Empty entries are kept, and unknown ones are dropped in repair mode; {"A", "", "X"} with
        // X unknown becomes {"A", ""}.
        if (settings.SpecialFactors.Length > 0)
        {
          ArrayList updatedSpecialFactors = new ArrayList();
          items = new ArrayList(this.GetListItemNames("Special factors"));
          
          foreach (string item in settings.SpecialFactors)
          {
            if (item.Length > 0 && !items.Contains(item))
            {
              string msg = "The special factor \"" + item + "\" cannot be found.";
              if (fixErrors)
              {
                response += msg + System.Environment.NewLine;
                // dont add the item since its not valid
              }
              else
              {
                throw new System.ArgumentException(msg);
              }
            }
            else
            {
              updatedSpecialFactors.Add(item);
            }
          }
          settings.SpecialFactors = (string[])updatedSpecialFactors.ToArray(typeof(string));
        }

        // The species is checked only when one was given; the empty string passes.
        if (settings.Species.Length > 0)
        {
          items = new ArrayList(this.GetListItemNames("Species"));
          if (!items.Contains(settings.Species))
          {
            string msg = "The Species specified '" + settings.Species + "' cannot be found.";
            if (fixErrors)
            {
              response += msg + System.Environment.NewLine;
              settings.Species = defaults.Species;
            }
            else
            {
              throw new System.ArgumentException(msg);
            }
          }
        }

        if (settings.IDFocus.Length > 0)
        {
          ArrayList updatedIDFocus = new ArrayList();
          items = new ArrayList(this.GetListItemNames("Identification focus"));
          foreach (string item in settings.IDFocus)
          {
            if (item.Length > 0 && !items.Contains(item))
            {
              string msg = "The Identification Focus specified '" + item + "' cannot be found.";
              if (fixErrors)
              {
                response += msg + System.Environment.NewLine;
                // don't add the item since its not valid
              }
              else
              {
                throw new System.ArgumentException(msg);
              }
            }
            else
            {
              updatedIDFocus.Add(item);
            }
          }
          settings.IDFocus = (string[])updatedIDFocus.ToArray(typeof(string));
        }

        // Only "Rapid" and "Thorough" are accepted, compared case-sensitively.
        if (settings.SearchEffortName != "Rapid" && settings.SearchEffortName != "Thorough")
        {
          string msg = "The search effort \"" + settings.SearchEffortName + "\" cannot be found.";
          if (fixErrors)
          {
            response += msg + System.Environment.NewLine;
            settings.SearchEffortName = defaults.SearchEffortName;
          }
          else
          {
            throw new System.ArgumentException(msg);
          }
        }
        if (!fixErrors)
        {

          if (settings.SearchEffortName == "Rapid" && settings.Digestion == "None")
          {
            throw new System.ArgumentException("The search effort \"Rapid\" cannot be used if the digestion is \"None\".");
          }

          // The combined check runs before the two single ones, so a Rapid method with both
          // focuses gets the combined message.
          if (settings.SearchEffortName == "Rapid" && Array.IndexOf(settings.IDFocus, "Biological modifications") != -1 && Array.IndexOf(settings.IDFocus, "Amino acid substitutions") != -1)
          {
            throw new System.ArgumentException("The search effort \"Rapid\" cannot be used if the ID focus is \"Biological modifications and/or Amino acid substitutions\".");
          }

          if (settings.SearchEffortName == "Rapid" && Array.IndexOf(settings.IDFocus, "Amino acid substitutions") != -1)
          {
            throw new System.ArgumentException("The search effort \"Rapid\" cannot be used if the ID focus is \"Amino acid substitutions\".");
          }

          if (settings.SearchEffortName == "Rapid" && Array.IndexOf(settings.IDFocus, "Biological modifications") != -1)
          {
            throw new System.ArgumentException("The search effort \"Rapid\" cannot be used if the ID focus is \"Biological modifications\".");
          }

          // Label counts must match the quant type: 4 label settings for the mass-tag type and 8
          // for the iTRAQ type.
          if (settings.QuantType == ABSciex.ProteinObjects.Quant.GetQuantName(Quant.Type.MassTag))
          {
            if (settings.QuantLabelSettings == null || settings.QuantLabelSettings.Count != 4)
            {
              throw new System.ArgumentException("The number of Quant labels does not correspond the Quant type");
            }
          }

          if (settings.QuantType == ABSciex.ProteinObjects.Quant.GetQuantName(Quant.Type.ITRAQ))
          {
            if (settings.QuantLabelSettings == null || settings.QuantLabelSettings.Count != 8)
            {
              throw new System.ArgumentException("The number of Quant labels does not correspond the Quant type");
            }
          }

          // Each reagent's four impurity percentages must be non-negative and add up to at most
          // 100; 0.5 + 2 + 3 + 0.1 = 5.6 passes, and 40 + 30 + 20 + 15 = 105 fails.
          foreach (QuantLabelSetting qls in settings.QuantLabelSettings)
          {
            if (qls.CorrFactorMinus2 < 0 || qls.CorrFactorMinus1 < 0
              || qls.CorrFactorPlus1 < 0 || qls.CorrFactorPlus2 < 0 )
              throw new System.ArgumentException("All impurities for each reagent should not be negative.");
            float sum = qls.CorrFactorMinus2 + qls.CorrFactorMinus1 + qls.CorrFactorPlus1 + qls.CorrFactorPlus2;
            if (sum < 0 || sum > 100)
              throw new System.ArgumentException("The sum of impurities for each reagent should not be more than 100%.");
          }
          
          // Cleavable ICAT requires the Cys alkylation to be exactly "None".
          if (settings.SampleType == "Cleavable ICAT" && settings.CysAlkylation != "None")
          {
            throw new System.ArgumentException("The Cys Alkylation must be set to \"None\" for a sample type of Cleavable ICAT.");
          }

        }

        if (settings.SearchResources == null || settings.SearchResources.Trim() == string.Empty)
        {
          string msg = "No search database has been specified.";
          if (fixErrors)
          {
            response += msg + System.Environment.NewLine;
            settings.SearchResources = defaults.SearchResources;
          }
          else
          {
            throw new System.ArgumentException(msg);
          }
        }

        string searchResource = settings.SearchResources;
        
        string originalFileName = "";

        // An empty result means the database was not found. The out value is the resource's stored
        // file name.
        string orgFileName = SearchResource.ResourceFileLocation(searchResource, out originalFileName);
        
        // In repair mode the default database is substituted but not checked again.
        if (orgFileName.Length == 0)
        {
          string msg = "The search database \"" + searchResource + "\" cannot be found.";
          if (fixErrors)
          {
            response += msg + System.Environment.NewLine;
            settings.SearchResources = defaults.SearchResources;
          }
          else
          {
            throw new System.ArgumentException(msg);
          }
        }
        else if (System.IO.Path.GetFileName(searchResource) != originalFileName)
        {
          settings.SearchResources = originalFileName;
        }

        // Reached only in repair mode with at least one problem; the messages are joined by
        // newlines and the trailing newline is trimmed.
        if (response != string.Empty)
        {
          throw new System.ArgumentException(response.TrimEnd());
        }
      }
      catch (System.Exception ex)
      {
        // Every exception from the checks, including the collected one, is wrapped with the prefix
        // for the current mode, and the original exception is kept as the inner exception.
        string preface = fixErrors ? fixedErrorPrefix : errorPrefix;
        throw new System.Exception(preface + ex.Message, ex);
      }
    }
	}
}
