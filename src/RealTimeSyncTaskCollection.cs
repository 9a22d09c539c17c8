using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace JustRealSync;

/// <summary>
/// Create a collection of RealTimeSyncTask that serialize itself on the machine
/// </summary>
public class RealTimeSyncTaskCollection : ObservableCollection<RealTimeSyncTask>, IDisposable {
	/// <summary>
	/// The task list lives in the per-user application data folder and holds one CSV row per task.
	/// </summary>
	private static readonly string TasksListCsvPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Just Real Sync\tasks_list.csv");

	// To detect redundant calls
	protected bool _DisposedValue;

	public event EventHandler<RunningStatus>? StatusChanged;
	public event EventHandler<Exception>? Crashed;

	public RealTimeSyncTaskCollection() {
		if(!File.Exists(TasksListCsvPath)) {
			Directory.CreateDirectory(Directory.GetParent(TasksListCsvPath).FullName);
			File.Create(TasksListCsvPath).Dispose();
		}

		// A row that fails to load leaves the tasks already loaded running, so they are stopped
		// before the failure is passed on.
		try {
			this.LoadCsv();
		} catch {
			this.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Clear raises a reset that names no old items, so the tasks are removed one by one instead,
	/// and each is stopped and disposed as any removed task is.
	/// </summary>
	protected override void ClearItems() {
		while(this.Count > 0) {
			this.RemoveAt(this.Count - 1);
		}
	}

	/// <summary>
	/// Every add or remove flows through here, so subscribing, starting, disposing and saving stay
	/// in step with the list contents. A move names its task as both old and new item, and only
	/// saves the new order.
	/// </summary>
	protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
		if(e.OldItems != null && e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Move) {
			foreach(RealTimeSyncTask rtSyncTask in e.OldItems) {
				rtSyncTask.StatusChanged -= this.RtSyncTask_StatusChanged;
				rtSyncTask.Crashed       -= this.RtSyncTask_Crashed;
				// A removed task is stopped and disposed, so it cannot be reused after removal.
				rtSyncTask.Dispose();
			}
		}

		if(e.NewItems != null && e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Move) {
			foreach (RealTimeSyncTask rtSyncTask in e.NewItems) {
				// Base paths must be unique, compared with exact ordinal string equality. The
				// duplicate is removed again before the throw; that removal re-enters this method
				// and disposes it.
				if(this.Any(other => other != rtSyncTask && other.BaseRootPath == rtSyncTask.BaseRootPath)) {
					this.Remove(rtSyncTask);
					throw new Exception("A task with the same base path already exist.");
				}

				rtSyncTask.StatusChanged += this.RtSyncTask_StatusChanged;
				rtSyncTask.Crashed       += this.RtSyncTask_Crashed;
				// Tasks start as soon as they are added, including tasks loaded from the CSV.
				rtSyncTask.Start();
			}
		}

		// The file is not rewritten while it is being read.
		if(!this._loading) {
			this.SaveCsv();
		}

		base.OnCollectionChanged(e);
	}

	private void RtSyncTask_Crashed(object sender, Exception e) {
		this.Crashed?.Invoke(sender, e);
	}

	private void RtSyncTask_StatusChanged(object? sender, RunningStatus e) {
		this.StatusChanged?.Invoke(sender, e);
	}

	private bool _loading = false;
	private void LoadCsv() {
		this._loading = true;
		if(this.Count > 0) {
			throw new Exception("Loading the CSV file should be done first.");
		}
		using TextFieldParser parser = new (TasksListCsvPath);
		parser.TextFieldType = FieldType.Delimited;
		parser.SetDelimiters(",");
		while (!parser.EndOfData) {
			//Processing row
			string[]          fields  = parser.ReadFields();
			SyncTaskOptions options = new () {
				                                   WorkingFrequencyMS    = Convert.ToInt32(fields[2]),
				                                   PassiveFrequencyMS    = Convert.ToInt32(fields[3]),
				                                   CheckLevel2IntervalMS = Convert.ToInt32(fields[4]),
				                                   EnableRealTimeWatch   = Convert.ToBoolean(Convert.ToInt32(fields[5])),
			                                   };
			// Loaded tasks are treated as existing bases, so each one releases the base into its
			// working folder on start.
			RealTimeSyncTask rtSyncTask = new (fields[0], fields[1], options, false);
			
			this.Add(rtSyncTask);
		}

		this._loading = false;
	}

	private void SaveCsv() {
		StringBuilder sb = new();
		foreach(RealTimeSyncTask rtSyncTask in this) {
			// Must stay in the column order that LoadCsv reads. The paths are quoted, with their
			// quotes doubled, so that a comma in a path stays inside its field.
			string lineContent =
				$"\"{rtSyncTask.BaseRootPath.Replace("\"", "\"\"")}\","      +
				$"\"{rtSyncTask.WorkingRootPath.Replace("\"", "\"\"")}\","   +
				$"{rtSyncTask.Options.WorkingFrequencyMS},"                +
				$"{rtSyncTask.Options.PassiveFrequencyMS},"                +
				$"{rtSyncTask.Options.CheckLevel2IntervalMS},"             +
				$"{Convert.ToInt32(rtSyncTask.Options.EnableRealTimeWatch)}";
			sb.AppendLine(lineContent);
		}
		File.WriteAllText(TasksListCsvPath, sb.ToString(), Encoding.Default);
	}

	public void Dispose() {
		if(!this._DisposedValue) {
			foreach(RealTimeSyncTask rtSyncTask in this) {
				rtSyncTask.Dispose();
			}

			this._DisposedValue = true;
		}

		GC.SuppressFinalize(this);
	}
}
