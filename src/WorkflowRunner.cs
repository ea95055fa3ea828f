/*
 * Runs a remoting service that schedules the tasks of protein searches onto task runners and
 * serves their results back to clients. A client calls CreateSearch, then AddWorkflow once per
 * workflow, then AddFinishTask; these queue tasks in the pending list, with dependencies joining
 * workflow tasks, an optional focusing task and the finish task. Task runners call Report
 * (directly or through PushFile) with the state of each workspace slot; each call refreshes that
 * runner's liveness, drops runners that have gone silent, records finished, failed and terminated
 * tasks, and hands ready tasks back one per free slot. All scheduling state is static and shared
 * by every instance, and every change to it is made while holding the monitor of the pending task
 * list. DeleteSearch and Destroy withdraw tasks, then either archive the search's files with 7za
 * or delete them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Configuration;

using System.Runtime.Remoting;

using ABSciex.ProteinObjects;
using ABI.ProteinPilot.WorkflowEngine;

namespace ABI.ProteinPilot.WorkflowEngine
{
    /// <summary>
    /// Derives from MarshalByRefObject so remote clients and runners call this object by reference;
    /// the instance fields only hold open chunk-reading streams and the keep-results flag, while
    /// all scheduling state is static.
    /// </summary>
    public class WorkflowRunner : MarshalByRefObject
    {
        #region Constants
        /// <summary>
        /// {0} is filled with a search id for the finish task's parameters, or with a workflow id
        /// (search id plus index) for a workflow's parameters.
        /// </summary>
        private const string g_searchParametersFileNameMask = "param_{0}.xml";
        /// <summary>
        /// The finish task runs progroup.exe on the results of all workflows of a search and writes
        /// result.xml.
        /// </summary>
        private const string g_finishTaskName = "progroup";
        private const string g_finishTaskCommand = "progroup.exe";
        private const string g_finishTaskOutput = "result.xml";
        private const string g_finishTaskParameters = "param.xml";
        /// <summary>
        /// {0} is the search id, so each search has its own log.
        /// </summary>
        private const string g_finishTaskLogFileMask = "log_{0}.txt";
        private const bool g_finishTaskWriteLog = true;

        /// <summary>
        /// The focusing task runs the same executable as the finish task, switched by the
        /// -FocusingMode flag.
        /// </summary>
        private const string g_focusingTaskName = "focusing";
        private const string g_focusingTaskCommand = "progroup.exe";
        private const string g_focusingTaskOutput = "focusingresult.xml";
        private const string g_focusingTaskParameters = "param.xml";

        private const string g_focusingTaskLogFileMask = "log_{0}.txt";
        private const bool g_focusingTaskWriteLog = true;
        private const string g_focusingFlags = "-FocusingMode";

        /// <summary>
        /// {0} is the workflow id; each workflow gets its own copy of the peak list in the working
        /// directory.
        /// </summary>
        private const string g_peakFileMask = "peaklist_{0}.xml";
        /// <summary>
        /// Separates file names when several inputs are joined into one Input string.
        /// </summary>
        private const char g_commandDelimiter = ' ';
        #endregion // Constants

        #region Members

        /// <summary>
        /// The listener thread blocks on this event; Stop sets it and Start resets it before
        /// starting the thread.
        /// </summary>
        private static readonly ManualResetEvent _stopListenerEvent = new ManualResetEvent(false);
        private static Thread _listener;
        /// <summary>
        /// Pending tasks not yet handed to a runner; this list is also the lock object that guards
        /// every other static collection here.
        /// </summary>
        private static readonly List<Task> _tasks = new List<Task>();
        /// <summary>
        /// Tasks handed to runners; re-sorted after every Add so the BinarySearch lookups by TaskID
        /// keep working.
        /// </summary>
        private static readonly List<Task> _submittedTasks = new List<Task>();
        /// <summary>
        /// Kept sorted by Search.ID (see Search.CompareTo) so lookups can BinarySearch with a probe
        /// that only carries an ID.
        /// </summary>
        private static readonly List<Search> _searches = new List<Search>();
        /// <summary>
        /// Null until initTaskRunners runs, and set back to null by Destroy in local mode.
        /// </summary>
        private static List<TaskRunner.TaskRunnerInfo> _taskRunners;

        /// <summary>
        /// Milliseconds a runner may go without reporting before it is dropped; listen can replace
        /// it from the TaskRunnerLifeTimeInterval setting.
        /// </summary>
        private static int _taskRunnerLifeTimeInterval = 60000;

        /// <summary>
        /// Open stream of the HTML report currently being read in chunks, reused across calls while
        /// the same search id is requested.
        /// </summary>
        private FileStream _progroupXML_stream;
        private FileStream _progroup_stream;
        /// <summary>
        /// Search id whose result XML stream is open; a different id closes and reopens the stream.
        /// </summary>
        private string _progroupXML_stream_id;
        private string _progroup_stream_id;

        private bool m_force_keep_results = false;

        #endregion // Members

        public void SetMaximumNumberOfTasks(uint max)
        {
            TaskRunner.SetMaximumNumberOfTasks(max);
        }

        /// <summary>
        /// Double-checked initialisation: the second check under the lock makes concurrent first
        /// callers create the list and call TaskRunner.Init only once. It also sets _isRunning,
        /// which UpdateTaskRunnerInfo needs before it will accept any report. In grid mode no local
        /// TaskRunner is started.
        /// </summary>
        private void initTaskRunners()
        {
            if (_taskRunners == null)
            {
                Monitor.Enter(_tasks);
                try
                {
                    if (_taskRunners == null)
                    {
                        _isRunning = true;
                        if (!RunningGrid)
                            TaskRunner.Init();
                        _taskRunners = new List<TaskRunner.TaskRunnerInfo>();
                    }
                }
                finally
                {
                    Monitor.Exit(_tasks);
                }
            }
        }

        /// <summary>
        /// Every use of the runner list goes through this getter, so the list and the local runner
        /// are created on first use.
        /// </summary>
        private List<TaskRunner.TaskRunnerInfo> taskRunners
        {
            get
            {
                initTaskRunners();
                return _taskRunners;
            }
        }

        #region Internal classes

        /// <summary>
        /// One search: its workflows with their tasks, the optional focusing task, the finish task
        /// and the state clients poll through IsSearchFinished.
        /// </summary>
        private class Search : IComparable<Search>
        {
            /// <summary>
            /// The constructor body runs after the field initialisers, so a new search starts Idle,
            /// not None. FinishTask is a NeverRunTask placeholder until AddFinishTask replaces it.
            /// </summary>
            public Search()
            {
                FinishTask = new NeverRunTask();
                FocusingTask = null;
                state = Task.TaskState.Idle;
            }

            /// <summary>
            /// Orders by ID only, which is why lookups build a throwaway Search with just the ID
            /// set.
            /// </summary>
            public int CompareTo(Search obj)
            {
                return ID.CompareTo(obj.ID);
            }

            public string ID;
            public Task FinishTask;
            public Task FocusingTask;
            public List<IWorkflow> Workflows = new List<IWorkflow>();
            public Task.TaskState state = Task.TaskState.None;
        }

        #endregion Internal classes

        #region Remoting Interface

        /// <summary>
        /// Clears _isRunning first so reports arriving during teardown are ignored, then deletes
        /// searches until none are left. Each DeleteSearch removes the search it found, so the loop
        /// shrinks the list on every pass.
        /// </summary>
        public void Destroy()
        {
            _isRunning = false;
            while (_searches.Count > 0)
            {
                DeleteSearch( _searches[0].ID );
            }

            // In grid mode no local TaskRunner was started, so there is nothing to terminate.
            if( RunningGrid )
                return;
            else
            {
                Monitor.Enter(_tasks);
                try
                {
                    if (_taskRunners != null)
                    {
                        TaskRunner.Terminate();
                        _taskRunners = null;
                    }
                }
                finally
                {
                    Monitor.Exit(_tasks);
                }
            }
        }

        #region Listener
        /// <summary>
        /// Body of the listener thread. It applies the lifetime override (int.Parse throws on a
        /// non-numeric value) and registers this type as a singleton SOAP endpoint. It then blocks
        /// until Stop sets the event.
        /// </summary>
        private static void listen()
        {
            string searchTimeout = ConfigurationManager.AppSettings["TaskRunnerLifeTimeInterval"];
            if (!string.IsNullOrEmpty(searchTimeout))
                _taskRunnerLifeTimeInterval = int.Parse(searchTimeout);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(WorkflowRunner),
                "WorkflowRunner.SOAP", WellKnownObjectMode.Singleton);
            _stopListenerEvent.WaitOne();
        }

        /// <summary>
        /// Appends one line when the WorkflowRunnerLog setting is absent or exactly "true"; any
        /// other value turns logging off. The file is opened and closed per message.
        /// </summary>
        private void logMessage(string msg)
        {
            string workflowRunnerLog = ConfigurationManager.AppSettings["WorkflowRunnerLog"];
            if (workflowRunnerLog == null || workflowRunnerLog == "true")
            {
                using (StreamWriter sw = File.AppendText(SearchEngine.workingDirectory() + "WorkflowRunner.log"))
                {
                    sw.WriteLine(msg);
                }
            }
        }
        #endregion Listener

        /// <summary>
        /// Drops a runner that stopped reporting and salvages its work. For each occupied slot, a
        /// submitted task already marked Terminated (its search was deleted) is forgotten. Any
        /// other submitted task is reset to Idle and returned to the pending list so another runner
        /// can receive it.
        /// </summary>
        private void removeRunner(int i)
        {
            TaskRunner.TaskRunnerInfo runner = taskRunners[i];
            foreach (TaskRunner.TaskRunnerInfo.TaskStateEx ts in runner.States)
            {
                if (string.IsNullOrEmpty(ts.ID))
                    continue;
                // The probe task carries only the reported TaskID, which is all the lookup in the
                // sorted submitted list uses.
                int j = _submittedTasks.BinarySearch(new ExecutableTask("") { TaskID = ts.ID });
                if (j >= 0)
                {
                    Task task = _submittedTasks[j];
                    if (task.State == Task.TaskState.Terminated)
                    {
                        _submittedTasks.RemoveAt(j);
                        continue;
                    }
                    else
                    {
                        _submittedTasks.RemoveAt(j);
                        task.State = Task.TaskState.Idle;
                        _tasks.Add(task);
                    }
                }
            }
            // The caller must not advance its index after this removal, because the next runner
            // has shifted into position i.
            taskRunners.RemoveAt(i);
        }

        /// <summary>
        /// Stamps the reporting runner with the current TickCount and stores it in place of its
        /// previous entry, or appends it if it is new. Every other runner whose stamp is older than
        /// the lifetime interval is removed along the way. Called only from Report, under the lock.
        /// </summary>
        protected void UpdateTaskRunnerInfo(TaskRunner.TaskRunnerInfo runnerInfo)
        {
            if (!_isRunning)
                return;
            runnerInfo.TicksSinceLastUpdate = Environment.TickCount;

            int runnerIndex = -1;
            // first remove old runners
            int i = 0;
            while (i < taskRunners.Count)
            {
                TaskRunner.TaskRunnerInfo currentRunner = taskRunners[i];
                if (currentRunner.CompareTo(runnerInfo) == 0)
                {
                    taskRunners[i] = runnerInfo;
                    runnerIndex = i;
                    ++i;
                    continue;
                }
                // Example: with the default 60000 ms interval, a runner last stamped at tick 1000
                // and checked at tick 62000 gives 61000, so it is removed.
                int timeDifference = Environment.TickCount - currentRunner.TicksSinceLastUpdate;
                if (timeDifference > _taskRunnerLifeTimeInterval)
                {
                    removeRunner(i);
                    continue;
                }
                ++i;
            }
            // add the new runner
            if (runnerIndex == -1)
                taskRunners.Add(runnerInfo);
        }
        /// <summary>
        /// Finds submitted tasks that were terminated (their search was deleted) and returns each
        /// one in the slot of the workspace that reports it, removing it from the submitted list.
        /// Slot index j advances for every state, empty ones included, so the output stays aligned
        /// with runnerInfo.States.
        /// </summary>
        private static void commitTerminated(TaskRunner.TaskRunnerInfo runnerInfo, ref Task[] tasks2run)
        {
            int j = 0;
            foreach (TaskRunner.TaskRunnerInfo.TaskStateEx ts in runnerInfo.States)
            {
                if (!string.IsNullOrEmpty(ts.ID))
                {
                    int i = _submittedTasks.BinarySearch(new ExecutableTask("") { TaskID = ts.ID });
                    if (i >= 0)
                    {
                        Task task = _submittedTasks[i];
                        if (task.State == Task.TaskState.Terminated)
                        {
                            tasks2run[j] = task;
                            _submittedTasks.RemoveAt(i);
                        }
                    }
                }
                ++j;
            }
        }
        /// <summary>
        /// Removes a failed task from the submitted list and copies the reported state onto the
        /// task and onto its search, which is how IsSearchFinished learns of the failure.
        /// </summary>
        private static void processError(TaskRunner.TaskRunnerInfo.TaskStateEx state)
        {
            int i = _submittedTasks.BinarySearch(new ExecutableTask("") { TaskID = state.ID });
            if (i >= 0)
            {
                Task task = _submittedTasks[i];
                _submittedTasks.RemoveAt(i);
                task.State = state.State;

                Search search = findTaskSearch(task);
                if (search != null)
                    search.state = state.State;
            }
        }
        /// <summary>
        /// Linear search for the search that owns a task: its finish task, its focusing task or any
        /// task of its workflows. Returns null for a task no search owns; &amp;&amp; binds tighter
        /// than ||, so each null check guards its own comparison.
        /// </summary>
        private static Search findTaskSearch(Task task)
        {
            foreach (Search search in _searches)
            {
                if (search.FinishTask != null && search.FinishTask.CompareTo(task) == 0 ||
                    search.FocusingTask != null && search.FocusingTask.CompareTo(task) == 0)
                    return search;
                foreach (IWorkflow workflow in search.Workflows)
                {
                    Task[] tasks = workflow.Tasks;
                    if (Array.Find<Task>(tasks, (x => x.CompareTo(task) == 0)) != null)
                        return search;
                }
            }
            return null;
        }
        /// <summary>
        /// Only completion of a search's finish task changes the search state; intermediate
        /// workflow tasks finishing leave the search Running.
        /// </summary>
        private static void removeFinishedTask(TaskRunner.TaskRunnerInfo.TaskStateEx state)
        {
            int i = _submittedTasks.BinarySearch(new ExecutableTask("") { TaskID = state.ID });
            if (i >= 0)
            {
                Task task = _submittedTasks[i];
                _submittedTasks.RemoveAt(i);
                task.State = state.State;

                foreach (Search search in _searches)
                {
                    if (search.FinishTask == task)
                    {
                        search.state = task.State;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Scans the pending list from index i for the first ready task that belongs to a search.
        /// It moves that task to the submitted list, marks it Submitted and marks its search
        /// Running. Ready tasks without a search are skipped and stay pending. Because the chosen
        /// task is removed at i, the returned i already points at the next unscanned task. If
        /// nothing is ready, it returns _tasks.Count and leaves the slot unchanged.
        /// </summary>
        private int submitReadyTask(int i, ref Task task)
        {
            for (; i < _tasks.Count; ++i)
            {
                Task candidate = _tasks[i];
                if (candidate.IsReady())
                {
                    Search search = findTaskSearch(candidate);
                    if (search != null)
                    {
                        if (task != null)
                        {
                            logMessage("not null");
                        }

                        task = candidate;
                        _submittedTasks.Add(task);
                        // Re-sorting after each Add keeps the BinarySearch lookups in the other
                        // methods valid.
                        _submittedTasks.Sort();
                        _tasks.RemoveAt(i);
                        task.State = Task.TaskState.Submitted;
                        search.state = Task.TaskState.Running;
                        break;
                    }
                }
            }
            return i;
        }
        /// <summary>
        /// Walks the runner's workspace slots. A slot reporting Error or Finished first has its
        /// outcome recorded, then it and any Idle slot receive the next ready task. Slots in other
        /// states keep whatever commitTerminated put there. j carries the scan position across
        /// slots, so tasks passed over for one slot are not scanned again for the next. Example:
        /// states [Idle, Running, Finished] can fill slots 0 and 2.
        /// </summary>
        private void commitReadyTasks(TaskRunner.TaskRunnerInfo runnerInfo, ref Task[] tasks2run)
        {
            int j = 0;
            // handle occupied workspaces
            for (int i = 0; i < runnerInfo.States.Length; ++i)
            {
                TaskRunner.TaskRunnerInfo.TaskStateEx state = runnerInfo.States[i];
                switch (state.State)
                {
                    case Task.TaskState.Error:
                        processError(state);
                        j = submitReadyTask(j, ref tasks2run[i]);
                        break;
                    case Task.TaskState.Finished:
                        removeFinishedTask(state);
                        j = submitReadyTask(j, ref tasks2run[i]);
                        break;
                    case Task.TaskState.Idle:
                        j = submitReadyTask(j, ref tasks2run[i]);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns one entry per workspace slot, where null means nothing new for that slot.
        /// Terminated tasks are placed first so the runner learns of them; ready tasks are assigned
        /// after.
        /// </summary>
        protected Task[] CommitTasks(TaskRunner.TaskRunnerInfo runnerInfo)
        {
            Task[] tasks2run = new Task[runnerInfo.States.Length];
            for (int i = 0; i < tasks2run.Length; ++i)
                tasks2run[i] = null;

            // 1. find all terminated tasks that belong to the task runner
            commitTerminated(runnerInfo, ref tasks2run);
            // 3. find all ready to run tasks for previously finished tasks and terminated tasks
            //    and assign to the task runner
            // 4. find all tasks that can be finished (i.e. all their children are finished)
            //    and assign to one of task runners
            commitReadyTasks(runnerInfo, ref tasks2run);

            return tasks2run;
        }

        /// <summary>
        /// Entry point each runner calls periodically. Liveness bookkeeping and task assignment
        /// happen under one hold of the lock, so no other call sees the lists between the two
        /// steps.
        /// </summary>
        public Task[] Report(TaskRunner.TaskRunnerInfo runnerInfo)
        {
            Monitor.Enter(_tasks);
            try
            {
                UpdateTaskRunnerInfo(runnerInfo);
                return CommitTasks(runnerInfo);
            }
            finally
            {
                Monitor.Exit(_tasks);
            }
        }

        /// <summary>
        /// Only the last path component of filename is kept, so the file is always read from the
        /// working directory; its whole content is returned as text.
        /// </summary>
        public string PullFile(TaskRunner.TaskRunnerInfo info, string filename)
        {
            string dir = SearchEngine.workingDirectory();
            string data;
            using (StreamReader sr = new StreamReader(dir + Path.GetFileName(filename)))
            {
                data = sr.ReadToEnd();
            }
            return data;
        }

        /// <summary>
        /// Stores uploaded text in the working directory under the file's bare name, then reports,
        /// so an upload also counts as a heartbeat and returns new work.
        /// </summary>
        public Task[] PushFile(TaskRunner.TaskRunnerInfo info, string filename, string data)
        {
            using (StreamWriter sw = new StreamWriter(SearchEngine.workingDirectory() + Path.GetFileName(filename)))
            {
                sw.Write(data);
            }
            return this.Report(info);
        }

        /// <summary>
        /// The search id is the decimal form of the current DateTime ticks.
        /// </summary>
        public static string CreateSearchID()
        {
            return Math.Abs(DateTime.Now.Ticks).ToString();
        }

        /// <summary>
        /// Sorting after the Add keeps _searches ordered for the BinarySearch lookups in the other
        /// methods.
        /// </summary>
        public string CreateSearch()
        {
            Search search = new Search();
            search.ID = CreateSearchID();
            Monitor.Enter(_tasks);
            try
            {
                _searches.Add(search);
                _searches.Sort();
            }
            finally
            {
                Monitor.Exit(_tasks);
            }
            return search.ID;
        }

        /// <summary>
        /// Writes the search-level parameter file outside the lock, then builds the finish task
        /// under it. The finish task depends on every task of the workflows added so far and takes
        /// their result files as input, so it must be called after the last AddWorkflow. For an
        /// unknown id the file is still written but nothing is queued.
        /// </summary>
        public void AddFinishTask(string id, SearchParameters parameters)
        {
            string dir = SearchEngine.workingDirectory();

            // The parameter file is compressed when the Crypted setting is absent or exactly
            // "true".
            bool useCompression = (ConfigurationManager.AppSettings["Crypted"] == null || ConfigurationManager.AppSettings["Crypted"] == "true");

            using (StreamWriter sw = new StreamWriter(new ocfstream(dir + string.Format(g_searchParametersFileNameMask, id), useCompression)))
            {
                parameters.ToXMLString(sw);
            }
            Monitor.Enter(_tasks);
            try
            {
                int i = _searches.BinarySearch(new Search() { ID = id });
                if (i >= 0)
                {
                    Search search = _searches[i];
                    search.FinishTask = new ExecutableTask(g_finishTaskName);
                    search.FinishTask.Command = g_finishTaskCommand;
                    search.FinishTask.Output = g_finishTaskOutput;
                    search.FinishTask.Parameters = g_finishTaskParameters;
                    search.FinishTask.LogFile = string.Format(g_finishTaskLogFileMask, id);
                    search.FinishTask.WriteLog = g_finishTaskWriteLog;
                    search.FinishTask.PreferredNumThreads = int.MaxValue;
                    // The finish task's TaskID is the search id itself.
                    search.FinishTask.TaskID = id;
                    foreach (IWorkflow workflow in search.Workflows)
                    {
                        // Example: workflow results a.xml and b.xml give "a.xml b.xml " here,
                        // trimmed below to "a.xml b.xml".
                        search.FinishTask.Input += workflow.Results + g_commandDelimiter;
                        search.FinishTask.AddDependencies(workflow.Tasks);
                    }
                    search.FinishTask.Input = search.FinishTask.Input.TrimEnd();
                    // The focusing task is queued only here, not when AddWorkflow creates it, so
                    // nothing that depends on it can start before the finish task is added.
                    if (search.FocusingTask != null)
                    {
                        search.FocusingTask.Input = search.FocusingTask.Input.Trim();
                        _tasks.Add(search.FocusingTask);
                    }
                    search.FinishTask.Input = search.FinishTask.Input.TrimEnd();
                    _tasks.Add(search.FinishTask);
                }
            }
            finally
            {
                Monitor.Exit(_tasks);
            }
        }

        /// <summary>
        /// Returns false if the search id is unknown. Otherwise it copies the peak list into the
        /// working directory and points the caller's parameters at the copy. It writes the
        /// workflow's parameter file and, for workflows of more than one task, routes the first
        /// task's output through the search's shared focusing task. All the workflow's tasks are
        /// then queued.
        /// </summary>
        public bool AddWorkflow(string id, IWorkflow workflow, SearchParameters parameters)
        {
            initTaskRunners();
            Search search = null;
            Monitor.Enter(_tasks);
            try
            {
                int i = _searches.BinarySearch(new Search() { ID = id });
                if (i >= 0)
                    search = _searches[i];
            }
            finally
            {
                Monitor.Exit(_tasks);
            }
            if (search == null)
                return false;

            string dir = SearchEngine.workingDirectory();

            // Example: the third workflow added to search 123 gets the id 123_2.
            workflow.ID = id + "_" + search.Workflows.Count;

            string newPeaklistName = dir + string.Format(g_peakFileMask, workflow.ID);
            // File.Copy throws if a peak list with this workflow id already exists, in which case
            // nothing is added to the search.
            File.Copy(parameters.PeakList.FileName, newPeaklistName);
            parameters.PeakList.FileName = newPeaklistName;

            bool useCompression = (ConfigurationManager.AppSettings["Crypted"] == null || ConfigurationManager.AppSettings["Crypted"] == "true");

            using (StreamWriter sw = new StreamWriter(new ocfstream(dir + string.Format(g_searchParametersFileNameMask, workflow.ID), useCompression)))
            {
                parameters.ToXMLString(sw);
                sw.Close();
            }
            Monitor.Enter(_tasks);
            try
            {
                search.Workflows.Add(workflow);
                // Single-task workflows bypass focusing entirely.
                if (workflow.Tasks.Length > 1)
                {
                    // A single focusing task per search is created lazily and then shared by all
                    // of that search's multi-task workflows.
                    if (search.FocusingTask == null)
                    {
                        search.FocusingTask = new ExecutableTask(g_focusingTaskName);
                        search.FocusingTask.Command = g_focusingTaskCommand;
                        search.FocusingTask.Output = g_focusingTaskOutput;
                        search.FocusingTask.Parameters = g_focusingTaskParameters;
                        search.FocusingTask.LogFile = string.Format(g_focusingTaskLogFileMask, id);
                        search.FocusingTask.WriteLog = g_focusingTaskWriteLog;
                        search.FocusingTask.Flags = g_focusingFlags;
                        search.FocusingTask.TaskID = id + "_" + g_focusingTaskName;
                        search.FocusingTask.WorkflowID = id;
                    }
                    // Each first task with an output file contributes that file to the focusing
                    // input and becomes a dependency of the focusing task; a first task without
                    // output contributes nothing.
                    if (!string.IsNullOrEmpty(workflow.Tasks[0].Output))
                    {
                        if( !string.IsNullOrEmpty(search.FocusingTask.Input) )
                            search.FocusingTask.Input += g_commandDelimiter;
                        search.FocusingTask.Input += workflow.Tasks[0].Output;
                        search.FocusingTask.AddDependency(workflow.Tasks[0]);
                    }
                    // Example: if the second task's input is " b.xml ", it becomes
                    // "focusingresult.xml b.xml", and that task cannot run until focusing has
                    // finished.
                    workflow.Tasks[1].Input = search.FocusingTask.Output + g_commandDelimiter + workflow.Tasks[1].Input.Trim();
                    workflow.Tasks[1].AddDependency(search.FocusingTask);
                }
                _tasks.AddRange(workflow.Tasks);
            }
            finally
            {
                Monitor.Exit(_tasks);
            }

            return true;
        }

        /// <summary>
        /// Returns the search's current state, or None for an id not in the list, which includes
        /// searches already deleted.
        /// </summary>
        public Task.TaskState IsSearchFinished(string id)
        {
            Task.TaskState taskState;
            Monitor.Enter(_tasks);
            try
            {
                int i = _searches.BinarySearch(new Search() { ID = id });
                if (i >= 0)
                {
                    Search search = _searches[i];
                    taskState = search.state;
                }
                else
                    taskState = Task.TaskState.None;
            }
            finally
            {
                Monitor.Exit(_tasks);
            }
            return taskState;
        }

        #region Reading the reports and results

        /// <summary>
        /// Reads the HTML report result_{id}.htm in one go with a plain reader.
        /// </summary>
        public string LoadFullProGroupReport(string id)
        {
            string dir = SearchEngine.workingDirectory();
            string resultFile = dir + "result_" + id + ".htm";
            string result;
            using (StreamReader sr = new StreamReader(resultFile))
            {
                result = sr.ReadToEnd();
                sr.Close();
            }
            return result;
        }

        /// <summary>
        /// Streams the HTML report in pieces across calls; data must hold at least chunkSize bytes.
        /// The stream stays open between calls and is closed when a read comes back short. Example:
        /// a 2500-byte file read with chunkSize 1000 returns 1000, 1000, then 500 and closes. A
        /// 2000-byte file returns 1000, 1000, then 0 and closes.
        /// </summary>
        public int LoadProGroupReportChunk(string id, int chunkSize, ref byte[] data)
        {
            // Requesting a different id abandons the half-read stream of the previous id.
            if (_progroup_stream == null || _progroup_stream_id != id)
            {
                if (_progroup_stream != null)
                    _progroup_stream.Close();
                _progroup_stream_id = id;
                string dir = SearchEngine.workingDirectory();
                string resultFile = dir + "result_" + id + ".htm";
                _progroup_stream = new FileStream(resultFile, FileMode.Open, FileAccess.Read, FileShare.Read, chunkSize);
            }
            int bytesRead = _progroup_stream.Read(data, 0, chunkSize);
            if (bytesRead < chunkSize)
            {
                _progroup_stream.Close();
                _progroup_stream = null;
            }
            return bytesRead;
        }

        /// <summary>
        /// Only builds the path; the file's existence is not checked.
        /// </summary>
        public string GetProGroupResultXMLFileName(string id)
        {
            string dir = SearchEngine.workingDirectory();
            string resultFile = dir + "result_" + id + ".xml";
            return resultFile;
        }

        /// <summary>
        /// Unlike the HTML report, the result XML is read through icfstream.
        /// </summary>
        public string LoadFullProGroupResultXML(string id)
        {
            string resultFile = GetProGroupResultXMLFileName(id);
            using (StreamReader sr = new StreamReader(new icfstream(resultFile)))
            {
                string result = sr.ReadToEnd();
                sr.Close();
                return result;
            }
        }

        /// <summary>
        /// Same chunk protocol as LoadProGroupReportChunk, but reading through icfstream, which the
        /// field's FileStream type requires to derive from FileStream.
        /// </summary>
        public int LoadProGroupResultXMLChunk(string id, int chunkSize, ref byte[] data)
        {
            if (_progroupXML_stream == null || _progroupXML_stream_id != id)
            {
                if (_progroupXML_stream != null)
                    _progroupXML_stream.Close();
                _progroupXML_stream_id = id;
                string resultFile = GetProGroupResultXMLFileName(id);
                _progroupXML_stream = new icfstream(resultFile, chunkSize);

            }
            int bytesRead = _progroupXML_stream.Read(data, 0, chunkSize);
            if (bytesRead < chunkSize)
            {
                _progroupXML_stream.Close();
                _progroupXML_stream = null;
            }
            return bytesRead;
        }

        #endregion Reading the reports and results

        /// <summary>
        /// Withdraws all of a search's tasks: pending ones leave the pending list, submitted ones
        /// are marked Terminated so their runner receives them back on its next report. The search
        /// is then removed. Its files are processed outside the lock according to the state it had
        /// before deletion.
        /// </summary>
        public void DeleteSearch(string id)
        {
            Task.TaskState finalState = Task.TaskState.None;
            Monitor.Enter(_tasks);
            try
            {
                int i = _searches.BinarySearch(new Search() { ID = id });
                if (i >= 0)
                {
                    Search search = _searches[i];
                    // The state is captured before it is overwritten, so a search that had failed
                    // still counts as Error during clean-up.
                    finalState = search.state;
                    search.state = Task.TaskState.Terminated;

                    foreach (IWorkflow workflow in search.Workflows)
                    {
                        foreach (Task task in workflow.Tasks)
                        {
                            RemoveDeletedSearchTask(task);
                        }
                    }

                    if (search.FinishTask != null)
                    {
                        RemoveDeletedSearchTask(search.FinishTask);
                    }

                    if (search.FocusingTask != null)
                    {
                        RemoveDeletedSearchTask(search.FocusingTask);
                    }

                    _searches.RemoveAt(i);

                }
            }
            finally
            {
                Monitor.Exit(_tasks);
            }
            CleanUpSearchResults(id, finalState);
        }

        /// <summary>
        /// Collects name, start, stop and CPU time of every workflow task plus the finish and
        /// focusing tasks; an unknown id gives empty statistics.
        /// </summary>
        public TaskStatistics GetSearchTaskStats(string searchID)
        {
            TaskStatistics stats = new TaskStatistics();
            Monitor.Enter(_tasks);
            try
            {
                int searchIndex = _searches.BinarySearch(new Search() { ID = searchID });
                if (searchIndex >= 0)
                {
                    Search search = _searches[searchIndex];
                    foreach (IWorkflow workflow in search.Workflows)
                    {
                        foreach (Task task in workflow.Tasks)
                        {
                            stats.AddTask(task.Name, task.StartTime, task.StopTime, task.CPUTime);
                        }
                    }

                    if (search.FinishTask != null)
                    {
                        stats.AddTask(search.FinishTask.Name, search.FinishTask.StartTime, search.FinishTask.StopTime, search.FinishTask.CPUTime);
                    }

                    if (search.FocusingTask != null)
                    {
                        stats.AddTask(search.FocusingTask.Name, search.FocusingTask.StartTime, search.FocusingTask.StopTime, search.FocusingTask.CPUTime);
                    }
                }
            }
            finally
            {
                Monitor.Exit(_tasks);
            }
            return stats;
        }

        /// <summary>
        /// A task not yet submitted is simply dropped from the pending list; a submitted one stays
        /// in the submitted list, marked Terminated, until its runner reports it.
        /// </summary>
        private void RemoveDeletedSearchTask(Task task)
        {
            int i = _submittedTasks.BinarySearch(task);
            if (i < 0)
            {
                _tasks.Remove(task);
            }
            else
                lock (task) // not while the task starts its program
                    task.State = Task.TaskState.Terminated;
        }

        /// <summary>
        /// Builds the error text from the workflow tasks in Error state; the finish task's error is
        /// added after them in the same "command - error" form.
        /// </summary>
        public string GetErrorLogForSearch(string id)
        {
            string errorLog = string.Empty;
            Monitor.Enter(_tasks);
            try
            {
                int i = _searches.BinarySearch(new Search() { ID = id });
                if (i >= 0)
                {
                    Search search = _searches[i];
                    foreach (IWorkflow workflow in search.Workflows)
                    {
                        foreach (Task task in workflow.Tasks)
                        {
                            if (task.State == Task.TaskState.Error)
                                errorLog = UpdateErrorLog(errorLog, task);
                        }
                    }
                    if (search.FinishTask.State == Task.TaskState.Error)
                        errorLog += search.FinishTask.Command + " - " + search.FinishTask.Error;
                }
            }
            finally
            {
                Monitor.Exit(_tasks);
            }
            return errorLog;
        }

        /// <summary>
        /// Adds "command - error" for a failed task, with a newline only between entries, never
        /// leading.
        /// </summary>
        private static string UpdateErrorLog(string errorLog, Task task)
        {
            if (task != null && task.State == Task.TaskState.Error)
            {
                if (!string.IsNullOrEmpty(errorLog))
                    errorLog +=  "\n";
                errorLog += task.Command + " - " + task.Error;
            }
            return errorLog;
        }

        /// <summary>
        /// Returns one "filename;content" string per .csv, .xls and .bat file whose name ends in
        /// _{searchID}, in that order of extension.
        /// </summary>
        public string[] LoadPSPEP(string searchID)
        {
            System.Collections.ArrayList files = new System.Collections.ArrayList();
            string dir = SearchEngine.workingDirectory();
            files.AddRange(System.IO.Directory.GetFiles(dir, "*_" + searchID + ".csv"));
            files.AddRange(System.IO.Directory.GetFiles(dir, "*_" + searchID + ".xls"));
            files.AddRange(System.IO.Directory.GetFiles(dir, "*_" + searchID + ".bat"));

            string[] contents = new string[files.Count];

            for (int i = 0; i < files.Count; ++i)
            {
                using (StreamReader sr = new StreamReader((string)files[i]))
                {
                    contents[i] = System.IO.Path.GetFileName((string)files[i]) + ";" + sr.ReadToEnd();
                }
            }
            return contents;
        }

        public bool ForceKeepResults
        {
            get { return m_force_keep_results; }
            set { m_force_keep_results = value; }
        }


        /// <summary>
        /// Files are kept when ForceKeepResults is set, when CompressResults is exactly "true", or
        /// when the search ended in Error. In that case text files are first rewritten uncompressed
        /// and everything is packed into search_{id}.7z. Otherwise every file matching *_{id}.* or
        /// *_{id}_*.* is deleted.
        /// </summary>
        public void CleanUpSearchResults(string id, Task.TaskState searchState)
        {
            string compressResults = ConfigurationManager.AppSettings["CompressResults"];
            if (ForceKeepResults || (compressResults != null && compressResults == "true") || searchState == Task.TaskState.Error)
            {
                string dir = SearchEngine.workingDirectory();
                // 1. in-place decrypting all text files of the search
                if (ConfigurationManager.AppSettings["Crypted"] == null || ConfigurationManager.AppSettings["Crypted"] == "true")
                {
                    // Covers both search-level files (*_{id}.txt) and per-workflow files
                    // (*_{id}_N.txt).
                    string[] txtFiles = Directory.GetFiles(dir, "*_" + id + ".txt").Concat(Directory.GetFiles(dir, "*_" + id + "_*.txt")).ToArray();
                    foreach (string txtFile in txtFiles)
                    {
                        byte[] buffer = new byte[65536];
                        // Each file is renamed aside, copied back under its own name through
                        // icfstream into an ocfstream with compression off, and then the renamed
                        // copy is deleted.
                        File.Move(txtFile, txtFile + ".tmp");
                        using (ocfstream os = new ocfstream(txtFile, false))
                        {
                            using (icfstream fs = new icfstream(txtFile + ".tmp"))
                            {
                                int n = 0;
                                // The loop ends as soon as a read returns fewer bytes than the
                                // 65536-byte buffer.
                                do
                                {
                                    n = fs.Read(buffer, 0, buffer.Length);
                                    if (n > 0)
                                        os.Write(buffer, 0, n);
                                }
                                while (n >= buffer.Length);
                            }
                        }
                        File.Delete(txtFile + ".tmp");
                    }
                }
                // 2. Native 7z compression
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.WorkingDirectory = dir;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardError = false;
                startInfo.RedirectStandardInput = false;
                startInfo.RedirectStandardOutput = false;
                startInfo.ErrorDialog = false;
                // Quotes are stripped from the id so it stays inside the quoted 7za arguments.
                string argumentId = (id ?? string.Empty).Replace("\"", string.Empty);
                // 7-Zip's "a" command adds matching files to search_{id}.7z with the PPMd method,
                // and -df deletes the originals once they are archived.
                startInfo.Arguments = "a \"search_" + argumentId + ".7z\" \"*_" + argumentId + ".*\" \"*_" + argumentId + "_*.*\" -m0=PPMd -df";
                // 7za.exe is expected in the directory of this assembly's module.
                string AssemblyLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + System.IO.Path.DirectorySeparatorChar;
                startInfo.FileName = AssemblyLocation + "7za.exe";
                // The archiver is started without waiting for it, so files may still exist when
                // this method returns.
                System.Diagnostics.Process.Start(startInfo);
            }
            else
            {
                // Same two name patterns as the archive arguments, so the delete branch removes
                // the same set of files.
                string[] files = Directory.GetFiles(SearchEngine.workingDirectory(), "*_" + id + ".*");
                foreach (string fileToDelete in files)
                    File.Delete(fileToDelete);
                files = Directory.GetFiles(SearchEngine.workingDirectory(), "*_" + id + "_*.*");
                foreach (string fileToDelete in files)
                    File.Delete(fileToDelete);
            }
        }
        #endregion // Remoting Interface

        /// <summary>
        /// True only when the Grid setting is exactly "true"; in that mode no local TaskRunner is
        /// started or terminated.
        /// </summary>
        public bool RunningGrid
        {
            get
            {
                string grid = ConfigurationManager.AppSettings["Grid"];
                return grid != null && grid == "true";
            }
        }

        /// <summary>
        /// Lists files in the SearchResourceDirectory setting and keeps those with a valid
        /// extension; the HashSet drops duplicates by SearchResource equality. If the setting is
        /// absent, the empty path makes Directory.GetFiles throw.
        /// </summary>
        public SearchResource[] GetSearchResources()
        {
            string resourceDir = ConfigurationManager.AppSettings["SearchResourceDirectory"] ?? string.Empty;
            string[] files = Directory.GetFiles(resourceDir);
            HashSet<SearchResource> results = new HashSet<SearchResource>();

            foreach (string file in files)
            {
                if (SearchResource.IsValidExtension(Path.GetExtension(file)))
                {
                    results.Add(new SearchResource(Path.GetFileName(file)));
                }
            }
            return results.ToArray();
        }

        /// <summary>
        /// The thread object is created only the first time; the event is reset before the thread
        /// starts so listen blocks until Stop.
        /// </summary>
        public static void Start()
        {
            if (_listener == null)
            {
                _listener = new Thread(listen);
            }
            _stopListenerEvent.Reset();
            _listener.Start();
        }

        /// <summary>
        /// Only releases the listener thread.
        /// </summary>
        public static void Stop()
        {
            _stopListenerEvent.Set();
        }

        public System.Version WorkflowEngineVersion
        {
            get
            {
                return System.Reflection.Assembly.GetAssembly(this.GetType()).GetName().Version;
            }
        }

        /// <summary>
        /// Set by initTaskRunners and cleared by Destroy; while false, UpdateTaskRunnerInfo ignores
        /// reports.
        /// </summary>
        private static bool _isRunning;
    }
}
