/*
 * Checks which operations a Checker yields when it compares a working folder with a folder-backed
 * base.
 */
namespace JustRealSync.Tests;

public class CheckerTests {
	/// <summary>
	/// Renders each operation as its type name without the SyncOperation suffix, followed by its
	/// working-relative path, sorted so the order of yield does not matter.
	/// </summary>
	private static string[] Describe(IEnumerable<SyncOperation> ops, string work) =>
		ops.Select(op => $"{op.GetType().Name.Replace("SyncOperation", "")} {Path.GetRelativePath(work, op.SourcePath)}").Order().ToArray();

	[Fact]
	public void CheckLevel2_yields_creations_changes_and_deletions() {
		string work = TestFolders.NewDir(), baseDir = TestFolders.NewDir();
		TestFolders.Write(work, "dir/new.txt", "new");
		TestFolders.Write(work, "same.txt", "same");
		TestFolders.Write(baseDir, "same.txt", "same");
		TestFolders.Write(work, "changed.txt", "after");
		TestFolders.Write(baseDir, "changed.txt", "before");
		TestFolders.Write(baseDir, "gone/old.txt", "old");
		Checker checker = new(new FileSystemBaseSpace(baseDir), work, work.Length + 1, new GitIgnoreManager(work));

		// A new folder yields a creation for itself and one for its file; a folder found only in
		// the base yields deletions for both; same.txt yields nothing.
		Assert.Equal(["Change changed.txt", "Create dir", "Create dir/new.txt", "Delete gone", "Delete gone/old.txt"], Describe(checker.CheckLevel2(), work));
	}

	[Fact]
	public void A_touched_but_unchanged_file_is_a_change_at_level_1_only() {
		string work = TestFolders.NewDir(), baseDir = TestFolders.NewDir();
		File.SetLastWriteTime(TestFolders.Write(baseDir, "a.txt", "same"), new DateTime(2026, 1, 1));
		File.SetLastWriteTime(TestFolders.Write(work, "a.txt", "same"), new DateTime(2026, 1, 2));
		Checker checker = new(new FileSystemBaseSpace(baseDir), work, work.Length + 1, new GitIgnoreManager(work));

		// Same content but a later write time: level 1 reports a change and level 2 does not, so
		// level 2 looks past write times.
		Assert.Equal(["Change a.txt"], Describe(checker.CheckLevel1(), work));
		Assert.Empty(checker.CheckLevel2());
	}
}
