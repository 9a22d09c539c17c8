// Stand-in for the GitignoreParserNet package, which the NuGet registry here does not serve. It holds
// only the members that JustRealSync calls and hands the .gitignore matching on to MAB.DotIgnore.
using System.IO;
using System.Text;
using MAB.DotIgnore;

namespace GitignoreParserNet
{
    public class GitignoreParser
    {
        private readonly IgnoreList _ignoreList;

        /// <summary>
        /// Reads the rules of the .gitignore file with the given encoding. MAB.DotIgnore has no
        /// compiled mode, so <paramref name="compiled"/> changes nothing.
        /// </summary>
        public GitignoreParser(string gitignorePath, Encoding encoding, bool compiled)
        {
            _ignoreList = new IgnoreList(File.ReadAllLines(gitignorePath, encoding));
        }

        /// <summary>
        /// True when the rules do not ignore the path. A path that ends in '/' is a directory.
        /// </summary>
        public bool Accepts(string path)
        {
            bool isDirectory = path.EndsWith('/');
            return !_ignoreList.IsIgnored(isDirectory ? path.TrimEnd('/') : path, isDirectory);
        }
    }
}
