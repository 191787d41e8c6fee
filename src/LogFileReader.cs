using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rendario.Logging;

namespace Rendario.Infra.LogReader
{
    /// <summary>
    /// A utility class interfaces with the native based LogReader API methods that it can handle correctly and minimal small-footprint LogReader Assembly.  
    /// </summary>
    public sealed class LogFileReader : IDisposable
    {

        /// <summary>
        /// Guards the native reader pointer, the file map and both cache structures.
        /// </summary>
        private  object m_syncObject = new object();
        private unsafe LogReaderAPI.LogFileReader* m_logFileReader = null;
        /// <summary>
        /// Maps the FileId carried by each message to its LogFile. GetMessage drops any message
        /// whose FileId is not found here.
        /// </summary>
        private Dictionary<UInt16, LogFile> m_fileIdToLogFiles = new Dictionary<ushort, LogFile>();
        private int m_numOfMessages = 0;
        /// <summary>
        /// Upper bound on cached messages. Once it is reached, each new entry evicts the least
        /// recently used one.
        /// </summary>
        private int m_logMessageCacheSize = 100;
        /// <summary>
        /// Kept in LRU order: First is the least recently used and Last the most recent. m_msgCache
        /// maps an index to its node so a hit can be moved without searching.
        /// </summary>
        private LinkedList<LogMessage> m_msgQueue = new LinkedList<LogMessage>();
        private Dictionary<int, LinkedListNode<LogMessage>> m_msgCache;
        private FilterSpec m_filter;
        private FilterExpression m_findFilter = null;
        /// <summary>
        /// return type definition for a LogFileReader function that refreshes the LogMessage to be displayed in a GUI.
        /// </summary>
        public class RefreshResult
        {
            int m_oldCurrentIndex = -1;
            int m_newCurrentIndex = -1;
            int m_oldTopIndex = -1;
            int m_newTopIndex = -1;
            int m_numOfMessages = -1;
            bool m_newItemsAdded = false;
            /// <summary>
            /// if indicate if the there is messages getting changed
            /// </summary>
            bool m_hasChanges = false;
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="oldCurrentIndex"></param>
            /// <param name="newCurrentIndex"></param>
            /// <param name="oldTopIndex"></param>
            /// <param name="newTopIndex"></param>
            /// <param name="numOfMessages"></param>
            /// <param name="newItemsAdded"></param>
            /// <param name="hasChanges"></param>
            public RefreshResult(int oldCurrentIndex, int newCurrentIndex, int oldTopIndex, int newTopIndex, int numOfMessages, System.Boolean newItemsAdded, System.Boolean hasChanges)
            {
                m_oldCurrentIndex = oldCurrentIndex;
                m_newCurrentIndex = newCurrentIndex;
                m_oldTopIndex = oldTopIndex;
                m_newTopIndex = newTopIndex;
                m_numOfMessages = numOfMessages;
                m_newItemsAdded = newItemsAdded;
                m_hasChanges = hasChanges;
            }
            /// <summary>
            /// property 
            /// </summary>
            public int OldCurrentIndex
            {
                get { return m_oldCurrentIndex; }
            }
            /// <summary>
            /// property 
            /// </summary>
            public int NewCurrentIndex
            {
                get { return m_newCurrentIndex; }

            }
            /// <summary>
            /// property 
            /// </summary>
            public int OldTopIndex
            {
                get { return m_oldTopIndex; }

            }
            /// <summary>
            /// property 
            /// </summary>
            public int NewTopIndex
            {
                get { return m_newTopIndex; }

            }
            /// <summary>
            /// property 
            /// </summary>
            public int NumOfMessages
            {
                get { return m_numOfMessages; }

            }
            /// <summary>
            /// property 
            /// </summary>
            public System.Boolean NewItemsAdded
            {
                get { return m_newItemsAdded; }

            }
            /// <summary>
            /// property 
            /// </summary>
            public System.Boolean HasChanges
            {
                get { return m_hasChanges; }

            }
        };
        /// <summary>
        /// Callback function delegate
        /// </summary>
        /// <param name="current">current position of the progressed</param>
        /// <param name="max">maximum positon of the progress</param>
        /// <param name="filename">filename of the process</param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProgressManagedCallback([In] int current, [In] int max, [In, MarshalAs(UnmanagedType.LPWStr)]string filename);



        public unsafe LogFileReader()
        {
            // Regex.CacheSize is process-wide. Setting it here affects every static Regex call in
            // the process, not just this reader.
            System.Text.RegularExpressions.Regex.CacheSize = 128; //Maximum number of active static regular expressions . Instale Pattern match used for filtering.
            //lock on m_syncObject
            lock (m_syncObject)
            {
                m_logFileReader = LogReaderAPI.LogFileReader_New();

                m_numOfMessages = 0;
                m_msgCache = new Dictionary<int, LinkedListNode<LogMessage>>(m_logMessageCacheSize);

                m_filter = new FilterSpec();

                m_findFilter = null;

            }
        }

