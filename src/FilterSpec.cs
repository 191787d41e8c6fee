using System;
using System.Collections.Generic;

namespace Rendario.Infra.LogReader
{
    /// <summary>
    /// FilterSpec is a set of filters that created on the managed code
    /// but the filtering should be done by the native side 
    /// </summary>
    public class FilterSpec
    {
        /// <summary>
        /// Keyed by LogFile.FileName and compared ignoring case, so two files whose names differ
        /// only in case share one filter.
        /// </summary>
        SortedDictionary<String, LogFilter> m_filters;

        public FilterSpec()
        {
            m_filters = new SortedDictionary<string, LogFilter>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes only this file's filter. A null file is ignored.
        /// </summary>
        public void Clear(LogFile logFile)
        {
            if (logFile != null)
            {
                m_filters.Remove(logFile.FileName);
            }
        }

        public void Clear()
        {
            m_filters.Clear();
        }

        /// <summary>
        /// Get the LogFilter object with type requested.
        /// </summary>
        /// <typeparam name="T">Type of the LogFilter object requested.
        /// T should aggregate LogFilter</typeparam>
        /// <param name="logFile">LogFile object as the key for the filter spec storage</param>
        /// <returns>return an object of type T as a LogFilter object.  If the stored object pointed by the logFile object or the T type object created using logFile key is not an object of LogFilter aggregate. return an empty object of created T object.  </returns>
        public T GetLogFilterT<T>(LogFile logFile) where T : LogFilter, new()
        {
            // When logFile is null this fresh instance is returned but never stored.
            T logFilter = new T();

            if(logFile != null)
            {
                LogFilter filter = null;
                if (m_filters.TryGetValue(logFile.FileName, out filter) && filter != null)
                {
                    try
                    {
                        // If a filter of another type is stored under this name, the cast throws.
                        // The catch then replaces the stored filter with an empty T, and its old
                        // settings are lost.
                        logFilter = (T)filter;
                    }
                    catch (InvalidCastException)
                    {
                        logFilter = new T();
                        m_filters[logFile.FileName] = logFilter;
                    }
                }
                else
                {
                    logFilter = new T();
                    m_filters.Add(logFile.FileName, logFilter);
                }
            }
            return logFilter;
        }

        public LogFilter this[LogFile logFile]
        {
            // Looking up a file with no filter, or a null one, creates and stores an empty
            // LogFilter. A null file yields null and adds nothing.
            get
            {
                LogFilter filter = null;
                
                if(logFile != null)
                {
                    if(!m_filters.TryGetValue(logFile.FileName, out filter) || filter == null)
                    {
                        filter = new LogFilter();
                        m_filters.Add(logFile.FileName, filter);
                    }
                }
                
                return filter;
            }
            set
            {
                if(logFile != null)
                {
                    // Assigning null removes the entry instead of storing null.
                    if (null == value)
                    {
                        m_filters.Remove(logFile.FileName);
                    }
                    else
                    {
                        m_filters[logFile.FileName] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the indexer, this never adds an entry. It returns null when the file has no
        /// filter.
        /// </summary>
        internal LogFilter GetFilter(LogFile logFile)
        {
            LogFilter filter = null;
            if(logFile != null)
            {
                m_filters.TryGetValue(logFile.FileName, out filter);
            }
            return filter;
        }

        internal void SetFilterApplied()
        {
            foreach (KeyValuePair<string, LogFilter> pair in m_filters)
            {
                pair.Value?.SetFilterApplied();
            }
        }
    }
}
