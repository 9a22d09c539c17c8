/*
 * Checks GitIgnoreManager against a .gitignore that holds a comment, a pattern, a negation and a
 * folder rule, and also with no .gitignore at all.
 */
namespace JustRealSync.Tests;

public class GitIgnoreManagerTests {
	[Fact]
	public void Filters_paths_by_the_gitignore_rules() {
		string work = TestFolders.NewDir();
		TestFolders.Write(work, ".gitignore", "# built files\n*.log\n!keep.log\nbuild/\n");
		GitIgnoreManager manager = new(work);

		Assert.False(manager.Accepts("a.log", false));
		Assert.True(manager.Accepts("keep.log", false));
		Assert.False(manager.Accepts("build", true));
		Assert.False(manager.Accepts(Path.Combine("build", "out.txt"), false));
		Assert.True(manager.Accepts(Path.Combine("src", "a.cs"), false));
		Assert.False(manager.Accepts(Path.Combine(".git", "config"), false));
		// Accepted keeps the input order and drops ignored entries and anything under .git, even
		// though no rule names .git. A trailing '/' marks a folder, so build/ matches the folder
		// rule.
		Assert.Equal(["keep.log", "src/a.cs"], manager.Accepted(["a.log", "keep.log", ".git/HEAD", "build/", "src/a.cs"]));
	}

	[Fact]
	public void Without_a_gitignore_everything_but_the_git_folder_is_accepted() {
		GitIgnoreManager manager = new(TestFolders.NewDir());

		Assert.True(manager.Accepts("a.log", false));
		Assert.False(manager.Accepts(".git", true));
		Assert.Equal(["a.log", "build/"], manager.Accepted(["a.log", ".git/HEAD", "build/"]));
	}
}
