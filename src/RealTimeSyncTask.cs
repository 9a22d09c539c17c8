using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using JustRealSync.Logging;

namespace JustRealSync;

/// <summary>
/// One base/working pair, kept in sync on a single background thread. Watcher events only add to a
/// queue; all file operations run on the thread itself.
/// </summary>
public class RealTimeSyncTask : IDisposable {
	public           string             BaseRootPath  { get; }
	public           string             WorkingRootPath { get; }
	public           SyncTaskOptions    Options { get; }
	
	public event EventHandler<RunningStatus>? StatusChanged;
	
	public RunningStatus Status {
		get => this._status;
		private set {
			if (this.Status == value)
				return;

			this._status = value;
			this.StatusChanged?.Invoke(this, value);
		}
	}

	public event EventHandler<Exception> Crashed;
	
	/// <summary>
	/// Used to know when when the task needs to stop
	///
	/// Since .NET 5 there is <see cref="PosixSignalRegistration"/> available to simplify proper signal handlers calls
	/// but as in .NET 4 this is not a feature, it is considered to create this object that simplifies the perception of intent
	/// and transforms <code>while(true)</code> in <code>while(Running)</code> while adding greater ease of use in the future
	/// </summary>
	private readonly ManualResetEvent _shutdownEvent = new (false);
	
	protected   bool _DisposedValue;
	
	/// <summary>
	/// Handle and watch a folder
	/// </summary>
	private readonly FileSystemWatcher? _watcher;
	/// <summary>
	/// Length of WorkingRootPath with its trailing separator, cut from a full path in the working
	/// folder to get its path in the base space
	/// </summary>
	private readonly int _workingRootPathTrimLength;
	/// <summary>
	/// A thread that execute jobs asked by the FileSystemEventWatcher object
	/// </summary>
	private Thread? _runningThread;

	/// <summary>
	/// Date of the last check from the Base Folder in context with the running Working Directory.
	/// Can be used to ask a new check after a certain delay.
	/// </summary>
	private DateTime _lastCheckDt = DateTime.Now;

	private RunningStatus _status = RunningStatus.NotRunning;

	/// <summary>
	/// Base space that the class is working from. Mostly using in order to check for differences with the working folder.
	/// </summary>
	private readonly IBaseSpace _baseSpace;
	private readonly BaseReleaser _baseReleaser;

	
	/// <summary>
	/// <inheritdoc cref="Logger"/>
	/// </summary>
	private Logger _logger;
	
	/// <summary>
	/// Synchronisable operations that needs execution, along with it's state.
	/// Any change needed in the folder can be found here by the thread.
	/// Operation needs listing by checking or listening for changes
	/// </summary>
	private readonly SyncOperationQueue _syncOps = new();

	/// <summary>
	/// Synchronisable operations that are freshly detected.
	/// We need this member because we can't detect changes during the integration so we use this collection.
	/// Note that if changes occur during the completion of one of these operations, it would be listed another time with the new changes afterwards.
	/// This way we can make sure that operations didn't left any transitive state.
	/// In addition, these new operations have greater priority than technically more advanced operations (eg: UpdateSyncOperation)
	/// </summary>
	private readonly ConcurrentQueue<SyncOperation> _newSyncOps = new();

	private readonly GitIgnoreManager _ignoreManager;

	/// <summary>
	/// In charge of creating SyncOperations so as if the whole folder was checked
	/// </summary>
	private readonly Checker _checker;

	/// <summary>
	/// Used to know if a check has to be done
	/// </summary>
	private bool _doCheck = false;
	
	private readonly bool _isNewBase;

	public RealTimeSyncTask(string baseRootPath, string workingRootPath, SyncTaskOptions options, bool isNewBase) {
		if(!Directory.Exists(workingRootPath)) {
			Directory.CreateDirectory(workingRootPath);
		}

		this.BaseRootPath  = baseRootPath;
		this.WorkingRootPath = workingRootPath;
		this.Options         = options;
		this._isNewBase      = isNewBase;

		this._workingRootPathTrimLength = GetPathTrimLength(workingRootPath);

		//target BaseFolder
		this._baseSpace = new FileSystemBaseSpace(this.BaseRootPath);

		//is local folder option says so, initialize watcher
		
		if (this.Options.EnableRealTimeWatch) {
			this._watcher = new() {
				                      Path = this.WorkingRootPath,
				                      NotifyFilter = NotifyFilters.FileName         |
				                                     NotifyFilters.DirectoryName    |
				                                     NotifyFilters.Attributes       |
				                                     NotifyFilters.Size             | 
				                                     NotifyFilters.LastWrite        |
				                                     NotifyFilters.CreationTime     | 
				                                     NotifyFilters.Security, 
				                      IncludeSubdirectories = true,
				                      InternalBufferSize = 4096
			                      };
			this._watcher.Changed += this.SafeFileSystemEventHandler(this.Watcher_Changed);
			this._watcher.Created += this.SafeFileSystemEventHandler(this.Watcher_Created);
			this._watcher.Deleted += this.SafeFileSystemEventHandler(this.Watcher_Deleted);
			this._watcher.Renamed += this.SafeRenamedEventHandler(this.Watcher_Renamed);
			this._watcher.Error   += this.Watcher_Error;
		}

		// The ignore manager, releaser and checker are created after the base space, which throws
		// when the base folder does not exist.
		this._ignoreManager = new(workingRootPath);

		this._baseReleaser = new (this._baseSpace, workingRootPath, this._ignoreManager);

		this._checker = new (this._baseSpace, workingRootPath, this._workingRootPathTrimLength, this._ignoreManager);
	}

