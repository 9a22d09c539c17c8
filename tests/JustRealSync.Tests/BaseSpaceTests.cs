/*
 * Exercises both kinds of base space, a plain folder and SQLite files, through the sync operations
 * and through their own members. Paths in a space are relative and use '/' separators. The SQLite
 * tests cover folder moves, segment files that fill by free room, and keeping earlier content when
 * a source cannot be read.
 */
namespace JustRealSync.Tests;

public class BaseSpaceTests {
	/// <summary>
	/// Builds a fresh space of the named kind in its own temporary folder, so each theory case
	/// starts empty.
	/// </summary>
	private static IBaseSpace NewSpace(string kind) =>
		kind == "sqlite" ? new SQLiteBaseSpace(TestFolders.NewDir()) : new FileSystemBaseSpace(TestFolders.NewDir());

	[Theory]
	[InlineData("folder")]
	[InlineData("sqlite")]
	public void Sync_operations_apply_to_the_base(string kind) {
		IBaseSpace space = NewSpace(kind);
		string work = TestFolders.NewDir();
		string file = TestFolders.Write(work, "d/f.txt", "one");
		// The number of characters to cut from a full working path to get its space path: the root
		// plus one separator, so work/d/f.txt becomes d/f.txt.
		int trim = work.Length + 1;

		Assert.True(new CreateSyncOperation(Path.Combine(work, "d"), trim, space).Execute());
		Assert.True(new CreateSyncOperation(file, trim, space).Execute());
		Assert.True(space.ContainsDirectory("d"));
		Assert.Equal("one", TestFolders.Read(space, "d/f.txt"));

		File.WriteAllText(file, "two");
		Assert.True(new ChangeSyncOperation(file, trim, space).Execute());
		Assert.Equal("two", TestFolders.Read(space, "d/f.txt"));

		// RenameSyncOperation takes the old working path, then the new one; the content should
		// move with it and the old path should be gone.
		Assert.True(new RenameSyncOperation(file, Path.Combine(work, "d/g.txt"), trim, space).Execute());
		Assert.False(space.ContainsFile("d/f.txt"));
		Assert.Equal("two", TestFolders.Read(space, "d/g.txt"));

		Assert.True(new DeleteSyncOperation(Path.Combine(work, "d/g.txt"), trim, space).Execute());
		Assert.False(space.ContainsFile("d/g.txt"));
	}

	[Fact]
	public void FileSystemBaseSpace_keeps_the_base_in_a_folder() {
		string baseDir = TestFolders.NewDir(), work = TestFolders.NewDir();
		FileSystemBaseSpace space = new(baseDir);
		string source = TestFolders.Write(work, "a.txt", "A");
		File.SetLastWriteTime(source, new DateTime(2026, 1, 1));

		// Adding the file under dir/sub/a.txt also lists dir/sub as a directory, so missing parent
		// folders appear in the space.
		Assert.True(space.Add(work, "dir"));
		Assert.True(space.Add(source, "dir/sub/a.txt"));
		Assert.Equal(["dir", "dir/sub"], space.EnumerateDirectories().Order());
		Assert.Equal(["dir/sub/a.txt"], space.EnumerateFiles());
		Assert.True(space.ContainsFile("dir/sub/a.txt"));
		Assert.False(space.ContainsDirectory("dir/sub/a.txt"));
		Assert.Equal(new DateTime(2026, 1, 1), space.GetLastModifiedTime("dir/sub/a.txt"));

		string released = Path.Combine(work, "released.txt");
		space.ReleaseFile("dir/sub/a.txt", released, false);
		Assert.Equal("A", File.ReadAllText(released));
		File.WriteAllText(released, "changed");
		// With overwrite false, releasing onto an existing file throws IOException; with true, it
		// replaces the changed content.
		Assert.Throws<IOException>(() => space.ReleaseFile("dir/sub/a.txt", released, false));
		space.ReleaseFile("dir/sub/a.txt", released, true);
		Assert.Equal("A", File.ReadAllText(released));

		Assert.True(space.Move("dir", "moved"));
		Assert.Equal("A", File.ReadAllText(Path.Combine(baseDir, "moved/sub/a.txt")));
		// In the folder space, adding onto an existing path, moving a missing path and deleting
		// twice all throw rather than return false.
		Assert.ThrowsAny<Exception>(() => space.Add(source, "moved/sub/a.txt"));
		Assert.ThrowsAny<Exception>(() => space.Move("missing", "other"));
		Assert.True(space.Delete("moved"));
		Assert.ThrowsAny<Exception>(() => space.Delete("moved"));
		Assert.Empty(space.EnumerateDirectories());
	}

