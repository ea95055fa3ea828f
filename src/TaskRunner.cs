/*
 * Runs workflow tasks on a fixed set of worker threads, all in static state. Init creates one
 * slot, one event and one worker per task count, a named semaphore with that many permits, and a
 * one-shot timer that re-arms after each report. A report copies the slot states into info and
 * sends them to the WorkflowRunner. The returned array is read slot by slot: a Submitted task is
 * stored and its slot event is set, waking a worker, which takes semaphore permits, runs the task,
 * releases the permits and reports again. Terminate and Stop clear the slots and signal the events
 * so that the workers exit.
 */
using System;
using System.Threading;
using System.IO;
using System.Management;
using System.Configuration;
using System.Reflection;
using System.Timers;

namespace ABI.ProteinPilot.WorkflowEngine
{
	public class TaskRunner
	{
		private static AutoResetEvent[] _events;
		private static Thread[] _threads;
        /// <summary>
        /// Read by GetNumberOfTasks, so a new value affects only thread sets created after it is
        /// set.
        /// </summary>
        private static uint _maxNumTasks = 2;
        /// <summary>
        /// This is 512 MiB, which is 536870912 bytes.
        /// </summary>
        private const ulong MINIMUMMEMORYPERTASK = 512 * 1024 * 1024;

        public static uint MaxNumTasks
        {
            get { return TaskRunner._maxNumTasks; }
            internal set { TaskRunner._maxNumTasks = value; }
        }
        private static Task[] _tasks;
		private static string _workingDirectory=string.Empty;
		protected static TaskRunnerInfo info;
		protected static System.Timers.Timer timer;
		private static WorkflowRunner _workflowRunner;
		private static System.Threading.Semaphore _semaphore;
		private static bool _runningGrid;
		private static bool _isRunning; //Distinguish in timer when terminated
		/// <summary>
		/// This flag is 1 while a report is in progress; a timer report and a worker report can
		/// arrive together, and only the one that sets the flag runs.
		/// </summary>
		private static int _reportEventSync;

        public static void Init()
        {
            _workingDirectory = SearchEngine.workingDirectory();
            _runningGrid = "true" == ConfigurationManager.AppSettings["Grid"];
            initTaskThreads(GetNumberOfTasks());
            createTimer();
        }

        internal static Boolean TurnOffResourceCalculation { get; set; }

        public static void SetMaximumNumberOfTasks(UInt32 max)
        {
            _maxNumTasks = max;
        }

        /// <summary>
        /// The events and the task array are created before any thread starts, because Run calls
        /// WaitAny on _events and reads _tasks as soon as it starts.
        /// </summary>
        private static void initTaskThreads(int n)
        {
            bool createdNew;
            _semaphore = new Semaphore(n, n, "Global\\WorkflowEngineTaskSemaphore", out createdNew);
            info = new TaskRunnerInfo(n);
            info.MachineName = Environment.MachineName;

            _events = new AutoResetEvent[n];
            _tasks = new Task[n];
            _threads = new Thread[n];
            for (int i = 0; i < n; ++i)
            {
                _events[i] = new AutoResetEvent(false);
            }
            for (int i = 0; i < n; ++i)
            {
                _threads[i] = new Thread(new ThreadStart(Run));
                _threads[i].Start();
            }
        }

        internal static UInt64 TotalInstalledMemory
        {
            get
            {
                Microsoft.VisualBasic.Devices.ComputerInfo ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
                return ci.TotalPhysicalMemory;
            }
        }

        internal static UInt32 NumProcessors
        {
            get
            {
                return (UInt32)System.Environment.ProcessorCount;
            }
        }
        /// <summary>
        /// The memory term is a rounded-up division: with 1.5 GiB, (1610612736 - 1) / 536870912 = 2
        /// and 1 + 2 = 3; with a cap of 4 and 8 processors the result is 3. With 4 GiB the memory
        /// term is 8, and the default cap of 2 and 4 processors give 2.
        /// </summary>
        internal static Int32 GetNumberOfTasks(UInt64 memSize, UInt32 numProcessors)
        {
            // at least one task, at most MaxNumTasks, at most n processors, at most memory/MINIMUMMEMORYPERTASK
            Int32 ntasks = (Int32)Math.Min(1 + (memSize - 1) / MINIMUMMEMORYPERTASK, _maxNumTasks);
            Int32 maxtasks = (Int32)Math.Min(numProcessors, ntasks);

            return maxtasks;
        }

