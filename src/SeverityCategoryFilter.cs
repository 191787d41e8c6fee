using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Infra.LogReader
{
    #region Telemetry-specific filter
    /// <summary>
    /// Filter based on a set of pairs of matching severity IDs and category bit masks.
    /// A messages is included if its severity's category code, bitwise ANDed with the
    /// corresponding mask matches the category ID.
    /// </summary>
    [Serializable]
    public class SeverityCategoryFilter : FieldExpression
    {
        #region Construction

        /// <summary>
        /// Create an instance with the specified severityIDs, mask
        /// of all categories, initial mask value, and mode.
        /// </summary>
        public SeverityCategoryFilter(UInt32[] severityIDs,
                                      UInt32 allCategoriesMask,
                                      UInt32 initialValue,
                                      FilterType filterType)
            : base(filterType)
        {
            // Later setters compare against this value, so it must be set before any mask is read;
            // Product starts from it.
            m_allCategoriesMask = allCategoriesMask;
            m_masks = new Dictionary<UInt32, UInt32>();
            // Every severity starts with the same mask. Duplicate IDs collapse into one key, and
            // an empty array leaves the table empty, which IsValid rejects.
            for (int index = 0; index < severityIDs.Length; ++index)
                m_masks[severityIDs[index]] = initialValue;

            m_updated = true;
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Create the most optimal LRP filter out of this instance.
        /// </summary>
        public FilterExpression CreateEffectiveFilter()
        {
            // The four branches are tried in order, and the first match wins. With an empty table,
            // Product equals m_allCategoriesMask and Sum is 0, so the first branch is taken before
            // the second.
            FilterExpression result;
            UInt32 theProductOfMasks = Product;
            UInt32 theSumOfMasks = Sum;

            // Product is the AND of m_allCategoriesMask and every mask, so it equals
            // m_allCategoriesMask only when every mask covers all known category bits. For
            // example, with all = 0x0F and masks {1:0x0F, 2:0x1F}, Product is 0x0F.
            if(theProductOfMasks == m_allCategoriesMask)
            {
                if (FilterType == FilterType.Include)
                {
                    // Everything allowed, no filtering needed.
                    result = null;
                }
                else
                {
                    // Undo, meaning all messages excluded.
                    result = new SvrCatEmptyFilter(FilterType.Exclude);
                }
            }
            else if(0u == theSumOfMasks)
            {
                // A Sum of 0 means no severity has any category bit set.
                if (FilterType == FilterType.Include)
                {
                    // All severities turned off, no matter what categories,
                    // everything's excluded.
                    result = new SvrCatEmptyFilter(FilterType.Exclude);
                }
                else
                {
                    // Undo, meaning nothing blocked.
                    result = null;
                }
            }
            else if(theProductOfMasks == theSumOfMasks)
            {
                // All severity IDs have the same bitmask.
                result = new SvrCatOneMaskFilter (AllSeveritiesMask,
                                                   theProductOfMasks,
                                                   this.m_allCategoriesMask,
                                                   FilterType);
            }
            else
            {
                // Some severity IDs have different bitmasks.
                result = new SvrCatNMasksFilter(m_masks,
                                                 this.m_allCategoriesMask,
                                                 FilterType);
            }
            // The branches that assign null yield null, so callers must accept a null filter.
            return result;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Bitmask of all available categories.
        /// </summary>
        public UInt32 AllCategoriesMask { get { return m_allCategoriesMask; } }
        /// <summary>
        /// Bitmask of all severity IDs.
        /// </summary>
        public UInt32 AllSeveritiesMask
        {
            get
            {
                // The result is the OR of the severity IDs themselves, not of their masks. For
                // example, IDs 1, 2 and 4 give 0x07.
                UInt32 result = 0;
                foreach (UInt32 id in m_masks.Keys)
                    result |= id;
                return result;
            }
        }

        /// <summary>
        /// Bitwise AND of all bitmasks.
        /// </summary>
        public UInt32 Product
        {
            get
            {
                // Starting from m_allCategoriesMask clips the result to known categories and makes
                // an empty table yield the full mask.
                UInt32 result = m_allCategoriesMask;
                foreach(UInt32 mask in m_masks.Values)
                    result &= mask;
                return result;
            }
        }

        /// <summary>
        /// Bitwise OR of all bitmasks.
        /// </summary>
        public UInt32 Sum
        {
            get
            {
                // Starting from 0 means an empty table yields 0.
                UInt32 result = 0u;
                foreach (UInt32 mask in m_masks.Values)
                    result |= mask;
                return result;
            }
        }

        /// <summary>
        /// Indexer property on severity ID via which to get or set
        /// a bitmask corresponding to that severity ID.
        /// </summary>
        /// <param name="severityId">Severity ID of the bitmask accessed via this indexer.</param>
        public UInt32 this[UInt32 severityId]
        {
            get
            {
                UInt32 result = m_allCategoriesMask;
                // An unknown severity reads as the mask of all categories.
                if (!m_masks.TryGetValue(severityId, out result))
                    result = m_allCategoriesMask;
                return result;
            }
            set
            {
                UInt32 current;
                // Only severities given to the constructor can be changed; unknown IDs are
                // ignored. Setting a value equal to the current one does not mark the filter as
                // updated.
                if(m_masks.TryGetValue(severityId, out current) == true
                && value != current)
                {
                    m_masks[severityId] = value;
                    m_updated = true;
                }
            }
        }

        /// <summary>
        /// The masks via which to filter.
        /// </summary>
        public Dictionary<UInt32, UInt32> Masks { get { return new Dictionary<UInt32, UInt32>(m_masks); } }

        /// <summary>
        /// The type of this expression.
        /// </summary>
        public override ExpressionType ExpressionType { get { return ExpressionType.SeverityCategory; } }

        #endregion

        #region Protected methods
        /// <summary>
        /// The expression's actual evaluation logic.
        /// </summary>
        protected override bool InternalEvaluate(LogMessage msg)
        {
            UInt32 mask;
            // A message matches when its severity is in the table and its category shares at least
            // one bit with that severity's mask; the bits need not all be equal. For example,
            // category 0x05 with mask 0x04 matches, while category 0x02 with mask 0x04 does not.
            return m_masks.TryGetValue(msg.SeverityCode, out mask)
                && 0u != (msg.CategoryCode & mask);
        }

        #endregion

        #region Internal methods
        /// <summary>
        /// Visit this expression.
        /// </summary>
        override internal void Visit(IFilterVisitor visitor)
        {
            visitor.Visit(this);
        }

        /// <summary>
        /// Whether this expression is properly initialized.
        /// </summary>
        override internal bool IsValid()
        {
            // A filter with no severities is reported as not initialized.
            return null != m_masks && m_masks.Count > 0;
        }

        #endregion

        #region Private members
        /// <summary>
        /// Bitmask of all available categories.
        /// </summary>
        private UInt32 m_allCategoriesMask;
        /// <summary>
        /// Per-severity masks by which to filter.
        /// </summary>
        private Dictionary<UInt32, UInt32> m_masks;

        #endregion
    }
    #endregion

    #region Log-specific filters
    /// <summary>
    /// Filter based on log message time.
    /// </summary>
    [Serializable]
    public class DateTimeFilter : FieldExpression
    {
        #region Construction
        /// <summary>
        /// Create an instance with the specified DateTime range and mode.
        /// </summary>
        public DateTimeFilter(DateTime start, DateTime end, FilterType filterType)
            : base(filterType)
        {
            m_startDate = start;
            m_endDate = end;
            // Start and end are stored as given, and IsValid checks their order.
            m_updated = true;
        }

        /// <summary>
        /// Create an instance for the day starting at value <paramref name="start"/>.
        /// </summary>
        public DateTimeFilter(DateTime start)
            : base(FilterType.Include)
        {
            m_startDate = start;
            // This covers exactly 24 hours from start, not the calendar day. For example, 10:00 on
            // one day includes messages up to just before 10:00 the next day.
            m_endDate = start.AddDays(1.0);
            m_updated = true;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Start date in the range to be filtered by.
        /// </summary>
        public DateTime Start
        {
            get { return m_startDate; }
            set
            {
                if (m_startDate != value)
                {
                    m_startDate = value;
                    m_updated = true;
                }
            }
        }

        /// <summary>
        /// End date in the range to be filtered by.
        /// </summary>
        public DateTime End
        {
            get { return m_endDate; }
            set
            {
                if (m_endDate != value)
                {
                    m_endDate = value;
                    m_updated = true;
                }
            }
        }

        /// <summary>
        /// The type of this expression.
        /// </summary>
        public override ExpressionType ExpressionType { get { return ExpressionType.DateTime; } }
        #endregion

        #region Protected methods
        /// <summary>
        /// The expression's actual evaluation logic.
        /// </summary>
        protected override bool InternalEvaluate(LogMessage msg)
        {
            // The range is half-open: a message at exactly m_startDate matches, and one at exactly
            // m_endDate does not.
            return m_startDate <= msg.DateTime && msg.DateTime < m_endDate;
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Visit this expression.
        /// </summary>
        override internal void Visit(IFilterVisitor visitor)
        {
            visitor.Visit(this);
        }

        /// <summary>
        /// Whether this expression is properly initialized.
        /// </summary>
        override internal bool IsValid()
        {
            // start == end is valid, but no message can then fall in [start, end).
            return m_startDate <= m_endDate;
        }
        #endregion

        #region Private members
        /// <summary>
        /// Start date in the range to be filtered by.
        /// </summary>
        private DateTime m_startDate;
        /// <summary>
        /// End date in the range to be filtered by.
        /// </summary>
        private DateTime m_endDate;
        #endregion
    }

    /// <summary>
    /// Filter based on message's originating process and thread ID.
    /// </summary>
    [Serializable]
    public class ProcessThreadFilter : FieldExpression
    {
        #region Construction
        /// <summary>
        /// Copy constructor.
        /// </summary>
        public ProcessThreadFilter(ProcessThreadFilter rhs)
            : base(rhs.FilterType)
        {
            m_updated = true;
            // The sets are deep-copied so that later edits to either filter do not leak into the
            // other.
            m_pids = new HashSet<UInt32>(rhs.m_pids);
            m_pidTids = new Dictionary<UInt32, HashSet<UInt32>>(rhs.m_pidTids.Count);
            foreach (KeyValuePair<UInt32, HashSet<UInt32>> entry in rhs.m_pidTids)
            {
                HashSet<UInt32> tids = entry.Value;
                // A null thread set in the source becomes an empty set, so the copy never holds
                // null values.
                if (tids != null && tids.Count > 0)
                    m_pidTids.Add(entry.Key, new HashSet<UInt32>(tids));
                else
                    m_pidTids.Add(entry.Key, new HashSet<UInt32>());
            }
        }
        /// <summary>
        /// Create an instance with the specified FilterType.
        /// </summary>
        public ProcessThreadFilter(FilterType filterType)
            : base(filterType)
        {
            m_pids = new HashSet<UInt32>();
            m_pidTids = new Dictionary<UInt32, HashSet<UInt32>>();
            m_updated = true;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Process IDs set.
        /// </summary>
        public HashSet<UInt32> ProcessIDs
        {
            get { return new HashSet<UInt32>(m_pids); }
            set
            {
                // A null or empty set clears both tables, because pair entries are meaningless
                // without process IDs here.
                if (null != value && value.Count != 0)
                {
                    // If we specify new process IDs, update if they differ from current ones.
                    if (!m_pids.SetEquals(value))
                    {
                        m_updated = true;
                        m_pids.Clear();
                        m_pids.UnionWith(value);
                        // clean up process IDs from thread id table
                        HashSet<UInt32> keysToClear = new HashSet<UInt32>(m_pidTids.Keys);
                        keysToClear.ExceptWith(m_pids);
                        foreach (UInt32 pid in keysToClear)
                            m_pidTids.Remove(pid);
                    }
                }
                else
                {
                    // Otherwise, i.e. if clearing the set, clear both tables.
                    if (m_pids.Count > 0)
                    {
                        m_pids.Clear();
                        m_pidTids.Clear();
                        m_updated = true;
                    }
                }
            }
        }

        /// <summary>
        /// Process+Thread IDs dictionary.
        /// </summary>
        public HashSet<Tuple<UInt32, UInt32>> ProcessThreadIDs
        {
            get
            {
                HashSet<Tuple<UInt32, UInt32>> result = new HashSet<Tuple<UInt32, UInt32>>();
                foreach (KeyValuePair<UInt32, HashSet<UInt32>> entry in m_pidTids)
                {
                    HashSet<UInt32> tids = entry.Value;
                    // Processes with an empty thread set contribute no pairs, so the entries
                    // AddProcessIDs creates are invisible here.
                    if (tids != null && tids.Count != 0)
                    {
                        UInt32 pid = entry.Key;
                        foreach (UInt32 tid in tids)
                            result.Add(new Tuple<UInt32, UInt32>(pid, tid));
                    }
                }
                return result;
            }
            set
            {
                HashSet<UInt32> thisPidTids = null;
                HashSet<UInt32> tids = null;
                // A non-empty value replaces the whole pair table with the pairs given. Pairs for
                // a process with several threads are grouped into one set.
                if (value != null && value.Count != 0)
                {
                    Dictionary<UInt32, HashSet<UInt32>> newMap = new Dictionary<UInt32, HashSet<UInt32>>();
                    foreach (Tuple<UInt32, UInt32> entry in value)
                    {
                        // see if it's new
                        thisPidTids = null;
                        // The updated flag is raised when a pair is not already present in the
                        // current table, or below when the table loses a process or pair.
                        if (m_pidTids.TryGetValue(entry.Item1, out thisPidTids)
                        && null != thisPidTids)
                        {
                            if (!thisPidTids.Contains(entry.Item2))
                                m_updated = true;
                        }
                        else
                            m_updated = true;

                        // actually add the retrieved key pair
                        tids = null;
                        if (!newMap.TryGetValue(entry.Item1, out tids)
                        || null == tids)
                        {
                            tids = new HashSet<UInt32>();
                            newMap[entry.Item1] = tids;
                        }
                        tids.Add(entry.Item2);
                    }
                    // The old table is replaced, not merged, so any process missing from value
                    // loses its thread entries.
                    if (newMap.Count != m_pidTids.Count || value.Count != m_pidTids.Values.Sum(pairs => pairs.Count))
                        m_updated = true;
                    m_pidTids = newMap;
                }
                else
                {
                    // Otherwise, i.e. if clearing the dictionary, clear it.
                    if (m_pidTids.Count > 0)
                    {
                        m_pidTids.Clear();
                        m_updated = true;
                    }
                }
            }
        }

        /// <summary>
        /// Add given process IDs to the existing set.
        /// </summary>
        public void AddProcessIDs(HashSet<UInt32> added)
        {
            if (added != null && added.Count > 0)
            {
                // Comparing counts detects whether anything new was added without walking both
                // sets.
                int origIDCnt = m_pids.Count;
                m_pids.UnionWith(added);
                if (origIDCnt != m_pids.Count)
                {
                    m_updated = true;
                    // New processes get an empty thread set. In InternalEvaluate an empty set
                    // means any thread of that process matches.
                    foreach (UInt32 id in added)
                        if (!m_pidTids.ContainsKey(id))
                            m_pidTids.Add(id, new HashSet<UInt32>());
                }
            }
        }

        /// <summary>
        /// Remove given process IDs from the existing set.
        /// </summary>
        public void RemoveProcessIDs(HashSet<UInt32> removed)
        {
            HashSet<UInt32> thisPidTids;
            if (removed != null && removed.Count > 0)
            {
                int origIDCnt = m_pids.Count;
                m_pids.ExceptWith(removed);
                if (origIDCnt != m_pids.Count)
                {
                    m_updated = true;
                    foreach (UInt32 id in removed)
                    {
                        thisPidTids = null;
                        // Only empty thread entries are removed. Processes that still list
                        // specific threads keep their pair entries and can still match through the
                        // pair table.
                        if (m_pidTids.TryGetValue(id, out thisPidTids)
                        && null != thisPidTids && thisPidTids.Count == 0)
                            m_pidTids.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Add given process+thread ID pairs to the existing dictionary.
        /// </summary>
        public void AddProcessThreadIDs(HashSet<Tuple<UInt32, UInt32>> added)
        {
            HashSet<UInt32> thisPidTids = null;
            if(added != null && added.Count > 0)
            {
                foreach(Tuple<UInt32, UInt32> entry in added)
                {
                    thisPidTids = null;
                    // A missing or null entry is created on demand, and creating it counts as an
                    // update even before a thread is added.
                    if (!m_pidTids.TryGetValue(entry.Item1, out thisPidTids)
                    || null == thisPidTids)
                    {
                        thisPidTids = new HashSet<UInt32>();
                        m_pidTids[entry.Item1] = thisPidTids;
                        m_updated = true;
                    }
                    // HashSet.Add returns false for a duplicate, so re-adding an existing pair
                    // does not raise the flag.
                    if (thisPidTids.Add(entry.Item2))
                        m_updated = true;
                }
            }
        }

        /// <summary>
        /// Remove given process+thread ID pairs from the existing dictionary.
        /// </summary>
        public void RemoveProcessThreadIDs(HashSet<Tuple<UInt32, UInt32>> removed)
        {
            HashSet<UInt32> thisPidTids = null;
            if(removed != null && removed.Count > 0)
            {
                foreach(Tuple<UInt32, UInt32> entry in removed)
                {
                    thisPidTids = null;
                    if (m_pidTids.TryGetValue(entry.Item1, out thisPidTids))
                    {
                        if (thisPidTids != null
                        && thisPidTids.Remove(entry.Item2 ))
                            m_updated = true;
                        // A process whose last thread is removed is dropped from the table, so no
                        // empty set is left behind for it. An empty set would otherwise mean "any
                        // thread" in InternalEvaluate.
                        if (null == thisPidTids || thisPidTids.Count == 0)
                        {
                            m_pidTids.Remove(entry.Item1);
                            m_updated = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The type of this expression.
        /// </summary>
        public override ExpressionType ExpressionType
        {
            get { return ExpressionType.ProcessThread; }
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// The expression's actual evaluation logic.
        /// </summary>
        protected override bool InternalEvaluate(LogMessage msg)
        {
            HashSet<UInt32> tids;
            // Messages without process and thread IDs never match this filter.
            if (msg.HasProcessThreadIDs)
            {
                // If process+thread ID are present, check against both tables.
                // If only process IDs, check process ID only.
                if (m_pids.Contains(msg.ProcessID))
                {
                    tids = null;
                    m_pidTids.TryGetValue(msg.ProcessID, out tids);
                    // For a listed process, the message matches unless the process has a non-empty
                    // thread set that lacks this thread. An absent or empty set allows every
                    // thread.
                    return !(null != tids && tids.Count > 0 && !tids.Contains(msg.ThreadID));
                }
                // No pair entry for this process? Consult the other table then.
                // For an unlisted process, only an explicit pid+tid pair in the table matches.
                return m_pidTids.TryGetValue(msg.ProcessID, out tids)
                    && null != tids && tids.Contains(msg.ThreadID);
            }
            return false;
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Visit this expression.
        /// </summary>
        override internal void Visit(IFilterVisitor visitor)
        {
            visitor.Visit(this);
        }

        /// <summary>
        /// Whether this expression is properly initialized.
        /// </summary>
        override internal bool IsValid()
        {
            // At least one of the tables must be non-empty.
            return m_pids.Count > 0 || m_pidTids.Count > 0;
        }
        #endregion

        #region Private members
        /// <summary>
        /// Table of per-process selected threads.
        /// </summary>
        private Dictionary<UInt32, HashSet<UInt32>> m_pidTids = null;
        /// <summary>
        /// Set of process IDs to filter by.
        /// </summary>
        private HashSet<UInt32> m_pids = null;
        #endregion
    }

    /// <summary>
    /// Owner of a native object, released on disposal.
    /// </summary>
    internal class NativeHandle : IDisposable
    {
        /// <summary>
        /// The owned native object.
        /// </summary>
        private unsafe std.regex* m_native;

        private void DisposeManaged()
        {
            ReleaseNative();
        }

        private unsafe void ReleaseNative()
        {
            // The pointer is read once and nulled after release, so a second release call does
            // nothing.
            std.regex* native = m_native;
            if (native != null)
            {
                Module1.destroy(native);
                // The native object is released through Module1.destroy before its memory is freed.
                Module1.delete(native, 40ul);
                m_native = null;
            }
        }

        public static unsafe std.regex* op_MemberSelection(NativeHandle handle)
        {
            return handle.m_native;
        }

        internal static unsafe std.regex* op_PointerDereference(NativeHandle handle)
        {
            return handle.m_native;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Both paths end in ReleaseNative. The disposing flag only chooses whether to go
            // through DisposeManaged.
            if (disposing)
                DisposeManaged();
            else
                ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            // No finalizer is declared here, so this only matters for a subclass that adds one.
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Filter based on log message text. This filter uses POSIX regular expressions.
    /// </summary>
    [Serializable]
    public abstract partial class RegExpFilter : FieldExpression, IDisposable
    {
        #region Properties
        /// <summary>
        /// Pattern to filter by.
        /// </summary>
        public String Pattern
        {
            get { return m_pattern; }
            set
            {
                // Each setter marks both the filter and the native regex as stale only on a real
                // change. The regex is rebuilt lazily, not here.
                if (m_pattern != value)
                {
                    m_pattern = value;
                    m_updated = true;
                    m_rebuildRegex = true;
                }
            }
        }

        /// <summary>
        /// Whether pattern matching is case-sensitive.
        /// </summary>
        public bool CaseSensitive
        {
            get { return m_caseSensitive; }
            set
            {
                if(m_caseSensitive != value)
                {
                    m_caseSensitive = value;
                    m_updated = true;
                    m_rebuildRegex = true;
                }
            }
        }

        /// <summary>
        /// Whether to use the pattern as a regex or verbatim.
        /// </summary>
        public bool UseRegex
        {
            get { return m_useRegex; }
            set
            {
                if (m_useRegex != value)
                {
                    m_useRegex = value;
                    m_updated = true;
                    m_rebuildRegex = true;
                }
            }
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Whether this expression is properly initialized. This means,
        /// a non-null text to search for.
        /// </summary>
        internal override bool IsValid()
        {
            // A null or empty pattern makes the filter invalid.
            return !string.IsNullOrEmpty(m_pattern);
        }

        /// <summary>
        /// Deserialization callback acting as a constructor so that
        /// m_nregex can be rebuilt lazily on next evaluate.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserializedSetup(System.Runtime.Serialization.StreamingContext context)
        {
            // m_rebuildRegex is NonSerialized, so it comes back as false. Setting it here forces a
            // rebuild before the first evaluation after deserializing.
            m_rebuildRegex = true;
        }
        #endregion

        #region Private members
        public void ResetRegex()
        {
        }

        /// <summary>
        /// Pattern to filter by.
        /// </summary>
        private String m_pattern;
        /// <summary>
        /// Whether pattern matching is case-sensitive.
        /// </summary>
        private bool m_caseSensitive;
        /// <summary>
        /// Whether to use the pattern as a regex or verbatim.
        /// </summary>
        private bool m_useRegex;
        /// <summary>
        /// Whether the native regex should be rebuilt on next use.
        /// </summary>                 
        [NonSerialized()]
        private bool m_rebuildRegex;
        /// <summary>
        /// Native regex wrapper.
        /// </summary>
        [NonSerialized()]
        private readonly NativeHandle m_nregex;
        #endregion
        
        #region IDisposable Members
        /// <summary>
        /// Generic native resource disposal.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                // The finally block releases the native handle even if ResetRegex throws.
                try {
                    ResetRegex();
                }
                finally
                {
                    m_nregex?.Dispose();
                }
            }
        }

        /// <summary>
        /// Generic native resource disposal.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// Filter based on message text. The message text filter only matches
    /// messages which have a non-empty text.
    /// </summary>
    [Serializable]
    public class MessageTextFilter : RegExpFilter
    {
        #region Construction
        /// <summary>
        /// Copy constructor.
        /// </summary>
        public MessageTextFilter(MessageTextFilter rhs)
            : base(rhs)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public MessageTextFilter(string pattern, bool caseSensitive, bool useRegex, FilterType filterType)
            : base(pattern, caseSensitive, useRegex, filterType)
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// The type of this expression.
        /// </summary>
        public override ExpressionType ExpressionType
        {
            get { return ExpressionType.MessageText; }
        }
        #endregion

        #region Protected methods
        protected override bool InternalEvaluate(LogMessage msg)
        {
            // An empty or missing message never matches, whatever the pattern.
            if (String.IsNullOrEmpty(msg.Message))
                return false;
            return this.Evaluate(msg.Message);
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Visit this expression.
        /// </summary>
        internal override void Visit(IFilterVisitor visitor)
        {
            visitor.Visit(this);
        }
        #endregion
    }

    /// <summary>
    /// Filter based on message text. The originator text filter only matches
    /// messages which have a non-empty originator text.
    /// </summary>
    [Serializable]
    public class OriginatorTextFilter : RegExpFilter
    {
        #region Construction
        /// <summary>
        /// Copy constructor.
        /// </summary>
        public OriginatorTextFilter(OriginatorTextFilter rhs)
            : base(rhs)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public OriginatorTextFilter(string pattern, bool caseSensitive, bool useRegex, FilterType filterType)
            : base(pattern, caseSensitive, useRegex, filterType)
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// The type of this expression.
        /// </summary>
        public override ExpressionType ExpressionType
        {
            get { return ExpressionType.OriginatorText; }
        }
        #endregion
        #region Protected methods
        protected override bool InternalEvaluate(LogMessage msg)
        {
            // An empty or missing originator never matches, whatever the pattern.
            if (String.IsNullOrEmpty(msg.Originator))
                return false;
            return this.Evaluate(msg.Originator);
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Visit this expression.
        /// </summary>
        internal override void Visit(IFilterVisitor visitor)
        {
            visitor.Visit(this);
        }
        #endregion
    }
    #endregion

    #region Internal category filters
    /// <summary>
    /// Base class for native severity+category filter-based FilterExpression concrete classes.
    /// </summary>
    abstract class SvrCatFilter : FieldExpression
    {
        #region Construction
        public SvrCatFilter(FilterType filterType) 
            : base(filterType)
        {
            // Each new instance starts as updated, so it is applied on the next filter pass.
            m_updated = true;
        }
        #endregion
        #region Properties
        /// <summary>
        /// The type of this expression.
        /// </summary>
        public override ExpressionType ExpressionType { get { return ExpressionType.SeverityCategory; } }
        #endregion
        #region Internal methods
        /// <summary>
        /// Visit this expression.
        /// </summary>
        override internal void Visit(IFilterVisitor visitor) { }

        /// <summary>
        /// Whether this expression is properly initialized.
        /// </summary>
        override internal bool IsValid() { return true; }
        #endregion
    }

    /// <summary>
    /// Simple filter subclass that always resolves to true.
    /// </summary>
    class SvrCatEmptyFilter : SvrCatFilter
    {
        #region Construction
        public SvrCatEmptyFilter(FilterType filterType) 
            : base(filterType)
        {
        }
        #endregion
        #region Protected methods
        /// <summary>
        /// The expression's actual evaluation logic.
        /// </summary>
        override protected bool InternalEvaluate(LogMessage msg)
        {
            // This matches every message, whatever FilterType is.
            return true;
        }
        #endregion
    }

    /// <summary>
    /// Simple severity+category filter subclass that uses a single bitmask for all
    /// severity IDsto match messages against,and which is used if all severity IDs
    /// have the same bitmask.
    /// </summary>
    class SvrCatOneMaskFilter : SvrCatFilter
    {
        #region Construction
        /// <summary>
        /// Create an instance with the specified severityIDs, mask of all categories,
        /// initial mask value, and mode.
        /// </summary>
        public SvrCatOneMaskFilter(UInt32 severitiesMask,
                                      UInt32 categoriesMask,
                                      UInt32 allCategoriesMask,
                                      FilterType filterType)
            : base (filterType)
        {
            m_severitiesMask = severitiesMask;
            m_categoriesMask = categoriesMask;
            m_allCategoriesMask = allCategoriesMask;
        }
        #endregion
        #region Protected methods
        /// <summary>
        /// The expression's actual evaluation logic.
        /// </summary>
        override protected bool InternalEvaluate(LogMessage msg)
        {
            // The severity test uses the OR of severity IDs, so any code sharing a bit with it
            // passes. For example, IDs 1 and 2 give 0x03, which also accepts code 3. Categories
            // are clipped to m_allCategoriesMask before the test.
            return 0u != (msg.SeverityCode & m_severitiesMask)
                && 0u != ((msg.CategoryCode & m_allCategoriesMask) & m_categoriesMask);
        }
        #endregion
        #region Private members
        /// <summary>
        /// Bitmask of all severity IDs.
        /// </summary>
        UInt32 m_severitiesMask;
        /// <summary>
        /// Bitmask of all categories per the common categories mask.
        /// </summary>
        UInt32 m_categoriesMask;
        /// <summary>
        /// Bitmask of all available categories.
        /// </summary>
        UInt32 m_allCategoriesMask;
        #endregion
    }

    /// <summary>
    /// Severity+category filter subclass that uses table mask per severity IDs to match?
    /// messages against, and which is used if all severity IDs have different bitmasks.
    /// </summary>
    class SvrCatNMasksFilter : SvrCatFilter
    {
        #region Construction

        /// <summary>
        /// Create an instance with the specified severityIDs, mask of all categories,
        /// and initial mask value.
        /// </summary>
        public SvrCatNMasksFilter(Dictionary<UInt32, UInt32> masks,
                                   UInt32 allCategoriesMask,
                                   FilterType filterType)
            : base(filterType)
        {
            // The table is copied so that later changes to the source filter do not alter this
            // one.
            m_masks = new Dictionary<UInt32, UInt32>(masks);
            m_allCategoriesMask = allCategoriesMask;
        }
        #endregion
        #region Protected methods
        /// <summary>
        /// The expression's actual evaluation logic.
        /// </summary>
        override protected bool InternalEvaluate(LogMessage msg)
        {
            UInt32 mask = 0;
            // Severities not in the table never match. Category bits outside m_allCategoriesMask
            // are ignored.
            return m_masks.TryGetValue(msg.SeverityCode, out mask)
                && 0u != (msg.CategoryCode & m_allCategoriesMask & mask);
        }
        #endregion
        #region Private members
        /// <summary>
        /// Per-severity masks by which to filter.
        /// </summary>
        private Dictionary<UInt32, UInt32> m_masks;
        /// <summary>
        /// Bitmask of all available categories.
        /// </summary>
        private UInt32 m_allCategoriesMask;
        #endregion
    }

    partial class FilterExpressionConverter : Rendario.Infra.LogReader.IFilterVisitor
    {
        internal unsafe FilterExpressionConverter(FilterExpression expr)
        {
            m_expr = expr;
            m_lastExpr = null;
        }

        internal unsafe Rendario.Logging.LogReaderAPI.FilterExpression* Convert()
        {
            // Clearing m_lastExpr first means a visit that produces nothing returns null rather
            // than a stale result.
            m_lastExpr = null;
            FilterExpression expr = m_expr;
            // A null expression converts to null.
            if (null == expr)
                return null;
            expr.Visit(this);
            return m_lastExpr;
        }

        private FilterExpression m_expr;
        private unsafe Rendario.Logging.LogReaderAPI.FilterExpression* m_lastExpr;
    }
    #endregion
}
