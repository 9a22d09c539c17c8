using System;
using System.Collections.Generic;
using System.IO;

namespace JustRealSync;

/// <summary>
/// A class that can check if there are differences between the working folder and the baseSpace
/// </summary>
public class Checker {
	/// <summary>
	/// Produces the operations that would bring the base in line with the working folder.
	/// Operations are yielded lazily, so the file system is read only while the sequence is being
	/// enumerated.
	/// </summary>
	public IBaseSpace         BaseSpace { get; }
	public string             WorkingRootPath { get; }
	public GitIgnoreManager   IgnoreManager { get; }
	
	/// <summary>
	/// Length of WorkingRootPath with its trailing separator, cut from a full path in the working
	/// folder to get its path in the base space
	/// </summary>
	private readonly int _workingRootPathTrimLength;
	
	private readonly FileTokenUtil _tokenUtil;

	public Checker(IBaseSpace baseSpace, string workingRootPath, int workingRootPathTrimLength, GitIgnoreManager ignoreManager) {
		this.BaseSpace                 = baseSpace;
		this.WorkingRootPath           = workingRootPath;
		this._workingRootPathTrimLength = workingRootPathTrimLength;
		this.IgnoreManager       = ignoreManager;

		this._tokenUtil = new FileTokenUtil(baseSpace);
	}

	/// <summary>
	/// Light check of the WorkingFolder's differences with the baseSpace by just comparing last modified times
	/// </summary>
	public IEnumerable<SyncOperation> CheckLevel1() {
		return InternalCheckLevel(1);
	}
	
	/// <summary>
	/// Deep check of the WorkingFolder's differences with the baseSpace by computing file signatures (MD5)
	/// Can use CPU intensively depending on the size of the folder and the file contained in
	/// </summary>
	public IEnumerable<SyncOperation> CheckLevel2() {
		return InternalCheckLevel(2);
	}

	/// <summary>
	/// Levels 1 and 2 differ only in how an existing file is compared. Any other level throws, but
	/// only once enumeration reaches the first file present on both sides.
	/// </summary>
	private IEnumerable<SyncOperation> InternalCheckLevel(
		int level
		) {
		//---- Check Directories --------
		// We don't take the reverse path because if a folder was moved in a parent folder
		// we would get both sub operations and parent operation where only one of parent would be needed
		IEnumerable<string> directoryList = Directory.EnumerateDirectories(this.WorkingRootPath, "*", SearchOption.AllDirectories);
		foreach(string dirPath in directoryList) {
			string pathInSpace = //ex: /dir1
				Path.GetRelativePath(this.WorkingRootPath, dirPath);

			//ignore git folder
			if(!this.IgnoreManager.Accepts(pathInSpace, true)) {
				continue;
			}

			//check existence
			if(!this.BaseSpace.ContainsDirectory(pathInSpace)) {
				//dir not in base, create it in base
				yield return new CreateSyncOperation(dirPath, this._workingRootPathTrimLength, this.BaseSpace);
				continue;
			}
		}

		//---- Check Files --------
		IEnumerable<string> fileList = Directory.EnumerateFiles(this.WorkingRootPath, "*", SearchOption.AllDirectories);
		foreach(string filePath in fileList) {
			string pathInSpace = //ex: /dir1/dir2/new.txt
				Path.GetRelativePath(this.WorkingRootPath, filePath);

			//ignore git folder
			if(!this.IgnoreManager.Accepts(pathInSpace, false)) {
				continue;
			}

			//check existence
			if(!this.BaseSpace.ContainsFile(pathInSpace)) {
				//file not in base, create it in base
				yield return new CreateSyncOperation(filePath, this._workingRootPathTrimLength, this.BaseSpace);
				continue;
			}

			//check differences
			if(FilesDifferent(filePath, pathInSpace, level))
				yield return new ChangeSyncOperation(filePath, this._workingRootPathTrimLength, this.BaseSpace);
		}

		//---- Check For Deleted Files --------
		foreach(string spaceFile in this.BaseSpace.EnumerateFiles()) {
			string workingFilePath = Path.Combine(this.WorkingRootPath, spaceFile);
			if(File.Exists(workingFilePath) && this.IgnoreManager.Accepts(spaceFile, false)) {
				continue;
			}

			yield return new DeleteSyncOperation(workingFilePath, this._workingRootPathTrimLength, this.BaseSpace);
		}

		//---- Check For Deleted Directories --------
		foreach(string spaceDir in this.BaseSpace.EnumerateDirectories()) {
			string workingDirPath = Path.Combine(this.WorkingRootPath, spaceDir);
			if(Directory.Exists(workingDirPath) && this.IgnoreManager.Accepts(spaceDir, true)) {
				continue;
			}

			yield return new DeleteSyncOperation(workingDirPath, this._workingRootPathTrimLength, this.BaseSpace);
		}
	}

	/// <param name="workingPath">basically the path to the file associated to pathInSpace</param>
	/// <param name="pathInSpace">basically the same of workingPath but rooted in BaseSpace path</param>
	/// <param name="level">
	/// Set how much the function must be careful when comparing two files<para/>
	/// 1- Used last modified time and jump the buffer part, but used in these case and if no "false negative" happen<para/>
	/// 2- Always the safest, always return True if files are different
	/// </param>
	private bool FilesDifferent(string workingPath, string pathInSpace, int level) =>
		level switch
		{
			1 => this.BaseSpace.GetLastModifiedTime(pathInSpace) != File.GetLastWriteTime(workingPath),
			2 => this._tokenUtil.FilesDifferent(pathInSpace, workingPath),
			_ => throw new Exception("This check level doesn't exist")
		};
}
