using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GitignoreParserNet;

namespace JustRealSync;

/// <summary>
/// Filters paths against the .gitignore file at the root of the working folder. The .git folder
/// itself is always rejected.
/// </summary>
public class GitIgnoreManager {
	public string ProjectPath { get; }
	
	private const           string           _gitFolder = ".git";
	
	private readonly string _gitignoreFilePath;
	
	private GitignoreParser? _parser;
	
	public GitIgnoreManager(string projectPath) {
		this.ProjectPath       = projectPath;
		this._gitignoreFilePath = Path.Combine(this.ProjectPath, ".gitignore");
		if(File.Exists(this._gitignoreFilePath)) {
			this.InitializeParser();
		}
	}
	
	/// <summary>
	/// pathInProject must be relative to ProjectPath. Both separator styles are checked because
	/// relative paths on Windows use '\'.
	/// </summary>
	public bool Accepts(string pathInProject, bool isDirectory) {
		if(isDirectory) {
			// let GitIgnoreParser consider us that it is a directory
			pathInProject += '/';
		}

		//ignore git folder
		if(pathInProject.StartsWith(_gitFolder + '\\', StringComparison.OrdinalIgnoreCase) ||
		   pathInProject.StartsWith(_gitFolder + '/', StringComparison.OrdinalIgnoreCase)) {
			return false;
		}

		//no .gitignore file, accept everything
		if(!File.Exists(this._gitignoreFilePath)) {
			//as the file can only exist or not, we set the parser to null in this case,
			//ideally we would have set it also in one case above but checking takes more time than to sete
			this._parser = null;
			return true;
		}

		if(this._parser == null) {
			this.InitializeParser(); // in this version, we accept reinitializing the parser everytime so the method doesn't depend on any event handlers
		}

		// Parser setup can fail quietly, and in that case every path is accepted.
		if(this._parser == null)
			return true;

		return this._parser.Accepts(pathInProject);
	}

	public IEnumerable<string> Accepted(IEnumerable<string> inputs) {
		return inputs.Where(input => this.Accepts(input, false));
	}

	private void InitializeParser() {
		try {
			Encoding encoding = GetEncoding(this._gitignoreFilePath);
			this._parser = new (this._gitignoreFilePath, encoding, false);
		}
		catch {
			//degraded behaviour
		}
	}

	/// <summary>
	/// Chooses the decoding from the leading byte-order mark. Files without a recognised mark are
	/// read as UTF-8, which reads plain ASCII the same.
	/// </summary>
	private static Encoding GetEncoding(string filename) {
		// Read the BOM
		byte[] bom = new byte[4];
		// Reads the first 4 bytes. A file shorter than that leaves the remaining entries as zero.
		using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
			file.Read(bom, 0, 4);
		}

		// https://www.programmersought.com/article/9700904773/
		// Analyze the BOM
		if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) {
			return Encoding.UTF7;
		}

		if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf)
			return Encoding.UTF8;

		if (bom[0] == 0xff && bom[1] == 0xfe && bom[2] == 0 && bom[3] == 0)
			return Encoding.UTF32;

		if (bom[0] == 0xff && bom[1] == 0xfe)
			return Encoding.Unicode; //UTF-16LE

		if (bom[0] == 0xfe && bom[1] == 0xff)
			return Encoding.BigEndianUnicode; //UTF-16BE

		if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff)
			return new UTF32Encoding(true, true);

		return Encoding.UTF8;
	}
}
