/*
 * Maps one file between a source tree and a destination tree by storing only its path relative to
 * the source root and rebasing it onto either root on demand.
 */
using System.IO;

namespace JustRealSync
{
    public class ExPath
    {
        private string _sourceRoot;
        private string _destRoot;
        public string RelativePath { get; }

        public string SourcePath => Path.Combine(_sourceRoot, RelativePath);
        public string DestPath => Path.Combine(_destRoot, RelativePath);

        private ExPath(string relativePath, string sourceRoot, string destRoot)
        {
            this.RelativePath = relativePath;
            this._sourceRoot = sourceRoot;
            this._destRoot = destRoot;
        }

        public static ExPath FromSourcePath(string sourcePath, string sourceRoot, string destRoot)
        {
            // For example, C:\src\a\b.txt under root C:\src gives a\b.txt, so DestPath becomes
            // destRoot\a\b.txt.
            string relativePath = Path.GetRelativePath(sourceRoot, sourcePath);
            return new ExPath(relativePath, sourceRoot, destRoot);
        }
    }
}
