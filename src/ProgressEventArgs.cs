/*
 * Carries one progress report of a refresh: LogFileReader.ProgressFunc builds it from the native
 * callback's current, max and filename arguments and passes it to RefreshProgress handlers. Values
 * are stored as given and only read back through the three properties.
 */
using System;

namespace Rendario.Infra.LogReader
{
    /// <summary>
    /// ProgressEventArgs
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Fed from the callback's current argument, as the total is from max; nothing checks that
        /// it stays within the total.
        /// </summary>
        int m_alreadyProcessed = 0;
        int m_totalFiles = 0;
        string m_currentFileName = null;

        /// <summary>
        /// ProgressEventArgs
        /// </summary>
        public ProgressEventArgs(int alreadyProcessed, int totalFiles, string currentFileName)
        {
            m_alreadyProcessed = alreadyProcessed;
            m_totalFiles = totalFiles;
            m_currentFileName = currentFileName;
        }
        /// <summary>
        /// property AlreadyProcessed.
        /// </summary>
        public int AlreadyProcessed
        {
            get { return m_alreadyProcessed; }
        }
        /// <summary>
        /// property TotalFiles.
        /// </summary>
        public int TotalFiles
        {
            get { return m_totalFiles; }
        }
        /// <summary>
        /// property CurrentFileName.
        /// </summary>
        public string CurrentFileName
        {
            get { return m_currentFileName; }
        }
    }
}