	private void StartThread(ref Thread? thread, Action startMethod) {
		thread = new (() => {
			try {
				startMethod();
			} catch(Exception e) {
				this.Crash(e);
			}
		});
		// Any exception escaping the thread body is routed to Crash, so it never reaches the
		// runtime as an unhandled exception.
		thread.Priority = ThreadPriority.BelowNormal;
		thread.Start();
	}

	/// <summary>
	/// Start the sync task on its background thread
	/// </summary>
	/// <exception cref="Exception">The task is already running.</exception>
	public void Start() {
		// A task can start only from NotRunning. Status moves to Starting before the thread begins,
		// so a second call to Start throws and a Stop right after waits for the thread.
		if (this.Status != RunningStatus.NotRunning) {
			throw new Exception("This task is already running.");
		}
		
		this.Status = RunningStatus.Starting;
		this._shutdownEvent.Reset();
		this.StartThread(ref this._runningThread, this.Run);
	}

	/// <summary>
	/// Stop the associated task
	/// </summary>
	public void Stop() {
		if (this.Status == RunningStatus.NotRunning) {
			return;
		}

		this._shutdownEvent.Set();
		// Blocks until the worker finishes its current iteration. The wait between iterations ends
		// early once the shutdown event is set. The task is marked NotRunning only after that, so
		// whatever the worker was doing, it leaves the task stopped.
		this._runningThread!.Join();
		this.EndRunning();
	}

	private void EndRunning() {
		this._shutdownEvent.Set();
		this.Status = RunningStatus.NotRunning;
		if(this._watcher is not null) {
			this._watcher.EnableRaisingEvents = false;
		}
	}

	private void Run() {
		// Each start opens a new log file, so the previous one is closed first.
		this._logger?.Dispose();
		this._logger = Logger.CreateLogger(this);
		this.Status = RunningStatus.Starting;

		// A newly created base is not released into the working folder, so the working folder's
		// existing contents are kept.
		if (!this._isNewBase)
			this._baseReleaser.ReleaseAll();

		/*
		 * Why the releaser is not done before, in the same method that initialized the watcher ?
		 * Because firstly we only need to release changes that the user didn't do by itself in the working folder
		 * Secondly we want the releaser to realign the working folder even if some watchers events would have been missed
		 */
		this.Status = RunningStatus.WaitingForChanges;
		if(this._watcher is not null) {
			// Events are enabled only after the release, so the releaser's own copies and
			// deletions are not queued back as operations.
			this._watcher.EnableRaisingEvents = true;
		}
		this.SyncOpsExecuter();
	}

	private void SyncOpsExecuter() {
		int waitTime;
		do {
			// If we must execute the check is because RealTimeWatch is disabled (either by the user or system) or the interval of time is spent
			bool doCheck = this._doCheck || (DateTime.Now.Subtract(this._lastCheckDt).TotalMilliseconds > this.Options.CheckLevel2IntervalMS);
			if(doCheck) {
				this.DoRegularCheck();
			}

			try {
				this.IntegrateAllNew(doCheck);
			} catch {
				this._doCheck = true;
				waitTime = 0;
				continue;
			}

			//Iteration
			bool anyOp = this._syncOps.TryDequeue(out SyncOperation op);
			this.Status = anyOp ? RunningStatus.Syncing : RunningStatus.WaitingForChanges;

			if(anyOp) {
				this._logger.Write($"Execution: {op}");
				//Do the associated operation
				try {
					bool succeeded = op.Execute();
					this._logger.WriteLine(": " + (succeeded ? "succeeded" : "postponed"));
					if(!succeeded) {
						// A postponed operation is queued again and retried on a later iteration.
						this._syncOps.ReEnqueue(op);
					}
				} catch(Exception e) {
					this._logger.WriteLine($"Failed execution [{(doCheck ? "check" : "fsw")}]: {op}. Exception: {e}");
					this._doCheck = true; // If any error happen, do a check
					waitTime = 0;
					continue;
				}
			}

			//wait a certain time before next execution
			waitTime = anyOp ? this.Options.WorkingFrequencyMS : this.Options.PassiveFrequencyMS;
		//if the _shutdownEvent gets signaled, shutdown done
		} while(!this._shutdownEvent.WaitOne(waitTime));
	}

