/*
 * Stores synced files and folders as SQLite databases inside an existing directory: indexer.db
 * maps each path in the space to a segment id, a local write time and a size, while part_<id>.db
 * files hold the bytes. Files are packed best-fit into segments, each with a budget of
 * DB_SPLIT_LENGTH bytes. That budget is kept in the segments table, taken when a file is written
 * and given back when it is deleted. Writes change the index first and the segment second; reads
 * find the segment in the index, then load the whole blob. Initialize, run by the constructor,
 * opens the indexer connection that every other call needs, and segment connections are opened on
 * demand and cached per id.
 */
using Microsoft.Data.Sqlite;
using System.Data;

namespace JustRealSync
{
    public class SQLiteBaseSpace : IBaseSpace
    {
        /// <summary>
        /// Byte budget per segment, 2097152 = 2 × 1024 × 1024. A segment takes a file while its
        /// remaining_space covers it; a single file larger than this gets a new segment of its own,
        /// left with 0 remaining.
        /// </summary>
        private const int DB_SPLIT_LENGTH = 2097152;

        /// <summary>
        /// Opened by Initialize and used for every query on the indexes and segments tables.
        /// </summary>
        private SqliteConnection _indexerConnection;
        /// <summary>
        /// One cached connection per segment id, filled and reopened by GetSegmentConnection.
        /// </summary>
        private readonly Dictionary<long, SqliteConnection> _partConnections = [];

        public string SpacePath { get; }

        public SQLiteBaseSpace(string spacePath)
        {
            // Only the directory itself must exist; SQLite creates indexer.db and the part files
            // inside it when they are first opened.
            if (!Directory.Exists(spacePath))
                throw new DirectoryNotFoundException("Base Space doesn't exist");

            SpacePath = spacePath;
            Initialize();
        }

