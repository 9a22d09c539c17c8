/*
 * Checks that releasing a folder-backed base into a working folder copies base files over, keeps
 * paths that either side's .gitignore ignores, and removes working content the base lacks.
 */
namespace JustRealSync.Tests;

public class BaseReleaserTests {
	[Fact]
	public void ReleaseAll_makes_the_working_folder_match_the_base_but_for_ignored_paths() {
		string work = TestFolders.NewDir(), baseDir = TestFolders.NewDir();
		TestFolders.Write(baseDir, ".gitignore", "*.log\n");
		TestFolders.Write(work, ".gitignore", "*.log\n");
		TestFolders.Write(baseDir, "sub/a.txt", "A");
		TestFolders.Write(baseDir, "b.txt", "new");
		TestFolders.Write(work, "b.txt", "old");
		TestFolders.Write(baseDir, "base.log", "ignored in the base");
		TestFolders.Write(work, "work.log", "ignored in the working folder");
		TestFolders.Write(work, "extra.txt", "not in the base");
		TestFolders.Write(work, "extradir/deep/x.txt", "not in the base");
		TestFolders.Write(work, "holds/x.txt", "not in the base");
		// This folder is missing from the base. The test expects its unignored file to be removed
		// while the folder and its ignored file stay.
		TestFolders.Write(work, "holds/deep/work.log", "ignored, in a folder the base lacks");

		new BaseReleaser(new FileSystemBaseSpace(baseDir), work, new GitIgnoreManager(work)).ReleaseAll();

		Assert.Equal("A", File.ReadAllText(Path.Combine(work, "sub/a.txt")));
		Assert.Equal("new", File.ReadAllText(Path.Combine(work, "b.txt")));
		// work.log matches *.log, so it survives although the base lacks it; base.log is ignored
		// as well and is never copied in.
		Assert.True(File.Exists(Path.Combine(work, "work.log")));
		Assert.False(File.Exists(Path.Combine(work, "base.log")));
		Assert.False(File.Exists(Path.Combine(work, "extra.txt")));
		Assert.False(Directory.Exists(Path.Combine(work, "extradir")));
		Assert.False(File.Exists(Path.Combine(work, "holds/x.txt")));
		Assert.True(File.Exists(Path.Combine(work, "holds/deep/work.log")));
	}
}
