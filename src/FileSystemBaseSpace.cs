/*
 * Maps paths relative to the SpacePath root folder onto the real file system, which is the base
 * space's only state. GetFSPath turns a relative path into a full one and GetPathInSpace reverses
 * it, so callers only ever pass or receive relative paths. Files enter the space through Add and
 * Update, which both copy through ReproduceFile, and leave it through ReleaseFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JustRealSync;

public class FileSystemBaseSpace : IBaseSpace {
	/// <summary>
	/// Path of the root of this BaseSpace
	/// </summary>
	public string SpacePath { get; }
	
	/// <summary>
	/// Only the root's existence is checked, and only once, at construction.
	/// </summary>
	public FileSystemBaseSpace(string spacePath) {
		if(!Directory.Exists(spacePath)) {
			throw new DirectoryNotFoundException("Base Space doesn't exist");
		}

		this.SpacePath = spacePath;
	}
	
	public bool Add(string sourcePath, string pathInSpace) {
		string fsPath = this.GetFSPath(pathInSpace);
		
		// A directory source only creates the matching empty folder; no files inside it are copied
		// here.
		if(Directory.Exists(sourcePath)) {
			Directory.CreateDirectory(fsPath);
			return true;
		}
		
		// CreateDirectory builds every missing level, so File.Copy in ReproduceFile has a folder
		// to write into.
		string? parentFolder = Path.GetDirectoryName(fsPath);
		if(!Directory.Exists(parentFolder)) {
			Directory.CreateDirectory(parentFolder!);  //safe bc a ContainMotherFolder is supposed to have done the operation
		}

		return this.ReproduceFile(sourcePath, pathInSpace, false);
	}
	
	/// <summary>
	/// A directory source changes nothing and reports success.
	/// </summary>
	public bool Update(string sourcePath, string pathInSpace) {
		if(Directory.Exists(sourcePath))
			return true;  // Updating = deleting + recreating a folder, so we don't need to do anything ig

		return this.ReproduceFile(sourcePath, pathInSpace, true);
	}

	/// <summary>
	/// Whatever exists at the old path decides between a folder move and a file move; if neither
	/// exists, it throws.
	/// </summary>
	public bool Move(string oldPathInSpace, string pathInSpace) {
		string oldFsPath = this.GetFSPath(oldPathInSpace);
		string newFsPath = this.GetFSPath(pathInSpace);

		if(Directory.Exists(oldFsPath)) {
			Directory.Move(oldFsPath, newFsPath);
		} else if(File.Exists(oldFsPath)) {
			File.Move(oldFsPath, newFsPath);
		} else {
			throw new Exception();
		}
		
		return true;
	}

	public bool Delete(string pathInSpace) {
		string fsPath = this.GetFSPath(pathInSpace);

		if(Directory.Exists(fsPath)) {
			// Clears the read-only flag of every file inside, which would otherwise make the
			// recursive delete throw.
			foreach(string filePath in Directory.GetFiles(fsPath, "*", SearchOption.AllDirectories)) {
				File.SetAttributes(filePath, File.GetAttributes(filePath) & ~FileAttributes.ReadOnly);
			}
			Directory.Delete(fsPath, true);
		} else if(File.Exists(fsPath)) {
			//remove readonly attribute
			FileAttributes attr = File.GetAttributes(fsPath);
			File.SetAttributes(fsPath, attr & ~FileAttributes.ReadOnly);

			//delete file
			File.Delete(fsPath);
		} else {
			throw new Exception();
		}
		
		return true;
	}

	/// <summary>
	/// Read-only is cleared only when overwriting; without overwriteDest, an existing destination
	/// makes File.Copy throw.
	/// </summary>
	public void ReleaseFile(string pathInArchive, string destinationPath, bool overwriteDest) {
		string fsPath = this.GetFSPath(pathInArchive);

		if(overwriteDest && File.Exists(destinationPath)) {
			//remove readonly attribute
			FileAttributes attr = File.GetAttributes(destinationPath);
			File.SetAttributes(destinationPath, attr & ~FileAttributes.ReadOnly);
		}

		File.Copy(fsPath, destinationPath, overwriteDest);
	}
	
	/// <summary>
	/// Takes a full snapshot of the tree. For example, SpacePath C:\Base with C:\Base\a\b gives
	/// a\b.
	/// </summary>
	public IEnumerable<string> EnumerateDirectories() =>
		Directory.GetDirectories(this.SpacePath, "*", SearchOption.AllDirectories)
		         .Select(this.GetPathInSpace);

	public IEnumerable<string> EnumerateFiles() =>
		Directory.GetFiles(this.SpacePath, "*", SearchOption.AllDirectories)
		         .Select(this.GetPathInSpace);
	
	public bool ContainsDirectory(string pathInSpace) => Directory.Exists(this.GetFSPath(pathInSpace));

	public bool ContainsFile(string pathInSpace) => File.Exists(this.GetFSPath(pathInSpace));

	public DateTime GetLastModifiedTime(string pathInSpace) => File.GetLastWriteTime(this.GetFSPath(pathInSpace));

	/// <summary>
	/// The shared access lets others write or delete the base file while it is read. The caller
	/// must dispose the stream.
	/// </summary>
	public Stream GetReaderStream(string pathInSpace) => new FileStream(this.GetFSPath(pathInSpace), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

	/// <summary>
	/// Returns false when the copy hits an IOException, so the caller can retry. Any other
	/// exception is rethrown. An existing target without overwrite throws before anything is
	/// copied.
	/// </summary>
	private bool ReproduceFile(string sourcePath, string pathInSpace, bool overwrite) {
		string fsPath = this.GetFSPath(pathInSpace);
		
		if(!overwrite && File.Exists(fsPath)) {
			throw new Exception();
		}

		Exception? ex = null;

		try {
			if(overwrite && File.Exists(fsPath)) {
				//remove readonly attribute
				FileAttributes attr = File.GetAttributes(fsPath);
				File.SetAttributes(fsPath, attr & ~FileAttributes.ReadOnly);
			}

			File.Copy(sourcePath, fsPath, overwrite);
		} catch(Exception priorEx) {
			ex = priorEx;
		}

		bool isNotIOException = ex is not IOException;
		if(isNotIOException && ex != null) {
			throw ex;
		}

		return isNotIOException;
	}

	private string GetFSPath(string pathInSpace) => Path.Combine(this.SpacePath, pathInSpace);

	private string GetPathInSpace(string fsPath) => Path.GetRelativePath(this.SpacePath, fsPath);
}