        /// <summary>
        /// Release the native reader and all open log files
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both paths release the same state, because DisposeStuff only forwards to
            // DisposeUnManagedStuff.
            if (true == disposing) // Finalizer is not being called, clean up managed and unmanaged memory
            {
                DisposeStuff();
            }
            else // Finalizer is being called, only clean up unamanaged memory
            {
                DisposeUnManagedStuff();
            }
        }

        private void DisposeStuff()
        {
            DisposeUnManagedStuff();
        }

        ///*******************************************************
        ///* clean up unmanages data structure
        ///*******************************************************
        private unsafe void DisposeUnManagedStuff()
        {

            //lock on m_syncObject
            lock (m_syncObject)
            {
                // The cache is cleared before the files are closed, so no cached message outlives
                // its file.
                m_numOfMessages = 0;

                m_msgCache.Clear();
                m_msgQueue.Clear();

                foreach (LogFile each in m_fileIdToLogFiles.Values)
                {
                    each.Close();
                }

                m_fileIdToLogFiles.Clear();
                // Because the pointer is nulled after freeing, a second Dispose skips the native
                // free.
                if (m_logFileReader != null)
                {
                    LogReaderAPI.LogFileReader_Free((IntPtr)m_logFileReader);
                    m_logFileReader = null;
                }
            }
        }

        /// <param name="isAutoRefresh">boolean to indicate the autorefresh</param>
        [Obsolete("This method is obsolete. Use SetIsMemoryMapped instead.")]
        public unsafe void SetAutoRefresh([MarshalAs(UnmanagedType.U1)] bool isAutoRefresh)
        {
            lock (m_syncObject)
            {
                // Forwards to the same native setting as SetIsMemoryMapped.
                LogReaderAPI.LogFileReader_SetIsMemoryMapped(m_logFileReader, isAutoRefresh);
            }
        }

        public unsafe void SetIsMemoryMapped([MarshalAs(UnmanagedType.U1)] bool isMemoryMapped)
        {
            lock (m_syncObject)
            {
                LogReaderAPI.LogFileReader_SetIsMemoryMapped(m_logFileReader, isMemoryMapped);
            }
        }

        /// <summary>
        /// Open a log file into this reader. A file of the same name, ignoring case, that is open
        /// already is returned as it is. Its messages show from the next Refresh on.
        /// </summary>
        public unsafe LogFile OpenLogFile(String fileName)
        {
            lock (m_syncObject)
            {
                LogFile logFile = FindLogFile(fileName);
                if (logFile != null)
                {
                    return logFile;
                }
                UInt16 fileId;
                LogReaderAPI.LogFile* nativeFile = LogReaderAPI.LogFileReader_OpenLogFile(m_logFileReader, fileName, out fileId);
                if (nativeFile == null)
                {
                    throw new LogReaderException("Cannot open log file " + fileName);
                }
                logFile = new LogFile(nativeFile, fileName, fileId);
                m_fileIdToLogFiles.Add(fileId, logFile);
                logFile.SetFilter(m_filter.GetFilter(logFile));
                return logFile;
            }
        }

        /// <summary>
        /// Read the open files anew and rebuild the filtered message list.
        /// </summary>
        /// <param name="currentIndex">index of the current row</param>
        /// <param name="topIndex">index of the top row</param>
        /// <returns>where the messages at both indexes stand now, -1 when they are gone</returns>
        public unsafe RefreshResult Refresh(int currentIndex, int topIndex)
        {
            lock (m_syncObject)
            {
                LogMessage current = GetMessage(currentIndex);
                LogMessage top = GetMessage(topIndex);

                ProgressManagedCallback callback = new ProgressManagedCallback(ProgressFunc);
                bool newItemsAdded;
                bool hasChanges;
                m_numOfMessages = LogReaderAPI.LogFileReader_Refresh(m_logFileReader, callback, out newItemsAdded, out hasChanges);
                GC.KeepAlive(callback);

                int newCurrentIndex = current.IsNull ? -1 : MessageIdToIndex(current.MessageID);
                int newTopIndex = top.IsNull ? -1 : MessageIdToIndex(top.MessageID);
                return new RefreshResult(currentIndex, newCurrentIndex, topIndex, newTopIndex, m_numOfMessages, newItemsAdded, hasChanges);
            }
        }

