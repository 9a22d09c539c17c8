/*
 * Base for sync operations: keeps the source path, how many leading characters to cut from it, and
 * the space the operation runs against. Subclasses use GetPathInSpace to form the key in the
 * space, then Execute.
 */
namespace JustRealSync
{
    public abstract class SyncOperation
    {
        public SyncOperation(string sourcePath, int trimLength, IBaseSpace baseSpace)
        {
            SourcePath = sourcePath ?? throw new ArgumentNullException(nameof(sourcePath));
            TrimLength = trimLength;
            BaseSpace = baseSpace;
        }

        public abstract bool Execute();
        public string SourcePath { get; set; }
        public int TrimLength { get; set; }
        public IBaseSpace BaseSpace { get; set; }
        public bool FromHardCheck { get; set; }

        protected string GetPathInSpace(string path)
        {
            // Cuts the first TrimLength characters: "C:\src\a.txt" with TrimLength 7 becomes
            // "a.txt".
            return path.Remove(0, TrimLength);
        }

        public override string ToString()
        {
            // The label is taken from the runtime type of the operation.
            var syncOperationType = this switch
            {
                CreateSyncOperation => "CREATE",
                ChangeSyncOperation => "CHANGE",
                RenameSyncOperation => "RENAME",
                DeleteSyncOperation => "DELETE",
                _ => "[unknown]",
            };

            return $"{syncOperationType} sync operation from \"{SourcePath}\"";
        }
    }
}