	[Fact]
	public void SQLiteBaseSpace_stores_what_a_checker_finds_and_releases_it() {
		string spaceDir = TestFolders.NewDir(), work = TestFolders.NewDir(), released = TestFolders.NewDir();
		TestFolders.Write(work, "dir/a.txt", "A");
		TestFolders.Write(work, "b.txt", "B");
		SQLiteBaseSpace space = new(spaceDir);
		Checker checker = new(space, work, work.Length + 1, new GitIgnoreManager(work));

		// Runs every operation that the first check yields; a second check then yields none, since
		// the space now matches the working folder.
		Assert.All(checker.CheckLevel2().ToList(), op => Assert.True(op.Execute()));
		Assert.Empty(checker.CheckLevel2());
		new BaseReleaser(space, released, new GitIgnoreManager(released)).ReleaseAll();

		Assert.Equal("A", File.ReadAllText(Path.Combine(released, "dir/a.txt")));
		Assert.Equal("B", File.ReadAllText(Path.Combine(released, "b.txt")));
		Assert.Equal(["indexer.db", "part_1.db"], Directory.GetFiles(spaceDir).Select(Path.GetFileName).Order());
	}

	[Fact]
	public void SQLiteBaseSpace_moves_a_folder_with_what_it_holds() {
		string work = TestFolders.NewDir();
		SQLiteBaseSpace space = new(TestFolders.NewDir());
		space.Add(work, "d");
		space.Add(work, "dd");
		space.Add(TestFolders.Write(work, "f.txt", "F"), "d/f.txt");

		Assert.True(space.Move("d", "e"));
		Assert.Equal(["dd", "e"], space.EnumerateDirectories().Order());
		Assert.Equal(["e/f.txt"], space.EnumerateFiles());
		Assert.Equal("F", TestFolders.Read(space, "e/f.txt"));
		// The old path is now unknown, which gives FileNotFoundException, and reading a folder
		// path gives InvalidOperationException. Moving the gone path again returns false instead
		// of throwing.
		Assert.Throws<FileNotFoundException>(() => space.GetReaderStream("d/f.txt"));
		Assert.Throws<InvalidOperationException>(() => space.GetReaderStream("e"));
		Assert.False(space.Move("d", "g"));
	}

	[Fact]
	public void SQLiteBaseSpace_fills_segments_by_their_remaining_space() {
		string spaceDir = TestFolders.NewDir(), work = TestFolders.NewDir();
		SQLiteBaseSpace space = new(spaceDir);
		string almostASegment = TestFolders.Write(work, "a.bin", new string('a', 2_000_000));

		Assert.True(space.Add(almostASegment, "a.bin"));
		Assert.True(space.Delete("a.bin"));
		Assert.True(space.Add(almostASegment, "b.bin"));
		// Deleting a.bin frees its room, so b.bin of the same size goes into the first segment and
		// no second segment file appears.
		Assert.False(File.Exists(Path.Combine(spaceDir, "part_2.db")));

		// c.bin does not fit in what the first segment has left, so a second segment file is made;
		// both files still read back at full length.
		Assert.True(space.Add(TestFolders.Write(work, "c.bin", new string('c', 3_000_000)), "c.bin"));
		Assert.True(File.Exists(Path.Combine(spaceDir, "part_2.db")));
		Assert.Equal(3_000_000, space.GetReaderStream("c.bin").Length);
		Assert.Equal(2_000_000, space.GetReaderStream("b.bin").Length);
	}

	[Fact]
	public void SQLiteBaseSpace_keeps_what_it_held_when_a_source_cannot_be_read() {
		string work = TestFolders.NewDir();
		SQLiteBaseSpace space = new(TestFolders.NewDir());
		space.Add(TestFolders.Write(work, "a.txt", "A"), "a.txt");
		string tooLarge = Path.Combine(work, "large.bin");
		using(FileStream stream = File.Create(tooLarge)) {
			stream.SetLength(Array.MaxLength + 1L); // sparse, and too large to read into an array
		}

		// Add and Update return false for a source that cannot be read, and the space keeps its
		// earlier state: no new entry, and a.txt is unchanged.
		Assert.False(space.Add(tooLarge, "large.bin"));
		Assert.False(space.ContainsFile("large.bin"));
		Assert.False(space.Update(tooLarge, "a.txt"));
		Assert.Equal("A", TestFolders.Read(space, "a.txt"));
	}
}
