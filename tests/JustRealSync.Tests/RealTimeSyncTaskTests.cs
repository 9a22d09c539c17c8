/*
 * Runs real tasks on temporary folders and polls the working folder, the base and the task's log
 * until the expected result shows up. A task built with its last argument false first releases the
 * base into the working folder. The tests that pass true expect the working folder to be carried
 * into the base.
 */
namespace JustRealSync.Tests;

public class RealTimeSyncTaskTests {
	/// <summary>
	/// The working and passive periods are fixed and short; only the watcher switch and the level 2
	/// check interval vary between tests.
	/// </summary>
	private static SyncTaskOptions Options(bool watch, int checkIntervalMs) =>
		new() { WorkingFrequencyMS = 0, PassiveFrequencyMS = 20, CheckLevel2IntervalMS = checkIntervalMs, EnableRealTimeWatch = watch };

	private static bool Holds(string root, string relativePath, string content) {
		try {
			return File.ReadAllText(Path.Combine(root, relativePath)) == content;
		} catch(IOException) {
			return false; // missing, or locked while the task copies it
		}
	}

	/// <summary>
	/// The task logs into a folder under application data whose name ends with the base folder's
	/// name, and one file is expected there. The file is opened with FileShare.ReadWrite because
	/// the task may still hold it open for writing.
	/// </summary>
	private static string ReadLog(string baseDir) {
		string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Just Real Sync\logs");
		string log = Directory.GetFiles(Directory.GetDirectories(logs, "*" + Path.GetFileName(baseDir)).Single()).Single();
		using StreamReader reader = new(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
		return reader.ReadToEnd();
	}

	/// <summary>Releases the base, then carries a created, a changed and a deleted file into it.</summary>
	private static void ReleaseThenSync(bool watch, int checkIntervalMs) {
		string baseDir = TestFolders.NewDir(), work = TestFolders.NewDir();
		TestFolders.Write(baseDir, "sub/a.txt", "A");
		TestFolders.Write(baseDir, "b.txt", "B");
		TestFolders.Write(baseDir, "c.txt", "C");
		using RealTimeSyncTask task = new(baseDir, work, Options(watch, checkIntervalMs), false);

		task.Start();
		Assert.True(TestFolders.WaitUntil(() => task.Status != RunningStatus.Starting));
		Assert.True(Holds(work, "sub/a.txt", "A") && Holds(work, "b.txt", "B") && Holds(work, "c.txt", "C"));
		Thread.Sleep(300); // the watcher starts right after the release

		TestFolders.Write(work, "new.txt", "new");
		File.WriteAllText(Path.Combine(work, "b.txt"), "changed");
		File.Delete(Path.Combine(work, "c.txt"));
		Assert.True(TestFolders.WaitUntil(() =>
			Holds(baseDir, "new.txt", "new") && Holds(baseDir, "b.txt", "changed") && !File.Exists(Path.Combine(baseDir, "c.txt"))));
	}

	[Fact]
	public void The_check_carries_working_changes_into_the_base() => ReleaseThenSync(false, 100);

	[Fact]
	public void The_watcher_carries_working_changes_into_the_base() => ReleaseThenSync(true, 600000);

	[Fact]
	public void The_log_names_the_executed_operations() {
		string baseDir = TestFolders.NewDir(), work = TestFolders.NewDir();
		string file = TestFolders.Write(work, "a.txt", "A");
		using RealTimeSyncTask task = new(baseDir, work, Options(false, 100), true);

		task.Start();
		Assert.True(TestFolders.WaitUntil(() => Holds(baseDir, "a.txt", "A")));

		// The log line names the operation kind, its full source path in quotes and the outcome.
		Assert.True(TestFolders.WaitUntil(() => ReadLog(baseDir).Contains($"Execution: CREATE sync operation from \"{file}\": succeeded")));
	}

	[Fact]
	public void A_stop_right_after_a_start_stops_the_worker() {
		// Repeated, since the worker may get as far as its first status before the stop.
		List<(RealTimeSyncTask Task, string BaseDir)> stopped = [];
		for(int i = 0; i < 20; i++) {
			string baseDir = TestFolders.NewDir(), work = TestFolders.NewDir();
			RealTimeSyncTask task = new(baseDir, work, Options(false, 50), true);
			task.Start();
			task.Stop();
			TestFolders.Write(work, "late.txt", "late");
			stopped.Add((task, baseDir));
		}
		// The late write must not reach the base within a second, which shows the stopped worker
		// no longer runs.
		Thread.Sleep(1000);

		foreach((RealTimeSyncTask task, string baseDir) in stopped) {
			Assert.Equal(RunningStatus.NotRunning, task.Status);
			Assert.False(File.Exists(Path.Combine(baseDir, "late.txt")));
			task.Dispose();
		}
	}

	[Fact]
	public void A_task_syncs_again_when_restarted_after_a_stop_or_a_crash() {
		string baseDir = TestFolders.NewDir(), work = TestFolders.NewDir();
		using RealTimeSyncTask task = new(baseDir, work, Options(false, 100), true);
		Exception? crash = null;
		task.Crashed += (_, e) => crash = e;

		task.Start();
		Assert.True(TestFolders.WaitUntil(() => task.Status == RunningStatus.WaitingForChanges));
		task.Stop();
		task.Start();
		TestFolders.Write(work, "a.txt", "A");
		Assert.True(TestFolders.WaitUntil(() => Holds(baseDir, "a.txt", "A")));

		Directory.Delete(work, true);
		// Deleting the working folder makes the running task fail with an IOException, raise
		// Crashed and drop to NotRunning; Start works again once the folder exists.
		Assert.True(TestFolders.WaitUntil(() => crash is IOException && task.Status == RunningStatus.NotRunning));
		TestFolders.Write(work, "b.txt", "B");
		task.Start();
		Assert.True(TestFolders.WaitUntil(() => Holds(baseDir, "b.txt", "B")));
	}

	[Fact]
	public void The_watcher_settles_once_the_base_is_in_sync() {
		string baseDir = TestFolders.NewDir(), work = TestFolders.NewDir();
		using RealTimeSyncTask task = new(baseDir, work, Options(true, 300), true);

		task.Start();
		Assert.True(TestFolders.WaitUntil(() => task.Status == RunningStatus.WaitingForChanges));
		Thread.Sleep(300);
		TestFolders.Write(work, "a.txt", "A");
		Assert.True(TestFolders.WaitUntil(() => Holds(baseDir, "a.txt", "A")));
		Thread.Sleep(1000);
		// Takes the log length after the sync; if it does not grow over the next 1.5 s, neither
		// the watcher nor the check keeps producing operations once the base matches.
		int settled = ReadLog(baseDir).Length;
		Thread.Sleep(1500);

		Assert.Equal(settled, ReadLog(baseDir).Length);
	}
}
