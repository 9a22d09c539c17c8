/*
 * Writes log text for one sync task to a new UTF-8 file under the user's application-data folder,
 * grouped by the task's base root. Each write is flushed at once so the file stays current while
 * the task runs.
 */
using System;
using System.IO;
using System.Text;

namespace JustRealSync.Logging
{
    public class Logger : IDisposable
    {
        private readonly static string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Just Real Sync\logs");

        private bool _disposedValue;
        private readonly StreamWriter _sw;

        public void Write(string text)
        {
            _sw.Write(text);
            _sw.Flush();
        }
        public void WriteLine(string text)
        {
            _sw.WriteLine(text);
            _sw.Flush();
        }

        private Logger(string filePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            _sw = new StreamWriter(filePath, false, Encoding.UTF8);
        }

        public static Logger CreateLogger(RealTimeSyncTask rtSyncTask)
        {
            // Drops the characters that are invalid in file names and joins the remaining pieces
            // with hyphens, so C:\data\x becomes base=C-data-x.
            var baseFolder = "base=" + string.Join("-", Path.GetFullPath(rtSyncTask.BaseRootPath).Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
            var fileName = DateTime.Now.ToString("MMddyyyy-HHmmss-ffff") + ".log";
            return new Logger(Path.Combine(LogFolder, baseFolder, fileName));
        }

        public void Dispose()
        {
            if (!_disposedValue)
            {
                _sw.Dispose();
                _disposedValue = true;
            }
            GC.SuppressFinalize(this);
        }

    }
}