	/// <summary>
	/// Add every new operation to the sync ops list
	/// </summary>
	/// <param name="fromCheck">Set if the source is the Checker or the FileSystemWatcher</param>
	private void IntegrateAllNew(bool fromCheck) {

		while(this._newSyncOps.TryDequeue(out SyncOperation op)) {
			try {
				// Integrate the new operation in the pool with the other remaining operations
				this._syncOps.Integrate(op);
				this._logger.WriteLine($"Integrated new op [{(fromCheck ? "check" : "fsw")}]: {op}.");
			} catch(Exception e) {
				this._logger.WriteLine($"Failed op integration [{(fromCheck ? "check" : "fsw")}]: {op}. Exception: {e}");
				throw;
			}
		}
	}

	private void DoRegularCheck() {
		this.Status = RunningStatus.Checking;

		// Get list of operation to execute
		IEnumerable<SyncOperation> opList = this._checker.CheckLevel2();
		// _lastCheckDt is set before enumeration, but the checker runs lazily, so the scan
		// actually happens in the loop below.
		this._lastCheckDt = DateTime.Now;

		// Remove all previous data
		this._syncOps.Clear();
		this._newSyncOps.Clear();

		// Place all operation found in the integration queue for the SyncOpsExecuter
		foreach(SyncOperation syncOp in opList) {
			this._newSyncOps.Enqueue(syncOp);
		}

		this._doCheck = false;
	}
	
	private FileSystemEventHandler SafeFileSystemEventHandler(FileSystemEventHandler eventHandler) =>
		(s, e) => {
			try {
				eventHandler(s, e);
			} catch(Exception ex) {
				this.Crash(ex);
			}
		};

	private RenamedEventHandler SafeRenamedEventHandler(RenamedEventHandler eventHandler) =>
		(s, e) => {
			try {
				eventHandler(s, e);
			} catch(Exception ex) {
				this.Crash(ex);
			}
		};

	private void Watcher_Error(object sender, ErrorEventArgs e) {
		//This event gets raised when the buffer for events occur an overflow, so the best is to clear the buffer and make as a new start fresh.

		this.EmptyWatcher();
		this._doCheck = true; // As we received an error, something has been missed, do a check to be sure of file state
	}

	// Possible renaming of folder or files
	private void Watcher_Renamed(object sender, RenamedEventArgs e) {
		// Name is null in some rename notifications. A full check is used instead of guessing the
		// paths.
		if(e.Name == null) {
			this._doCheck = true;
			return;
		}

		this._newSyncOps.Enqueue(new RenameSyncOperation(e.OldFullPath, e.FullPath, this._workingRootPathTrimLength, this._baseSpace));
	}

	// Possible deleting of folder or files
	private void Watcher_Deleted(object sender, FileSystemEventArgs e) {
		this._newSyncOps.Enqueue(new DeleteSyncOperation(e.FullPath, this._workingRootPathTrimLength, this._baseSpace));
	}

	// Possible creation of folder or files
	private void Watcher_Created(object sender, FileSystemEventArgs e) {
		this._newSyncOps.Enqueue(new CreateSyncOperation(e.FullPath, this._workingRootPathTrimLength, this._baseSpace));
	}

	// Possible changing of folder or files
	private void Watcher_Changed(object sender, FileSystemEventArgs e) {
		this._newSyncOps.Enqueue(new ChangeSyncOperation(e.FullPath, this._workingRootPathTrimLength, this._baseSpace));
	}
	
	/// <summary>
	/// Stops the task after reporting the failure, and leaves the worker to exit on its next wait.
	/// </summary>
	private void Crash(Exception ex) {
		this._logger.WriteLine("[!] An exception occured inside the real time sync task: " + ex.ToString());
		this.Crashed?.Invoke(this, ex);
		this.EndRunning();
	}

	/// <summary>
	/// Returns the prefix length to strip from a full path. For example, "C:\W" gives 5, so that
	/// "C:\W\a.txt"[5..] is "a.txt", while "C:\W\" gives 5 as well.
	/// </summary>
	private static int GetPathTrimLength(string path) {
		//has to be the equal to the path
		int workingRootPathTrimLength = path.Length;
		if (!Path.EndsInDirectorySeparator(path))
			++workingRootPathTrimLength; // +1 for the separator that follows the root in a full path
		return workingRootPathTrimLength;
	}

	/// <summary>
	/// Drains pending notifications in 100 ms polls until one poll times out, then resumes raising
	/// events.
	/// </summary>
	private void EmptyWatcher() {
		this._watcher!.EnableRaisingEvents = false;
		WaitForChangedResult changeResult;
		do {
			changeResult = this._watcher!.WaitForChanged(WatcherChangeTypes.All, 100);
		} while(!changeResult.TimedOut);
		this._watcher!.EnableRaisingEvents = true;
	}

	public void Dispose() {
		if(!this._DisposedValue) {
			this.Stop();
			// After a crash the worker ends by itself, so it is waited for before what it uses is
			// released.
			this._runningThread?.Join();
			this._watcher?.Dispose();
			this._shutdownEvent.Dispose();
			this._logger?.Dispose();

			this._DisposedValue = true;
		}

		GC.SuppressFinalize(this);
	}
}
