/*
 * Turns a create event into an add, handing the space the source path and that path trimmed by
 * TrimLength.
 */
namespace JustRealSync
{
    public class CreateSyncOperation : SyncOperation
    {
        public CreateSyncOperation(string sourcePath, int trimLength, IBaseSpace baseSpace)
            : base(sourcePath, trimLength, baseSpace)
        {
        }

        public override bool Execute()
        {
            return BaseSpace.Add(SourcePath, GetPathInSpace(SourcePath));
        }
    }
}
