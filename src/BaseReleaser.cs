using System;
using System.IO;

namespace JustRealSync;

/// <summary>
/// Makes the working folder match the base at start: it creates the base's directories, copies
/// missing or changed files, then deletes working files and directories the base lacks. Paths
/// rejected by the ignore rules are never touched in either direction.
/// </summary>
public class BaseReleaser {
	public string WorkingRootPath { get; }
	public IBaseSpace BaseSpace { get; }
	public GitIgnoreManager IgnoreManager { get; }

	private FileTokenUtil _tokenUtil;

	public BaseReleaser(IBaseSpace baseSpace, string workingRootPath, GitIgnoreManager ignoreManager) {
		this.BaseSpace = baseSpace ?? throw new ArgumentNullException(nameof(baseSpace));
		this.WorkingRootPath = workingRootPath ?? throw new ArgumentNullException(nameof(workingRootPath));
		this.IgnoreManager = ignoreManager ?? throw new ArgumentNullException(nameof(ignoreManager));
		this._tokenUtil = new FileTokenUtil(baseSpace);
	}

	public void ReleaseAll() {
		// Directories are created first so that every file copied in the next loop already has its
		// parent folder.
		foreach(string spaceDirectoryPath in this.BaseSpace.EnumerateDirectories()) {
			//ex: /dir1
			if(!this.IgnoreManager.Accepts(spaceDirectoryPath, true)) {
				continue;
			}

			string workingDirectoryPath = this.GetWorkingEquivalentPath(spaceDirectoryPath);

			//create non existing dir
			if(!Directory.Exists(workingDirectoryPath)) {
				Directory.CreateDirectory(workingDirectoryPath);
			}
		}

		foreach(string filePath in this.BaseSpace.EnumerateFiles()) {
			//ex: /dir1/dir2/file.txt
			if(!this.IgnoreManager.Accepts(filePath, false)) {
				continue;
			}
			string workingFilePath = this.GetWorkingEquivalentPath(filePath);

			if(!File.Exists(workingFilePath)) {
				//file doesn't exist in project, create it
				this.BaseSpace.ReleaseFile(filePath, workingFilePath, false);
				continue;
			}

			// Only files present on both sides reach here. An MD5 comparison decides whether to
			// overwrite, so a file whose contents are unchanged is never rewritten, even if its
			// timestamp differs.
			if(this._tokenUtil.FilesDifferent(filePath, workingFilePath)) {
				//file has changes
				this.BaseSpace.ReleaseFile(filePath, workingFilePath, true);
				continue;
			}
		}

		// Deletion runs only after the base has been copied in, so anything the base contains is
		// already present and is kept.
		foreach(string filePath in Directory.GetFiles(this.WorkingRootPath, "*", SearchOption.AllDirectories)) {
			//ex: Project/dir1/dir2/file.txt
			string pathInSpaceEquivalent = this.GetPathInSpaceEquivalent(filePath);
			if(!this.IgnoreManager.Accepts(pathInSpaceEquivalent, false)) {
				continue;
			}
			if(!this.BaseSpace.ContainsFile(pathInSpaceEquivalent)) {
				//file doesn't exist in ArchiveBase, delete it from project

				//remove readonly attribute
				FileAttributes attr = File.GetAttributes(filePath);
				File.SetAttributes(filePath, attr & ~FileAttributes.ReadOnly);

				//delete file
				File.Delete(filePath);
			}
		}

		// The directory list is taken up front and walked backwards, so children come before their
		// parent. Each directory is deleted only when empty, so one that still holds ignored files
		// raises an IOException and is kept, which is swallowed.
		foreach(string dirPath in Enumerable.Reverse(Directory.GetDirectories(this.WorkingRootPath, "*", SearchOption.AllDirectories))) {
			//ex: Project/dir1/dir2
			string pathInSpaceEquivalent = this.GetPathInSpaceEquivalent(dirPath);
			if(!this.IgnoreManager.Accepts(pathInSpaceEquivalent, true)) {
				continue;
			}

			if(!this.BaseSpace.ContainsDirectory(pathInSpaceEquivalent)) {
				//dir doesn't exist in ArchiveBase, delete it from project
				try {
					Directory.Delete(dirPath, false);
				} catch(IOException) {
				}
			}
		}
	}

	/// <summary>
	/// Relative to WorkingRootPath. For example, root "C:\W" and path "C:\W\a\b.txt" give
	/// "a\b.txt", which is the form the base space and the ignore rules expect.
	/// </summary>
	private string GetPathInSpaceEquivalent(string workingPath) => Path.GetRelativePath(this.WorkingRootPath, workingPath);

	private string GetWorkingEquivalentPath(string pathInSpace) => Path.Combine(this.WorkingRootPath, pathInSpace);
}
