using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using ABSciex.ProteinObjects;
using ABSciex.Utils;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// A class to wrap a task that is an executable file. 
	/// Runs a backend executable (console application) with given arguments.
	/// </summary>
	[Serializable]
	public class ExecutableTask : Task
	{
		/// <summary>
		/// Neither the process nor its start info is serialized, so a deserialized task never holds
		/// a running process.
		/// </summary>
		[NonSerialized] Process _process = null;
		[NonSerialized] ProcessStartInfo _si;

		/// <summary>
		/// MinValue means "not recorded yet"; Duration relies on this to tell not started, running
		/// and finished apart.
		/// </summary>
		DateTime _timeStart = DateTime.MinValue;
		DateTime _timeStop = DateTime.MinValue;
		TimeSpan _timeCPU = TimeSpan.Zero;

		/// <summary>
		/// Constructor form XML definition. Used by engine to create a task from a definition file.
		/// </summary>
		/// <param name="xml">The XML definition.</param>
		public ExecutableTask(XmlTextReader xml)
			: base(xml) { }

		/// <summary>
		/// Constructor from file name. Used to create a task from command.
		/// </summary>
		/// <param name="name">Command.</param>
		public ExecutableTask(string name) : base(name) { }


		/// <summary>
		/// Terminate the task.
		/// </summary>
		public override void Terminate()
		{
            // State is set before the lock is taken, so a Run that has not yet reached its guarded
            // start sees Terminated and never starts the process.
            State = TaskState.Terminated;
            if (_process != null)
            {
                Monitor.Enter(this);
                try
                {
                    // Checked again under the lock because Run clears _process under the same lock
                    // once the process has finished.
                    if (_process != null && _process.HasExited == false)
                    {
                        if (State != TaskState.Terminated || CompressResults)
                        {
                            Log(DateTime.Now + "\t" + _si.FileName + " " + _si.Arguments + " terminated.");
                        }
                        // The process can exit between the check and Kill. Any exception from
                        // these calls is swallowed so Terminate never throws.
                        try
                        {
                            _process.StandardOutput.Close();
                            if (!_process.HasExited)
                            {
                                _process.Kill();
                            }
                        }
                        catch
                        { //ignore any exceptions
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        public override Task Clone()
        {
	        // Only the definition and state are copied. The clone has no process and its times
	        // start at MinValue.
	        var clone = new ExecutableTask(Name)
	        {
		        Command = Command
	        };
	        // The dependency array is sized to match but left empty; the IDs are passed to
	        // AddDependencies.
	        if (_dependencies != null) {
                clone._dependencies = new Task[_dependencies.Length];
            }
            clone.AddDependencies(_dependentIDs);
            clone.TaskID      = TaskID;
            clone.Input       = Input;
            clone.Output      = Output;
            clone.Parameters  = Parameters;
            clone.State       = State;
            return clone;
        }


        /// <summary>
        /// Read process output, and make it available to control.
        /// This method is run on a different thread.
        /// </summary>
        protected void ReadStandardOutput()
        {
            // Runs on its own thread while Run reads standard error. Reading both redirected pipes
            // on one thread can block if the unread pipe fills. Terminate closes this stream, so
            // the read may throw; that just ends the thread.
            try
            {
                if(_process == null) return;
                StandardOutput = _process.StandardOutput.ReadToEnd();
            }
            catch
            { //ignore exception
            }
        }

        /// <summary>
        /// Execute the task.
        /// </summary>
        public override void Run()
        {
	        // Created before the early return and the try block so the log lines in the catch
	        // block and in Terminate never see a null _si.
	        _si = new ProcessStartInfo();
	        if (State == TaskState.Terminated) return;
	        try
	        {
		        Monitor.Enter(this);
		        _timeStart = DateTime.Now;
	        }
	        finally
	        {
		        Monitor.Exit(this);
	        }


            try
            {
                var workingDirectory = SearchEngine.workingDirectory() ;
                var currentAssembly = Assembly.GetExecutingAssembly();
                // Under shadow copying, Location points into the shadow-copy cache. CodeBase gives
                // the real install directory, where the executable lives.
                var assemblyPath = AppDomain.CurrentDomain.ShadowCopyFiles ?
                    new Uri(currentAssembly.CodeBase).LocalPath : currentAssembly.Location;
                var strDLL = Path.GetDirectoryName(assemblyPath) + Path.DirectorySeparatorChar;

                // Redirection requires UseShellExecute to be false.
                _si.UseShellExecute = false;
                _si.CreateNoWindow = true;
                _si.RedirectStandardError = true;
                _si.RedirectStandardInput = false;
                _si.RedirectStandardOutput = true;
                _si.ErrorDialog = false;

                // Positional layout: parameters, quoted input list file, quoted output path,
                // flags. Example: Parameters "op mod", Input "a b", Output "r.xml" give
                // "\"<wd>op\" mod \"<wd><cmd>_input_<id>.xml\" \"<wd>r.xml\" <flags>".
                _si.Arguments = ParseParameters() + 
                    " "        +
                    ParseInput() +
                    " \""      + 
                    workingDirectory + Output.TrimEnd() + 
                    "\" " +
                    Flags;

	            if (ActualNumThreads > 1)
	            {
		            _si.Arguments += " -MaxNumThreads" + ActualNumThreads;
	            }

	            // The executable and its working directory are the assembly directory, so every
	            // file argument is made absolute with the working directory.
	            _si.FileName = strDLL + Command;
                _si.WorkingDirectory = strDLL;

                Log(DateTime.Now + "\t" + _si.FileName + " " + _si.Arguments);

                // State check and start share one lock with Terminate, so Terminate either sees no
                // process and the start is skipped, or sees a started process it can kill.
                Monitor.Enter(this);
                try
                {
                    if(State != TaskState.Terminated)
                    {
                        _process        = Process.Start(_si);
                        State           = TaskState.Running;
                        var readThread  = new Thread(ReadStandardOutput);
                        readThread.Start();
                    }
                    else if (Input != string.Empty)
                    {
                        // terminated as it started: no input list of it is left
                        File.Delete(InputListFile);
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }

                var exitCode = 0;
                if (_process != null)
                {
                    // Must finish before WaitForExit; otherwise a full error pipe would keep the
                    // process from exiting.
                    Error = _process.StandardError.ReadToEnd(); // Read error stream. This cannot be read parallel to standard output

                    _process.WaitForExit();
                    exitCode = _process.ExitCode;

                    // A nonzero exit code fails the task even with empty standard error, for
                    // example "Exit code:3".
                    if (exitCode != 0) Error += "Exit code:" + exitCode;

                    Monitor.Enter(this);
                    try
                    {
                        // CPU time is saved before _process is cleared, so CPUTime switches from
                        // the live value to the stored one under the same lock.
                        _timeCPU = _process.TotalProcessorTime;
                        _process = null;
                    }
                    finally
                    {
                        Monitor.Exit(this);
                    }
                }

                // A terminated task keeps its Terminated state unless CompressResults is set; then
                // the result is logged and the state replaced.
                if (State != TaskState.Terminated || CompressResults)
                {
                    Log(DateTime.Now + "\t" + _si.FileName + " " + _si.Arguments + "\t" + Error);
	                // Success needs both an empty error stream and a zero exit code. Any output on
	                // standard error fails the task.
	                State = string.IsNullOrEmpty(Error) && exitCode == 0 ? TaskState.Success : TaskState.Fail;
                }
            }
            catch(Exception e)
            {
                // Any exception, such as a missing executable or a failed write of the input list,
                // ends in the Error state; the stop time is still recorded below.
                Log(DateTime.Now + "\t" + _si.FileName + " " + _si.Arguments + "\tException: " + e.Message);
                State = TaskState.Error;
            }

            Monitor.Enter(this);
            try
            {
                _timeStop = DateTime.Now;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Start time of process.
        /// </summary>
        public override DateTime StartTime
        {
            get
            {
                try
                {
                    Monitor.Enter(this);
                    return _timeStart;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Stop time of process.
        /// </summary>
        public override DateTime StopTime
        {
            get
            {
                try
                {
                    Monitor.Enter(this);
                    return _timeStop;
                }
                finally
                {
                    Monitor.Exit(this);
                }

            }
        }

        /// <summary>
        /// Execution duration of process.
        /// </summary>
        public override TimeSpan Duration
        {
            get
            {
                try
                {
                    Monitor.Enter(this);
                    // Not started gives zero; still running gives the time elapsed so far.
                    if (_timeStart == DateTime.MinValue)
                        return TimeSpan.Zero;
                    if (_timeStop == DateTime.MinValue)
                        return (DateTime.Now - _timeStart);
                    return (_timeStop - _timeStart);
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// CPU time used by process.
        /// </summary>
        public override TimeSpan CPUTime
        {
            get
            {
                try
                {
                    Monitor.Enter(this);
                    // Live value while the process runs, stored value after Run has finished with
                    // it.
                    return (_process != null) ? _process.TotalProcessorTime : _timeCPU;
                }
                finally
                {
                    Monitor.Exit(this);
                }

            }
        }


        string ParseParameters()
        {
            var workingDirectory = SearchEngine.workingDirectory();

            //Parameters may contain a "#" which is not related to module/operation.
            //Therefore, whether operation and module were used is decided by how many parameters were provided.
            //If there are exactly two parameters (operation and module) the working directory is prepended
            //to the first one only; otherwise it is prepended to the whole parameter string.

            var splits = Parameters.Split(new[] { ' ' });

            // Example: "op mod" gives "\"<wd>op\" mod", and "a b c" gives "\"<wd>a b c\"". An
            // empty string splits into one token and gives "\"<wd>\"".
            if (2 == splits.Length)
                return "\"" + workingDirectory + splits[0] + "\" " + splits[1];
            else
                return "\"" + workingDirectory + Parameters + "\"";
        }

        /// <summary>
        /// The list of input files handed to the program.
        /// </summary>
        string InputListFile
        {
            // WorkflowID keeps workflows running the same command from sharing a list file.
            // Example: Command "X.exe", WorkflowID 7 give "<wd>X_input_7.xml".
            get { return SearchEngine.workingDirectory() + Path.GetFileNameWithoutExtension(Command) + "_input_" + WorkflowID + ".xml"; }
        }

        string ParseInput()
        {
            var workingDirectory = SearchEngine.workingDirectory();

            var finput = string.Empty;
            //-------- form input parameters--------
            if (Input != string.Empty)
            {
                //parse parameters and add to list
                var fileList = new FileList();
                // Consecutive spaces give empty tokens, which become entries equal to the bare
                // working directory.
                var inputFileTokens = Input.Split(new[] { ' ' }); //file list should be a space delimited list of file names
                foreach (var fname in inputFileTokens)
                {
                    var fli = new FileListItem { Path = workingDirectory + fname };
                    fileList.Add(fli);
                }

                finput = InputListFile;
                // The using declaration closes the file at method end, so it is complete before
                // Run starts the process.
                using var sw = new StreamWriter(new ocfstream(finput, Encrypted));
                sw.Write(fileList.ToXMLString());
            }
            // With no input this yields the empty quoted argument "\"\"", which keeps the
            // positional argument layout.
            return "\"" + finput + "\"";
        }
	}
}