        public unsafe LogMessage GetMessage(int index)
        {
            LinkedListNode<LogMessage> node = null;
            //lock on m_syncObject
            lock (m_syncObject)
            {
                node = null;
                ///* Check whether it is in cache
                ///*******************************************************
                if (m_msgCache.TryGetValue(index, out node))
                {
                    if (node != null)
                    {
                        if (!node.Value.IsNull)
                        {

                            if (LogReaderAPI.LogFileReader_ValidateMessage(m_logFileReader, index, node.Value.MessageID))
                            {
                                ///* Maintain the LRU order
                                ///*******************************************************
                                if (m_msgQueue.Last != node)
                                {
                                    m_msgQueue.Remove(node);
                                    m_msgQueue.AddLast(node);
                                }
                                return node.Value;
                            }

                            ///* Message is invalidated
                            ///*******************************************************
                            m_msgCache.Remove(index);
                            m_msgQueue.Remove(node);
                        }
                    }
                }
                ///* The cached message from C++ may become invalid
                ///*******************************************************
                LogMessage message = LogReaderAPI.LogFileReader_GetMessage(m_logFileReader, index);
                if (!message.IsNull)
                {
                    LogFile logFile = null;
                    if (!m_fileIdToLogFiles.TryGetValue(message.FileId, out logFile) || logFile == null)
                    {
                        // A message from a file this reader does not know is returned as an empty
                        // message and is not cached.
                        return LogReaderAPI.LogMessage_Get();
                    }
                    message.SetLogFile(logFile);
                    ///* Maintain number of cached messages is within m_logMessageCacheSize
                    ///*******************************************************
                    if (m_msgQueue.Count >= m_logMessageCacheSize)
                    {
                        m_msgCache.Remove((int)m_msgQueue.First.Value.MessageIndex);
                        m_msgQueue.RemoveFirst();
                    }
                    ///*******************************************************
                    // Dictionary.Add throws ArgumentException if the index is still a key. The
                    // stale-entry path above removes the key first.
                    m_msgCache.Add(index, m_msgQueue.AddLast(message));

                    return message;
                }
                ///* If the GetMessage call fails, return an empty message
                ///*******************************************************
                return message;
            }
        }

        /// <summary>
        /// Convert a message id to the index of the message
        /// </summary>
        public unsafe int MessageIdToIndex(ulong messageId)
        {
            return LogReaderAPI.LogFileReader_MessageIdToIndex(m_logFileReader, messageId);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool TestFilter(int index, LogFilter filter)
        {
            // Goes through the cache, so testing a filter can evict another cached message.
            LogMessage message = GetMessage(index);
            if (!message.IsNull)
            {
                return message.TestFilter(filter);
            }
            // An index with no message, or one from an unknown file, counts as not matching.
            return false;                
        }
        /// <param name="current"> current position</param>
        /// <param name="max">maximum position</param>
        /// <param name="filename">file name</param>
        public void ProgressFunc(System.Int32 current, System.Int32 max, System.String filename)
        {
            // Handlers run synchronously on whichever thread reports progress.
            ProgressEventArgs e = new ProgressEventArgs(current, max, filename);

            raise_RefreshProgress(this, e);

        }

        /// <summary>
        /// Event RefreshProgress
        /// </summary>
        public event EventHandler<ProgressEventArgs> RefreshProgress;
        [System.Runtime.CompilerServices.SpecialName]
        protected void raise_RefreshProgress(Object sender, ProgressEventArgs e)
        {
            // Copying the handler to a local means an unsubscribe between the check and the call
            // cannot leave a null delegate.
            EventHandler<ProgressEventArgs> handler = this.RefreshProgress;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// Linear scan over the open files. The first name that matches ignoring case wins.
        /// </summary>
        private LogFile FindLogFile(String fileName)
        {
            String lowerCaseFileName = fileName.ToLower();
            
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            foreach (var logFile in m_fileIdToLogFiles.Values)
            {
                if (comparer.Equals(lowerCaseFileName, logFile.FileName))
                {
                    return logFile;
                }
            }

            return null;
        }

        /// <summary>
        /// get the number of the messages 
        /// </summary>
        public int NumOfMessages
        {
            get
            {
                return m_numOfMessages;
            }
        }
        /// <summary>
        /// Filter specificatio set or get the Filter used for this instance of LogFileReader object.
        /// </summary>
        public void SetFilter(FilterSpec filter)
        {
            // filter must not be null, because SetFilterApplied is called on it unconditionally.
            lock (m_syncObject)
            {
                //Update the m_filter
                m_filter = filter;

                foreach (var logFile in m_fileIdToLogFiles.Values)
                {
                    // An open file with no entry in the new spec receives null here.
                    LogFilter logfilter = m_filter.GetFilter(logFile);

                    logFile.SetFilter(logfilter);
                }
                // The filters are marked applied only after every open file has received its
                // filter.
                filter.SetFilterApplied();
            }
        }
        /// <summary>
        /// Get current filterspec
        /// </summary>

        public FilterSpec Filter { get { return m_filter; } }
    }
}
