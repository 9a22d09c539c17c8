using System;
using System.Collections.Generic;
using System.IO;

namespace JustRealSync
{
    public enum RunningStatus
    {
        WaitingForChanges, Syncing, Starting, NotRunning, Checking
    }

    /// <summary>
    /// Represents a space that holds synchronized files.
    /// <para>
    /// Encapsulates the details of Add, Update, Delete and Move.
    /// </para>
    /// </summary>
    public interface IBaseSpace
    {
        /// <summary>
        /// Root location of the space; the methods below take paths relative to it.
        /// </summary>
        string SpacePath { get; }
        /// <summary>
        /// Each bool result reports whether the operation succeeded.
        /// </summary>
        bool Add(string sourcePath, string pathInSpace);
        bool Update(string sourcePath, string pathInSpace);
        bool Move(string oldPathInSpace, string pathInSpace);
        bool Delete(string pathInSpace);
        /// <summary>
        /// Copies a stored file out of the space to destinationPath; overwriteDest decides whether
        /// an existing file there is replaced.
        /// </summary>
        void ReleaseFile(string pathInArchive, string destinationPath, bool overwriteDest);
        IEnumerable<string> EnumerateDirectories();
        IEnumerable<string> EnumerateFiles();
        bool ContainsDirectory(string pathInSpace);
        bool ContainsFile(string pathInSpace);
        DateTime GetLastModifiedTime(string pathInSpace);

        Stream GetReaderStream(string pathInSpace);
    }
}
