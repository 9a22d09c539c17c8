using System.Collections.Generic;
using System.Linq;


namespace JustRealSync
{
    /// <summary>
    /// Holds pending operations in arrival order and merges each new operation with the latest
    /// queued one that touches the same path, so the queue replays the net effect instead of every
    /// event.
    /// </summary>
    public class SyncOperationQueue
    {
        private readonly List<SyncOperation> _syncOpList = new();

        public int Count => _syncOpList.Count;

        public void Integrate(SyncOperation st) => InternalIntegrate(st);

        public void ReEnqueue(SyncOperation st) => _syncOpList.Add(st);
        public bool TryDequeue(out SyncOperation st)
        {
            if (this.Count == 0) { st = null; return false; }

            st = _syncOpList[0];
            // Remove drops the first equal element, which is the one just read at index 0, so the
            // head is taken off in FIFO order.
            _syncOpList.Remove(st);
            return true;
        }

        public void Clear() => _syncOpList.Clear();
        /// <summary>
        /// Both operations must concern the same path; any pairing not listed below, such as Delete
        /// followed by Change, throws.
        /// </summary>
        private static IEnumerable<SyncOperation> Combine(SyncOperation st1, SyncOperation st2)
        {

            // Create + Change = Create
            if (st1 is CreateSyncOperation && st2 is ChangeSyncOperation)
            {
                yield return st1;
                yield break;
            }
            // Create + Rename = Create at the new path
            if (st1 is CreateSyncOperation && st2 is RenameSyncOperation)
            {
                // The create now happens directly at the renamed path, so the destination never
                // sees the intermediate name.
                st1.SourcePath = st2.SourcePath;
                yield return st1;
                yield break;
            }
            // Create + Delete = Nothing
            if (st1 is CreateSyncOperation && st2 is DeleteSyncOperation)
            {
                yield break;
            }
            // Change + Rename = (Rename, Change at the new path)
            if (st1 is ChangeSyncOperation && st2 is RenameSyncOperation)
            {
                // The change is retargeted to the new path and emitted after the rename, because
                // the file only exists there once the rename has run.
                st1.SourcePath = st2.SourcePath;

                yield return st2;
                yield return st1;
                yield break;
            }
            if (st1 is ChangeSyncOperation && st2 is DeleteSyncOperation)
            {
                yield return st2;
                yield break;
            }
            if (st1 is ChangeSyncOperation && st2 is ChangeSyncOperation)
            {
                yield return st2;
                yield break;
            }

            // Rename + Change = Rename followed by Change
            if (st1 is RenameSyncOperation && st2 is ChangeSyncOperation)
            {
                yield return st1;
                yield return st2;
                yield break;
            }
            // Rename + Delete = Delete at the old path
            if (st1 is RenameSyncOperation rt1 && st2 is DeleteSyncOperation)
            {
                // The destination still holds the file under its pre-rename path, so the delete
                // must target that path.
                st2.SourcePath = rt1.OldSourcePath;
                yield return st2;
                yield break;
            }
            // Rename + Rename = Rename
            if (st1 is RenameSyncOperation rt && st2 is RenameSyncOperation rt2)
            {
                string originalPath = rt.OldSourcePath;
                string newPath = rt2.SourcePath;
                // A rename back to the original path, for example a to b then b to a, leaves
                // nothing to do.
                if (originalPath == newPath) yield break;
                yield return new RenameSyncOperation(originalPath, newPath, rt2.TrimLength, rt2.BaseSpace);
                yield break;
            }

            // Delete + Create = Change
            if (st1 is DeleteSyncOperation && st2 is CreateSyncOperation)
            {
                // The file already exists at the destination, so a delete followed by a create
                // collapses into an update of its contents.
                yield return new ChangeSyncOperation(st2.SourcePath, st2.TrimLength, st2.BaseSpace);
                yield break;
            }

            // Reached only for pairs without a merge rule, so integrating such a pair throws.
            throw new System.Exception("Got an unexpected tuple.");
        }
        private void InternalIntegrate(SyncOperation addedSt)
        {
            // A rename is matched on its old path, because the earlier operation it merges with
            // still refers to that path.
            var sameSourcePathSt = this._syncOpList.Where(st =>
            {
                if (addedSt is not RenameSyncOperation adt)
                {
                    return st.SourcePath == addedSt.SourcePath;
                }

                return st.SourcePath == adt.OldSourcePath;
            });

            // When no SyncOperation has the same SourcePath, addedSt will be added
            if (!sameSourcePathSt.Any()) { _syncOpList.Add(addedSt); return; }

            // We only consider Combining the last SyncOperation with the same path
            SyncOperation st = sameSourcePathSt.Last();
            // The index is kept because, when a rename is merged, every later operation has to be
            // integrated again behind the new result.
            int i = _syncOpList.IndexOf(st);
            _syncOpList.Remove(st);

            // Combine is lazy; each Any, First and Skip call below runs it again, so the mutating
            // branches run more than once.
            var combineResult = Combine(st, addedSt);

            // When the combining operation cancels out SyncOperations, does nothing.
            if (!combineResult.Any()) { return; }

            SyncOperation result = combineResult.First();
            List<SyncOperation> others = null;
            if (st is RenameSyncOperation)
            {
                others = new();

                // After the removal, the operations that followed the old rename start at index i;
                // they are lifted out and integrated again once the new result is placed.
                for (int j = i; j < _syncOpList.Count; j++)
                {
                    others.Add(_syncOpList[j]);
                }
                others.ForEach(x => _syncOpList.Remove(x));
            }


            // Combining result.First() and other operations again. Though the last SyncOperation has been removed, the result may collide with some already integrated SyncOperation
            InternalIntegrate(result);

            // The remaining results are only concatenated behind.
            _syncOpList.AddRange(combineResult.Skip(1));
            others?.ForEach(InternalIntegrate);
        }
    }
}
