/*
 * Checks that ExPath maps a path under the source root to the same relative path under the
 * destination root.
 */
namespace JustRealSync.Tests;

public class ExPathTests {
	[Fact]
	public void Resolves_a_source_path_under_the_destination_root() {
		string source = Path.Combine("/work", "a", "b.txt");

		ExPath path = ExPath.FromSourcePath(source, "/work", "/base");

		Assert.Equal(source, path.SourcePath);
		Assert.Equal(Path.Combine("/base", "a", "b.txt"), path.DestPath);
	}
}
