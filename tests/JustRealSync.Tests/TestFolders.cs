/*
 * Helpers that give each test its own folder under the system temp folder, write and read files,
 * and poll for results that arrive asynchronously.
 */
using System.Diagnostics;

namespace JustRealSync.Tests;

internal static class TestFolders {
	public static string NewDir() {
		// A GUID name keeps each call's folder distinct.
		string path = Path.Combine(Path.GetTempPath(), "JustRealSync.Tests", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(path);
		return path;
	}

	public static string Write(string root, string relativePath, string content) {
		string path = Path.Combine(root, relativePath);
		// Creates any missing parent folders first, so nested paths such as sub/a.txt can be
		// written in one call.
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, content);
		return path;
	}

	public static string Read(IBaseSpace space, string pathInSpace) {
		using StreamReader reader = new(space.GetReaderStream(pathInSpace));
		return reader.ReadToEnd();
	}

	/// <summary>Polls until the condition holds, for 30 seconds at most.</summary>
	public static bool WaitUntil(Func<bool> condition) {
		Stopwatch watch = Stopwatch.StartNew();
		while(!condition()) {
			if(watch.Elapsed > TimeSpan.FromSeconds(30)) {
				return false;
			}
			Thread.Sleep(50);
		}
		return true;
	}
}
