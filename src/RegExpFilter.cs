using System;
using System.Text.RegularExpressions;

namespace Rendario.Infra.LogReader
{
    public abstract partial class RegExpFilter
    {
        #region Construction
        /// <summary>
        /// Copy constructor.
        /// </summary>
        protected RegExpFilter(RegExpFilter rhs)
            : this(rhs.m_pattern, rhs.m_caseSensitive, rhs.m_useRegex, rhs.FilterType)
        {
        }

        /// <summary>
        /// Create an instance with the specified pattern, matching options and mode.
        /// </summary>
        protected RegExpFilter(String pattern, bool caseSensitive, bool useRegex, FilterType filterType)
            : base(filterType)
        {
            m_pattern = pattern;
            m_caseSensitive = caseSensitive;
            m_useRegex = useRegex;
            m_updated = true;
            m_nregex = new NativeHandle();
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// Whether the text contains the pattern: as a regular expression when UseRegex, else
        /// verbatim; ignoring case unless CaseSensitive.
        /// </summary>
        protected bool Evaluate(String text)
        {
            String pattern = m_useRegex ? m_pattern : Regex.Escape(m_pattern);
            RegexOptions options = m_caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
            return Regex.IsMatch(text, pattern, options);
        }
        #endregion
    }
}
