using System;
using Rendario.Logging;

namespace Rendario.Infra.LogReader
{
    /// <summary>
    /// One log file open in a LogFileReader.
    /// </summary>
    public class LogFile
    {
        #region Construction
        internal unsafe LogFile(LogReaderAPI.LogFile* logFile, String fileName, UInt16 fileId)
        {
            m_logFile = logFile;
            m_fileName = fileName;
            m_fileId = fileId;
        }
        #endregion

        #region Properties
        /// <summary>
        /// The name the file was opened with.
        /// </summary>
        public String FileName { get { return m_fileName; } }

        public UInt16 FileId { get { return m_fileId; } }
        #endregion

        #region Internal methods
        /// <summary>
        /// Hands both sides of the filter to the native file; a missing or uninitialized side
        /// filters nothing. The native file applies them at the next refresh.
        /// </summary>
        internal unsafe void SetFilter(LogFilter filter)
        {
            LogReaderAPI.FilterExpression* applicationMsgFilter = Convert(filter?.ApplicationMsgFilter);
            LogReaderAPI.FilterExpression* infrastructureMsgFilter = Convert(filter?.InfrastructureMsgFilter);
            LogReaderAPI.LogFile_SetFilter(m_logFile, applicationMsgFilter, infrastructureMsgFilter);
        }

        /// <summary>
        /// Closes the native file; a second call does nothing.
        /// </summary>
        internal unsafe void Close()
        {
            if (m_logFile != null)
            {
                LogReaderAPI.LogFile_Close(m_logFile);
                m_logFile = null;
            }
        }
        #endregion

        #region Private methods
        private static unsafe LogReaderAPI.FilterExpression* Convert(FilterExpression expr)
        {
            if (null == expr || !expr.IsValid())
                return null;
            return new FilterExpressionConverter(expr).Convert();
        }
        #endregion

        #region Private members
        private unsafe LogReaderAPI.LogFile* m_logFile;
        private String m_fileName;
        private UInt16 m_fileId;
        #endregion
    }
}
