/*
 * Turns a change event into a space update, passing the source path and that path trimmed by
 * TrimLength.
 */
namespace JustRealSync
{
    public class ChangeSyncOperation : SyncOperation
    {
        public ChangeSyncOperation(string sourcePath, int trimLength, IBaseSpace baseSpace) : base(sourcePath, trimLength, baseSpace)
        {
        }

        public override bool Execute()
        {
            return BaseSpace.Update(SourcePath, GetPathInSpace(SourcePath));
        }
    }
}
