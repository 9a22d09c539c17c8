namespace JustRealSync
{
    public class RenameSyncOperation : SyncOperation
    {
        public string OldSourcePath { get; set; }

        /// <summary>
        /// Both paths are mapped into the space by cutting off the same leading TrimLength
        /// characters.
        /// </summary>
        public RenameSyncOperation(string oldSourcePath, string sourcePath, int trimLength, IBaseSpace baseSpace) : base(sourcePath, trimLength, baseSpace)
        {
            OldSourcePath = oldSourcePath ?? throw new ArgumentNullException(nameof(oldSourcePath));
        }

        public override bool Execute()
        {
            // The result comes straight from the space's Move, which fails when nothing is at the old path.
            return BaseSpace.Move(GetPathInSpace(OldSourcePath), GetPathInSpace(SourcePath));
        }

        public override string ToString()
        {
            return $"RENAME sync operation, \"{OldSourcePath}\" became \"{SourcePath}\"";
        }
    }
}
