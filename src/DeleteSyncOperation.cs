/*
 * Turns a delete event into a delete by path in the space; only the trimmed path is passed on.
 */
namespace JustRealSync
{
    public class DeleteSyncOperation : SyncOperation
    {
        public DeleteSyncOperation(string sourcePath, int trimLength, IBaseSpace baseSpace) : base(sourcePath, trimLength, baseSpace)
        {
        }

        public override bool Execute()
        {
            return BaseSpace.Delete(GetPathInSpace(SourcePath));
        }
    }
}
