/*
 * Checks how SyncOperationQueue merges an incoming operation with one already queued for the same
 * path, and the order in which it hands operations back.
 */
namespace JustRealSync.Tests;

public class SyncOperationQueueTests {
	/// <summary>Builds operations from "Create a|Rename a b|...".</summary>
	private static IEnumerable<SyncOperation> Parse(string ops) =>
		ops.Split('|').Select(op => op.Split(' ')).Select<string[], SyncOperation>(op => op[0] switch {
			"Create" => new CreateSyncOperation(op[1], 0, null!),
			"Change" => new ChangeSyncOperation(op[1], 0, null!),
			"Delete" => new DeleteSyncOperation(op[1], 0, null!),
			_ => new RenameSyncOperation(op[1], op[2], 0, null!),
		});

	private static SyncOperationQueue Integrate(string ops) {
		SyncOperationQueue queue = new();
		foreach(SyncOperation op in Parse(ops)) {
			queue.Integrate(op);
		}
		return queue;
	}

	private static string Drain(SyncOperationQueue queue) {
		List<string> ops = [];
		// A rename prints its old path, then its new one, matching the input format, so the
		// expected strings read like the input.
		while(queue.TryDequeue(out SyncOperation op)) {
			string name = op.GetType().Name.Replace("SyncOperation", "");
			ops.Add(op is RenameSyncOperation rename ? $"{name} {rename.OldSourcePath} {op.SourcePath}" : $"{name} {op.SourcePath}");
		}
		return string.Join("|", ops);
	}

	[Fact]
	public void Operations_on_other_paths_are_dequeued_in_order() {
		SyncOperationQueue queue = Integrate("Create a|Change b|Delete c");
		Assert.True(queue.TryDequeue(out SyncOperation first));
		// ReEnqueue puts the taken operation at the back, behind the rest.
		queue.ReEnqueue(first);
		Assert.Equal("Change b|Delete c|Create a", Drain(queue));

		queue.Integrate(first);
		queue.Clear();
		Assert.Equal(0, queue.Count);
	}

	[Theory]
	[InlineData("Create a|Change a", "Create a")]
	[InlineData("Create a|Rename a b", "Create b")]
	[InlineData("Create a|Delete a", "")]
	[InlineData("Change a|Rename a b", "Rename a b|Change b")]
	[InlineData("Change a|Delete a", "Delete a")]
	[InlineData("Change a|Change a", "Change a")]
	[InlineData("Rename a b|Change b", "Rename a b|Change b")]
	[InlineData("Rename a b|Delete b", "Delete a")]
	[InlineData("Rename a b|Rename b c", "Rename a c")]
	[InlineData("Rename a b|Rename b a", "")]
	[InlineData("Delete a|Create a", "Change a")]
	[InlineData("Rename a b|Create c|Change b", "Rename a b|Change b|Create c")]
	public void Integrate_merges_by_the_combine_rules(string integrated, string expected) {
		// Each case reads as queued-then-integrated giving the result. Delete followed by Create
		// becomes Change. A rename followed by a change on the new path stays as two operations,
		// and the change on b moves ahead of the later Create c.
		Assert.Equal(expected, Drain(Integrate(integrated)));
	}

	[Fact]
	public void Integrate_refuses_a_pair_without_a_rule() {
		SyncOperationQueue queue = Integrate("Delete a");
		// A change after a delete of the same path has no merge rule, so Integrate throws.
		Assert.ThrowsAny<Exception>(() => queue.Integrate(Parse("Change a").Single()));
	}
}