        /// <summary>
        /// Opens indexer.db in the space and creates both tables if they are missing, so it is
        /// harmless to run on an existing space.
        /// </summary>
        public void Initialize()
        {
            const string indexerDbName = "indexer.db";
            var path = GetFSPath(indexerDbName);
            var connectionString = $"Data Source={path}";
            _indexerConnection = new SqliteConnection(connectionString);
            _indexerConnection.Open();

            // One row per stored path: base_index is the segment id for a file and NULL for a
            // directory, last_write_date holds DateTime ticks, and size is the byte count, NULL
            // for directories.
            using (var createIndexesTableCmd = new SqliteCommand(@"
                CREATE TABLE IF NOT EXISTS indexes (
	                filename TEXT NOT NULL PRIMARY KEY,
	                base_index INTEGER,
                    last_write_date INTEGER NOT NULL,
                    size INTEGER
                );", _indexerConnection))
            {
                createIndexesTableCmd.ExecuteNonQuery();
            }

            // The segment column is an INTEGER PRIMARY KEY, so SQLite uses it as the rowid and
            // CreateNewSegment can read a new id with last_insert_rowid().
            using (var createSegmentsTableCmd = new SqliteCommand(@"
                CREATE TABLE IF NOT EXISTS segments (
	                segment INTEGER NOT NULL PRIMARY KEY,
	                remaining_space INTEGER NOT NULL
                );", _indexerConnection))
            {
                createSegmentsTableCmd.ExecuteNonQuery();
            }

            Console.WriteLine("Indexer successfully created");
        }

        /// <summary>
        /// Adds a directory row or a new file; a file path already in the index makes TransferFile
        /// throw instead of returning false.
        /// </summary>
        public bool Add(string sourcePath, string pathInSpace)
        {
            if (Directory.Exists(sourcePath))
            {
                // Directories hold no data, so only an index row is written and the call reports
                // success.
                CreateDirectory(sourcePath, pathInSpace);
                return true;
            }

            return TransferFile(sourcePath, pathInSpace, overwrite: false);
        }

        /// <summary>
        /// Replaces the entry at pathInSpace with the current state of sourcePath.
        /// </summary>
        public bool Update(string sourcePath, string pathInSpace)
        {
            if (Directory.Exists(sourcePath))
            {
                // Removes whatever row is at the path, including a file's segment data, and
                // returns whether such a row existed; that flag becomes the result.
                var wasFile = Delete(pathInSpace);
                CreateDirectory(sourcePath, pathInSpace);
                return wasFile;
            }

            // The transfer deletes the old entry once the source is read, so updating a path that
            // is not in the index returns false and writes nothing.
            return TransferFile(sourcePath, pathInSpace, overwrite: true);
        }

        /// <summary>
        /// Renames a file, or a folder with every row beneath it, in the index and in the segments;
        /// the data and the segments' remaining space stay as they are.
        /// </summary>
        public bool Move(string oldPathInSpace, string pathInSpace)
        {
            // Only a folder has rows under its path followed by a separator.
            var movedRows = new List<(string Filename, long? SegmentId)>();
            // Every matching row is read into movedRows before any update, so the reader is closed
            // while the index is rewritten. substr is compared instead of LIKE so that % and _ in
            // names are matched literally.
            using (var selectMovedRowsCmd = new SqliteCommand(@"
                SELECT filename, base_index
                FROM indexes
                WHERE filename = @filename OR substr(filename, 1, length(@prefix)) = @prefix", _indexerConnection))
            {
                selectMovedRowsCmd.Parameters.AddWithValue("@filename", oldPathInSpace);
                // With oldPathInSpace "docs" and a '/' separator, the prefix is "docs/", which
                // matches "docs/a.txt" but not "docsx".
                selectMovedRowsCmd.Parameters.AddWithValue("@prefix", oldPathInSpace + Path.DirectorySeparatorChar);
                using var reader = selectMovedRowsCmd.ExecuteReader();
                while (reader.Read())
                {
                    movedRows.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetInt64(1)));
                }
            }

            // Nothing is stored at the old path or under it, so nothing is renamed.
            if (movedRows.Count == 0)
                return false;

            foreach (var (filename, segmentId) in movedRows)
            {
                // Swaps only the leading old path: "docs/sub/a.txt" moved from "docs" to "notes"
                // becomes "notes/sub/a.txt".
                var newFilename = pathInSpace + filename[oldPathInSpace.Length..];
                using var renameIndexCmd = new SqliteCommand("UPDATE indexes SET filename = @newFilename WHERE filename = @filename", _indexerConnection);
                renameIndexCmd.Parameters.AddWithValue("@newFilename", newFilename);
                renameIndexCmd.Parameters.AddWithValue("@filename", filename);
                renameIndexCmd.ExecuteNonQuery();

                // Directory rows have no segment, so only file rows have a files row to rename in
                // their part database.
                if (segmentId is not null)
                {
                    using var renameDataCmd = new SqliteCommand("UPDATE files SET filename = @newFilename WHERE filename = @filename", GetSegmentConnection(segmentId.Value));
                    renameDataCmd.Parameters.AddWithValue("@newFilename", newFilename);
                    renameDataCmd.Parameters.AddWithValue("@filename", filename);
                    renameDataCmd.ExecuteNonQuery();
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes a file or a folder by its path in the archive.
        /// </summary>
        public bool Delete(string pathInSpace)
        {
            // Only the row whose name equals pathInSpace exactly is looked up and removed.
            using var command = new SqliteCommand(@"
                SELECT base_index, last_write_date, size
                FROM indexes 
                WHERE filename = @filename", _indexerConnection);

            command.Parameters.AddWithValue("@filename", pathInSpace);
            using var reader = command.ExecuteReader();
            long? segmentId, fileSize;
            // No row means nothing was stored at this path, reported as false.
            if (reader.Read())
            {
                segmentId = reader.IsDBNull(0) ? null : reader.GetInt64(0);
                fileSize = reader.IsDBNull(2) ? null : reader.GetInt64(2);
            }
            else
            {
                return false;
            }
            // The index row goes first; segmentId and fileSize were read above and are still used
            // after it is gone.
            using var deleteCommand = new SqliteCommand("DELETE FROM indexes WHERE filename = @filename", _indexerConnection);
            deleteCommand.Parameters.AddWithValue("@filename", pathInSpace);
            deleteCommand.ExecuteNonQuery();

            // A NULL segment marks a directory, which has no data or budget to give back.
            if (segmentId is not null)
            {
                if (fileSize is null)
                    throw new Exception("fileSize should have value if file has segment (not a directory)");

                // Gives the file's bytes back to the segment budget so later files can reuse it. A
                // file larger than the budget took no more than the budget.
                UpdateSegmentSpace(segmentId.Value, Math.Min(fileSize.Value, DB_SPLIT_LENGTH), UpdateSegmentSpaceType.Increase);
                DeleteFileFromSegment(segmentId.Value, pathInSpace);
            }

            return true;
        }

        /// <summary>
        /// Removes one file's blob from its part database and compacts that database.
        /// </summary>
        private void DeleteFileFromSegment(long segmentId, string pathInSpace)
        {
            using var partitionDbConnection = GetSegmentConnection(segmentId);
            using var command = new SqliteCommand(@"
                DELETE FROM files
                WHERE filename = @filename", partitionDbConnection);

            command.Parameters.AddWithValue("@filename", pathInSpace);
            command.ExecuteNonQuery();

            using var cmd = partitionDbConnection.CreateCommand();

            // VACUUM rebuilds the database file so the pages freed by the delete are released and
            // the file on disk shrinks.
            cmd.CommandText = "vacuum";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads the blob before looking at the destination, so a path missing from the index
        /// throws FileNotFoundException even when the destination exists.
        /// </summary>
        public void ReleaseFile(string pathInArchive, string destinationPath, bool overwriteDest)
        {
            var fileData = GetFileData(pathInArchive);

            if (File.Exists(destinationPath) && !overwriteDest)
            {
                throw new IOException("Destination file already exists and overwrite is not allowed");
            }

            // Creates the destination or replaces its contents with the stored bytes.
            File.WriteAllBytes(destinationPath, fileData);
        }

        /// <summary>
        /// The whole file is loaded into memory and wrapped, so the stream does not depend on any
        /// open database connection.
        /// </summary>
        public Stream GetReaderStream(string pathInSpace)
        {
            var fileData = GetFileData(pathInSpace);

            if (fileData == null)
                throw new FileNotFoundException("No data found for this file");

            return new MemoryStream(fileData);
        }

        /// <summary>
        /// Looks up the segment in the index first, then reads the blob from that segment's files
        /// table under the same path.
        /// </summary>
        private byte[] GetFileData(string pathInArchive)
        {
            long segmentId;

            using (var getSegmentCommand = new SqliteCommand(@"
                SELECT base_index
                FROM indexes 
                WHERE filename = @filename", _indexerConnection))
            {
                getSegmentCommand.Parameters.AddWithValue("@filename", pathInArchive);
                using var reader = getSegmentCommand.ExecuteReader();
                if (reader.Read())
                {
                    // A row with a NULL segment is a directory, which has no data to return.
                    if (reader.IsDBNull(0))
                        throw new InvalidOperationException("Associated segment could not be found");

                    segmentId = reader.GetInt64(0);
                }
                else
                {
                    throw new FileNotFoundException("File does not exist in indexes table");
                }
            }

            byte[] fileData = null;

            using var segmentConnection = GetSegmentConnection(segmentId);
            using var getFileDataCommand = new SqliteCommand(@"
                SELECT data 
                FROM files
                WHERE filename = @filename", segmentConnection);

            getFileDataCommand.Parameters.AddWithValue("@filename", pathInArchive);
            using var dataReader = getFileDataCommand.ExecuteReader();
            if (dataReader.Read())
            {
                // The as cast gives null when the column holds NULL rather than a blob, which
                // GetReaderStream checks for.
                fileData = dataReader["data"] as byte[];
            }
            else
            {
                throw new FileNotFoundException("Data not found in segment");
            }

            return fileData;
        }

        public IEnumerable<string> EnumerateDirectories()
        {
            // Runs lazily: the query starts on the first MoveNext, and the reader stays open until
            // enumeration ends or is disposed.
            using var allDirectoryPathsCommand = new SqliteCommand("SELECT filename FROM indexes WHERE base_index IS NULL", _indexerConnection);
            using var reader = allDirectoryPathsCommand.ExecuteReader();
            while (reader.Read())
            {
                yield return reader.GetString(0);
            }
        }

        public IEnumerable<string> EnumerateFiles()
        {
            // A NULL base_index makes the comparison unknown, so directory rows drop out and only
            // rows with a segment id are returned.
            using var allFilePathsCommand = new SqliteCommand("SELECT filename FROM indexes WHERE base_index > -1", _indexerConnection);
            using var reader = allFilePathsCommand.ExecuteReader();
            while (reader.Read())
            {
                yield return reader.GetString(0);
            }
        }


        // pathInSpace is relative to SpacePath
        private bool CheckPathInSpaceExists(string pathInSpace, out bool isDirectory)
        {
            using var command = new SqliteCommand("SELECT base_index FROM indexes WHERE filename = @filename", _indexerConnection);
            command.Parameters.AddWithValue("@filename", pathInSpace);

            // ExecuteScalar gives null when no row matches and DBNull when the row exists but
            // base_index is NULL.
            var value = command.ExecuteScalar();
            if (value is not null)
            {
                // A NULL segment id is how directory rows are told apart from file rows.
                isDirectory = value == DBNull.Value;
                return true;
            }

            isDirectory = false;
            return false;
        }

        private bool CheckFileExists(string pathInSpace)
        {
            using var command = new SqliteCommand("SELECT COUNT(1) FROM indexes WHERE filename = @filename", _indexerConnection);
            command.Parameters.AddWithValue("@filename", pathInSpace);
            // Counts directory rows too, so a file is never added over a stored directory.
            return (long)command.ExecuteScalar() > 0;
        }

        /// <summary>
        /// False both for a missing path and for a path stored as a file.
        /// </summary>
        public bool ContainsDirectory(string pathInSpace)
            => CheckPathInSpaceExists(pathInSpace, out var isDirectory) && isDirectory;

        /// <summary>
        /// False both for a missing path and for a path stored as a directory.
        /// </summary>
        public bool ContainsFile(string pathInSpace)
            => CheckPathInSpaceExists(pathInSpace, out var isDirectory) && !isDirectory;

        public DateTime GetLastModifiedTime(string pathInSpace)
        {
            using var command = new SqliteCommand("SELECT last_write_date FROM indexes WHERE filename = @filename", _indexerConnection);
            command.Parameters.AddWithValue("@filename", pathInSpace);
            // Ticks are stored from local write times, so the DateTime is rebuilt from the raw
            // tick count.
            return new DateTime((long)command.ExecuteScalar()!);
        }

        /// <summary>
        /// Writes one file into the space: the source is read fully, any old entry is removed when
        /// overwriting, a segment is chosen or created, and index and data rows are written. An
        /// IOException gives false, and other failures are thrown.
        /// </summary>
        private bool TransferFile(string sourcePath, string pathInSpace, bool overwrite)
        {
            // With overwrite the old entry is deleted below, so only the add path needs this guard.
            if(!overwrite && CheckFileExists(pathInSpace))
                throw new Exception("File already exists and overwrite is not allowed.");

            Exception? exception = null;
            try
            {
                // The source is read before anything is written, so a source that cannot be read
                // leaves the space as it was.
                var fileData = File.ReadAllBytes(sourcePath);
                long fileSize = fileData.Length;
                // Deleting before choosing a segment gives the old file's budget back first, so a
                // replacement of similar size can land in the same segment.
                if (overwrite && !Delete(pathInSpace))
                    return false;

                // Best fit among segments that can still hold the whole file; if none can, a new
                // segment is made.
                var bestSegment = DetermineBestSegment(fileSize);
                if (bestSegment == null)
                {
                    // CreateNewSegment stores the reduced budget itself, so no separate decrease
                    // is needed on this branch.
                    bestSegment = CreateNewSegment(fileSize);
                }
                else
                {
                    // Takes the file size from the chosen segment's budget; the query only
                    // returned it because remaining_space was at least that large.
                    UpdateSegmentSpace(bestSegment.Index, fileSize, UpdateSegmentSpaceType.Decrease);
                    bestSegment.RemainingSpace -= fileSize;
                }

                // The index row is written before the data, each over its own connection.
                InsertFileIndex(sourcePath, pathInSpace, bestSegment.Index, fileSize);
                InsertFileDataInSegment(bestSegment.Index, pathInSpace, fileData, overwrite);
            }
            catch(Exception ex)
            {
                exception = ex;
            }

            // Returns true when successful, if IOexception is caught, returns false
            var result = exception is not IOException;
            // A non-I/O failure, for example a SqliteException, leaves result true and is thrown
            // again here.
            if(result)
            {
                if (exception is not null)
                    throw exception;
            }

            return result;
        }

        /// <summary>
        /// Example: with segments holding 100, 5000 and 800000 bytes free, a 4000-byte file gets
        /// the 5000 one, which keeps larger gaps for larger files.
        /// </summary>
        private Segment? DetermineBestSegment(long fileSize)
        {
            using var selectBestSegmentCmd = new SqliteCommand(@"
                SELECT segment, remaining_space 
                FROM segments 
                WHERE remaining_space >= @fileSize
                ORDER BY remaining_space ASC 
                LIMIT 1", _indexerConnection);
            selectBestSegmentCmd.Parameters.AddWithValue("@fileSize", fileSize);

            using var reader = selectBestSegmentCmd.ExecuteReader();
            if(reader.Read())
            {
                var segmentIndex = reader.GetInt64(0);
                var remainingSpace = reader.GetInt64(1);
                return new Segment(segmentIndex, remainingSpace);
            }
            return null;
        }

        /// <summary>
        /// Registers a segment whose budget already has this file taken off; the part database
        /// itself is only created when data is first written.
        /// </summary>
        private Segment CreateNewSegment(long fileSize)
        {
            using var insertNewSegmentCmd = new SqliteCommand(@"
                INSERT INTO segments (remaining_space) 
                VALUES (@newSegmentRemainingSpace);
                SELECT last_insert_rowid();", _indexerConnection);
            // A 500000-byte file leaves 1597152; a 3145728-byte file would go below zero, so 0 is
            // stored.
            var newSegmentRemainingSpace = Math.Max(0, DB_SPLIT_LENGTH - fileSize);
            
            insertNewSegmentCmd.Parameters.AddWithValue("@newSegmentRemainingSpace", newSegmentRemainingSpace);

            // The INSERT and the SELECT run as one batch on the same connection, so
            // last_insert_rowid() is the id of the row just inserted.
            long segmentIndex = (long)insertNewSegmentCmd.ExecuteScalar()!;

            return new Segment(segmentIndex, newSegmentRemainingSpace);
        }

        /// <summary>
        /// Adds to or subtracts from a segment's remaining_space; only the operator sign is built
        /// into the SQL text, and the values are passed as parameters.
        /// </summary>
        private void UpdateSegmentSpace(long segmentId, long fileSize, UpdateSegmentSpaceType updateType)
        {
            using var updateSegmentSpaceCmd = new SqliteCommand($@"
                UPDATE segments 
                SET remaining_space = remaining_space {(updateType == UpdateSegmentSpaceType.Increase ? '+' : '-')} @fileSize
                WHERE segment = @segmentId", _indexerConnection);
            updateSegmentSpaceCmd.Parameters.AddWithValue("@fileSize", fileSize);
            updateSegmentSpaceCmd.Parameters.AddWithValue("@segmentId", segmentId);

            updateSegmentSpaceCmd.ExecuteNonQuery();
        }

        private void InsertFileIndex(string sourcePath, string pathInSpace, long segmentId, long fileSize)
        {
            // Local time is stored, as for directories.
            var lastWriteDateTicks = File.GetLastWriteTime(sourcePath).Ticks;

            // A plain INSERT fails on an existing filename; TransferFile clears the path first by
            // its existence check or by Delete.
            using var insertFileCmd = new SqliteCommand(@"
                INSERT INTO indexes (filename, base_index, last_write_date, size)
                VALUES (@filename, @base_index, @last_write_date, @size)", _indexerConnection);
            insertFileCmd.Parameters.AddWithValue("@filename", pathInSpace);
            insertFileCmd.Parameters.AddWithValue("@base_index", segmentId);
            insertFileCmd.Parameters.AddWithValue("@last_write_date", lastWriteDateTicks);
            insertFileCmd.Parameters.AddWithValue("@size", fileSize);
            insertFileCmd.ExecuteNonQuery();
        }

        private void InsertFileDataInSegment(long segmentId, string pathInSpace, byte[] fileData, bool overwrite)
        {
            using var partitionDbConnection = GetSegmentConnection(segmentId);

            // The files table is made the first time data goes into a segment.
            using (var createPartitionTableCmd = new SqliteCommand(@"
                CREATE TABLE IF NOT EXISTS files (
                    filename TEXT NOT NULL PRIMARY KEY,
                    data BLOB
                );", partitionDbConnection))
            {
                createPartitionTableCmd.ExecuteNonQuery();
            }

            // OR REPLACE lets the new blob take the place of any row still under the same name in
            // this segment.
            using (var insertFileDataCmd = new SqliteCommand(@"
                INSERT OR REPLACE INTO files (filename, data)
                VALUES (@filename, @data)", partitionDbConnection))
            {
                insertFileDataCmd.Parameters.AddWithValue("@filename", pathInSpace);
                insertFileDataCmd.Parameters.AddWithValue("@data", fileData);
                insertFileDataCmd.ExecuteNonQuery();
            }

            // Only overwrites compact the database, since Delete may have left freed pages in it.
            if (overwrite)
            {
                using var cmd = partitionDbConnection.CreateCommand();

                cmd.CommandText = "vacuum";
                cmd.ExecuteNonQuery();
            }
        }

        private void CreateDirectory(string sourcePath, string pathInSpace)
        {
            // Directory rows get only a name and a local write time; base_index and size stay null.
            var lastWriteDateTicks = File.GetLastWriteTime(sourcePath).Ticks;

            // OR REPLACE makes adding or updating an existing directory refresh its write time and
            // still succeed.
            using var insertDirectoryCmd = new SqliteCommand(@"
                    INSERT OR REPLACE INTO indexes (filename, last_write_date)
                    VALUES (@filename, @last_write_date)", _indexerConnection);
            insertDirectoryCmd.Parameters.AddWithValue("@filename", pathInSpace);
            insertDirectoryCmd.Parameters.AddWithValue("@last_write_date", lastWriteDateTicks);
            insertDirectoryCmd.ExecuteNonQuery();
        }

        private string GetFSPath(string pathInSpace)
        {
            // Turns a path in the space into a path on disk under SpacePath.
            return Path.Combine(SpacePath, pathInSpace);
        }

        private string GetPathInSpace(string fsPath)
        {
            // The reverse of GetFSPath: a path on disk expressed relative to SpacePath.
            return Path.GetRelativePath(SpacePath, fsPath);
        }

        /// <summary>
        /// Returns an open connection to part_&lt;segmentId&gt;.db, reusing the cached one and
        /// reopening it if it was closed.
        /// </summary>
        private SqliteConnection GetSegmentConnection(long segmentId)
        {
            // Segment 3, for example, is stored in part_3.db inside SpacePath.
            var path = $"part_{segmentId}.db";
            var realPath = GetFSPath(path);
            var connectionString = $"Data Source={realPath}";

            if (!_partConnections.TryGetValue(segmentId, out SqliteConnection connection))
            {
                connection = new SqliteConnection(connectionString);
                _partConnections[segmentId] = connection;
            }
            // A cached connection may have been closed by a using block in an earlier call, so its
            // state is checked every time.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            return connection;
        }

        public void Dispose()
        {
            // Closes the connection that Initialize opens; index queries need Initialize to run
            // again before they can work.
            _indexerConnection.Close();
        }
    }
}
