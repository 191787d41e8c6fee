/*
 * A single shared LogMessage whose severity and category translations return empty strings and an
 * empty list.
 */
using System.Collections.Generic;

using OPTDEVLib;

namespace Rendario.Infra.LogReader
{
    public class NullLogMessage :
        LogMessage
    {
        private static readonly List<string> list;
        static NullLogMessage()
        {
            NullInstance = new NullLogMessage();
            list = new List<string>();
        }

        internal static readonly NullLogMessage NullInstance;

        /// <summary>
        /// Private, so the static NullInstance is the only instance.
        /// </summary>
        private NullLogMessage()
        {
        }

        protected override string TranslateSeverityCode()
        {
            return string.Empty;
        }
        protected override string TranslateCategoryCode()
        {
            return string.Empty;
        }

        /// <summary>
        /// Every call returns the same static list object, so all callers share it.
        /// </summary>
        protected override List<string> TranslateCategoryCodeToList()
        {
            return list;
        }
    }
}
