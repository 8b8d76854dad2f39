#region Using directives

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

#endregion

namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// An exclusive lock on a file, held by a lock file beside it until disposed
    /// </summary>
    public class FileLock : IDisposable
    {
        private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(10);

        private readonly string _lockFileName;
        private FileStream _lock;

        public FileLock(string fileName)
        {
            _lockFileName = fileName + ".lock";
        }

        /// <summary>
        /// Takes the lock, waiting a bounded time for another holder to release it
        /// </summary>
        public void GetLock()
        {
            Stopwatch waited = Stopwatch.StartNew();

            while (_lock == null)
            {
                try
                {
                    _lock = new FileStream(_lockFileName, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (IOException)
                {
                    if (waited.Elapsed > s_timeout)
                    {
                        throw;
                    }

                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            if (_lock != null)
            {
                _lock.Dispose();
                _lock = null;
            }
        }
    }
}
