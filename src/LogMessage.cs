/*
 * Holds the fields of one parsed log message and derives display text from its codes. The internal
 * constructor fills the fields; AtIndex hands out a shallow copy stamped with the index it was
 * fetched at, and SetLogFile attaches the owning file afterwards. TestFilter picks the application
 * or infrastructure expression of a LogFilter according to the message's kind. The protected
 * constructor builds the empty message, and IsNull is the only field it sets.
 */
using System;
using System.Collections.Generic;

namespace Rendario.Infra.LogReader
{
    /// <summary>
    /// A log message handed out by the native reader.
    /// </summary>
    public class LogMessage
    {
        #region Construction
        /// <summary>
        /// The empty message.
        /// </summary>
        protected LogMessage()
        {
            m_isNull = true;
        }

        /// <summary>
        /// MessageIndex stays zero and LogFile stays null here; only AtIndex and SetLogFile set
        /// them.
        /// </summary>
        internal LogMessage(UInt64 messageId, UInt16 fileId, DateTime dateTime, bool isApplicationMessage,
                            UInt32 severityCode, UInt32 categoryCode, bool hasProcessThreadIDs,
                            UInt32 processId, UInt32 threadId, String originator, String message)
        {
            m_messageId = messageId;
            m_fileId = fileId;
            m_dateTime = dateTime;
            m_isApplicationMessage = isApplicationMessage;
            m_severityCode = severityCode;
            m_categoryCode = categoryCode;
            m_hasProcessThreadIDs = hasProcessThreadIDs;
            m_processId = processId;
            m_threadId = threadId;
            m_originator = originator;
            m_message = message;
        }
        #endregion

        #region Properties
        public bool IsNull { get { return m_isNull; } }
        public UInt64 MessageID { get { return m_messageId; } }
        /// <summary>
        /// The index the message was fetched at.
        /// </summary>
        public Int64 MessageIndex { get { return m_messageIndex; } }
        public UInt16 FileId { get { return m_fileId; } }
        public LogFile LogFile { get { return m_logFile; } }
        public bool IsApplicationMessage { get { return m_isApplicationMessage; } }
        public DateTime DateTime { get { return m_dateTime; } }
        public UInt32 SeverityCode { get { return m_severityCode; } }
        public UInt32 CategoryCode { get { return m_categoryCode; } }
        public bool HasProcessThreadIDs { get { return m_hasProcessThreadIDs; } }
        public UInt32 ProcessID { get { return m_processId; } }
        public UInt32 ThreadID { get { return m_threadId; } }
        public String Originator { get { return m_originator; } }
        public String Message { get { return m_message; } }
        public String Severity { get { return TranslateSeverityCode(); } }
        public String Category { get { return TranslateCategoryCode(); } }
        /// <summary>
        /// Each read builds a new list, so changing the returned list does not change the message.
        /// </summary>
        public List<String> Categories { get { return TranslateCategoryCodeToList(); } }
        #endregion

        #region Public methods
        public void SetLogFile(LogFile logFile)
        {
            m_logFile = logFile;
        }

        /// <summary>
        /// Whether the message passes the filter for its kind. An empty filter, a missing side or
        /// a side that is not initialized lets every message pass.
        /// </summary>
        public bool TestFilter(LogFilter filter)
        {
            // The filter must be non-null; an empty filter passes every message without looking at
            // its sides.
            if (filter.IsEmptyFilter)
                return true;
            FilterExpression expr = m_isApplicationMessage ? filter.ApplicationMsgFilter : filter.InfrastructureMsgFilter;
            // An invalid expression is not evaluated and lets the message pass; a valid one
            // decides through Evaluate, which inverts the match for an Exclude expression.
            return null == expr || !expr.IsValid() || expr.Evaluate(this);
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// A copy of this message fetched at the given index.
        /// </summary>
        internal LogMessage AtIndex(Int64 index)
        {
            // MemberwiseClone copies fields shallowly, so strings and the LogFile reference are
            // shared, while the message the copy came from keeps its own index.
            LogMessage copy = (LogMessage)MemberwiseClone();
            copy.m_messageIndex = index;
            return copy;
        }
        #endregion

        #region Protected methods
        protected virtual String TranslateSeverityCode()
        {
            // Severity is shown as its decimal code, for example "3".
            return m_severityCode.ToString();
        }

        protected virtual String TranslateCategoryCode()
        {
            // A category code of 5 gives "0x1, 0x4", and a code of 0 gives an empty string.
            return String.Join(", ", TranslateCategoryCodeToList());
        }

        /// <summary>
        /// One "0x..." entry per category bit set.
        /// </summary>
        protected virtual List<String> TranslateCategoryCodeToList()
        {
            List<String> result = new List<String>();
            // Bits are visited from lowest to highest, so entries come out in ascending order; bit
            // 31 yields 0x80000000.
            for (int bit = 0; bit < 32; ++bit)
            {
                UInt32 category = 1u << bit;
                // For code 0x5, bits 0 and 2 are set, so "0x1" and then "0x4" are added.
                if (0u != (m_categoryCode & category))
                    result.Add(String.Format("0x{0:X}", category));
            }
            return result;
        }
        #endregion

        #region Private members
        private bool m_isNull;
        private UInt64 m_messageId;
        private Int64 m_messageIndex;
        private UInt16 m_fileId;
        private LogFile m_logFile;
        private bool m_isApplicationMessage;
        private DateTime m_dateTime;
        private UInt32 m_severityCode;
        private UInt32 m_categoryCode;
        private bool m_hasProcessThreadIDs;
        private UInt32 m_processId;
        private UInt32 m_threadId;
        private String m_originator;
        private String m_message;
        #endregion
    }
}
