/*
 * Holds at most one open read-only FileStream, so the FileShare mode passed in limits what other
 * handles may do with the file until UnLock disposes it; the finalizer also calls UnLock.
 */
using System;
using System.IO;
using System.Security.Principal;

namespace InstallerUI.InstallerTools
{
    /// <summary>
    /// Блокирует файл для записи
    /// </summary>
    public class SimpleFileLock
    {
        private FileStream _blockFile;

        /// <summary>
        /// Блокирует файл для записи
        /// </summary>
        public bool Lock(string fileName, FileShare mod)
        {
            // Refuses a second lock while one is held; UnLock must come first.
            if (_blockFile != null)
            {
                return false;
            }

            try
            {
                // блокируем запись в файл
                _blockFile = new FileStream(fileName, FileMode.Open, FileAccess.Read, mod);
            }
            catch (Exception)
            {
                // Any open failure, such as a missing file under FileMode.Open, returns false and
                // leaves _blockFile null.
                return false;
            }


            return true;
        }


        public bool UnLock()
        {
            if (_blockFile != null)
            {
                try
                {
                    _blockFile.Dispose();
                    _blockFile = null;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        ~SimpleFileLock()
        {
            UnLock();
        }
    }
}