        public static Int32 GetNumberOfTasks()
        {
            return GetNumberOfTasks(TotalInstalledMemory, NumProcessors);
        }
		private static void createTimer() 
		{
			string s = ConfigurationManager.AppSettings["LifeCycleInterval"];
			if(string.IsNullOrEmpty(s))
			{
				s="5000";
			}
			timer = new System.Timers.Timer();
			// With AutoReset off, the timer fires once; the Elapsed handler restarts it after each
			// report, so reports never overlap and the interval is counted from the end of the
			// previous report.
			timer.AutoReset = false;
			timer.Interval = Double.Parse(s);
			timer.Enabled = false;
			timer.Elapsed+=new ElapsedEventHandler(reportEvent);
			_reportEventSync = 0;
			_isRunning=true;
			timer.Start();
		}

		private static void reportEvent() 
		{
			// Sets the flag from 0 to 1 atomically; a caller that finds it already at 1 returns
			// without reporting.
			int lockTaken = System.Threading.Interlocked.CompareExchange(ref _reportEventSync, 0x01, 0x00);
			if(lockTaken==0x00)
			{
				try
				{ 
					UpdateInfo();
					WorkflowRunner runner = getWorkflowRunner();
					// The returned array is indexed by slot, in the same order as info.States and
					// _tasks.
					Task[] tasks = runner.Report(info);
					for (int i = 0; i < tasks.Length; ++i)
					{ 
						// terminate terminated tasks
						Task task = tasks[i];
						if(task!=null)
						{
							switch(task.State)
							{ 
								case Task.TaskState.Submitted:
								{
									_tasks[i] = task;
									// Each event is an AutoResetEvent, so setting it wakes exactly
									// one waiting worker; that worker takes whatever task is in
									// this slot, not a slot of its own.
									_events[i].Set();
									break;
								}
								case Task.TaskState.Terminated:
								{
									_tasks[i].Terminate();
									_tasks[i]=null;
									break;
								}
								case Task.TaskState.Finished:
								{
									// A task that the runner reports as Finished is recorded here
									// as an error, with its name in the message.
									task.Error = task.Name + " failed to run.";
									task.State = Task.TaskState.Error;
									_tasks[i] = task;
									break;
								}
							} // switch task.state
						} // if task != null
					} // for
				} // try
				catch
				{ // a failed report is made again by the next one
				}
				finally
				{ 
					// Clearing the flag in finally lets the next report run even when this one
					// threw.
					_reportEventSync = 0x00;
				} // finally
				
			} // if lock taken
		
		}
		private static void reportEvent(object source, ElapsedEventArgs e) 
		{
			// Once Terminate has cleared _isRunning, the handler returns without restarting the
			// timer, so reporting stops for good.
			if(!_isRunning) { return;}
			reportEvent();		
			timer.Start(); 
		}

        protected static void UpdateInfo()
        {
            // An empty slot is reported as Idle with an empty ID; otherwise the slot reports its
            // task's ID and state.
            for (int i = 0; i < _tasks.Length; ++i)
            {
                Task task = _tasks[i];
                if (task == null)
                {
                    info.States[i].ID = "";
                    info.States[i].State = Task.TaskState.Idle;
                }
                else
                {
                    info.States[i].ID = task.TaskID;
                    info.States[i].State = task.State;
                }
            }
        }

