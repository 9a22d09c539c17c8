/*
 * Checks that the collection saves its tasks to a CSV file under application data, starts them on
 * add and on load, refuses a second task on the same base, and stops tasks on remove and on clear.
 */
namespace JustRealSync.Tests;

/// <summary>
/// Tests in the same named collection do not run in parallel with each other, because they share
/// the saved list file.
/// </summary>
[Collection("Saved task list")]
public class RealTimeSyncTaskCollectionTests {
	[Fact]
	public void The_collection_saves_loads_starts_and_removes_tasks() {
		// The base folder name holds a comma, so the saved line has to quote its paths, as the
		// assertion below expects.
		string baseDir = Directory.CreateDirectory(Path.Combine(TestFolders.NewDir(), "a,b")).FullName, work = TestFolders.NewDir();
		string csv = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Just Real Sync\tasks_list.csv");

		using(RealTimeSyncTaskCollection tasks = new()) {
			RealTimeSyncTask task = new(baseDir, work, SyncTaskOptions.Default, true);
			tasks.Add(task);
			Assert.NotEqual(RunningStatus.NotRunning, task.Status);
			Assert.Contains($"\"{baseDir}\",\"{work}\",0,200,5000,0", File.ReadAllText(csv));

			Assert.ThrowsAny<Exception>(() => tasks.Add(new RealTimeSyncTask(baseDir, TestFolders.NewDir(), SyncTaskOptions.Default, true)));
			Assert.Single(tasks, t => t.BaseRootPath == baseDir);
		}

		using(RealTimeSyncTaskCollection tasks = new()) {
			RealTimeSyncTask loaded = tasks.Single(t => t.BaseRootPath == baseDir);
			Assert.NotEqual(RunningStatus.NotRunning, loaded.Status);

			tasks.Remove(loaded);
			Assert.Equal(RunningStatus.NotRunning, loaded.Status);
			Assert.DoesNotContain(baseDir, File.ReadAllText(csv));

			RealTimeSyncTask cleared = new(TestFolders.NewDir(), TestFolders.NewDir(), SyncTaskOptions.Default, true);
			tasks.Add(cleared);
			tasks.Clear();
			Assert.Equal(RunningStatus.NotRunning, cleared.Status);
		}
	}
}
