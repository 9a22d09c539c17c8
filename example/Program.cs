// Runs the saved tasks and, given two folders, adds a task that keeps the working folder in sync
// with the base; prints status changes and crashes, and stops on Enter.
//   dotnet run --project example -- <base> <working> [--watch] [--new]
using JustRealSync;

using RealTimeSyncTaskCollection tasks = new();
tasks.StatusChanged += (sender, status) => Console.WriteLine($"{((RealTimeSyncTask)sender!).BaseRootPath}: {status}");
tasks.Crashed += (sender, e) => Console.WriteLine($"{((RealTimeSyncTask)sender!).BaseRootPath} crashed: {e.Message}");

string[] folders = args.Where(arg => !arg.StartsWith("--")).ToArray();
if (folders.Length == 2) {
	SyncTaskOptions options = SyncTaskOptions.Default;
	options.EnableRealTimeWatch = args.Contains("--watch");
	try {
		tasks.Add(new RealTimeSyncTask(Path.GetFullPath(folders[0]), Path.GetFullPath(folders[1]), options, args.Contains("--new")));
	} catch (Exception e) {
		Console.WriteLine(e.Message);
	}
} else if (folders.Length != 0) {
	Console.WriteLine("Usage: <base> <working> [--watch] [--new]");
}

Console.WriteLine($"{tasks.Count} task(s) running; press Enter to stop.");
Console.ReadLine();