		private static void Run()
		{
			while (true)
			{
				// The returned index is the slot whose event was set, and that slot's task is the
				// one this worker runs.
				int eventIndx = WaitHandle.WaitAny(_events);
				
				// expected termination
				Task t = _tasks[eventIndx];
				// Stop empties every slot before setting its event, so a worker that wakes to a
				// null task returns.
				if(t==null)
				{ 
						return;
				}
				// getting xml files, if not local
				if (RunningGrid)
				{
					if (!string.IsNullOrEmpty(t.Input))
					{
						string xmlString;
						WorkflowRunner runner = getWorkflowRunner();

						// In grid mode, Input is a space-separated list of file names; each file
						// is pulled from the runner and written under the same name in the working
						// directory.
						string[] fileNames = t.Input.Split(new char[] { ' ' });
						foreach (string fileName in fileNames)
						{
							xmlString = runner.PullFile(info, fileName);
                            using (StreamWriter sw = new StreamWriter(_workingDirectory + fileName))
                            {
                                sw.Write(xmlString);
                            }
                        }
					}
				}
				// starts a search if a slot is available
				int releaseCount = 0;
				try
				{
					bool iSharedDataAcquired = false;
					while (!iSharedDataAcquired && t.State != Task.TaskState.Terminated)
					{
						// Waits one second at a time so that a task terminated while it waits
						// stops the waiting; in that case no permit is held and ActualNumThreads
						// is 0.
						iSharedDataAcquired = _semaphore.WaitOne(1000);
					}
					
					t.ActualNumThreads = iSharedDataAcquired ? 1 : 0;
					// Takes further permits while they are free at once, up to
					// PreferredNumThreads. For example, with a preference of 3 and two free
					// permits, the task runs with 2.
					while (iSharedDataAcquired && t.ActualNumThreads < t.PreferredNumThreads)
					{
						iSharedDataAcquired = _semaphore.WaitOne(1);
						if(iSharedDataAcquired)
						{
							t.ActualNumThreads++;
						}
					}
					
					t.Run();
				}
				finally
				{
					//Release semaphore
					for (int i = 0; i < t.ActualNumThreads; i++)
					{ 
						_semaphore.Release();
					}
				}

				//report immediately in case a task fails and the next task is waiting
				reportEvent();
			}
		}


		protected static void Stop()
		{
			timer.Stop();
			for (int i = 0; i < _tasks.Length; ++i)
			{
				_tasks[i] = null;
				_events[i].Set();
				// Yield gives the woken worker a chance to see the empty slot and return before
				// the thread is checked and aborted if it is still alive.
				Thread.Yield();
				if(_threads[i].IsAlive)
				{ 
					_threads[i].Abort();
				}
			}
			
		}

		public static void Terminate()
		{
			// _isRunning is cleared first so that a timer firing during shutdown does not restart
			// itself.
			_isRunning = false;
			foreach (Task task in _tasks)
			{
				if(task!=null)
				{ 
					task.Terminate();
				}
			}
			Stop();

		}


		public static Version WorkflowEngineVersion
		{
			get
			{
				// Reads the version of the assembly that defines info's type; this needs info to
				// have been created by Init.
				return System.Reflection.Assembly.GetAssembly(TaskRunner.info.GetType()).GetName().Version;
			}
			
		}
		#region Helper methods

		public static bool RunningGrid
		{
			get { return _runningGrid; }
		}


		/// <summary>
		/// Creates the runner on first use: in grid mode a proxy to the object at the
		/// WorkflowRunnerAddress setting, otherwise a local instance; every later call returns the
		/// same object.
		/// </summary>
		private static WorkflowRunner getWorkflowRunner()
		{
			if (_workflowRunner == null)
			{
				if (RunningGrid)
				{
					string url = System.Configuration.ConfigurationManager.AppSettings["WorkflowRunnerAddress"];
					_workflowRunner = (WorkflowRunner)Activator.GetObject(typeof(WorkflowRunner), url);
				}
				else
				{
					_workflowRunner = new WorkflowRunner();
				}
			}
			return _workflowRunner;
		}
		#endregion


		#region TaskRunner info class

		[Serializable]
		public class TaskRunnerInfo : IComparable
		{
			public string MachineName = string.Empty;
			/// <summary>
			/// Holds one entry per task slot, in the same order as _tasks.
			/// </summary>
			public TaskStateEx[] States;

			[System.NonSerialized()]
			public int TicksSinceLastUpdate;

			public TaskRunnerInfo(int nTasks)
			{ 
				States = new TaskStateEx[nTasks];
				for (int i = 0; i < nTasks; i++) 
				{
					States[i] = new TaskStateEx();
				}
			}


            #region IComparable Members

            /// <summary>
            /// Compares by MachineName, against either a string or another TaskRunnerInfo; any
            /// other type sorts first (returns -1), and a null argument throws on obj.GetType().
            /// </summary>
            public int CompareTo(object obj)
            {
                if (ReferenceEquals(obj.GetType(), Type.GetType("System.String")))
                {
                    return this.MachineName.CompareTo((string)obj);
                }
                if (ReferenceEquals(this.GetType(), obj.GetType()))
                {
                    return this.MachineName.CompareTo(((TaskRunnerInfo)obj).MachineName);
                }
                return -1;
            }

            [Serializable]
            public class TaskStateEx
            {
                public Task.TaskState State;
                public string ID = "";
                public void Reset()
                {
                    ID = "";
                    State = Task.TaskState.Idle;
                }
            }
        }
        #endregion

        #endregion
    }


}
